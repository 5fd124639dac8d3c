/*
 * Converts a PDF into a Word or Excel file through a remote OCR pipeline. Convert wraps
 * ConvertFromPdfOcr: it reports progress 5 first, and on any exception it logs and reports -1 with
 * the exception, so failures never reach the caller. The input may first be cut into a temporary
 * PDF. Its page count is posted to create a task, and the returned id is pushed to OCRBus and
 * polled until an item arrives. A Ready item already holds a result URL. A Done item makes this
 * class call the OCR service itself with the item's FreeAuth. The result is downloaded with
 * retries and a server fallback, watermarked for non-users, and the temporary PDF is deleted in
 * finally.
 */
using Aspose.Pdf;
using SolmeRen.Core.Entity;
using SolmeRen.Core.Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Text;

namespace SolmeRen.Core
{
    class Bnocr : SolmeRen.Core.Tools.SolmeRen
    {
        /// <summary>
        /// Read once from the ocrServiceUrl app setting, with a fallback when the key is absent.
        /// ProcessOcrDocument appends the options to it as a query string.
        /// </summary>
        internal static string OcrServiceUrl = System.Configuration.ConfigurationManager.AppSettings["ocrServiceUrl"] ?? "https://www.ocrwebservice.com/restservices/processDocument";
        private string ocrPdfUrl = "";
        private int waitInterval = 5;
        private int maxRetry = 120;

        /// <summary>
        /// Error boundary for the OCR path: exceptions become a -1 progress event carrying the
        /// exception, after being logged with their full text.
        /// </summary>
        public override void Convert(ConvertOption o)
        {
            try
            {
                OnProcessUpdatedEvent(5, null, false);
                ConvertFromPdfOcr(o);
            }
            catch (Exception e)
            {
                _bnLogger.Err(string.Format("OCR Failed:{0}", e.ToString()));
                OnProcessUpdatedEvent(-1, e, false);
            }
        }

        /// <summary>
        /// True only when the user's ocrLevel is 0 or less and either _ocrMode is 1, or _ocrMode is
        /// 3 with at most 25 pages. For example, mode 3 with 30 pages returns false whatever the
        /// level. When true, the task-creation post gets an empty file path instead of inFile.
        /// </summary>
        private bool IsDirectOcr(ConvertOption option,int pagecount)
        {
            if ((BnConfig._ocrMode == 1) || (BnConfig._ocrMode == 3 && pagecount <= 25))
            {
                return option.UserInfo.ocrLevel <= 0;
            }
            else
            {
                return false;
            }
        }

