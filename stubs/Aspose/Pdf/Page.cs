// Stand-in for Aspose.Pdf (paid, not served): Page and what hangs off it (page info, paragraphs,
// images, stamps), the text absorber and the page editor. Changes are kept on the page and drawn
// with PDFsharp when the document is written; text and images are read with PdfPig.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using UglyToad.PdfPig.Content;

namespace Aspose.Pdf
{
    public class Rectangle
    {
        public Rectangle(double llx, double lly, double urx, double ury)
        {
            LLX = llx; LLY = lly; URX = urx; URY = ury;
        }

        public double LLX { get; }
        public double LLY { get; }
        public double URX { get; }
        public double URY { get; }
    }

    public class MarginInfo
    {
        public double Left { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
    }

    public class PageInfo
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public MarginInfo Margin { get; set; } = new MarginInfo();
    }

    public class Image
    {
        public Stream ImageStream { get; set; }
    }

    public class Paragraphs
    {
        internal readonly List<Image> Items = new List<Image>();

        public void Add(Image image)
        {
            Items.Add(image);
        }
    }

    public class OperatorCollection
    {
        internal OperatorCollection(int count)
        {
            Count = count;
        }

        public int Count { get; }
    }

    public class TextStamp
    {
        public TextStamp(string value)
        {
            Value = value;
        }

        internal string Value { get; }
        public double RotateAngle { get; set; }
        public double Opacity { get; set; } = 1;
    }

    public class XImage
    {
        private readonly IPdfImage _image;

        internal XImage(IPdfImage image)
        {
            _image = image;
        }

        public void Save(Stream stream, ImageFormat format)
        {
            using (var bmp = Decode(_image)) bmp.Save(stream, format);
        }

        // PNG when PdfPig can decode the samples, otherwise the raw bytes (JPEG).
        internal static Bitmap Decode(IPdfImage image)
        {
            byte[] data;
            if (!image.TryGetPng(out data)) data = image.RawMemory.ToArray();
            using (var ms = new MemoryStream(data))
            using (var src = new Bitmap(ms))
            {
                return new Bitmap(src);
            }
        }
    }

    public class XImageCollection : IEnumerable<XImage>
    {
        private readonly List<XImage> _images;

        internal XImageCollection(IEnumerable<XImage> images)
        {
            _images = images.ToList();
        }

