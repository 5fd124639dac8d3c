using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// The trial watermark of image output: the trial text drawn across the image.
    /// </summary>
    internal static class ImageWatermark
    {
        // libgdiplus is not safe for text on several threads, so all System.Drawing text takes this lock.
        internal static readonly object TextLock = new object();

        /// <summary>
        /// Returns the image with the text on it, as PNG.
        /// </summary>
        public static Stream AddTextToImg(Image image)
        {
            using (var marked = Draw(image))
            {
                var stream = new MemoryStream();
                marked.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return stream;
            }
        }

        /// <summary>
        /// Draws the text on the image file at path, which keeps its format. The image is read
        /// from a copy in tempFolder, so the file itself can be written.
        /// </summary>
        public static void WaterMarkText(string path, string tempFolder)
        {
            var copy = Path.Combine(tempFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(path));
            File.Copy(path, copy);
            try
            {
                using (var image = Image.FromFile(copy))
                using (var marked = Draw(image))
                {
                    marked.Save(path, image.RawFormat);
                }
            }
            finally
            {
                File.Delete(copy);
            }
        }

        private static Bitmap Draw(Image image)
        {
            var marked = new Bitmap(image.Width, image.Height);
            lock (TextLock)
            {
                using (var g = Graphics.FromImage(marked))
                using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(image.Width / 12f, 8f), GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Color.FromArgb(128, Color.Gray)))
                {
                    g.DrawImage(image, 0, 0, image.Width, image.Height);
                    var size = g.MeasureString(bnWaterMark.TrialText, font);
                    g.TranslateTransform(image.Width / 2f, image.Height / 2f);
                    g.RotateTransform(-40);
                    g.DrawString(bnWaterMark.TrialText, font, brush, -size.Width / 2, -size.Height / 2);
                }
            }
            return marked;
        }
    }
}
