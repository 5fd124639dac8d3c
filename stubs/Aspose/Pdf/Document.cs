// Stand-in for Aspose.Pdf (paid, not served): the Document, page collection and save members that
// src/ calls. A document is a list of pages; each page points at a page of an opened PDF (read by
// PDFsharp in import mode) plus its own changes. Save imports the pages into a new PDFsharp
// document, applies the changes and writes it unencrypted. Text and images come from PdfPig.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf
{
    public enum SaveFormat { Pdf, Doc, DocX, Html, Pptx, Epub, Excel }

    public class ExcelSaveOptions
    {
        public bool UniformWorksheets { get; set; }
        public bool MinimizeTheNumberOfWorksheets { get; set; }
    }

    public class License
    {
        public void SetLicense(Stream stream)
        {
            // Every licence is refused in this stub, unlike Aspose, which applies a valid licence
            // read from the stream.
            throw new InvalidOperationException("licence refused");
        }
    }

    public class DocumentInfo
    {
        /// <summary>
        /// A Creator set here is not written by Save, which copies the first source file's info
        /// instead, unlike Aspose, which saves the value set.
        /// </summary>
        public string Creator { get; set; }
    }

    public partial class Document : IDisposable
    {
        private readonly Source _origin;
        private bool _optimize;

        public Document()
        {
            Pages = new PageCollection();
            Info = new DocumentInfo();
        }

        public Document(string path) : this(File.ReadAllBytes(path), "") { }

        public Document(string path, string password) : this(File.ReadAllBytes(path), password) { }

        public Document(Stream stream) : this(ReadAll(stream), "") { }

        private Document(byte[] bytes, string password) : this()
        {
            _origin = new Source(bytes, password);
            Info.Creator = _origin.Doc.Info.Creator;
            for (int i = 0; i < _origin.Doc.PageCount; i++) Pages.Add(new Page(_origin, i));
        }

        public PageCollection Pages { get; }

        public DocumentInfo Info { get; }

        public PageInfo PageInfo
        {
            get
            {
                // A new object is built on each read, so changes made to it are not kept, unlike
                // Aspose.
                var first = Pages.Count > 0 ? Pages[1] : null;
                return new PageInfo { Width = first != null ? first.Width : 595, Height = first != null ? first.Height : 842 };
            }
        }

        public void Decrypt()
        {
            // Saved files are always written without encryption.
        }

        public void OptimizeResources()
        {
            _optimize = true;
        }

        public void FreeMemory() { }

        public void Dispose() { }

        public void Save(string path)
        {
            using (var fs = File.Create(path)) Save(fs);
        }

        public void Save(Stream output)
        {
            var bytes = Write(Pages, _optimize);
            if (_optimize && IsPristine() && !_origin.Encrypted && _origin.Bytes.Length < bytes.Length)
            {
                bytes = _origin.Bytes;
            }
            output.Write(bytes, 0, bytes.Length);
        }

        public void Save(string path, SaveFormat format)
        {
            switch (format)
            {
                case SaveFormat.Pdf: Save(path); break;
                case SaveFormat.Html: SaveHtml(path); break;
                case SaveFormat.Epub: SaveEpub(path); break;
                default:
                    using (var fs = File.Create(path)) PdfExport.Save(this, fs, format);
                    break;
            }
        }

        public void Save(string path, ExcelSaveOptions options)
        {
            using (var fs = File.Create(path)) Save(fs, options);
        }

        /// <summary>
        /// The options are ignored in this stub, unlike Aspose, which applies them to the workbook
        /// it writes.
        /// </summary>
        public void Save(Stream output, ExcelSaveOptions options)
        {
            PdfExport.Save(this, output, SaveFormat.Excel);
        }

        private bool IsPristine()
        {
            return _origin != null && Pages.Count == _origin.Doc.PageCount
                && Pages.Select((p, i) => p.Src == _origin && p.Index == i && p.Pristine).All(x => x);
        }

        private static byte[] ReadAll(Stream stream)
        {
            if (stream.CanSeek) stream.Position = 0;
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        // Builds a PDF from pages: imported source pages or new pages, then each page's changes.
        internal static byte[] Write(IEnumerable<Page> pages, bool optimize)
        {
            var pdf = new PdfSharp.Pdf.PdfDocument();
            var info = pages.Select(p => p.Src).FirstOrDefault(s => s != null);
            if (info != null)
            {
                pdf.Info.Title = info.Doc.Info.Title;
                pdf.Info.Author = info.Doc.Info.Author;
                pdf.Info.Subject = info.Doc.Info.Subject;
                pdf.Info.Creator = info.Doc.Info.Creator;
            }
            foreach (var page in pages)
            {
                page.WriteTo(page.Src != null ? pdf.AddPage(page.Src.Doc.Pages[page.Index]) : pdf.AddPage());
            }
            if (optimize)
            {
                pdf.Options.FlateEncodeMode = PdfSharp.Pdf.PdfFlateEncodeMode.BestCompression;
                pdf.Options.CompressContentStreams = true;
                foreach (var d in pdf.Internals.GetAllObjects().OfType<PdfSharp.Pdf.PdfDictionary>())
                {
                    if (d.Stream != null && !d.Stream.IsFiltered()) d.Stream.Zip();
                }
            }
            var ms = new MemoryStream();
            pdf.Save(ms, false);
            return ms.ToArray();
        }

        // One opened PDF: its bytes, PDFsharp's import-mode reading of it, and PdfPig's reading.
        internal sealed class Source
        {
            internal readonly byte[] Bytes;
            internal readonly PdfSharp.Pdf.PdfDocument Doc;
            private UglyToad.PdfPig.PdfDocument _pig;
            private bool _encrypted;

            internal Source(byte[] bytes, string password)
            {
                Bytes = bytes;
                Doc = PdfReader.Open(new MemoryStream(bytes), password ?? "", PdfDocumentOpenMode.Import);
            }

            // The file has an /Encrypt entry (known once PdfPig has tried to read it).
            internal bool Encrypted
            {
                get { return Pig != null && _encrypted; }
            }

            internal UglyToad.PdfPig.PdfDocument Pig
            {
                get
                {
                    lock (this)
                    {
                        if (_pig != null) return _pig;
                        try
                        {
                            _pig = UglyToad.PdfPig.PdfDocument.Open(Bytes);
                            _encrypted = _pig.IsEncrypted;
                        }
                        catch (Exception e)
                        {
                            _encrypted = e is UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException;
                        }
                        if (_pig == null || _encrypted)
                        {
                            // PdfPig reads a plain copy written by PDFsharp, which holds the password.
                            _pig = UglyToad.PdfPig.PdfDocument.Open(Write(Enumerable.Range(0, Doc.PageCount).Select(i => new Page(this, i)).ToList(), false));
                        }
                        return _pig;
                    }
                }
            }
        }
    }

    public class PageCollection : IEnumerable<Page>
    {
        private readonly List<Page> _pages = new List<Page>();

        public int Count
        {
            get { return _pages.Count; }
        }

        public Page this[int number]
        {
            get { return _pages[number - 1]; }
        }

        public Page Add()
        {
            var page = new Page(null, 0);
            _pages.Add(page);
            return page;
        }

        public Page Add(Page page)
        {
            var copy = page.Copy();
            _pages.Add(copy);
            return copy;
        }

        public void Add(PageCollection pages)
        {
            foreach (var page in pages.ToList()) Add(page);
        }

        public void Delete(int[] numbers)
        {
            foreach (var n in numbers.Distinct().OrderByDescending(x => x)) _pages.RemoveAt(n - 1);
        }

        public IEnumerator<Page> GetEnumerator()
        {
            return _pages.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
