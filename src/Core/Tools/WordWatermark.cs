/*
 * Adds a centred, rotated, grey text watermark behind the body text of a Word document. One shape
 * is built, wrapped in a paragraph, and a copy is appended to the primary, first-page and
 * even-page headers of every section. Any of these headers that does not exist yet is created
 * first. The string overload loads a file, stamps it with the trial text and saves it back over
 * the same path.
 */
using Aspose.Words;
using Aspose.Words.Drawing;

namespace SolmeRen.Core.Tools
{
    internal sealed class WordWatermark
    {
        public static void InsertWatermarkText(Document doc, string watermarkText = "Trail Version")
        {

            Shape watermark = new Shape(doc, ShapeType.TextPlainText);
            watermark.TextPath.Text = watermarkText;
            watermark.TextPath.FontFamily = "Arial";
            watermark.Width = 500;
            watermark.Height = 100;
            // The shape is 500 by 100 and tilted -40 degrees; it is centred on the page both ways,
            // with no wrapping so the text flows over it.
            watermark.Rotation = -40;
            watermark.Fill.Color = System.Drawing.Color.Gray;
            watermark.StrokeColor = System.Drawing.Color.Gray;
            watermark.RelativeHorizontalPosition = RelativeHorizontalPosition.Page;
            watermark.RelativeVerticalPosition = RelativeVerticalPosition.Page;
            watermark.WrapType = WrapType.None;
            watermark.BehindText = true;
            watermark.VerticalAlignment = VerticalAlignment.Center;
            watermark.HorizontalAlignment = HorizontalAlignment.Center;

            // The paragraph is only a template; it is never inserted itself.
            Paragraph watermarkPara = new Paragraph(doc);
            watermarkPara.AppendChild(watermark);
            foreach (Section sect in doc.Sections)
            {
                // There could be up to three different headers in each section, since we want
                // the watermark to appear on all pages, insert into all headers.
                InsertWatermarkIntoHeader(watermarkPara, sect, HeaderFooterType.HeaderPrimary);
                InsertWatermarkIntoHeader(watermarkPara, sect, HeaderFooterType.HeaderFirst);
                InsertWatermarkIntoHeader(watermarkPara, sect, HeaderFooterType.HeaderEven);
            }
        }

        private static void InsertWatermarkIntoHeader(Paragraph watermarkPara, Section sect, HeaderFooterType headerType)
        {
            var oldHeader = sect.HeadersFooters[headerType];
            // A missing header is created and added, so the watermark still has a place to go.
            if (oldHeader == null)
            {
                oldHeader = new HeaderFooter(sect.Document, headerType);
                sect.HeadersFooters.Add(oldHeader);
            }
            // A deep clone is needed because one node can have only one parent, and each header
            // needs its own copy.
            oldHeader.AppendChild(watermarkPara.Clone(true));
        }

        public static void InsertWatermarkText(string f)
        {
            Document doc = new Document(f);
            InsertWatermarkText(doc, bnWaterMark.TrialText);
            doc.Save(f);
        }
    }

}
