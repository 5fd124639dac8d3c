// Stand-in for Aspose.Words (paid, not served): a .docx (or a .doc holding Open XML) is read with
// DocumentFormat.OpenXml into sections of paragraph text and their headers. Save writes the
// original package back, with the paragraphs appended to headers put into header parts. PDF output
// is the paragraphs flowed onto A4 pages (PDFsharp); PageCount counts the same pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public class License
    {
        /// <summary>
        /// This stub refuses every licence, unlike Aspose.Words, which applies a valid licence and
        /// throws only on an invalid one.
        /// </summary>
        public void SetLicense(Stream stream)
        {
            throw new InvalidOperationException("licence refused");
        }
    }

    public enum SaveFormat { Pdf }

    public enum HeaderFooterType { HeaderPrimary, HeaderFirst, HeaderEven }

    public abstract class Node
    {
        protected Node(Document doc)
        {
            Document = doc;
        }

        public Document Document { get; }

        public abstract Node Clone(bool isCloneChildren);

        internal abstract string Text { get; }
    }

    public abstract class CompositeNode : Node
    {
        internal readonly List<Node> Children = new List<Node>();

        protected CompositeNode(Document doc) : base(doc) { }

        public Node AppendChild(Node newChild)
        {
            Children.Add(newChild);
            return newChild;
        }

        internal override string Text => string.Concat(Children.Select(c => c.Text));
    }

    public class Paragraph : CompositeNode
    {
        public Paragraph(Document doc) : base(doc) { }

        public override Node Clone(bool isCloneChildren)
        {
            var p = new Paragraph(Document);
            if (isCloneChildren) p.Children.AddRange(Children.Select(c => c.Clone(true)));
            return p;
        }
    }

    public class HeaderFooter : CompositeNode
    {
        internal string PartId;

        public HeaderFooter(Document doc, HeaderFooterType headerFooterType) : base(doc)
        {
            HeaderFooterType = headerFooterType;
        }

        public HeaderFooterType HeaderFooterType { get; }

        public override Node Clone(bool isCloneChildren)
        {
            var h = new HeaderFooter(Document, HeaderFooterType) { PartId = PartId };
            if (isCloneChildren) h.Children.AddRange(Children.Select(c => c.Clone(true)));
            return h;
        }
    }

    public class HeaderFooterCollection : IEnumerable<HeaderFooter>
    {
        private readonly List<HeaderFooter> _items = new List<HeaderFooter>();

        public HeaderFooter this[HeaderFooterType headerFooterType] => _items.FirstOrDefault(h => h.HeaderFooterType == headerFooterType);

        public void Add(HeaderFooter node)
        {
            _items.Add(node);
        }

        public IEnumerator<HeaderFooter> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Section
    {
        internal readonly List<string> Paragraphs = new List<string>();

        internal Section(Document doc)
        {
            Document = doc;
        }

        public Document Document { get; }

        public HeaderFooterCollection HeadersFooters { get; } = new HeaderFooterCollection();
    }

    public class Document
    {
        private const double PageWidth = 595.28, PageHeight = 841.89, Margin = 72, FontSize = 11, LineHeight = 14;
        private readonly byte[] _package;
        private readonly List<Section> _sections = new List<Section>();

        public Document(string fileName)
        {
            _package = File.ReadAllBytes(fileName);
            using (var ms = new MemoryStream(_package, false))
            using (var wd = WordprocessingDocument.Open(ms, false))
            {
                var main = wd.MainDocumentPart;
                var section = new Section(this);
                foreach (var p in main.Document.Body.Descendants<W.Paragraph>().Where(p => !p.Ancestors<W.Paragraph>().Any()))
                {
                    AddText(p, section.Paragraphs);
                    var props = p.ParagraphProperties?.SectionProperties;
                    if (props == null) continue;
                    ReadHeaders(props, section);
                    _sections.Add(section);
                    section = new Section(this);
                }
                var last = main.Document.Body.GetFirstChild<W.SectionProperties>();
                if (last != null) ReadHeaders(last, section);
                _sections.Add(section);
            }
        }

        public IEnumerable<Section> Sections => _sections;

        public int PageCount => Layout().Count;

        /// <summary>
        /// The package is always written as it was read, whatever the extension, unlike
        /// Aspose.Words, which picks the output format from the file name's extension.
        /// </summary>
        public void Save(string fileName)
        {
            File.WriteAllBytes(fileName, Package());
        }

        /// <summary>
        /// The options are ignored, so compliance, font embedding, compression and JPEG quality
        /// leave the output unchanged, unlike Aspose.Words, which applies them. Headers, text
        /// appended to them included, are left out of the PDF, which Aspose.Words draws on each
        /// page.
        /// </summary>
        public void Save(Stream stream, Saving.PdfSaveOptions saveOptions)
        {
            var pdf = new OfficePdf();
            var font = OfficePdf.Font(FontSize);
            foreach (var page in Layout())
            {
                pdf.AddPage(PageWidth, PageHeight);
                for (int i = 0; i < page.Count; i++) pdf.Text(page[i], font, Margin, Margin + i * LineHeight);
            }
            pdf.Save(stream);
        }

        private static void AddText(W.Paragraph p, List<string> paragraphs)
        {
            if (p.ParagraphProperties?.PageBreakBefore != null) paragraphs.Add("\f");
            var sb = new StringBuilder();
            var broke = false;
            foreach (var e in p.Descendants())
            {
                if (e is W.Text t) sb.Append(t.Text);
                else if (e is W.TabChar) sb.Append('\t');
                else if (e is W.Break b)
                {
                    if (b.Type == null || b.Type.Value != W.BreakValues.Page)
                    {
                        sb.Append('\n');
                        continue;
                    }
                    if (sb.Length > 0) paragraphs.Add(sb.ToString());
                    sb.Clear();
                    paragraphs.Add("\f");
                    broke = true;
                }
            }
            if (sb.Length > 0 || !broke) paragraphs.Add(sb.ToString());
        }

        private void ReadHeaders(W.SectionProperties props, Section section)
        {
            foreach (var r in props.Elements<W.HeaderReference>())
            {
                var type = r.Type == null || r.Type.Value == W.HeaderFooterValues.Default ? HeaderFooterType.HeaderPrimary
                    : r.Type.Value == W.HeaderFooterValues.First ? HeaderFooterType.HeaderFirst : HeaderFooterType.HeaderEven;
                section.HeadersFooters.Add(new HeaderFooter(this, type) { PartId = r.Id });
            }
        }

        /// <summary>Pages of lines: sections start new pages, "\f" is a page break.</summary>
        private List<List<string>> Layout()
        {
            var font = OfficePdf.Font(FontSize);
            int perPage = (int)((PageHeight - 2 * Margin) / LineHeight);
            var pages = new List<List<string>> { new List<string>() };
            for (int s = 0; s < _sections.Count; s++)
            {
                if (s > 0) pages.Add(new List<string>());
                foreach (var para in _sections[s].Paragraphs)
                {
                    if (para == "\f")
                    {
                        pages.Add(new List<string>());
                        continue;
                    }
                    foreach (var line in para.Split('\n').SelectMany(l => OfficePdf.Wrap(l, font, PageWidth - 2 * Margin)))
                    {
                        if (pages[pages.Count - 1].Count >= perPage) pages.Add(new List<string>());
                        pages[pages.Count - 1].Add(line);
                    }
                }
            }
            return pages;
        }

        private byte[] Package()
        {
            if (!_sections.Any(s => s.HeadersFooters.Any(h => h.Children.Count > 0))) return _package;
            using (var ms = new MemoryStream())
            {
                ms.Write(_package, 0, _package.Length);
                using (var wd = WordprocessingDocument.Open(ms, true))
                {
                    var main = wd.MainDocumentPart;
                    var body = main.Document.Body;
                    var props = body.Descendants<W.SectionProperties>().ToList();
                    if (props.Count < _sections.Count)
                    {
                        props.Add(new W.SectionProperties());
                        body.Append(props[props.Count - 1]);
                    }
                    for (int i = 0; i < _sections.Count; i++)
                    {
                        foreach (var h in _sections[i].HeadersFooters.Where(h => h.Children.Count > 0))
                        {
                            // Every header child, a Shape too, becomes a centred grey paragraph of
                            // its text at 24 pt (FontSize is in half-points), unlike Aspose.Words,
                            // which writes a shape with its own fill, rotation and position.
                            var paras = h.Children.Select(n => new W.Paragraph(
                                new W.ParagraphProperties(new W.Justification { Val = W.JustificationValues.Center }),
                                new W.Run(new W.RunProperties(new W.Color { Val = "A0A0A0" }, new W.FontSize { Val = "48" }),
                                    new W.Text(OfficePdf.Clean(n.Text)))));
                            if (h.PartId != null)
                            {
                                ((HeaderPart)main.GetPartById(h.PartId)).Header.Append(paras);
                                continue;
                            }
                            var part = main.AddNewPart<HeaderPart>();
                            part.Header = new W.Header(paras);
                            var type = h.HeaderFooterType == HeaderFooterType.HeaderFirst ? W.HeaderFooterValues.First
                                : h.HeaderFooterType == HeaderFooterType.HeaderEven ? W.HeaderFooterValues.Even : W.HeaderFooterValues.Default;
                            props[i].InsertAt(new W.HeaderReference { Type = type, Id = main.GetIdOfPart(part) }, 0);
                        }
                    }
                }
                return ms.ToArray();
            }
        }
    }
}

