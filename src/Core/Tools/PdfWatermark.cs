using System.Linq;
using Aspose.Pdf;

namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// The trial watermark of PDF output.
    /// </summary>
    internal static class PdfWatermark
    {
        /// <summary>
        /// Stamps the text on every page and saves the document to outPath. With freePagesOnly,
        /// only the first BnConfig.GetFreePages() pages are kept; otherwise the caller has chosen
        /// the pages already.
        /// </summary>
        public static void WatermarkTxt(Document doc, string text, string outPath, string tempFolder, bool freePagesOnly = false)
        {
            var freePages = new BnConfig().GetFreePages();
            if (freePagesOnly && doc.Pages.Count > freePages)
            {
                doc.Pages.Delete(Enumerable.Range(freePages + 1, doc.Pages.Count - freePages).ToArray());
            }
            var stamp = new TextStamp(text) { RotateAngle = 45, Opacity = 0.5 };
            foreach (Page page in doc.Pages)
            {
                page.AddStamp(stamp);
            }
            doc.Save(outPath);
        }
    }
}
