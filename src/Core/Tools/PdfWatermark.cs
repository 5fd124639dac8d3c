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
        /// Stamps the text on every page and saves the document to outPath. A trial user gets only
        /// the first BnConfig.GetFreePages() pages, unless keepAllPages says that the caller has
        /// chosen the pages already (merge, or a conversion that selected its own pages).
        /// </summary>
        public static void WatermarkTxt(Document doc, string text, string outPath, string tempFolder, bool keepAllPages = false)
        {
            var freePages = new BnConfig().GetFreePages();
            if (!keepAllPages && doc.Pages.Count > freePages)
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
