namespace SolmeRen.Core
{
    /// <summary>
    /// The OCR web service's answer.
    /// </summary>
    internal sealed class OCRResponseData
    {
        public string OutputFileUrl { get; set; }
    }
}
