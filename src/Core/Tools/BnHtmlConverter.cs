/*
 * Converts documents to HTML. PDF input is cut down to the selected pages and saved as HTML by
 * Aspose.Pdf on a worker thread, while the calling thread keeps raising progress. Excel,
 * presentation and Word input go through the base class and then ConvertByPdf.
 */
using Aspose.Cells;
using Aspose.Pdf;
using Aspose.Pdf.Text;
using Aspose.Slides;
using Aspose.Words;
using SolmeRen.Core.Entity;
using System;
using System.Threading;

namespace SolmeRen.Core.Tools
{
    internal sealed class BnHtmlConverter : BnByPdf
    {
        protected override void ConvertFromPdf(Aspose.Pdf.Document pdfFile, ConvertOption option)
        {
            base.ConvertFromPdf(pdfFile, option);
            var list = GetUnSelectedPageNumbers(option.PageRange, pdfFile.Pages.Count, option.IsUser);
            if (list.Count > 0)
            {
                // Unselected pages are deleted from the loaded document itself, so the caller's
                // pdfFile is changed.
                pdfFile.Pages.Delete(list.ToArray());
            }
            string outPath = option.OutPath;
            string srcPath = System.IO.Path.GetDirectoryName(option.OutPath);
            Pdf2Html(pdfFile, outPath, srcPath);
            pdfFile.FreeMemory();
        }

        /// <summary>
        /// pdf转换成html
        /// </summary>
        private void Pdf2Html(Aspose.Pdf.Document pdfFile, string fileOutPath, string folderOutPath)
        {
            // The save runs on its own thread so that this thread can keep reporting progress
            // while it waits.
            BnHtmlConverter.ThreadPar par = new BnHtmlConverter.ThreadPar
            {
                outfilePath = fileOutPath,
                pdfDochtml = pdfFile
            };
            Thread thread = new Thread(new ThreadStart(par.pdf_to_html_callback));
            thread.Start();
            // With no pages left there is no progress to report, so this only waits for the
            // worker.
            if (pdfFile.Pages.Count == 0)
            {
                thread.Join();
                return;
            }
            // The loop ends with the save itself, which may write style.css before it finishes.
            while (!thread.Join(1000))
            {
                // One step is added for each second of waiting, so a long save keeps moving the
                // progress forward.
                var eachTaskStep = GetStepPercentage(100, 0.9);
                AddStep(eachTaskStep);
            }
            // An exception thrown by the save on the worker thread is stored in par.error and
            // rethrown on this thread once the wait loop ends.
            if (par.error != null)
            {
                throw par.error;
            }
        }

        /// <summary>
        /// 将excel转换成html
        /// </summary>
        protected override void ConvertFromExcel(Workbook excelFile, ConvertOption option)
        {
            base.ConvertFromExcel(excelFile, option);
            ConvertByPdf(option);
        }

        /// <summary>
        /// 将ppt转换成html
        /// </summary>
        protected override void ConvertFromPpt(Presentation pptFile, ConvertOption option)
        {
            base.ConvertFromPpt(pptFile, option);
            ConvertByPdf(option);
        }

        protected override void ConvertFromWord(Aspose.Words.Document wordFile, ConvertOption option)
        {
            base.ConvertFromWord(wordFile, option);
            ConvertByPdf(option);
        }

        /// <summary>
        /// Carries the document and the output path to the worker thread and brings back any
        /// exception. error is read only after Join, which makes the worker's write visible to the
        /// caller.
        /// </summary>
        public class ThreadPar
        {
            private string _outfilePath = string.Empty;
            /// <summary>
            /// This default is replaced by the object initializer in Pdf2Html before the thread
            /// starts.
            /// </summary>
            private Aspose.Pdf.Document _pdfDochtml = new Aspose.Pdf.Document();


            public Exception error;

            public void pdf_to_html_callback()
            {
                try
                {
                    pdfDochtml.Save(outfilePath, Aspose.Pdf.SaveFormat.Html);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }

            public string outfilePath
            {
                get { return _outfilePath; }
                set { _outfilePath = value; }
            }

            public Aspose.Pdf.Document pdfDochtml
            {
                get { return _pdfDochtml; }
                set { _pdfDochtml = value; }
            }
        }
    }
}
