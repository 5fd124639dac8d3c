// Stand-in for Aspose.Slides (paid, not served): a presentation is its slide size and a list of
// slides, each a list of text shapes (position, size, rotation, text), read and written as .pptx
// (a .ppt path holds the same Open XML) through DocumentFormat.OpenXml. PDF output is one page per
// slide, of the slide size, with each shape's text at its place (PDFsharp).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Aspose.Slides
{
    public class License
    {
        /// <summary>
        /// This stub refuses every licence, unlike Aspose.Slides, which applies a valid licence and
        /// throws only on an invalid one.
        /// </summary>
        public void SetLicense(Stream stream)
        {
            throw new InvalidOperationException("licence refused");
        }
    }

    public enum SlideSizeScaleType { DoNotScale }

    public enum ShapeType { Rectangle }

    public class SlideSize
    {
        public SizeF Size { get; private set; } = new SizeF(720, 540);

        public void SetSize(float width, float height, SlideSizeScaleType scaleType)
        {
            Size = new SizeF(width, height);
        }
    }

    public class TextFrame
    {
        public string Text { get; set; } = "";
    }

    public interface IAutoShape
    {
        TextFrame TextFrame { get; }
        float Rotation { set; }
    }

    public class AutoShape : IAutoShape
    {
        internal float X, Y, Width, Height, FontSize = 18;

        public TextFrame TextFrame { get; private set; } = new TextFrame();
        public float Rotation { get; set; }

        internal AutoShape Clone()
        {
            var s = (AutoShape)MemberwiseClone();
            s.TextFrame = new TextFrame { Text = TextFrame.Text };
            return s;
        }
    }

    public class ShapeCollection : IEnumerable<IAutoShape>
    {
        internal readonly List<AutoShape> Items = new List<AutoShape>();

        public IAutoShape AddAutoShape(ShapeType shapeType, float x, float y, float width, float height)
        {
            var shape = new AutoShape { X = x, Y = y, Width = width, Height = height };
            Items.Add(shape);
            return shape;
        }

        public void Clear()
        {
            Items.Clear();
        }

        public IEnumerator<IAutoShape> GetEnumerator() => Items.Cast<IAutoShape>().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface ISlide
    {
        ShapeCollection Shapes { get; }
    }

    public class Slide : ISlide
    {
        public ShapeCollection Shapes { get; } = new ShapeCollection();
    }

    public interface IMasterSlide
    {
    }

    public class MasterSlide : IMasterSlide
    {
        /// <summary>
        /// Shapes added to a master are never written or drawn here, unlike Aspose.Slides, where a
        /// master's shapes show on the slides that use it.
        /// </summary>
        public ShapeCollection Shapes { get; } = new ShapeCollection();
    }

    public class LayoutSlide { }

    public class SlideCollection : IEnumerable<ISlide>
    {
        private readonly List<Slide> _items = new List<Slide>();

        public int Count => _items.Count;

        public ISlide this[int index] => _items[index];

        public void RemoveAt(int index)
        {
            _items.RemoveAt(index);
        }

        internal void Clear()
        {
            _items.Clear();
        }

        public ISlide AddClone(ISlide sourceSlide)
        {
            var slide = new Slide();
            slide.Shapes.Items.AddRange(((Slide)sourceSlide).Shapes.Items.Select(s => s.Clone()));
            _items.Add(slide);
            return slide;
        }

        /// <summary>
        /// The layout argument is ignored and the slide starts with no shapes, unlike
        /// Aspose.Slides, which bases the new slide on the given layout.
        /// </summary>
        public ISlide InsertEmptySlide(int index, LayoutSlide layout)
        {
            var slide = new Slide();
            _items.Insert(index, slide);
            return slide;
        }

        public IEnumerator<ISlide> GetEnumerator() => _items.Cast<ISlide>().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Presentation : IDisposable
    {
        private const float Emu = 12700;

        /// <summary>A new presentation has one empty slide, like the library's.</summary>
        public Presentation()
        {
            Slides.InsertEmptySlide(0, LayoutSlides[0]);
        }

        public Presentation(string file) : this(new MemoryStream(File.ReadAllBytes(file), false)) { }

        public Presentation(Stream stream)
        {
            var ms = new MemoryStream();
            if (stream.CanSeek) stream.Position = 0;
            stream.CopyTo(ms);
            ms.Position = 0;
            using (var pd = PresentationDocument.Open(ms, false))
            {
                var part = pd.PresentationPart;
                var size = part.Presentation.SlideSize;
                if (size != null) SlideSize.SetSize(size.Cx / Emu, size.Cy / Emu, SlideSizeScaleType.DoNotScale);
                foreach (var id in part.Presentation.SlideIdList?.Elements<P.SlideId>() ?? Enumerable.Empty<P.SlideId>())
                {
                    var slide = Slides.InsertEmptySlide(Slides.Count, LayoutSlides[0]);
                    // Only p:sp shapes are read, so pictures, tables and charts are dropped, which
                    // Aspose.Slides keeps.
                    foreach (var sp in ((SlidePart)part.GetPartById(id.RelationshipId)).Slide.Descendants<P.Shape>())
                    {
                        var xfrm = sp.ShapeProperties?.Transform2D;
                        int n = slide.Shapes.Items.Count;
                        var shape = xfrm?.Offset != null && xfrm.Extents != null
                            ? (AutoShape)slide.Shapes.AddAutoShape(ShapeType.Rectangle, xfrm.Offset.X / Emu, xfrm.Offset.Y / Emu, xfrm.Extents.Cx / Emu, xfrm.Extents.Cy / Emu)
                            : (AutoShape)slide.Shapes.AddAutoShape(ShapeType.Rectangle, 36, 36 + 60 * n, SlideSize.Size.Width - 72, 50);
                        shape.Rotation = (xfrm?.Rotation?.Value ?? 0) / 60000f;
                        var paras = sp.TextBody?.Elements<A.Paragraph>() ?? Enumerable.Empty<A.Paragraph>();
                        shape.TextFrame.Text = string.Join("\n", paras.Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text))));
                        var fontSize = sp.Descendants<A.RunProperties>().FirstOrDefault(r => r.FontSize != null)?.FontSize.Value;
                        if (fontSize != null) shape.FontSize = fontSize.Value / 100f;
                    }
                }
            }
        }

        public SlideSize SlideSize { get; } = new SlideSize();
        public SlideCollection Slides { get; } = new SlideCollection();
        public List<IMasterSlide> Masters { get; } = new List<IMasterSlide> { new MasterSlide() };
        public List<LayoutSlide> LayoutSlides { get; } = new List<LayoutSlide> { new LayoutSlide() };

        public void Save(string fname, Export.SaveFormat format)
        {
            using (var fs = File.Create(fname)) Save(fs, Enumerable.Range(1, Slides.Count).ToArray(), format);
        }

        /// <summary>Slide numbers are 1-based.</summary>
        public void Save(Stream stream, int[] slides, Export.SaveFormat format)
        {
            var chosen = slides.Select(n => (Slide)Slides[n - 1]).ToList();
            if (format == Export.SaveFormat.Pptx)
            {
                Write(stream, chosen);
                return;
            }
            var pdf = new OfficePdf();
            foreach (var slide in chosen)
            {
                pdf.AddPage(SlideSize.Size.Width, SlideSize.Size.Height);
                foreach (var shape in slide.Shapes.Items)
                {
                    var font = OfficePdf.Font(shape.FontSize);
                    var lines = shape.TextFrame.Text.Split('\n').SelectMany(l => OfficePdf.Wrap(l, font, Math.Max(shape.Width - 8, 20))).ToList();
                    for (int i = 0; i < lines.Count; i++) pdf.Text(lines[i], font, shape.X + 4, shape.Y + 4 + i * shape.FontSize * 1.2);
                }
            }
            pdf.Save(stream);
        }

        /// <summary>Releases the slides, as the library frees a disposed presentation.</summary>
        public void Dispose()
        {
            Slides.Clear();
        }

        internal void Write(Stream output, IEnumerable<Slide> slides)
        {
            const string ns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
            const string tree = "<p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>{0}</p:spTree></p:cSld>";
            using (var ms = new MemoryStream())
            {
                using (var pd = PresentationDocument.Create(ms, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
                {
                    var part = pd.AddPresentationPart();
                    var master = part.AddNewPart<SlideMasterPart>("rId1");
                    var layout = master.AddNewPart<SlideLayoutPart>("rId1");
                    layout.AddPart(master, "rId1");
                    var theme = master.AddNewPart<ThemePart>("rId2");
                    part.AddPart(theme, "rId2");
                    Feed(theme, Theme);
                    Feed(master, "<p:sldMaster " + ns + ">" + string.Format(tree, "") + "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/><p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>");
                    Feed(layout, "<p:sldLayout " + ns + " type=\"blank\">" + string.Format(tree, "") + "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
                    var ids = new StringBuilder();
                    int n = 0;
                    foreach (var slide in slides)
                    {
                        var rid = "rId" + (n + 3);
                        var sp = part.AddNewPart<SlidePart>(rid);
                        sp.AddPart(layout, "rId1");
                        Feed(sp, "<p:sld " + ns + ">" + string.Format(tree, string.Concat(slide.Shapes.Items.Select(ShapeXml))) + "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
                        ids.AppendFormat("<p:sldId id=\"{0}\" r:id=\"{1}\"/>", 256 + n++, rid);
                    }
                    Feed(part, string.Format("<p:presentation {0}><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>{1}<p:sldSz cx=\"{2}\" cy=\"{3}\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>",
                        ns, n == 0 ? "" : "<p:sldIdLst>" + ids + "</p:sldIdLst>", ToEmu(SlideSize.Size.Width), ToEmu(SlideSize.Size.Height)));
                }
                ms.WriteTo(output);
            }
        }

        private static long ToEmu(float points) => Math.Min(51206400, Math.Max(914400, (long)(points * Emu)));

        private static string ShapeXml(AutoShape s, int index)
        {
            var paras = s.TextFrame.Text.Split('\n').Select(l => string.Format("<a:p><a:r><a:rPr lang=\"en-US\" sz=\"{0}\"/><a:t>{1}</a:t></a:r></a:p>",
                (int)(s.FontSize * 100), SecurityElement.Escape(OfficePdf.Clean(l))));
            return string.Format("<p:sp><p:nvSpPr><p:cNvPr id=\"{0}\" name=\"Shape {0}\"/><p:cNvSpPr/><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm rot=\"{1}\"><a:off x=\"{2}\" y=\"{3}\"/><a:ext cx=\"{4}\" cy=\"{5}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr><p:txBody><a:bodyPr wrap=\"square\"/><a:lstStyle/>{6}</p:txBody></p:sp>",
                index + 2, (int)(s.Rotation * 60000), (long)(s.X * Emu), (long)(s.Y * Emu), (long)(Math.Max(0, s.Width) * Emu), (long)(Math.Max(0, s.Height) * Emu), string.Concat(paras));
        }

        private static void Feed(OpenXmlPart part, string xml)
        {
            using (var s = new MemoryStream(Encoding.UTF8.GetBytes(xml))) part.FeedData(s);
        }

        private static string Theme
        {
            get
            {
                string Repeat(string x) => x + x + x;
                var colors = string.Concat(new[] { "dk1:000000", "lt1:FFFFFF", "dk2:44546A", "lt2:E7E6E6", "accent1:4472C4", "accent2:ED7D31", "accent3:A5A5A5", "accent4:FFC000", "accent5:5B9BD5", "accent6:70AD47", "hlink:0563C1", "folHlink:954F72" }
                    .Select(c => c.Split(':')).Select(c => string.Format("<a:{0}><a:srgbClr val=\"{1}\"/></a:{0}>", c[0], c[1])));
                const string font = "<a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
                const string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
                return "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Office\"><a:themeElements><a:clrScheme name=\"Office\">" + colors
                    + "</a:clrScheme><a:fontScheme name=\"Office\"><a:majorFont>" + font + "</a:majorFont><a:minorFont>" + font + "</a:minorFont></a:fontScheme><a:fmtScheme name=\"Office\"><a:fillStyleLst>"
                    + Repeat(fill) + "</a:fillStyleLst><a:lnStyleLst>" + Repeat("<a:ln>" + fill + "</a:ln>") + "</a:lnStyleLst><a:effectStyleLst>" + Repeat("<a:effectStyle><a:effectLst/></a:effectStyle>")
                    + "</a:effectStyleLst><a:bgFillStyleLst>" + Repeat(fill) + "</a:bgFillStyleLst></a:fmtScheme></a:themeElements></a:theme>";
            }
        }
    }
}

namespace Aspose.Slides.Export
{
    public enum SaveFormat { Pptx, Pdf }
}
