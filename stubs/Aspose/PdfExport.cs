// Stand-in for the Aspose.Pdf export to Word, PowerPoint and Excel (paid, not served): each PDF
// page's text lines become docx paragraphs, a pptx slide's text box or xlsx rows (through
// DocumentFormat.OpenXml). OfficePdf is the plain PDF text drawing (PDFsharp) that the Words,
// Cells, Slides and CAD stand-ins render with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose
{
    internal static class PdfExport
    {
        public static void Save(Aspose.Pdf.Document doc, Stream output, Aspose.Pdf.SaveFormat format)
        {
            var pages = new List<Aspose.Pdf.Page>();
            for (int i = 1; i <= doc.Pages.Count; i++) pages.Add(doc.Pages[i]);
            switch (format)
            {
                // Doc falls through to DocX, so a Doc request gets an Open XML package, unlike
                // Aspose.Pdf, which writes the binary Word format for Doc.
                case Aspose.Pdf.SaveFormat.Doc:
                case Aspose.Pdf.SaveFormat.DocX:
                    SaveDocx(pages, output);
                    break;
                case Aspose.Pdf.SaveFormat.Pptx:
                    SavePptx(pages, output);
                    break;
                case Aspose.Pdf.SaveFormat.Excel:
                    SaveXlsx(pages, output);
                    break;
                default:
                    throw new NotSupportedException("Export to " + format + " is not supported.");
            }
        }

        private static void SaveDocx(List<Aspose.Pdf.Page> pages, Stream output)
        {
            var body = new W.Body();
            for (int i = 0; i < pages.Count; i++)
            {
                if (i > 0) body.Append(new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })));
                foreach (var line in pages[i].TextLines())
                {
                    var run = new W.Run();
                    foreach (var part in OfficePdf.Clean(line).Split('\t'))
                    {
                        if (run.HasChildren) run.Append(new W.TabChar());
                        run.Append(new W.Text(part) { Space = SpaceProcessingModeValues.Preserve });
                    }
                    body.Append(new W.Paragraph(run));
                }
            }
            // Only the first page's size goes into the one section, so every page of the export
            // takes it, whereas Aspose.Pdf keeps each page's own size.
            if (pages.Count > 0)
            {
                body.Append(new W.SectionProperties(new W.PageSize
                {
                    Width = (UInt32Value)(uint)(pages[0].Width * 20),
                    Height = (UInt32Value)(uint)(pages[0].Height * 20)
                }));
            }
            using (var ms = new MemoryStream())
            {
                using (var wd = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
                {
                    wd.AddMainDocumentPart().Document = new W.Document(body);
                }
                ms.WriteTo(output);
            }
        }

        private static void SavePptx(List<Aspose.Pdf.Page> pages, Stream output)
        {
            var pres = new Slides.Presentation();
            pres.Slides.RemoveAt(0);
            if (pages.Count > 0) pres.SlideSize.SetSize((float)pages[0].Width, (float)pages[0].Height, Slides.SlideSizeScaleType.DoNotScale);
            var size = pres.SlideSize.Size;
            foreach (var page in pages)
            {
                var lines = page.TextLines();
                var shape = (Slides.AutoShape)pres.Slides.InsertEmptySlide(pres.Slides.Count, pres.LayoutSlides[0])
                    .Shapes.AddAutoShape(Slides.ShapeType.Rectangle, 36, 36, size.Width - 72, size.Height - 72);
                shape.TextFrame.Text = string.Join("\n", lines);
                shape.FontSize = (float)Math.Max(4, Math.Min(12, (size.Height - 72) / Math.Max(1, lines.Count) / 1.25));
            }
            pres.Write(output, pres.Slides.Cast<Slides.Slide>());
        }

        private static void SaveXlsx(List<Aspose.Pdf.Page> pages, Stream output)
        {
            var book = new Cells.Workbook();
            var rows = book.Worksheets[0].Data;
            foreach (var page in pages)
            {
                foreach (var line in page.TextLines())
                {
                    var text = line.Trim();
                    rows.Add(text.Length == 0 ? new List<string>() : Regex.Split(text, @"\s{2,}|\t").ToList());
                }
            }
            book.Save(output, Cells.SaveFormat.Auto);
        }
    }

    /// <summary>Plain text drawing on PDF pages, one regular font.</summary>
    internal sealed class OfficePdf
    {
        private static readonly object Locker = new object();
        private static XGraphics _measure;
        private readonly PdfDocument _doc = new PdfDocument();
        private XGraphics _g;

        public static XFont Font(double size)
        {
            AsposeFonts.Ensure();
            return new XFont("Arial", size);
        }

        public static double Width(string text, XFont font)
        {
            lock (Locker)
            {
                if (_measure == null) _measure = XGraphics.CreateMeasureContext(new XSize(595, 842), XGraphicsUnit.Point, XPageDirection.Downwards, null);
                return _measure.MeasureString(text, font).Width;
            }
        }

        /// <summary>Greedy word wrap; a word wider than the line is cut between characters.</summary>
        public static List<string> Wrap(string text, XFont font, double width)
        {
            var lines = new List<string>();
            var line = "";
            foreach (var word in text.Replace("\t", "    ").Split(' '))
            {
                var t = line.Length == 0 ? word : line + " " + word;
                if (Width(t, font) <= width)
                {
                    line = t;
                    continue;
                }
                if (line.Length > 0)
                {
                    lines.Add(line);
                    t = word;
                }
                while (t.Length > 1 && Width(t, font) > width)
                {
                    int n = t.Length - 1;
                    while (n > 1 && Width(t.Substring(0, n), font) > width) n--;
                    lines.Add(t.Substring(0, n));
                    t = t.Substring(n);
                }
                line = t;
            }
            lines.Add(line);
            return lines;
        }

        /// <summary>Drops characters that XML cannot hold.</summary>
        public static string Clean(string text)
        {
            return new string((text ?? "").Where(c => c >= ' ' || c == '\t').ToArray());
        }

        public XGraphics AddPage(double width, double height)
        {
            if (_g != null) _g.Dispose();
            var page = _doc.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            return _g = XGraphics.FromPdfPage(page);
        }

        public void Text(string text, XFont font, double x, double y)
        {
            text = text.Replace("\t", "    ");
            if (text.Trim().Length > 0) _g.DrawString(text, font, XBrushes.Black, x, y, XStringFormats.TopLeft);
        }

        public void Save(Stream output)
        {
            if (_doc.PageCount == 0) AddPage(595.28, 841.89);
            _g.Dispose();
            _doc.Save(output, false);
        }
    }
}
