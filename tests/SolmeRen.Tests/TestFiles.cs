using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SolmeRen.Core;
using SolmeRen.Core.Entity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolmeRen.Tests
{
    /// <summary>
    /// Input files made for the tests, and the program's own way of running a conversion.
    /// </summary>
    internal static class TestFiles
    {
        public static string Folder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "solmeren-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A PDF with one page a text (its lines drawn apart), optionally opened only with a user password.
        /// </summary>
        public static string Pdf(string path, string userPassword, params string[] pageTexts)
        {
            Aspose.AsposeFonts.Ensure();
            using (var doc = new PdfDocument())
            {
                foreach (var text in pageTexts)
                {
                    using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
                    {
                        var lines = text.Split('\n');
                        for (var i = 0; i < lines.Length; i++)
                        {
                            gfx.DrawString(lines[i], new XFont("Arial", 20), XBrushes.Black, new XPoint(60, 100 + 4 * i));
                        }
                    }
                }
                if (userPassword != null)
                {
                    doc.SecuritySettings.UserPassword = userPassword;
                }
                doc.Save(path);
            }
            return path;
        }

        public static string Image(string path, int width, int height, ImageFormat format)
        {
            using (var bmp = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.SteelBlue);
                    g.FillEllipse(Brushes.Orange, 5, 5, width - 10, height - 10);
                }
                bmp.Save(path, format);
            }
            return path;
        }

        /// <summary>
        /// A one-page PDF that shows the given images.
        /// </summary>
        public static string PdfWithImages(string path, params string[] images)
        {
            using (var doc = new PdfDocument())
            {
                using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
                {
                    for (var i = 0; i < images.Length; i++)
                    {
                        gfx.DrawImage(XImage.FromFile(images[i]), 50, 50 + 150 * i, 200, 100);
                    }
                }
                doc.Save(path);
            }
            return path;
        }

        /// <summary>
        /// The text of each page, read by PdfPig.
        /// </summary>
        public static List<string> PageTexts(string path)
        {
            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(path))
            {
                return pdf.GetPages().Select(p => p.Text).ToList();
            }
        }

        /// <summary>
        /// Runs a conversion as the program does, and returns every progress value it reported.
        /// </summary>
        public static List<double> Convert(ConvertOption option)
        {
            var progress = new List<double>();
            using (var converter = BnConvertFactory.Get(option))
            {
                converter.ProcessUpdatedEvent += (s, p, e) => progress.Add(p);
                converter.Convert(option);
            }
            return progress;
        }

        public static ConvertOption Option(string input, string output, string action = "", bool isUser = true)
        {
            return new ConvertOption { InputFile = input, OutPath = output, action = action, IsUser = isUser, UserInfo = new UserInfoModel(), Mode = 1 };
        }
    }
}
