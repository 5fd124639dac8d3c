/*
 * Rotates the selected pages of a PDF by a multiple of 90 degrees. Each selected page is edited
 * through one PdfPageEditor bound to the opened document, and the result is saved to a temporary
 * file. DoSave then reopens that temporary file and writes it to the output path, adding the trial
 * watermark when the caller is not a user and the global no-watermark flag is off. Progress is
 * reported at 20, rises across the pages, and reaches 100 at the end, or -1 with the exception if
 * anything throws; the temporary file is passed to CleanUp either way.
 */
using System.Collections.Generic;
using System.IO;
using SolmeRen.Core.Entity;
using Aspose.Pdf.Facades;
using Aspose.Pdf;

namespace SolmeRen.Core.Tools
{
    class RotatePdfConvert : SolmeRen
    {

        public override void Convert(ConvertOption o)
        {

            string tmpFile = Path.Combine (TempFolder, $"{System.Guid.NewGuid ()}.pdf");

            try
            {
                OnProcessUpdatedEvent(20,null);
                Document document = new Document(o.InputFile, string.IsNullOrEmpty(o.FilePwd) ? "" : o.FilePwd);
                List<int> selectedPages = GetSelectedPageNumbers(o.PageRange, document.Pages.Count,o.IsUser);
                // The 70-point span is shared across the selected pages: with 7 pages, step is 10,
                // so progress goes 30, 40 … 90.
                var step = 70.0 / selectedPages.Count;
                var progress = 20d;

                // RotateIndex 0, 1 and 2 give 90, 180 and 270 degrees.
                var degree = 90 + o.RotateIndex*90;
                using (PdfPageEditor pdfPageEdit = new PdfPageEditor())
                {

                    pdfPageEdit.BindPdf(document);
                    foreach (var pageIndex in selectedPages)
                    {
                        Rotate(pdfPageEdit, document, pageIndex, degree);
                        progress += step;
                        OnProcessUpdatedEvent((int)progress, null);
                    }

                    pdfPageEdit.Save(tmpFile);
                }
                // The edited file must be saved and closed by the editor before DoSave can reopen
                // it from the temporary path.
                DoSave(tmpFile,o.OutPath,o);
                OnProcessUpdatedEvent(100,null);
                document.Dispose();
            }
            catch (System.Exception ex)
            {
                OnProcessUpdatedEvent(-1, ex);
            }
            finally
            {
                CleanUp(tmpFile);
            }
        }

        /// <summary>
        /// Adds degree to the page's current rotation and wraps it: a page at 270 turned by 180
        /// ends at 450 % 360 = 90.
        /// </summary>
        void Rotate(PdfPageEditor pEdit, Document document, int pindex, int degree)
        {
            pEdit.ProcessPages = new int[] { pindex };
            // get the page's rotation angle
            degree = (pEdit.GetPageRotation(pindex) + degree) % 360;
            // set page's rotation angle
            pEdit.Rotation = degree;

            // apply page changes
            pEdit.ApplyChanges();
        }
        /// <summary>
        /// Reads BnConfig._noWMFlag directly rather than option.NoWM, so a per-option override does
        /// not apply here.
        /// </summary>
        private void DoSave(string tmpFile,string outPath,ConvertOption option)
        {
            Aspose.Pdf.Document doc = new Document(tmpFile);
            if (option.IsUser)
            {
                doc.Save(outPath);
            }
            else
            {
                if (!BnConfig._noWMFlag)
                {
                    PdfWatermark.WatermarkTxt(doc, bnWaterMark.TrialText, outPath, TempFolder);
                }
                else
                {
                    doc.Save(outPath);
                }
            }
            doc.Dispose();
        }
    }
}
