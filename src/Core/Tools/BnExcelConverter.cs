/*
 * Converts documents to an Excel workbook. Presentations and Word documents go through the base
 * class and then ConvertByPdf. For PDF input, the selected pages are split into batches, each
 * batch is exported to its own temporary .xls by Aspose.Pdf, and the worksheets of all batch files
 * are then merged into one workbook at option.OutPath. Intermediate files sit in TempFolder under
 * a GUID prefix and are deleted once read. Each merged sheet gets a trial watermark unless the
 * option marks a user or the no-watermark flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Cells;
using System.IO;
using Aspose.Words;

namespace SolmeRen.Core.Tools
{
    internal sealed class BnExcelConverter : BnByPdf
    {
        /// <summary>
        /// Because this object is static, the PDF-to-Excel save is serialized across all converter
        /// instances in the process.
        /// </summary>
        private static object lockobject = new object();

        /// <summary>
        /// 将ppt转换成excel
        /// </summary>
        protected override void ConvertFromPpt(Aspose.Slides.Presentation pptFile, Entity.ConvertOption option)
        {
            base.ConvertFromPpt(pptFile, option);
            ConvertByPdf(option);
        }

        /// <summary>
        /// 将word转换成excel
        /// </summary>
        protected override void ConvertFromWord(Document wordFile, Entity.ConvertOption option)
        {
            base.ConvertFromWord(wordFile, option);
            ConvertByPdf(option);
        }

        /// <summary>
        /// 将pdf转换成excel
        /// </summary>
        protected override void ConvertFromPdf(Aspose.Pdf.Document pdfFile, Entity.ConvertOption option)
        {
            base.ConvertFromPdf(pdfFile, option);
            // The returned numbers are used directly as pdfFile.Pages indexes, which Aspose.Pdf
            // numbers from 1.
            var pageList = GetSelectedPageNumbers(option.PageRange , pdfFile.Pages.Count, option.IsUser);
            ConvertFromPdfByParallel(pdfFile, option, pageList);
        }


        /// <summary>
        /// Batches run one after another. Each batch's pages are copied into a fresh PDF and
        /// exported once as Excel, and the first sheet of that export becomes the single sheet of a
        /// workbook for that batch.
        /// </summary>
        private void ConvertFromPdfByParallel(Aspose.Pdf.Document pdfFile, Entity.ConvertOption option, List<int> pageList)
        {
            var excelSaveOption = new Aspose.Pdf.ExcelSaveOptions() { UniformWorksheets = true, MinimizeTheNumberOfWorksheets = true };
            var eachTaskPageCount = 200;
            // Batches hold up to 200 pages. For example, 450 selected pages give ceil(450/200) = 3
            // batches, covering list positions 0–199, 200–399 and 400–449.
            var totalTaskNum = (int)Math.Ceiling((double)pageList.Count / eachTaskPageCount);
            if (totalTaskNum == 0)
            {
                totalTaskNum = 1;
            }
            var tempExcelFileNamePrefix = string.Format("temp{0:N}_", Guid.NewGuid());
            if (!Directory.Exists(TempFolder)) Directory.CreateDirectory(TempFolder);

            // Building and merging get separate progress steps, computed from the batch count with
            // the factors 0.5 and 0.9.
            var eachtaskStep = this.GetStepPercentage(totalTaskNum, 0.5);

            for (int i = 1; i <= totalTaskNum; i++)
            {
                using (var currentWorkbook = new Aspose.Cells.Workbook())
                {
                    // A new Workbook starts with a default sheet; clearing it leaves only the
                    // batch sheet added below.
                    currentWorkbook.Worksheets.Clear();
                    var startIndex = (i - 1) * eachTaskPageCount;
                    // The last batch stops at the end of the list instead of running a full 200
                    // pages.
                    var endIndex = i * eachTaskPageCount > pageList.Count ? pageList.Count : i * eachTaskPageCount;
                    if (endIndex == 0)
                    {
                        endIndex = 1;
                    }


                    using (var currentPdfDoc = new Aspose.Pdf.Document())
                    {
                        // The step for each page is derived from this batch's step divided by 100,
                        // spread over the pages in the batch.
                        var pagestep = this.GetStepPercentage(endIndex - startIndex, eachtaskStep / 100);
                        for (int pn = startIndex; pn < endIndex; pn++)
                        {
                            // pn is a position in pageList, not a page number; pageList[pn] is the
                            // actual page.
                            using (var currentPdfPage = pdfFile.Pages[(pageList[pn])])
                            {
                                currentPdfDoc.Pages.Add(currentPdfPage);
                                currentPdfPage.FreeMemory();
                            }
                            this.AddStep(pagestep);
                        }
                        var currentExcelTempFilePath = Path.Combine(TempFolder, string.Format("{0}.xls", Guid.NewGuid()));
                        lock (lockobject)
                        {
                            // The export is asked to use as few sheets as it can because only its
                            // first sheet is copied below.
                            currentPdfDoc.Save(currentExcelTempFilePath, excelSaveOption);
                        }

                        using (var tempworkbook = new Aspose.Cells.Workbook(currentExcelTempFilePath))
                        {
                            // The sheet is named after the batch index, "1", "2" and so on, which
                            // keeps the names distinct when the batches are merged.
                            currentWorkbook.Worksheets.Add(i.ToString());
                            if (tempworkbook.Worksheets.Count > 0)
                            {
                                // If the export produced no sheet, an empty sheet named for the
                                // batch is still kept, and only a log line records it.
                                currentWorkbook.Worksheets[i.ToString()].Copy(tempworkbook.Worksheets[0]);
                            }
                            else
                            {
                                this._bnLogger.Info("no work sheet");
                            }
                            
                        }

                        if (File.Exists(currentExcelTempFilePath))
                            File.Delete(currentExcelTempFilePath);
                        currentPdfDoc.FreeMemory();
                    }

                    // The file name is the prefix plus the batch index, which the merge loop
                    // rebuilds to find it. The GUID prefix keeps OpenOrCreate from opening another
                    // run's file.
                    using (var mystream = new FileStream(Path.Combine(TempFolder, string.Format("{0}{1}.xls", tempExcelFileNamePrefix, i)), FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                        currentWorkbook.Save(mystream, Aspose.Cells.SaveFormat.Auto);
                    }
                }
            }
            // The merge starts only after every batch file is written and reads them in index
            // order, so the sheets follow the page order.
            using (Workbook fileWorkbook = new Workbook())
            {
                fileWorkbook.Worksheets.Clear();
                var mergeStep = this.GetStepPercentage(totalTaskNum, 0.9);
                for (int i = 1; i <= totalTaskNum; i++)
                {
                    var currentTempSaveFilePath = Path.Combine(TempFolder, string.Format("{0}{1}.xls", tempExcelFileNamePrefix, i));
                    using (var mystream = new FileStream(currentTempSaveFilePath, FileMode.Open, FileAccess.Read))
                    {
                        using (var currentTempWorkbook = new Aspose.Cells.Workbook(mystream))
                        {
                            for (int j = 0; j < currentTempWorkbook.Worksheets.Count; j++)
                            {
                                var sheetName = currentTempWorkbook.Worksheets[j].Name;
                                fileWorkbook.Worksheets.Add(sheetName);
                                // Each sheet is added by name and then filled by copying, so the
                                // final workbook keeps the batch sheet's name.
                                fileWorkbook.Worksheets[sheetName].Copy(currentTempWorkbook.Worksheets[j]);
                                // The watermark is added when the option is not a user one and the
                                // global no-watermark flag is off.
                                if (!option.IsUser && !BnConfig._noWMFlag)
                                    ExcelWatermark.InsertWatermarkToSheet(fileWorkbook.Worksheets[sheetName], bnWaterMark.TrialText);
                            }
                        }
                    }
                    if (File.Exists(currentTempSaveFilePath))
                        File.Delete(currentTempSaveFilePath);
                    AddStep(mergeStep);
                }
                fileWorkbook.Save(option.OutPath);
            }
        }


        /// <summary>
        /// Converts one page at a time. Each selected page gets its own sheet, named after its page
        /// number, and these are grouped into workbooks of 50 pages that are merged the same way as
        /// above.
        /// </summary>
        private void ConvertFromPdfBySerial(Aspose.Pdf.Document pdfFile, Entity.ConvertOption option, List<int> pageList)
        {
            // Sheets are not minimized here because each export holds a single page and only its
            // first sheet is taken.
            var excelSaveOption = new Aspose.Pdf.ExcelSaveOptions() { UniformWorksheets = true, MinimizeTheNumberOfWorksheets = false };
            var eachTaskPageCount = 50;
            var totalTaskNum =  (int)Math.Ceiling((double)pageList.Count / eachTaskPageCount);
            if (totalTaskNum == 0)
            {
                totalTaskNum = 1;
            }
            var tempExcelFileNamePrefix = string.Format("temp{0:N}_", Guid.NewGuid());
            if (!Directory.Exists(TempFolder)) Directory.CreateDirectory(TempFolder);

            var eachtaskStep = this.GetStepPercentage(totalTaskNum, 0.5);

            for (int i = 1; i <= totalTaskNum; i++)
            {
                var currentWorkbook = new Aspose.Cells.Workbook();
                currentWorkbook.Worksheets.Clear();

                var currentTempSaveFilePath = Path.Combine(TempFolder, string.Format("{0}{1}.xls", tempExcelFileNamePrefix,i));
                var mystream = new FileStream(currentTempSaveFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);

                var startIndex = (i - 1) * eachTaskPageCount;
                var endIndex = i * eachTaskPageCount > pageList.Count ? pageList.Count : i * eachTaskPageCount;
                if (endIndex == 0)
                {
                    endIndex = 1;
                }

                for (int pn = startIndex; pn < endIndex; pn++)
                {
                    Aspose.Pdf.Document currentPdfDoc = new Aspose.Pdf.Document();
                    // Each page is exported into memory instead of onto disk and then read back as
                    // a workbook.
                    MemoryStream outputstream = new MemoryStream();
                    try
                    {
                        var currentPdfPage = pdfFile.Pages[pageList[pn]];
                        currentPdfDoc.Pages.Add(currentPdfPage);

                        

                        currentPdfDoc.Save(outputstream, excelSaveOption);

                        var tempworkbook = new Aspose.Cells.Workbook(outputstream);
                        currentWorkbook.Worksheets.Add(pageList[pn].ToString());
                        // The batch workbook starts empty and gains one sheet per page, so the
                        // sheet for position pn sits at index pn - startIndex. For example, pn 57
                        // in batch 2 (startIndex 50) is sheet index 7.
                        currentWorkbook.Worksheets[pn - (i-1)*eachTaskPageCount].Copy(tempworkbook.Worksheets[0]);
                        
                        tempworkbook.Dispose();

                        currentPdfPage.FreeMemory();
                        currentPdfPage.Dispose();
                    }
                    catch
                    {
                        // When a page fails, an empty sheet named after it is added if the page
                        // has none yet, so later pages still land at index pn - startIndex.
                        if (currentWorkbook.Worksheets.Count < (pn - startIndex + 1))
                        {
                            currentWorkbook.Worksheets.Add(pageList[pn].ToString());
                        }
                    }

                    currentPdfDoc.FreeMemory();
                    currentPdfDoc.Dispose();
                    outputstream.Close();
                    outputstream.Dispose();
                }

                currentWorkbook.Save(mystream, Aspose.Cells.SaveFormat.Auto);
                mystream.Close();
                mystream.Dispose();

                // Progress here advances once per batch, not once per page.
                AddStep(eachtaskStep);

            }

            // Merged sheet names are page numbers, so they stay unique only while pageList holds
            // no repeated page.
            Workbook fileWorkbook = new Workbook();
            fileWorkbook.Worksheets.Clear();
            var mergeStep = this.GetStepPercentage(totalTaskNum, 0.9);
            for (int i = 1; i <= totalTaskNum; i++)
            {
                var currentTempSaveFilePath = Path.Combine(TempFolder, string.Format("{0}{1}.xls", tempExcelFileNamePrefix,i));
                var mystream = new FileStream(currentTempSaveFilePath, FileMode.Open, FileAccess.Read);
                var currentTempWorkbook = new Aspose.Cells.Workbook(mystream);

                for (int j = 0; j < currentTempWorkbook.Worksheets.Count; j++)
                {
                    var sheetName = currentTempWorkbook.Worksheets[j].Name;
                    fileWorkbook.Worksheets.Add(sheetName);
                    fileWorkbook.Worksheets[sheetName].Copy(currentTempWorkbook.Worksheets[j]);
                    if(!option.IsUser && !BnConfig._noWMFlag)
                        ExcelWatermark.InsertWatermarkToSheet(fileWorkbook.Worksheets[sheetName], bnWaterMark.TrialText);
                }
                
                mystream.Close();
                mystream.Dispose();
                currentTempWorkbook.Dispose();

                if (File.Exists(currentTempSaveFilePath))
                    File.Delete(currentTempSaveFilePath);
                AddStep(mergeStep);

            }
            fileWorkbook.Save(option.OutPath);
        }
    }
}