namespace Aspose.Words.Saving
{
    public enum PdfCompliance { Pdf15 }

    public enum PdfFontEmbeddingMode { EmbedAll }

    public enum PdfImageCompression { Jpeg }

    public enum PdfTextCompression { None }

    public class PdfSaveOptions
    {
        public int JpegQuality { get; set; }
        public PdfCompliance Compliance { get; set; }
        public bool CreateNoteHyperlinks { get; set; }
        public bool ExportDocumentStructure { get; set; }
        public PdfFontEmbeddingMode FontEmbeddingMode { get; set; }
        public PdfImageCompression ImageCompression { get; set; }
        public PdfTextCompression TextCompression { get; set; }
        public SaveFormat SaveFormat { get; set; }
    }
}

namespace Aspose.Words.Drawing
{
    public enum ShapeType { TextPlainText }

    public enum RelativeHorizontalPosition { Page }

    public enum RelativeVerticalPosition { Page }

    public enum WrapType { None }

    public enum VerticalAlignment { Center }

    public enum HorizontalAlignment { Center }

    public class TextPath
    {
        public string Text { get; set; } = "";
        public string FontFamily { get; set; }
    }

    public class Fill
    {
        public System.Drawing.Color Color { get; set; }
    }

    public class Shape : Node
    {
        public Shape(Document doc, ShapeType shapeType) : base(doc) { }

        public TextPath TextPath { get; private set; } = new TextPath();
        public Fill Fill { get; private set; } = new Fill();
        public double Width { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public System.Drawing.Color StrokeColor { get; set; }
        public RelativeHorizontalPosition RelativeHorizontalPosition { get; set; }
        public RelativeVerticalPosition RelativeVerticalPosition { get; set; }
        public WrapType WrapType { get; set; }
        public bool BehindText { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }

        public override Node Clone(bool isCloneChildren)
        {
            var s = (Shape)MemberwiseClone();
            s.TextPath = new TextPath { Text = TextPath.Text, FontFamily = TextPath.FontFamily };
            s.Fill = new Fill { Color = Fill.Color };
            return s;
        }

        internal override string Text => TextPath.Text;
    }
}
