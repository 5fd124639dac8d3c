/*
 * Opens a document with the Aspose library that matches its extension and keeps it in one of the
 * public fields. It also offers static helpers for page counts, scanned-PDF detection and size
 * text. IsOpened stays false when the file is missing or the extension is not recognized. DWG and
 * EPUB files only set a flag and are not loaded. IsScannedPdf reads its thresholds and scanner
 * patterns from BnConfig, so BnConfig.SetBCL changes its outcome.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

namespace SolmeRen.Core
{
    public class AsposeFile : IDisposable
    {
        public Aspose.Pdf.Document PdfFile;
        public Aspose.Words.Document WordFile;
        public Aspose.Cells.Workbook ExcelFile;
        public Aspose.Slides.Presentation PptFile;
        public bool DwgFile;
        public bool EpubFile;
        public bool IsOpened;
        private BnLogger _bnLogger;
        private readonly string _filePath;

        public AsposeFile(string filesPath, string filepwd = "")
        {
            try
            {
                _bnLogger = new BnLogger();
             
                _filePath = filesPath;
                // A missing file is logged and the constructor returns with IsOpened false and
                // every document field null.
                if (!File.Exists(filesPath))
                {
                    _bnLogger.Err("File not exists");
                    return;
                }

                var ext = Path.GetExtension(filesPath);
                if (ext != null)
                {
                    // IsOpened is set before loading, so the default branch clears it for unknown
                    // extensions, and the catch clears it if a loader throws before rethrowing.
                    IsOpened = true;
                    // Lower-casing lets ".PDF" and ".pdf" take the same branch.
                    switch (ext.ToLower())
                    {
                        case ".docx":
                        case ".doc":
                            WordFile = new Aspose.Words.Document(filesPath);
                            break;
                        case ".xlsx":
                        case ".xls":
                            ExcelFile = new Aspose.Cells.Workbook(filesPath);
                            break;
                        case ".pdf":
                            // A null password is turned into an empty string before it is passed
                            // to the PDF constructor.
                            if (string.IsNullOrEmpty(filepwd))
                            {
                                filepwd = "";
                            }
                            PdfFile = new Aspose.Pdf.Document(filesPath, filepwd);
                            break;
                        case ".pptx":
                        case ".ppt":
                            PptFile = new Aspose.Slides.Presentation(filesPath);
                            break;
                        case ".dwg":
                            DwgFile = true;
                            break;
                        case ".epub":
                            EpubFile = true;
                            break;
                        default:
                            IsOpened = false;
                            break;
                    }
                }

            }
            catch (Exception)
            {
                IsOpened = false;
                throw;
            }
        }

        /// <summary>
        /// Samples the first min(pageCount, _scannedSmp) pages and averages their Contents counts
        /// with integer division. Example: 25 pages with _scannedSmp 10 gives a sample of 10; a
        /// total of 2000 gives 200, and 200 &lt; _scanned1 (300) returns true. A single-page file
        /// skips that test and uses _scanned2 only. Otherwise a Creator that matches any
        /// comma-separated pattern, case-insensitively, returns true. With zero pages the division
        /// throws and the catch returns false.
        /// </summary>
        public static bool IsScannedPdf(Aspose.Pdf.Document pdf)
        {
            bool ret = false;
            try
            {
                int pageCount = pdf.Pages.Count;
                int sample = pageCount > BnConfig._scannedSmp ? BnConfig._scannedSmp : pageCount;

                int contentCount = pdf.Pages.Take(sample).Sum(x => x.Contents.Count) / sample;
                if (contentCount < BnConfig._scanned1 && sample > 1)
                {
                    return true;
                }
                ret = contentCount < BnConfig._scanned2;

                if (pdf.Info == null || string.IsNullOrEmpty(pdf.Info.Creator))
                {
                    return ret;
                }
                if (BnConfig._scanners.Split(',').Any(pattern => Regex.IsMatch(pdf.Info.Creator, pattern, RegexOptions.IgnoreCase)))
                {
                    return true;
                }
                return ret;
            }
            catch
            {
                return ret;
            }
        }

        /// <summary>
        /// Returns the count as text, or an empty string for zero pages, an unlisted extension or
        /// any failure; isScannedPdf is set only on the PDF path.
        /// </summary>
        public static string GetPageCount(string fname, out bool isScannedPdf)
        {
            isScannedPdf = false;
            try
            {
                var pagecount = 0;
                var ext = Path.GetExtension(fname);
                if (ext != null)
                    switch (ext.ToLower())
                    {
                        case ".ppt":
                        case ".pptx":
                            {
                                var pre = new Aspose.Slides.Presentation(fname);

                                pagecount = pre.Slides.Count;
                                pre.Dispose();
                            }
                            break;
                        case ".pdf":
                            {

                                var pdf = new Aspose.Pdf.Document(fname);

                                pagecount = pdf.Pages.Count;
                                isScannedPdf = IsScannedPdf(pdf);

                                // FreeMemory runs before Dispose, the same order used in Dispose
                                // below.
                                pdf.FreeMemory();
                                pdf.Dispose();
                            }
                            break;
                        case ".doc":
                        case ".docx":
                            {
                                var word = new Aspose.Words.Document(fname);
                                pagecount = word.PageCount;
                                break;
                            }
                    }
                return pagecount == 0 ? string.Empty : pagecount.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Converts bytes to megabytes with one decimal, e.g. 3,670,016 bytes gives "3.5M"; the
        /// current culture sets the decimal separator, and any failure returns "".
        /// </summary>
        public static string GetFileSize(string fname)
        {
            try
            {
                var fi = new FileInfo(fname);

                var flen = fi.Length / 1024.0 / 1024.0;

                return string.Format("{0:F1}M", flen);
            }
            catch (Exception)
            {
                return "";
            }
        }

        public bool IsPdf()
        {
            return PdfFile != null;
        }

        /// <summary>
        /// Releases the PDF, workbook and presentation when they are present; each field is checked
        /// separately, so any mix of them is handled.
        /// </summary>
        public void Dispose()
        {

            if (PdfFile != null)
            {
                PdfFile.FreeMemory();
                PdfFile.Dispose();
            }
            if (ExcelFile != null)
            {
                ExcelFile.Dispose();
            }
            if (PptFile != null)
            {
                PptFile.Dispose();
            }

        }
    }
}
