// Stand-in for Aspose.Pdf.Devices (paid, not served): page-to-image devices. Rendering is plain:
// a white bitmap of the page size at the device resolution, with the page's images at their
// bounds and its letters at their positions and angles (read by PdfPig), saved with System.Drawing. EMF is
// written by hand as one stretched bitmap, since libgdiplus cannot record metafiles.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;

namespace Aspose.Pdf.Devices
{
    public class Resolution
    {
        public Resolution(int dpi)
        {
            X = dpi;
            Y = dpi;
        }

        public int X { get; }
        public int Y { get; }
    }

    public abstract class ImageDevice
    {
        private readonly ImageFormat _format;

        protected ImageDevice(Resolution resolution, ImageFormat format = null)
        {
            Resolution = resolution;
            _format = format;
        }

        public Resolution Resolution { get; }

        public virtual void Process(Page page, string outPath)
        {
            using (var bmp = Render(page)) Save(bmp, outPath);
        }

        internal virtual void Save(Bitmap bmp, string outPath)
        {
            bmp.Save(outPath, _format);
        }

        /// <summary>
        /// Only the page's images and letters are drawn, all letters in one generic sans-serif
        /// font; vector paths and fills are left out, unlike Aspose, which renders the full page
        /// content.
        /// </summary>
        internal Bitmap Render(Page page)
        {
            // PdfPig gives the page as shown, rotation applied.
            var pig = page.PigPage();
            double sx = Resolution.X / 72.0, sy = Resolution.Y / 72.0, height = pig.Height;
            var bmp = new Bitmap(Math.Max(1, (int)Math.Round(pig.Width * sx)), Math.Max(1, (int)Math.Round(height * sy)), PixelFormat.Format24bppRgb);
            bmp.SetResolution(Resolution.X, Resolution.Y);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                foreach (var image in pig.GetImages())
                {
                    try
                    {
                        using (var img = XImage.Decode(image))
                        {
                            var b = image.BoundingBox;
                            g.DrawImage(img, (float)(b.Left * sx), (float)((height - b.Top) * sy), (float)(b.Width * sx), (float)(b.Height * sy));
                        }
                    }
                    catch (Exception)
                    {
                        // An image System.Drawing cannot decode is left out.
                    }
                }
                lock (SolmeRen.Core.Tools.ImageWatermark.TextLock)
                {
                    var family = FontFamily.GenericSansSerif;
                    var ascent = (float)family.GetCellAscent(FontStyle.Regular) / family.GetEmHeight(FontStyle.Regular);
                    foreach (var l in pig.Letters)
                    {
                        if (string.IsNullOrWhiteSpace(l.Value)) continue;
                        var size = (float)(Math.Max(1, l.PointSize) * sy);
                        var rgb = l.Color != null ? l.Color.ToRGBValues() : (0.0, 0.0, 0.0);
                        using (var font = new Font(family, size, GraphicsUnit.Pixel))
                        using (var brush = new SolidBrush(Color.FromArgb((int)(rgb.Item1 * 255), (int)(rgb.Item2 * 255), (int)(rgb.Item3 * 255))))
                        {
                            var state = g.Save();
                            g.TranslateTransform((float)(l.StartBaseLine.X * sx), (float)((height - l.StartBaseLine.Y) * sy));
                            g.RotateTransform(-(float)(Math.Atan2(l.EndBaseLine.Y - l.StartBaseLine.Y, l.EndBaseLine.X - l.StartBaseLine.X) * 180 / Math.PI));
                            g.DrawString(l.Value, font, brush, 0, -size * ascent, StringFormat.GenericTypographic);
                            g.Restore(state);
                        }
                    }
                }
            }
            return bmp;
        }
    }

    public class PngDevice : ImageDevice
    {
        public PngDevice(Resolution resolution) : base(resolution, ImageFormat.Png) { }
    }

    public class JpegDevice : ImageDevice
    {
        public JpegDevice(Resolution resolution) : base(resolution, ImageFormat.Jpeg) { }
    }

    public class BmpDevice : ImageDevice
    {
        public BmpDevice(Resolution resolution) : base(resolution, ImageFormat.Bmp) { }
    }

    public class GifDevice : ImageDevice
    {
        public GifDevice(Resolution resolution) : base(resolution, ImageFormat.Gif) { }
    }

    public class EmfDevice : ImageDevice
    {
        public EmfDevice(Resolution resolution) : base(resolution) { }

        // EMR_HEADER, EMR_STRETCHDIBITS (24-bit bottom-up DIB), EMR_EOF.
        internal override void Save(Bitmap bmp, string outPath)
        {
            int w = bmp.Width, h = bmp.Height, stride = (w * 3 + 3) & ~3, bits = stride * h;
            const int headerSize = 108, dibRecord = 80 + 40, eofSize = 20;
            var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                using (var bw = new BinaryWriter(File.Create(outPath)))
                {
                    // EMR_HEADER
                    bw.Write(1); bw.Write(headerSize);
                    bw.Write(0); bw.Write(0); bw.Write(w - 1); bw.Write(h - 1);
                    bw.Write(0); bw.Write(0); bw.Write(w * 2540 / Resolution.X); bw.Write(h * 2540 / Resolution.Y);
                    bw.Write(0x464D4520); bw.Write(0x10000);
                    bw.Write(headerSize + dibRecord + bits + eofSize); bw.Write(3);
                    bw.Write((short)1); bw.Write((short)0);
                    bw.Write(0); bw.Write(0); bw.Write(0);
                    bw.Write(Resolution.X * 10); bw.Write(Resolution.Y * 10); bw.Write(254); bw.Write(254);
                    bw.Write(0); bw.Write(0); bw.Write(0);
                    bw.Write(254000); bw.Write(254000);
                    // EMR_STRETCHDIBITS
                    bw.Write(81); bw.Write(dibRecord + bits);
                    bw.Write(0); bw.Write(0); bw.Write(w - 1); bw.Write(h - 1);
                    bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(w); bw.Write(h);
                    bw.Write(80); bw.Write(40); bw.Write(dibRecord); bw.Write(bits);
                    bw.Write(0); bw.Write(0x00CC0020); bw.Write(w); bw.Write(h);
                    // BITMAPINFOHEADER
                    bw.Write(40); bw.Write(w); bw.Write(h); bw.Write((short)1); bw.Write((short)24);
                    bw.Write(0); bw.Write(bits); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);
                    var row = new byte[stride];
                    for (int y = h - 1; y >= 0; y--)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, w * 3);
                        bw.Write(row);
                    }
                    // EMR_EOF
                    bw.Write(14); bw.Write(eofSize); bw.Write(0); bw.Write(16); bw.Write(eofSize);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }
    }
}
