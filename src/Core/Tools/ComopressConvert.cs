namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// Saves the PDF again with its resources optimized; it opens and saves as DecryptConvert
    /// does.
    /// </summary>
    class ComopressConvert : DecryptConvert
    {
        protected override void Process(Aspose.Pdf.Document document)
        {
            document.OptimizeResources();
        }
    }
}
