/*
 * Builds PDF files with Aspose.Pdf and reports progress through the inherited
 * OnProcessUpdatedEvent, where 100 means done and -1 means failure. Merge copies selected pages
 * from several PDFs, opened with optional passwords, into one document, while ImageToPdf makes one
 * page per image file. Both branch on MergeOptions.IsUser and BnConfig._noWMFlag: user output is
 * saved unchanged, otherwise the result is either watermarked or cut to the page list from
 * GetSelectedPageNumbers. The constructor prepares the temp folder handed to the watermark step,
 * and a logger records skipped files and completion.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Aspose.Pdf;
using SolmeRen.Core.Entity;
using SolmeRen.Core.Tools;
using Document = Aspose.Pdf.Document;
using Image = Aspose.Pdf.Image;
using Rectangle = Aspose.Pdf.Rectangle;

namespace SolmeRen.Core
{
    internal sealed class BnPdfUtils : ProcessUpdater
    {
        /// <summary>
        /// Scratch folder under the roaming AppData application directory, or under the application
        /// base directory; passed to the PDF watermark step.
        /// </summary>
        protected string TempFolder;
        private readonly BnLogger _bnLogger;

        public BnPdfUtils()
        {
            _bnLogger = new BnLogger();
            var appdata = "";
            // Path.Combine throws ArgumentNullException when the appdata variable is unset, which
            // lands in the catch and switches to the application's base directory.
            try
            {
                appdata =
                    Path.Combine(Environment.GetEnvironmentVariable("appdata"), "PrireVel PDF Convert Pro");
            }
            catch (Exception)
            {
                appdata = AppDomain.CurrentDomain.BaseDirectory;
            }
            TempFolder = Path.Combine(appdata, @"tmp");
            if (!Directory.Exists(TempFolder))
            {
                Directory.CreateDirectory(TempFolder);
            }
        }

        /// <summary>
        /// Merges o.InputFiles in list order into one PDF at o.OutPath. Null or empty input does
        /// nothing beyond the first 20% event; a file that fails to open or select pages is logged
        /// and skipped; any other exception is reported as -1 with the exception.
        /// </summary>
        public void Merge(MergeOptions o)
        {
            try
            {
                OnProcessUpdatedEvent(20.0, null);
                if (o.InputFiles != null && o.InputFiles.Count != 0)
                {
                    var document = new Document();
                    double progress = 20.0;
                    // The 70 points between 20 and 90 are shared equally: with 4 files each adds
                    // 17.5, reporting 37, 55, 72 and 90 after the int cast, and the finally block
                    // advances it even for a failed file.
                    double step = 70.0 / o.InputFiles.Count;
                    foreach (var mergeFile in o.InputFiles)
                    {
                        try
                        {
                            var source = new Document(mergeFile.Input, mergeFile.Pwd);
                            // Page numbers from GetSelectedPageNumbers index the Aspose page
                            // collection, which is 1-based, so they must start at 1.
                            GetSelectedPageNumbers(mergeFile.PageRange, source.Pages.Count, o.IsUser)
                                .ForEach(x => document.Pages.Add(source.Pages[x]));
                        }
                        catch (Exception ex)
                        {
                            _bnLogger.Warn(string.Format("Failed to merge file:{0}|{1}", mergeFile.Input, ex.ToString()));
                        }
                        finally
                        {
                            progress += step;
                            OnProcessUpdatedEvent((int)progress, null, false);
                        }
                    }
                    // When every file failed or selected no pages, nothing is written, yet 100 is
                    // still reported below.
                    if (document.Pages.Count > 0)
                    {
                        if (o.IsUser)
                        {
                            document.Save(o.OutPath);
                        }
                        else
                        {
                            // Unless the flag is set, non-user output goes to
                            // PdfWatermark.WatermarkTxt with the trial text and o.OutPath, and
                            // Merge makes no Save call of its own in that branch.
                            if (!BnConfig._noWMFlag)
                            {
                                PdfWatermark.WatermarkTxt(
                                document,
                                bnWaterMark.TrialText,
                                o.OutPath,
                                TempFolder,
                                true);
                            }
                            else
                            {
                                // With the flag set, only pages numbered by GetSelectedPageNumbers
                                // for an empty range and the non-user flag are copied into a fresh
                                // document and saved, so this output may hold fewer pages than the
                                // merge.
                                var indexList = GetSelectedPageNumbers("", document.Pages.Count, o.IsUser);
                                var docfree = new Document();
                                indexList.ForEach(x => docfree.Pages.Add(document.Pages[x]));
                                docfree.Save(o.OutPath);
                                docfree.FreeMemory();
                                docfree.Dispose();
                            }
                        }
                        document.FreeMemory();
                        document.Dispose();
                    }
                    OnProcessUpdatedEvent(100.0, null);
                    _bnLogger.Info("Merge End");
                }
            }
            catch (Exception ex)
            {
                OnProcessUpdatedEvent(-1.0, ex);
            }
        }

        /// <summary>
        /// Makes one PDF page per input image, sized to the image's pixel width and height with
        /// zero margins and a matching crop box, and saves to o.OutPath. Progress goes from 10
        /// straight to 100; an empty input list reports -1 with no exception, and any error reports
        /// -1 with it.
        /// </summary>
        public void ImageToPdf(MergeOptions o)
        {
            try
            {
                var document = new Document();
                var inNames = o.InputFiles.Select(x => x.Input).ToArray();
                var j = 0;
                OnProcessUpdatedEvent(10, null);

                var bytes = new MemoryStream();
                // Used only in the non-user, watermark-off branch to stop after this many images.
                int count = GetSelectedPageNumbers("", inNames.Length, o.IsUser).Count;

                for (var i = 0; i < inNames.Length; i++)
                {
                    var page = document.Pages.Add();
                    // Reads the whole file into memory; the byte array feeds both the page's image
                    // stream and a Bitmap used for size and watermarking.
                    var fs = new FileStream(inNames[i], FileMode.Open, FileAccess.Read);
                    var imgbyte = new byte[fs.Length];
                    fs.Read(imgbyte, 0, imgbyte.Length);
                    bytes = new MemoryStream(imgbyte);
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();
                    var im = new Bitmap(new MemoryStream(imgbyte));
                    page.PageInfo.Margin.Bottom = 0;
                    page.PageInfo.Margin.Top = 0;
                    page.PageInfo.Margin.Left = 0;
                    page.PageInfo.Margin.Right = 0;
                    page.SetPageSize(im.Width, im.Height);
                    page.CropBox = new Rectangle(0, 0, im.Width, im.Height);
                    var pimage = new Image();
                    page.Paragraphs.Add(pimage);
                    j++;
                    var isBreak = false;
                    // User runs embed the original bytes; watermark runs embed
                    // ImageWatermark.AddTextToImg's stream and fall back to the original bytes if
                    // that throws; watermark-off runs embed the original but stop once j reaches
                    // count, e.g. count 3 with 5 images gives a 3-page PDF.
                    if (o.IsUser)
                    {
                        pimage.ImageStream = bytes;
                    }
                    else
                    {
                        if (!BnConfig._noWMFlag)
                        {
                            try
                            {
                                pimage.ImageStream = ImageWatermark.AddTextToImg(im);
                            }
                            catch
                            {
                                pimage.ImageStream = bytes;
                            }
                        }
                        else
                        {
                            pimage.ImageStream = bytes;
                            if (j >= count)
                            {
                                isBreak = true;
                            }
                        }
                    }
                    im.Dispose();
                    page.FreeMemory();
                    // The break comes after disposing the Bitmap and freeing the page, so the last
                    // included page is finished like the others.
                    if (isBreak)
                    {
                        break;
                    }
                }
                // j counts pages added, so it is 0 only when there were no input files.
                if (j > 0)
                {
                    document.Save(o.OutPath);
                    bytes.Close();
                    bytes.Dispose();
                    document.FreeMemory();
                    document.Dispose();
                    OnProcessUpdatedEvent(100, null);
                    _bnLogger.Info("ImageToPdf End");
                }
                else
                {
                    //No Page Settings
                    OnProcessUpdatedEvent(-1, null);
                }
                
            }
            catch (Exception ex)
            {
                OnProcessUpdatedEvent(-1, ex);
            }
        }
    }
}
