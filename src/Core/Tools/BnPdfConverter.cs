/*
 * Converts PowerPoint, Excel, Word, DWG and EPUB input to PDF. The PowerPoint and Excel paths
 * render each selected slide or sheet into its own in-memory PDF and append its pages to the
 * shared PdfoutFile. The Word path renders the whole document once and deletes the unselected
 * pages. All three end in DoSave, which applies the trial watermark to non-user output unless
 * BnConfig._noWMFlag is set. DWG is rasterized straight to OutPath, EPUB is turned into PDFs by
 * BnEpubCore and merged, and Dispose releases PdfoutFile after the base resources.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Aspose.Cells;
using Aspose.CAD;
using Aspose.CAD.ImageOptions;
using Aspose.Pdf;
using Aspose.Pdf.Text;
using Aspose.Slides;
using Aspose.Words;
using Aspose.Words.Saving;
using SolmeRen.Core.Entity;

namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// Pdf转换工具
    /// </summary>
    internal sealed class BnPdfConverter : SolmeRen
    {
        #region  PPT转PDF
        public int IntResult = 0;
        /// <summary>
        /// Accumulates the output pages of a conversion. The constructor creates it empty, the Word
        /// path replaces it wholesale, and Dispose releases it.
        /// </summary>
        public Aspose.Pdf.Document PdfoutFile;

        public BnPdfConverter()
        {
            PdfoutFile = new Aspose.Pdf.Document();
        }

        protected override void ConvertFromPpt(Presentation pptFile, ConvertOption option)
        {
            base.ConvertFromPpt(pptFile, option);
            if (pptFile == null) return;
            var slidecount = pptFile.Slides.Count;
            if (slidecount == 0) return;
            var _pageRanges = new List<int>();
            // Selected pages are only computed when PageRange is given; with an empty range the
            // list stays empty and every slide is converted.
            if (!string.IsNullOrEmpty(option.PageRange))
            {
                _pageRanges = GetSelectedPageNumbers(option.PageRange, slidecount, option.IsUser);
            }

            // A null or empty selection falls back to all slides, 1 through slidecount.
            if (_pageRanges == null || _pageRanges.Count < 1)
            {
                _pageRanges = new List<int>();
                for (int n = 1; n <= slidecount; n++)
                {
                    _pageRanges.Add(n);
                }
            }

            var step = GetStepPercentage(_pageRanges.Count, 0.9);
            foreach (var count in _pageRanges)
            {
                try
                {
                    var ms = new MemoryStream();
                    var slides = new[] { count };
                    // Saving one slide at a time means a slide that fails to render costs only
                    // that slide.
                    pptFile.Save(ms, slides, Aspose.Slides.Export.SaveFormat.Pdf);
                    PdfoutFile.Pages.Add(new Aspose.Pdf.Document(ms).Pages);
                }
                catch (Exception)
                {
                    // On failure a blank page is appended in place of the slide, so output pages
                    // stay in step with the selected slides.
                    PdfoutFile.Pages.Add(new Aspose.Pdf.Document().Pages.Add());
                }
                finally
                {
                    AddStep(step);
                }

            }
            DoSave(PdfoutFile, option.OutPath, option);
        }
        /// <summary>
        /// User output is saved as it is. Otherwise PdfWatermark receives the trial text and
        /// outPath in place of the plain save, unless BnConfig._noWMFlag turns watermarking off.
        /// </summary>
        private void DoSave(Aspose.Pdf.Document pdf, string outPath, ConvertOption option)
        {
            if (option.IsUser)
            {
                pdf.Save(outPath);
            }
            else
            {
                if (!BnConfig._noWMFlag)
                {
                    PdfWatermark.WatermarkTxt(pdf, bnWaterMark.TrialText, outPath, TempFolder, true);
                }
                else
                {
                    pdf.Save(outPath);
                }
            }

        }

        #endregion

        #region  Excel转PDF
        protected override void ConvertFromExcel(Workbook excelFile, ConvertOption option)
        {
            base.ConvertFromExcel(excelFile, option);
            if (excelFile == null) return;
            var rowCount = 0;
            var sheetCount = excelFile.Worksheets.Count;
            var _pageRanges = new List<int>();
            if (!string.IsNullOrEmpty(option.PageRange))
            {
                _pageRanges = GetSelectedPageNumbers(option.PageRange, sheetCount, option.IsUser);
            }

            if (_pageRanges == null || _pageRanges.Count < 1)
            {
                _pageRanges = new List<int>();
                for (int n = 1; n <= sheetCount; n++)
                {
                    _pageRanges.Add(n);
                }
            }
            Aspose.Cells.PdfSaveOptions save = new Aspose.Cells.PdfSaveOptions(Aspose.Cells.SaveFormat.Pdf)
            {
                OnePagePerSheet = true,
                OptimizationType = Aspose.Cells.Rendering.PdfOptimizationType.Standard,
                AllColumnsInOnePagePerSheet = true
            };
            // Every sheet is first made visible and the rows of all sheets are totalled; a sheet
            // whose row count throws is simply left out of the total.
            for (int i = 0; i < sheetCount; i++)
            {
                excelFile.Worksheets[i].IsVisible = true;
                try
                {
                    rowCount += excelFile.Worksheets[i].Cells.Rows.Count;
                }
                catch { }
            }
            // Visibility is then narrowed to the first selected sheet: sheets before it, and those
            // from its own number onward as an index, are hidden. E.g. selection [2,4] over five
            // sheets hides indexes 0 and 2 to 4, leaving sheet 2 (index 1) shown.
            if (_pageRanges[0] > 1)
            {
                int j;
                for (j = 0; j < _pageRanges[0] - 1; j++)
                {
                    excelFile.Worksheets[j].IsVisible = false;
                }

            }
            for (int j = _pageRanges[0]; j < excelFile.Worksheets.Count; j++)
            {
                excelFile.Worksheets[j].IsVisible = false;
            }
            var step = GetStepPercentage(_pageRanges.Count, 0.9);
            // Above 500 rows in total, the one-page-per-sheet layout is turned off, so long sheets
            // can span several PDF pages.
            if (rowCount > 500)
            {
                save.OnePagePerSheet = false;

            }
            // Each pass saves the workbook with the current selected sheet shown, appends the
            // resulting pages, then shows the next selected sheet and hides the current one.
            // Continuing the example, after the first save index 3 is shown and index 1 hidden.
            for (int i = 0; i < _pageRanges.Count; i++)
            {
                MemoryStream ms = new MemoryStream();
                excelFile.Save(ms, save);

                PdfoutFile.Pages.Add(new Aspose.Pdf.Document(ms).Pages);
                ms.Flush();
                if (i < _pageRanges.Count - 1)
                {
                    excelFile.Worksheets[_pageRanges[i + 1] - 1].IsVisible = true;
                    excelFile.Worksheets[_pageRanges[i] - 1].IsVisible = false;
                }
                AddStep(step);


            }
            DoSave(PdfoutFile, option.OutPath, option);

        }

        #endregion

        #region  Word转PDF
        protected override void ConvertFromWord(Aspose.Words.Document wordFile, ConvertOption option)
        {
            base.ConvertFromWord(wordFile, option);

            if (wordFile == null) return;
            var pagecount = wordFile.PageCount;
            if (pagecount == 0) return;
            Aspose.Words.Saving.PdfSaveOptions hSaveOption = new Aspose.Words.Saving.PdfSaveOptions
            {
                JpegQuality = 100,
                Compliance = PdfCompliance.Pdf15,
                CreateNoteHyperlinks = true,
                ExportDocumentStructure = true,
                FontEmbeddingMode = PdfFontEmbeddingMode.EmbedAll,
                ImageCompression = PdfImageCompression.Jpeg,
                TextCompression = PdfTextCompression.None,
                SaveFormat = Aspose.Words.SaveFormat.Pdf
            };

            // GetUnSelectedPageNumbers yields the pages to drop. The whole document is rendered to
            // PDF once, that result replaces the constructor's PdfoutFile, and the listed pages
            // are deleted from it.
            var pageRanges = GetUnSelectedPageNumbers(option.PageRange, pagecount, option.IsUser);
            using (var ms = new MemoryStream())
            {
                wordFile.Save(ms, hSaveOption);
                PdfoutFile = new Aspose.Pdf.Document(ms);
                ms.Flush();
                if (pageRanges.Count > 0) PdfoutFile.Pages.Delete(pageRanges.ToArray());//删除不需要的页面
                DoSave(PdfoutFile, option.OutPath, option);
            }
        }


        #endregion

        #region  DWG转PDF格式
        protected override void ConvertFromDwg(ConvertOption option)
        {
            // DWG output uses no page range, progress step or watermark: the drawing is rasterized
            // onto a white 1600 by 1600 page and saved straight to OutPath.
            using (var image = Aspose.CAD.Image.Load(option.InputFile))
            {
                var rasterizationOptions = new CadRasterizationOptions
                {
                    BackgroundColor = Aspose.CAD.Color.White,
                    PageHeight = 1600,
                    PageWidth = 1600
                };

                var rasterOptions = new PdfOptions
                {
                    VectorRasterizationOptions = rasterizationOptions
                };
                //Save to file
                image.Save(option.OutPath, rasterOptions);
            }
        }

        #endregion

        #region  Epub转PDF
        /// <summary>
        /// Progress is advanced by 5 twice around opening BnEpubCore. Its convert call returns PDF
        /// paths, which BnPdfUtils.Merge joins into OutPath, passing on the user flag and user
        /// info.
        /// </summary>
        protected override void ConvertFromEpub(ConvertOption option)
        {
            this.AddStep(5);
            using (var con = new BnEpubCore(option.InputFile, this.TempFolder, this.CommonFolder))
            {
                AddStep(5);
                var pdfList = con.convert(option.OutPath);
                var pdfHelper = new BnPdfUtils();
                var mergeOption = new MergeOptions
                {
                    InputFiles = pdfList.Select(x => new MergeFile { Input = x }).ToList(),
                    OutPath = option.OutPath,
                    IsUser = option.IsUser,
                    UserInfo = option.UserInfo
                };
                pdfHelper.Merge(mergeOption);

            }
        }

        #endregion


        #region 释放资源

         /// <summary>
         /// PdfoutFile is disposed after the base class, whether it is the constructor's empty
         /// document or one replaced by the Word path.
         /// </summary>
         public override void Dispose()
        {
            base.Dispose();
            if (PdfoutFile != null)
            {
                PdfoutFile.Dispose();
            }
        }

        #endregion
    }
}
