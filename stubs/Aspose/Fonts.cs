// Stand-in support for the Aspose libraries (paid, not served): PDFsharp 6 needs a font resolver
// to draw text. It serves one regular face: Arial on Windows, DejaVu Sans elsewhere.
using System;
using System.IO;
using PdfSharp.Fonts;

namespace Aspose
{
    internal sealed class AsposeFonts : IFontResolver
    {
        private static readonly object Locker = new object();

        public static void Ensure()
        {
            lock (Locker)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new AsposeFonts();
                }
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo("Regular");
        }

        public byte[] GetFont(string faceName)
        {
            var windows = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf");
            return File.ReadAllBytes(File.Exists(windows) ? windows : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
        }
    }
}