        private void ConvertFromPdfOcr(ConvertOption option)
        {
            string inFile = option.InputFile;
            // The Guid "N" format gives 32 hex digits without hyphens, so concurrent conversions
            // in the same TempFolder get distinct names. The file is removed in finally even if it
            // was never created.
            string tmpPdf = Path.Combine(TempFolder, string.Format("temp{0:N}_.pdf",Guid.NewGuid()));
            try
            {
                // A split is made when a page range is given, when the caller is not a user, or
                // when the OCR level is 0 or less. In every other case the original file is sent
                // as is.
                if (!string.IsNullOrEmpty(option.PageRange) || (option.IsUser ==false) || option.UserInfo.ocrLevel <= 0)
                {
                    inFile = tmpPdf;

                    MakeSureDir(TempFolder);
                    string pageRange = option.PageRange;
                    // An OCR level of 0 or less replaces any requested range with the first
                    // _freeOCRPages pages. For example, a value of 3 gives "1-3" even if the
                    // caller asked for other pages.
                    if(option.UserInfo.ocrLevel<=0)
                    {
                        pageRange = string.Format("1-{0}", BnConfig._freeOCRPages);
                    }
                    using (SplitConvert pdfSplit = new SplitConvert())
                    {
                        ConvertOption subopt = new ConvertOption
                        {
                            InputFile = option.InputFile,
                            OutPath = tmpPdf,
                            IsUser = true,
                            UserInfo = option.UserInfo,
                            PageRange = pageRange,
                            NoWM = true
                        };
                        // Messages raised by the split are forwarded through this instance's own
                        // OnPopMessageEvent.
                        pdfSplit.PopMessageEvent += OnPopMessageEvent;
                        pdfSplit.Convert(subopt);
                    }
                }

                int pageCount = 0;
                // Counts pages in whichever file will be sent, so after a split this is the size
                // of the selected range, not of the whole input.
                using (Document doc = new Document(inFile))
                {
                    pageCount = doc.Pages.Count;
                }
                // An empty document ends the conversion without a 100 progress event or an error.
                // finally still deletes the temporary file.
                if (pageCount == 0)
                    return;

                NameValueCollection otherData = new NameValueCollection();
                otherData.Add("Token", option.UserInfo.Token);
                otherData.Add("Mac", option.UserInfo.Mac);
                otherData.Add("Mode", "");
                // Options are "key=value" pairs joined by semicolons. Action "1-02" selects xlsx
                // and anything else selects docx. For example, language X with action "1-02" gives
                // "outputformat=xlsx;language=X".
                string oOption = string.Format("outputformat={0};language={1}",option.action=="1-02" ? "xlsx":"docx", option.OCRLang);
                otherData.Add("Options", oOption);
                otherData.Add("PageCount", pageCount.ToString());
                string id = WebUtils.HttpPostData(string.Format("{0}{1}", WebUtils.ocrApiBaseUrl, "OCR/CreateOcrTask"), IsDirectOcr(option,pageCount)?"":inFile, otherData, 300000, "ocrfile");
                AddStep(5);
                if (string.IsNullOrEmpty(id))
                {
                    throw new Exception("Unexpected Error:Failed To OCR");
                }
                // The service returns the id as a quoted string. The quotes are stripped so the id
                // matches the key the bus stores and returns.
                id = id.Replace("\"", "");//remove double quotes
                // post to bus
                OCRBus.GetInstance().Push(id);
                // Blocks this thread until the bus holds a result for this id or the task times out.
                OCRItem oitem = WaitResultFromBus(id);

                AddStep(10);

                string resUrl = "";

                // Ready means the result was produced elsewhere and OutFilePath is its URL. Done
                // means this client must run the OCR call itself with the item's FreeAuth.
                if (oitem.Status==(int)OCRStatus.Ready)
                {
                    resUrl = oitem.OutFilePath;
                }
                else if (oitem.Status==(int)OCRStatus.Done)
                {
                    //ocr free part
                    string freeOption = oOption;
                    // Limits the request to the pages the item allows. For example, 10 pages with
                    // UsedCount 4 appends "&pagerange=1-4". ProcessOcrDocument later turns the
                    // semicolons into '&' as well.
                    if(oitem.UsedCount<pageCount)
                    {
                        freeOption = string.Format("{0}&pagerange=1-{1}",oOption,oitem.UsedCount);
                    }
                    resUrl = ProcessOcrDocument(oitem.FreeAuth, inFile, freeOption, id);
                }
                else
                {
                    // Any other status aborts with the item's Result as the message, which Convert
                    // then logs and reports as -1.
                    throw new OCRException(oitem.Result);
                }

                // ProcessOcrDocument returns an empty string after an HTTP error, so that case
                // also ends here as an OCRException.
                if (!string.IsNullOrEmpty(resUrl))
                {
                    AddStep(50);
                    DownloadConvertedFile(resUrl, option.OutPath);
                    // Watermarks only when the caller is not a user and the global _noWMFlag is
                    // off. Action "1-02" marks the Excel sheet, and every other action marks the
                    // Word file.
                    if(!option.IsUser && !BnConfig._noWMFlag)
                    {
                        if(option.action== "1-02")
                        {
                            ExcelWatermark.InsertWatermarkToSheet(option.OutPath);
                        }
                        else
                        {
                            WordWatermark.InsertWatermarkText(option.OutPath);
                        }
                    }
                }
                else
                {
                    //ocr failed 
                    throw new OCRException("OCR Failed");
                }
                OnProcessUpdatedEvent(100, null, false);
                // Sends both the input and the output paths, together with the option and the
                // "_x03x_" tag, only after a successful conversion.
                UploadLogFiles(new List<string>() { option.InputFile, option.OutPath}, option,"_x03x_");
            }
            finally
            {
                CleanUp(tmpPdf);
            }
        }
        /// <summary>
        /// Polls the shared bus every 2 seconds until an item for Id appears. The deadline is
        /// _ocrTimeOut minutes, measured in UTC so clock changes for daylight saving do not shift
        /// it. On timeout the id is removed from the bus before OCRException is thrown. For
        /// example, 10 minutes allows about 300 polls.
        /// </summary>
        private OCRItem WaitResultFromBus(string Id)
        {
            OCRItem item;
            var timeout = DateTime.UtcNow.AddMinutes(BnConfig._ocrTimeOut);
            while((item = OCRBus.GetInstance().Get(Id))==null)
            {
                // The bus stops polling a task after _ocrTimeOut minutes, so no result can come later.
                if (DateTime.UtcNow > timeout)
                {
                    OCRBus.GetInstance().Remove(Id);
                    throw new OCRException("OCR Timeout");
                }
                Thread.Sleep(2000);
            }
            return item;
        }
        //retry 3 times and direct download from our server at last
        private void DownloadConvertedFile(string url, string path, int retry = 0)
        {
            try
            {
                retry++;
                DoDownloadConvertedFile(url, path);
            }
            catch(Exception e)
            {
                if(retry>3)
                {
                    _bnLogger.Err(string.Format("Download OCR Result Failed({0}):{1}",retry, e.Message));
                    DownloadConvertedFileFromOurServer(url, path);
                }
                else
                {
                    DownloadConvertedFile(url, path, retry);
                }
            }
        }
        /// <summary>
        /// Copies the response to path in 1024-byte chunks until Read returns 0. FileMode.Create
        /// truncates any existing file, so each retry starts from an empty file.
        /// </summary>
        private void DoDownloadConvertedFile(string url,string path)
        {
            using (HttpWebResponse resp = (WebRequest.Create(url) as HttpWebRequest).GetResponse() as HttpWebResponse)
            {
                using (Stream responseStream = resp.GetResponseStream())
                {
                    using (Stream fileStream = new FileStream(path, FileMode.Create))
                    {
                        byte[] buffer = new byte[1024];
                        int readCount = responseStream.Read(buffer, 0, buffer.Length);
                        while (readCount > 0)
                        {

                            fileStream.Write(buffer, 0, readCount);
                            readCount = responseStream.Read(buffer, 0, buffer.Length);
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Does not call the result URL itself. It passes that URL, escaped, as the u parameter of
        /// the server's download API. Failures are logged and rethrown to DownloadConvertedFile's
        /// caller.
        /// </summary>
        private void DownloadConvertedFileFromOurServer(string url,string path)
        {
            string convertApi = string.Format("{0}{1}?u={2}", WebUtils.ocrApiBaseUrl, "OCR/DownloadConvertedFile", Uri.EscapeDataString(url));
            try
            {
                DoDownloadConvertedFile(convertApi, path);
            }
            catch (Exception ex)
            {
                _bnLogger.Err(string.Format("Download OCR from our server Failed.{0}", ex.Message));
                throw;
            }
        }
        /// <summary>
        /// Reads the whole file into memory and POSTs it with the given Authorization header and a
        /// 20-minute timeout. It returns OutputFileUrl from the JSON reply. A WebException is
        /// logged with the HTTP status code, or with the WebExceptionStatus when there is no
        /// response, and the method returns "". Any other exception is rethrown. In both failure
        /// cases finally reports the failure for a non-empty jobId first.
        /// </summary>
        private string ProcessOcrDocument(string auth,string filePath, string option,string jobId = "")
        {
            // Turns the semicolon-separated option pairs into query parameters.
            string url = OcrServiceUrl + "?" + option.Replace(";", "&");
            byte[] bs;
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                bs = new byte[fileStream.Length];
                fileStream.Read(bs, 0, (int)fileStream.Length);
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(url));
            request.Headers["Authorization"] = auth;
            request.Method = "POST";
            request.Timeout = 1200000;
            request.ContentType = "application/json";
            request.ContentLength = bs.Length;

            bool isFailed = false;
            string failedMsg = string.Empty;
            using (Stream newStream = request.GetRequestStream())
            {
                newStream.Write(bs, 0, bs.Length);
            }
            try
            {
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    var pMsg = JsonConvert.DeserializeObject<OCRResponseData>(new StreamReader(response.GetResponseStream()).ReadToEnd());
                    return pMsg.OutputFileUrl;
                }
            }catch(WebException e)
            {
                isFailed = true;
                HttpWebResponse errorResponse = e.Response as HttpWebResponse;
                string errorCode = errorResponse == null ? e.Status.ToString() : errorResponse.StatusCode.ToString();
                _bnLogger.Err(String.Format("OCR API Error. HTTPCode:{0}", errorCode));
                failedMsg = String.Format("OCR API Error. HTTPCode:{0}", errorCode);
            }catch(Exception e)
            {
                isFailed = true;
                failedMsg = e.ToString();
                throw;
            }
            finally
            {
                if(isFailed && !string.IsNullOrEmpty(jobId))
                {
                    OcrJobOnFailed(jobId, failedMsg);
                }
            }
            
            return "";
        }

        /// <summary>
        /// Posts the job id and message to OcrJobOnFailed. Any exception is logged and swallowed,
        /// so the report never replaces the OCR error being handled.
        /// </summary>
        private void OcrJobOnFailed(string jobId,string msg,int acturalCount=0)
        {
            try
            {
                OCRJobFaileReq freq = new OCRJobFaileReq
                {
                    jobId = jobId,
                    errorMsg = msg
                };
                WebUtils wUtils = new WebUtils();
                wUtils.DoPost("OcrJobOnFailed", freq, "utf-8");
             }catch(Exception e)
            {
                _bnLogger.Err(string.Format("ResetJobPageCount Failed:{0}", e.Message));
            }
        }
    }
    /// <summary>
    /// Bus result for one task. ConvertFromPdfOcr reads Status against OCRStatus, OutFilePath when
    /// Ready, UsedCount and FreeAuth when Done, and Result otherwise.
    /// </summary>
    class OCRItem
    {
        public string Id { get; set; }
        public int UsedCount { get; set; }
        public int PageCount { get; set; }
        public string UserType { get; set; }
        public int Status { get; set; }
        public string Result { get; set; }
        public string OutFilePath { get; set; }
        public DateTime created { get; set; }
        public string FreeAuth { get; set; }
    }

    class OCRException : Exception
    {
        public OCRException(string msg) : base(msg)
        {

        }
    }

    class OCRBusReq
    {
        public List<string> ids { get; set; }
    }
    /// <summary>
    /// Request body sent by OcrJobOnFailed.
    /// </summary>
    class OCRJobFaileReq
    {
        public string jobId { get; set; }
        public string errorMsg { get; set; }
    }

    /// <summary>
    /// These key names match the keys written literally into the option strings in
    /// ConvertFromPdfOcr.
    /// </summary>
    public class OCROption
    {
        //"language;pagerange;outputformat" 
        public static string language = "language";
        public static string pagerange = "pagerange";
        public static string outputformat = "outputformat";
    }

    class OCRWSWord
    {
        public int Top;
        public int Left;
        public int Height;
        public int Width;
        public string OCRWord;
    }
}
