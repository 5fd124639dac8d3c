using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SolmeRen.Tests
{
    /// <summary>
    /// Word, Excel, PowerPoint and EPUB inputs made for the tests, and their text read back.
    /// </summary>
    internal static class OfficeFiles
    {
        /// <summary>
        /// One paragraph per string, in order, all in the body.
        /// </summary>
        public static string Docx(string path, params string[] paragraphs)
        {
            using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                doc.AddMainDocumentPart().Document = new W.Document(new W.Body(
                    paragraphs.Select(t => new W.Paragraph(new W.Run(new W.Text(t))))));
            }
            return path;
        }

        /// <summary>
        /// A workbook with one sheet a text, each in cell A1.
        /// </summary>
        public static string Xlsx(string path, params string[] sheetTexts)
        {
            using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var book = doc.AddWorkbookPart();
                var sheets = new S.Sheets();
                book.Workbook = new S.Workbook(sheets);
                for (var i = 0; i < sheetTexts.Length; i++)
                {
                    var part = book.AddNewPart<WorksheetPart>();
                    // Inline strings keep the text in the sheet itself, so no shared string part
                    // is needed.
                    part.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(new S.Cell
                    {
                        CellReference = "A1",
                        DataType = S.CellValues.InlineString,
                        InlineString = new S.InlineString(new S.Text(sheetTexts[i]))
                    })));
                    // SheetId counts from 1, and Id links each sheet entry to its worksheet part.
                    sheets.Append(new S.Sheet { Id = book.GetIdOfPart(part), SheetId = (uint)i + 1, Name = "Sheet" + (i + 1) });
                }
            }
            return path;
        }

        /// <summary>
        /// A presentation with one slide a text, in a text box.
        /// </summary>
        public static string Pptx(string path, params string[] slideTexts)
        {
            using (var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
            {
                var pres = doc.AddPresentationPart();
                var ids = new P.SlideIdList();
                // 9144000 x 6858000 EMU is 10 x 7.5 in, at 914400 EMU per inch.
                pres.Presentation = new P.Presentation(ids, new P.SlideSize { Cx = 9144000, Cy = 6858000 }, new P.NotesSize { Cx = 6858000, Cy = 9144000 });
                for (var i = 0; i < slideTexts.Length; i++)
                {
                    var slide = pres.AddNewPart<SlidePart>();
                    // The group-shape properties with Id 1 are the tree's root, so the text shape
                    // takes Id 2.
                    slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(
                        new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" }, new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                        new P.GroupShapeProperties(),
                        new P.Shape(
                            new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Text" }, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                            new P.ShapeProperties(new A.Transform2D(new A.Offset { X = 914400, Y = 914400 }, new A.Extents { Cx = 6000000, Cy = 1000000 })),
                            new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(slideTexts[i]))))))));
                    // Slide ids start at 256, the lowest value Office Open XML allows. The list
                    // order sets the slide order.
                    ids.Append(new P.SlideId { Id = (uint)(256 + i), RelationshipId = pres.GetIdOfPart(slide) });
                }
            }
            return path;
        }

        /// <summary>
        /// An EPUB whose spine lists the chapters in the given order.
        /// </summary>
        public static string Epub(string path, params string[] chapters)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // mimetype is written first so that it is the first zip entry, as EPUB requires.
                Add(zip, "mimetype", "application/epub+zip");
                Add(zip, "META-INF/container.xml", "<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
                var items = new StringBuilder();
                var spine = new StringBuilder();
                for (var i = 0; i < chapters.Length; i++)
                {
                    items.AppendFormat("<item id=\"c{0}\" href=\"c{0}.xhtml\" media-type=\"application/xhtml+xml\"/>", i);
                    spine.AppendFormat("<itemref idref=\"c{0}\"/>", i);
                    // Chapter c{i} holds chapters[i]. The text goes into the XHTML as it is, so it
                    // must contain no markup characters.
                    Add(zip, string.Format("OEBPS/c{0}.xhtml", i), string.Format("<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><p>{0}</p></body></html>", chapters[i]));
                }
                // The spine lists c0, c1, ... in turn, so the reading order is the argument order.
                Add(zip, "OEBPS/content.opf", string.Format("<?xml version=\"1.0\"?><package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\"><manifest>{0}</manifest><spine>{1}</spine></package>", items, spine));
            }
            return path;
        }

        private static void Add(ZipArchive zip, string name, string text)
        {
            // StreamWriter on a stream writes UTF-8 without a byte-order mark, and disposing it
            // closes the entry.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
        }

        public static string DocxText(string path)
        {
            using (var doc = WordprocessingDocument.Open(path, false))
            {
                // Reads body paragraphs only, one per line. Headers and footers are not read;
                // AllText covers those.
                return string.Join("\n", doc.MainDocumentPart.Document.Body.Descendants<W.Paragraph>().Select(p => p.InnerText));
            }
        }

        /// <summary>
        /// Every text in the package's parts, headers included.
        /// </summary>
        public static string AllText(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                // Reads entries whose names end in "ml" (.xml, .xhtml, .html); .rels and .opf
                // entries are skipped.
                return string.Join("\n", zip.Entries.Where(e => e.Name.EndsWith("ml")).Select(e => new StreamReader(e.Open()).ReadToEnd()));
            }
        }
    }
}
