// Plain stand-in for Aspose.CAD (paid, not served; no served package reads DWG): Image.Load only
// checks the DWG header ("AC10" and a version number, e.g. "AC1032"), and Save writes one PDF page
// of the rasterization page size in the background colour with a line naming the drawing file
// (PDFsharp). The drawing itself is not rendered.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.CAD.ImageOptions;
using PdfSharp.Drawing;

namespace Aspose.CAD
{
    public class License
    {
        public void SetLicense(Stream stream)
        {
            throw new InvalidOperationException("licence refused");
        }
    }

    public sealed class Color
    {
        internal readonly System.Drawing.Color Value;

        private Color(System.Drawing.Color value)
        {
            Value = value;
        }

        public static Color White => new Color(System.Drawing.Color.White);
    }

    public class Image : IDisposable
    {
        private readonly string _path;

        private Image(string path)
        {
            _path = path;
        }

        public static Image Load(string filePath)
        {
            var head = new byte[6];
            using (var fs = File.OpenRead(filePath)) fs.Read(head, 0, head.Length);
            if (!Regex.IsMatch(Encoding.ASCII.GetString(head), "^AC10[0-9]{2}$"))
            {
                throw new InvalidDataException("Not a DWG drawing: " + filePath);
            }
            return new Image(filePath);
        }

        public void Save(string filePath, PdfOptions options)
        {
            var o = options.VectorRasterizationOptions;
            var pdf = new OfficePdf();
            var g = pdf.AddPage(o.PageWidth, o.PageHeight);
            var c = (o.BackgroundColor ?? Color.White).Value;
            g.DrawRectangle(new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B)), 0, 0, o.PageWidth, o.PageHeight);
            pdf.Text("Drawing: " + Path.GetFileName(_path), OfficePdf.Font(24), 72, 72);
            using (var fs = File.Create(filePath)) pdf.Save(fs);
        }

        public void Dispose() { }
    }
}

namespace Aspose.CAD.ImageOptions
{
    public class CadRasterizationOptions
    {
        public Color BackgroundColor { get; set; }
        public float PageWidth { get; set; }
        public float PageHeight { get; set; }
    }

    public class PdfOptions
    {
        public CadRasterizationOptions VectorRasterizationOptions { get; set; }
    }
}
