namespace SolmeRen.Core
{
    /// <summary>
    /// End states of a server OCR task that Bnocr reads. Ready: the server made the output.
    /// Done: the client runs the free OCR itself.
    /// </summary>
    internal enum OCRStatus : int
    {
        Done = 700,
        Ready = 800
    }
}
