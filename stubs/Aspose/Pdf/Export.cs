// Stand-in for Aspose.Pdf's HTML and EPUB saving (paid, not served): each page becomes its text
// lines. HTML: one file with a section per page and "<name>_files/style.css" beside it (written
// last). EPUB: a zip with the stored mimetype first, container.xml, content.opf, nav and one
// XHTML per page.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace Aspose.Pdf
{
    public partial class Document
    {
        private const string Css = "body { font-family: sans-serif; }\n.page { margin: 1em 0; padding: 1em; border-bottom: 1px solid #ccc; }\np { margin: 0.2em 0; }\n";

        private static string Body(Page page)
        {
            return string.Concat(page.TextLines().Select(l => "<p>" + WebUtility.HtmlEncode(l) + "</p>\n"));
        }

        private void SaveHtml(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), name + "_files");
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\" />\n<title>")
                .Append(WebUtility.HtmlEncode(name)).Append("</title>\n<link rel=\"stylesheet\" href=\"")
                .Append(Uri.EscapeDataString(name)).Append("_files/style.css\" />\n</head>\n<body>\n");
            foreach (var page in Pages) html.Append("<div class=\"page\">\n").Append(Body(page)).Append("</div>\n");
            html.Append("</body>\n</html>\n");
            File.WriteAllText(path, html.ToString(), new UTF8Encoding(false));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "style.css"), Css);
        }

        private void SaveEpub(string path)
        {
            var title = WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(path));
            var pages = Pages.ToList();
            using (var zip = new ZipOutputStream(File.Create(path)) { UseZip64 = UseZip64.Off })
            {
                var mime = Encoding.ASCII.GetBytes("application/epub+zip");
                var crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
                crc.Update(mime);
                zip.PutNextEntry(new ZipEntry("mimetype") { CompressionMethod = CompressionMethod.Stored, Size = mime.Length, Crc = crc.Value });
                zip.Write(mime, 0, mime.Length);
                Add(zip, "META-INF/container.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">\n<rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles>\n</container>\n");
                Add(zip, "OEBPS/style.css", Css);
                var items = new StringBuilder();
                var spine = new StringBuilder();
                var nav = new StringBuilder();
                for (int i = 1; i <= pages.Count; i++)
                {
                    Add(zip, "OEBPS/page" + i + ".xhtml", Xhtml("Page " + i, "<div class=\"page\">\n" + Body(pages[i - 1]) + "</div>\n"));
                    items.Append("<item id=\"page" + i + "\" href=\"page" + i + ".xhtml\" media-type=\"application/xhtml+xml\"/>\n");
                    spine.Append("<itemref idref=\"page" + i + "\"/>\n");
                    nav.Append("<li><a href=\"page" + i + ".xhtml\">Page " + i + "</a></li>\n");
                }
                Add(zip, "OEBPS/nav.xhtml", Xhtml(title, "<nav epub:type=\"toc\" id=\"toc\"><ol>\n" + (pages.Count == 0 ? "<li><a href=\"nav.xhtml\">" + title + "</a></li>\n" : nav.ToString()) + "</ol></nav>\n"));
                Add(zip, "OEBPS/content.opf", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"uid\">\n<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n"
                    + "<dc:identifier id=\"uid\">urn:uuid:" + Guid.NewGuid() + "</dc:identifier>\n<dc:title>" + title + "</dc:title>\n<dc:language>en</dc:language>\n"
                    + "<meta property=\"dcterms:modified\">" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "</meta>\n</metadata>\n<manifest>\n"
                    + "<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>\n<item id=\"css\" href=\"style.css\" media-type=\"text/css\"/>\n"
                    + items + "</manifest>\n<spine>\n" + (pages.Count == 0 ? "<itemref idref=\"nav\"/>\n" : spine.ToString()) + "</spine>\n</package>\n");
            }
        }

        private static string Xhtml(string title, string body)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE html>\n<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\">\n<head><title>"
                + title + "</title><link rel=\"stylesheet\" type=\"text/css\" href=\"style.css\"/></head>\n<body>\n" + body + "</body>\n</html>\n";
        }

        private static void Add(ZipOutputStream zip, string name, string text)
        {
            var bytes = new UTF8Encoding(false).GetBytes(text);
            zip.PutNextEntry(new ZipEntry(name));
            zip.Write(bytes, 0, bytes.Length);
        }
    }
}