        public IEnumerator<XImage> GetEnumerator()
        {
            return _images.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Resources
    {
        private readonly Page _page;

        internal Resources(Page page)
        {
            _page = page;
        }

        public XImageCollection Images
        {
            get { return new XImageCollection(_page.PigPage().GetImages().Select(x => new XImage(x))); }
        }
    }

    public sealed class Page : IDisposable
    {
        internal readonly Document.Source Src;
        internal readonly int Index;
        private readonly int _rotate0;
        private readonly List<TextStamp> _stamps = new List<TextStamp>();
        private double _width = 595, _height = 842;
        private bool _resized;

        internal Page(Document.Source src, int index)
        {
            Src = src;
            Index = index;
            Paragraphs = new Paragraphs();
            PageInfo = new PageInfo();
            if (src != null)
            {
                var p = src.Doc.Pages[index];
                _width = p.MediaBox.Width;
                _height = p.MediaBox.Height;
                _rotate0 = ((p.Rotate % 360) + 360) % 360;
            }
            Rotation = _rotate0;
        }

        public PageInfo PageInfo { get; private set; }
        public Paragraphs Paragraphs { get; private set; }
        /// <summary>
        /// Null until set in this stub, unlike Aspose, which gives the page's crop box.
        /// </summary>
        public Rectangle CropBox { get; set; }
        internal int Rotation { get; set; }

        internal double Width
        {
            get { return _width; }
        }

        internal double Height
        {
            get { return _height; }
        }

        // Nothing was drawn onto the page since it was read.
        internal bool Plain
        {
            get { return Src != null && _stamps.Count == 0 && Paragraphs.Items.Count == 0; }
        }

        internal bool Pristine
        {
            get { return Plain && !_resized && CropBox == null && Rotation == _rotate0; }
        }

        // Number of operators in the page's content stream(s).
        public OperatorCollection Contents
        {
            get
            {
                return new OperatorCollection(Src == null ? 0
                    : PdfSharp.Pdf.Content.ContentReader.ReadContent(Src.Doc.Pages[Index]).Count);
            }
        }

        public Resources Resources
        {
            get { return new Resources(this); }
        }

        public void SetPageSize(double width, double height)
        {
            _width = width;
            _height = height;
            _resized = true;
        }

        public void AddStamp(TextStamp stamp)
        {
            _stamps.Add(stamp);
        }

        public void Accept(Text.TextAbsorber absorber)
        {
            absorber.Text = string.Join(Environment.NewLine, TextLines());
        }

        public void FreeMemory() { }

        public void Dispose() { }

        internal Page Copy()
        {
            var copy = new Page(Src, Index) { CropBox = CropBox, Rotation = Rotation, _width = _width, _height = _height, _resized = _resized };
            copy.PageInfo = new PageInfo
            {
                Width = PageInfo.Width, Height = PageInfo.Height,
                Margin = new MarginInfo { Left = PageInfo.Margin.Left, Right = PageInfo.Margin.Right, Top = PageInfo.Margin.Top, Bottom = PageInfo.Margin.Bottom }
            };
            copy.Paragraphs.Items.AddRange(Paragraphs.Items);
            copy._stamps.AddRange(_stamps);
            return copy;
        }

        // PdfPig's reading of the page; a page with drawn changes is written out alone first.
        internal UglyToad.PdfPig.Content.Page PigPage()
        {
            if (Plain) return Src.Pig.GetPage(Index + 1);
            return UglyToad.PdfPig.PdfDocument.Open(Document.Write(new[] { this }, false)).GetPage(1);
        }

        // The page's text lines, top-down, runs left to right, in any text direction (rotated
        // pages, slanted watermarks). Letters in drawing order make runs; runs on one baseline
        // make a line, tab-separated; lines of the main direction come first.
        internal List<string> TextLines()
        {
            var runs = new List<Run>();
            Run run = null;
            Letter prev = null;
            foreach (var l in PigPage().Letters)
            {
                var size = l.PointSize > 0 ? l.PointSize : 10;
                if (run != null)
                {
                    double ax = l.StartBaseLine.X - prev.EndBaseLine.X, ay = l.StartBaseLine.Y - prev.EndBaseLine.Y;
                    double along = ax * run.Dx + ay * run.Dy, across = ay * run.Dx - ax * run.Dy;
                    if (Math.Abs(across) < size * 0.3 && along > -size * 0.5 && along < size * 1.5)
                    {
                        if (along > size * 0.15) run.Text.Append(' ');
                        run.Add(l);
                        prev = l;
                        continue;
                    }
                }
                runs.Add(run = new Run(l));
                prev = l;
            }
            var lines = new List<List<Run>>();
            foreach (var r in runs.Where(r => r.Text.ToString().Trim().Length > 0))
            {
                var line = lines.FirstOrDefault(x => x[0].Dx * r.Dx + x[0].Dy * r.Dy > 0.99 && Math.Abs(x[0].Up - r.Up) < r.Size * 0.5);
                if (line == null) lines.Add(line = new List<Run>());
                line.Add(r);
            }
            return lines.GroupBy(x => Math.Round(Math.Atan2(x[0].Dy, x[0].Dx) * 180 / Math.PI))
                .OrderByDescending(g => g.Sum(x => x.Sum(r => r.Text.Length)))
                .SelectMany(g => g.OrderByDescending(x => x[0].Up))
                .Select(x => string.Join("\t", x.OrderBy(r => r.Along).Select(r => System.Text.RegularExpressions.Regex.Replace(r.Text.ToString(), @"\s+", " ").Trim())))
                .ToList();
        }

        private sealed class Run
        {
            internal readonly System.Text.StringBuilder Text = new System.Text.StringBuilder();
            internal double Dx = 1, Dy, Size, Up, Along;
            private readonly Letter _first;
            private bool _directed;

            internal Run(Letter l)
            {
                _first = l;
                Size = l.PointSize > 0 ? l.PointSize : 10;
                Add(l);
            }

            // The direction comes from the first letter with a width; Up and Along place the run.
            internal void Add(Letter l)
            {
                Text.Append(l.Value);
                double x = l.EndBaseLine.X - l.StartBaseLine.X, y = l.EndBaseLine.Y - l.StartBaseLine.Y, len = Math.Sqrt(x * x + y * y);
                if (!_directed && len > 0.01)
                {
                    Dx = x / len;
                    Dy = y / len;
                    _directed = true;
                }
                Up = _first.StartBaseLine.Y * Dx - _first.StartBaseLine.X * Dy;
                Along = _first.StartBaseLine.X * Dx + _first.StartBaseLine.Y * Dy;
            }
        }

        // Applies this page's changes to its copy in the document being written.
        internal void WriteTo(PdfSharp.Pdf.PdfPage p)
        {
            if (Src == null || _resized)
            {
                p.MediaBox = new PdfSharp.Pdf.PdfRectangle(new XPoint(0, 0), new XPoint(_width, _height));
            }
            if (CropBox != null)
            {
                p.CropBox = new PdfSharp.Pdf.PdfRectangle(new XPoint(CropBox.LLX, CropBox.LLY), new XPoint(CropBox.URX, CropBox.URY));
            }
            p.Rotate = 0;
            if (Paragraphs.Items.Count > 0 || _stamps.Count > 0)
            {
                using (var g = XGraphics.FromPdfPage(p, XGraphicsPdfPageOptions.Append))
                {
                    var m = PageInfo.Margin;
                    foreach (var image in Paragraphs.Items)
                    {
                        using (var xi = LoadImage(image.ImageStream))
                        {
                            g.DrawImage(xi, m.Left, m.Top, _width - m.Left - m.Right, _height - m.Top - m.Bottom);
                        }
                    }
                    foreach (var s in _stamps) DrawStamp(g, s);
                }
            }
            p.Rotate = Rotation;
        }

        private void DrawStamp(XGraphics g, TextStamp s)
        {
            AsposeFonts.Ensure();
            var options = new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode);
            var probe = new XFont("Arial", 10, XFontStyleEx.Regular, options);
            var width = g.MeasureString(s.Value, probe).Width;
            var size = Math.Max(8, 10 * 0.6 * Math.Sqrt(_width * _width + _height * _height) / Math.Max(1, width));
            var font = new XFont("Arial", Math.Min(size, _height * 0.3), XFontStyleEx.Regular, options);
            var alpha = (int)Math.Round(Math.Max(0, Math.Min(1, s.Opacity)) * 255);
            var state = g.Save();
            g.TranslateTransform(_width / 2, _height / 2);
            g.RotateTransform(-s.RotateAngle);
            g.DrawString(s.Value, font, new XSolidBrush(XColor.FromArgb(alpha, 128, 128, 128)), 0, 0, XStringFormats.Center);
            g.Restore(state);
        }

        private static PdfSharp.Drawing.XImage LoadImage(Stream stream)
        {
            var ms = new MemoryStream();
            if (stream.CanSeek) stream.Position = 0;
            stream.CopyTo(ms);
            try
            {
                ms.Position = 0;
                return PdfSharp.Drawing.XImage.FromStream(ms);
            }
            catch (Exception)
            {
                // Formats PDFsharp cannot read (GIF, TIFF) go through System.Drawing as PNG.
                ms.Position = 0;
                var png = new MemoryStream();
                using (var bmp = new Bitmap(ms)) bmp.Save(png, ImageFormat.Png);
                png.Position = 0;
                return PdfSharp.Drawing.XImage.FromStream(png);
            }
        }
    }
}

namespace Aspose.Pdf.Text
{
    public class TextAbsorber
    {
        public string Text { get; internal set; } = "";
    }
}

namespace Aspose.Pdf.Facades
{
    public class PdfPageEditor : IDisposable
    {
        private Document _doc;

        public int[] ProcessPages { get; set; }
        public int Rotation { get; set; }

        public void BindPdf(Document document)
        {
            _doc = document;
        }

        public int GetPageRotation(int page)
        {
            return _doc.Pages[page].Rotation;
        }

        public void ApplyChanges()
        {
            foreach (var n in ProcessPages ?? Enumerable.Range(1, _doc.Pages.Count).ToArray())
            {
                _doc.Pages[n].Rotation = ((Rotation % 360) + 360) % 360;
            }
        }

        public void Save(string path)
        {
            _doc.Save(path);
        }

        public void Dispose() { }
    }
}
