/*
 * Base class for the converters: it sets up the working folders, opens the input through
 * AsposeFile and passes it to one virtual ConvertFrom hook chosen by file kind, reporting progress
 * through ProcessUpdater events. Subclasses override only the hooks for the formats they accept,
 * and the others do nothing. It also zips and uploads log files on a background task when a
 * configuration flag allows it.
 */
using Aspose.Cells;
using Aspose.CAD;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;
using SolmeRen.Core.Entity;

namespace SolmeRen.Core.Tools
{
    internal class SolmeRen : ProcessUpdater, IDisposable
    {
        public SolmeRen()
        {
            _bnLogger = new BnLogger();
            var appDir = "";
            try
            {
                // If the appdata variable is missing, GetEnvironmentVariable returns null and
                // Path.Combine throws, so the application's base directory is used instead.
                appDir = Path.Combine(Environment.GetEnvironmentVariable("appdata"), "PrireVel PDF Convert Pro");
            }
            catch (Exception)
            {
                appDir = AppDomain.CurrentDomain.BaseDirectory;
            }

            TempFolder =  Path.Combine(appDir, "tmp");
            CommonFolder = Path.Combine(appDir, "Common");
            // Only TempFolder is created here; CommonFolder is not.
            if (!Directory.Exists(TempFolder))
                Directory.CreateDirectory(TempFolder);
        }

        protected string TempFolder;
        protected string CommonFolder;
        protected AsposeFile InputAsposeFile;

        protected BnLogger _bnLogger;

        public virtual void Convert(ConvertOption option)
        {
            
            try
            {
                // Progress reports 20 when work starts, -1 on failure (with the exception when
                // there is one) and 100 at the end.
                OnProcessUpdatedEvent(20, null, false);
                InputAsposeFile = new AsposeFile(option.InputFile,option.FilePwd );
                if (!InputAsposeFile.IsOpened)
                {
                    _bnLogger.Warn("Failed to convert");
                    OnProcessUpdatedEvent(-1, null, false);
                    return;
                }
                // The first kind that matches wins, in this order: Word, Excel, presentation, PDF,
                // DWG, EPUB. DWG and EPUB are only flags, so their hooks receive just the option.
                if (InputAsposeFile.WordFile != null)
                {
                    ConvertFromWord(InputAsposeFile.WordFile, option);
                    _bnLogger.Info("ConvertFromWord End");
                }
                else if (InputAsposeFile.ExcelFile != null)
                {
                    ConvertFromExcel(InputAsposeFile.ExcelFile, option);
                    _bnLogger.Info("ConvertFromExcel End");
                }
                else if (InputAsposeFile.PptFile != null)
                {
                    ConvertFromPpt(InputAsposeFile.PptFile, option);
                    _bnLogger.Info("ConvertFromPpt End");
                }
                else if (InputAsposeFile.PdfFile != null)
                {
                    ConvertFromPdf(InputAsposeFile.PdfFile, option);
                    _bnLogger.Info("ConvertFromPdf End");
                }
                else if(InputAsposeFile.DwgFile)
                {
                    ConvertFromDwg(option);
                    _bnLogger.Info("ConvertFromDwg End");
                }
                else if(InputAsposeFile.EpubFile)
                {
                    ConvertFromEpub(option);
                    _bnLogger.Info("ConvertFromEpub End");
                }

                // Reached even when no kind matched, so an input that opens but fits no branch
                // still reports 100.
                OnProcessUpdatedEvent(100, null, false);
            }
            catch (Exception ex)
            {
                OnProcessUpdatedEvent(-1, ex, false);
            }
        }
        protected virtual void ConvertFromImage(ConvertOption option)
        {
        }
        protected virtual void ConvertFromPdf(Aspose.Pdf.Document pdfFile, ConvertOption option)
        {
        }
        protected virtual void ConvertFromPpt(Aspose.Slides.Presentation pptFile, ConvertOption option)
        {
        }
        protected virtual void ConvertFromExcel(Aspose.Cells.Workbook excelFile,ConvertOption  option)
        {
        }
        protected virtual void ConvertFromWord(Aspose.Words.Document wordFile, ConvertOption option)
        {
        }
        protected virtual void ConvertFromDwg(ConvertOption option)
        {
        }
        protected virtual void ConvertFromEpub(ConvertOption option)
        {
        }
        protected void MakeSureDir(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        /// <summary>
        /// Releases the opened input when Convert got far enough to create it.
        /// </summary>
        public virtual void Dispose()
        {
            if (InputAsposeFile != null)
                InputAsposeFile.Dispose();
        }

        /// <summary>
        /// Deletes the file if it is present and swallows any exception, so a cleanup failure does
        /// not interrupt a conversion.
        /// </summary>
        protected void CleanUp(string f)
        {
            try{
                if(File.Exists(f)) File.Delete (f);
            }catch(Exception){}
        }


        protected void UploadLogFiles(List<string> files, ConvertOption option,string w)
        {
            try
            {
                // Flag 0 disables uploads, flag 1 uploads only for options that are not user ones,
                // and any other value always uploads.
                if (BnConfig._logFileFlag == 0) return;
                else if (BnConfig._logFileFlag == 1 &&  option.IsUser)
                    return;
                // The upload runs on a background task so the caller does not wait for the
                // network; the surrounding catch only covers starting that task.
                Task.Factory.StartNew(() =>
                {
                    doUpload(files, option, w);
                });
            }
            catch { }
        }

        private void doUpload(List<string> files, ConvertOption option,string w)
        {
            string zippedFile = "";
            try
            {
                // The identifier sent is option.UserInfo.Mac with w appended.
                NameValueCollection kvs = new NameValueCollection {
					{"Mac",string.Format ("{0}{1}",option.UserInfo .Mac,w)},
				}
                   ;

                zippedFile = ZipFile(files);
                WebUtils.HttpPostData(string.Format("{0}{1}", WebUtils.ocrApiBaseUrl, "OCR/LogFile"), zippedFile, kvs, 300000, "ocrfile");
            }
            finally
            {
                // The temporary zip is removed whether or not the post succeeds. If zipping
                // failed, zippedFile is still empty and nothing is deleted.
                if (File.Exists(zippedFile))
                    File.Delete(zippedFile);
            }
        }


        private string ZipFile(IEnumerable<string> toZipfiles)
        {
            // A UTC timestamp plus a GUID keeps zip names distinct across calls.
            var fileName = string.Format("{0}{1:N}.zip", DateTime.UtcNow.ToString("yyMMddHHmmss"), Guid.NewGuid());
            var toCreateFile = Path.Combine(TempFolder, fileName);
            using (FileStream fsOut = File.Create(toCreateFile))
            {
                using (ZipOutputStream zipStream = new ZipOutputStream(fsOut))
                {
                    foreach (var file in toZipfiles)
                    {
                        using (FileStream fsIn = File.OpenRead(file))
                        {
                            // Each entry is stored under its bare file name, with no folder path.
                            var fileZipEntry = new ZipEntry(Path.GetFileName(file)) { DateTime = DateTime.Now };
                            zipStream.PutNextEntry(fileZipEntry);
                            byte[] buffer = new byte[0x800];
                            int rsize = 0;
                            // A read of 0 marks the end of the file; the final Write of 0 bytes
                            // adds nothing.
                            do
                            {
                                rsize = fsIn.Read(buffer, 0, buffer.Length);
                                zipStream.Write(buffer, 0, rsize);
                            } while (rsize > 0);
                        }
                    }
                }
            }
            // The caller owns the returned file; doUpload deletes it in its finally block.
            return toCreateFile;
        }

    }
}
