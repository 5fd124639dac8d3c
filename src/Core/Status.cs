namespace SolmeRen.Core
{
    /// <summary>
    /// States of a server OCR task; OCRBus waits while a task is at Processing or below.
    /// Ready: the server made the output. Done: the client runs the free OCR itself.
    /// </summary>
    internal enum OCRStatus : int
    {
        Inqueue = 0,
        Processing = 200,
        Error = 400,
        Done = 700,
        Ready = 800
    }

    /// <summary>
    /// States of a server conversion task, as SBus polls them.
    /// </summary>
    internal enum SCStatus : int
    {
        Inqueue = 0,
        Processing = 200,
        Error = 400,
        Done = 800
    }

    /// <summary>
    /// Image formats of the PDF to image conversion.
    /// </summary>
    public enum EnumImageMode
    {
        PNG = 0,
        JPEG = 1,
        TIFF = 2,
        GIF = 3,
        BMP = 4,
        EMF = 5
    }

    /// <summary>
    /// The OCR web service's answer.
    /// </summary>
    internal sealed class OCRResponseData
    {
        public string OutputFileUrl { get; set; }
    }
}
