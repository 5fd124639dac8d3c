/*
 * Converts a PDF into another format through a server-side task, without OCR. Convert wraps
 * ConvertFromPdfS and turns any exception into a logged -1 progress event. A temporary split is
 * made for a page range or a non-user. The file is then uploaded with the action as Mode, the
 * returned id is pushed to SBus and polled, and only a Done item is accepted. Its relative output
 * path is downloaded once through the server's download API, then watermarked for non-users, in
 * Excel for "1-02" and in Word for "1-01". The temporary PDF is deleted in finally.
 */
using Aspose.Pdf;
using SolmeRen.Core.Entity;
using SolmeRen.Core.Tools;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Threading;
using System.Collections.Specialized;
using System.IO;

namespace SolmeRen.Core
{
    class SConv : SolmeRen.Core.Tools.SolmeRen
    {
        /// <summary>
        /// Error boundary for this path, like the OCR one: callers learn of failure only through
        /// the -1 progress event.
        /// </summary>
        public override void Convert(ConvertOption o)
        {
            try
            {
                OnProcessUpdatedEvent(5, null, false);
                ConvertFromPdfS(o);
            }
            catch (Exception e)
            {
                _bnLogger.Err(string.Format("Convert Failed:{0}", e.ToString()));
                OnProcessUpdatedEvent(-1, e, false);
            }
        }

        private void ConvertFromPdfS(ConvertOption option)
        {
            string inFile = option.InputFile;
            string tmpPdf = Path.Combine(TempFolder, string.Format("temp{0:N}_.pdf", Guid.NewGuid()));
            try
            {
                // Unlike the OCR path, the OCR level plays no part here. Only a page range or a
                // non-user forces the split.
                if (!string.IsNullOrEmpty(option.PageRange) || (option.IsUser == false))
                {
                    inFile = tmpPdf;

                    MakeSureDir(TempFolder);
                    string pageRange = option.PageRange;
                    if (option.IsUser == false)
                    {
                        // For non-users the requested range is replaced by
                        // GetSelectedPageNumberRangeForFreeUser, computed from the original input
                        // file.
                        pageRange = GetSelectedPageNumberRangeForFreeUser(pageRange, option.InputFile);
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
                        pdfSplit.PopMessageEvent += OnPopMessageEvent;
                        pdfSplit.Convert(subopt);
                    }
                }

                int pageCount = 0;
                using (Document doc = new Document(inFile))
                {
                    pageCount = doc.Pages.Count;
                }
                // An empty document ends the conversion without a 100 progress event or an error.
                // The temporary file is still deleted.
                if (pageCount == 0)
                    return;

                NameValueCollection otherData = new NameValueCollection();
                otherData.Add("Token", option.UserInfo.Token);
                otherData.Add("Mac", option.UserInfo.Mac);
                otherData.Add("Mode", option.action);
                // The file is always uploaded, and Mode carries option.action so the server knows
                // the target format.
                string id = WebUtils.HttpPostData(string.Format("{0}{1}", WebUtils.ocrApiBaseUrl, "s/CreateTask"), inFile, otherData, 300000, "ocrfile");
                AddStep(5);
                if (string.IsNullOrEmpty(id))
                {
                    throw new Exception("Unexpected Error:Failed To Convert");
                }
                // Quotes around the returned id are stripped so it matches the bus key.
                id = id.Replace("\"", "");//remove double quotes
                // post to bus
                SBus.GetInstance().Push(id);
                SItem oitem = WaitResultFromBus(id);

                AddStep(10);

                // Any status other than Done aborts with the item's Result as the message.
                if (oitem.Status != (int)SCStatus.Done)
                {
                    throw new SException(oitem.Result);
                }

                string relativeOutPath = oitem.OutFilePath;
                if (!string.IsNullOrEmpty(relativeOutPath))
                {
                    AddStep(50);
                    // A single attempt with no retry. Its exception propagates to Convert.
                    DownloadConvertedFileFromOurServer(relativeOutPath, option.OutPath);
                    if(!option.IsUser && !BnConfig._noWMFlag)
                    {
                        // Actions other than "1-02" and "1-01" get no watermark, even for
                        // non-users.
                        if(option.action =="1-02")//excel
                        {
                            ExcelWatermark.InsertWatermarkToSheet(option.OutPath);
                        }
                        else if (option.action == "1-01")//word
                        {
                            WordWatermark.InsertWatermarkText(option.OutPath);
                        }
                    }

                }
                else
                {
                    throw new SException("Convert Failed");
                }
                OnProcessUpdatedEvent(100, null, false);
            }
            finally
            {
                CleanUp(tmpPdf);
            }
        }

        /// <summary>
        /// Polls SBus every 2 seconds against a UTC deadline of _ocrTimeOut minutes. On timeout it
        /// removes the id from the bus and throws SException.
        /// </summary>
        private SItem WaitResultFromBus(string Id)
        {
            SItem item;
            var timeout = DateTime.UtcNow.AddMinutes(BnConfig._ocrTimeOut);
            while ((item = SBus.GetInstance().Get(Id)) == null)
            {
                // The bus stops polling a task after _ocrTimeOut minutes, so no result can come later.
                if (DateTime.UtcNow > timeout)
                {
                    SBus.GetInstance().Remove(Id);
                    throw new SException("Convert Timeout");
                }
                Thread.Sleep(2000);
            }
            return item;
        }

        /// <summary>
        /// The server's relative output path is escaped and passed as the u parameter of the
        /// S/DownloadFile API.
        /// </summary>
        private void DownloadConvertedFileFromOurServer(string relativeOutPath, string path)
        {
            string convertApi = string.Format("{0}{1}?u={2}", WebUtils.ocrApiBaseUrl, "S/DownloadFile", Uri.EscapeDataString(relativeOutPath));
            try
            {
                DoDownloadConvertedFile(convertApi, path);
            }
            catch (Exception ex)
            {
                _bnLogger.Err(string.Format("Download Converted file from server Failed.{0}", ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Applies _downloadTimeout as the request timeout, then copies the response in 1024-byte
        /// chunks. FileMode.Create overwrites any existing file at path.
        /// </summary>
        private void DoDownloadConvertedFile(string url, string path)
        {
            HttpWebRequest request = HttpWebRequest.Create(url) as HttpWebRequest;
            request.Timeout = BnConfig._downloadTimeout;
            using (HttpWebResponse resp = request == null ? null : (request.GetResponse() as HttpWebResponse))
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
    }

    /// <summary>
    /// Bus result for one conversion. Only Status, Result and OutFilePath are read in this class.
    /// </summary>
    class SItem
    {
        public string Id { get; set; }
        public DateTime created { get; set; }
        public int Status { get; set; }
        public string OutFilePath { get; set; }
        public string Result { get; set; }
    }

    /// <summary>
    /// Carries the server's or the timeout message, which Convert logs and reports as -1.
    /// </summary>
    class SException : Exception
    {
        public SException(string msg) : base(msg)
        {

        }
    }
}
