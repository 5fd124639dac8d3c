/*
 * Converts PDF pages to a PowerPoint file in batches, and sends Excel and Word input through
 * ConvertByPdf from the BnByPdf base. When a page range is given or the caller is not a user, the
 * selected pages are first split into a temporary PDF that then stands in for the input. Each page
 * is saved as its own temporary .pptx, and each batch of up to 30 is merged into a batch .pptx,
 * with blank slides filling in pages that fail to load. The batch files are then merged into the
 * output, which gets the trial watermark for non-users unless BnConfig._noWMFlag is set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Aspose.Cells;
using Aspose.Pdf;
using Aspose.Slides;
using Aspose.Words;
using SolmeRen.Core.Entity;
using Aspose.Pdf.Facades;
using Aspose.Slides.Export;

namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// PPt转换工具
    /// </summary>
    internal sealed class BnPptConverter : BnByPdf
    {
        #region Excel转PPT格式
        protected override void ConvertFromExcel(Workbook excelFile, ConvertOption option)
        {
            base.ConvertFromExcel(excelFile, option);
            ConvertByPdf(option);
        }

        #endregion

        #region Word转PPT格式
        protected override void ConvertFromWord(Aspose.Words.Document wordFile, ConvertOption option)
        {
            base.ConvertFromWord(wordFile, option);
            ConvertByPdf(option);
        }

        #endregion


        #region  PDF转PPT格式
        protected override void ConvertFromPdf(Aspose.Pdf.Document pdfFile, ConvertOption option)
        {
            base.ConvertFromPdf(pdfFile, option);
            var outpath = option.OutPath;
            // The split copy gets a unique name in TempFolder, and it is deleted at the end only
            // if it was actually created.
            var tempFilePath = Path.Combine(TempFolder, string.Format("temp{0:N}_.pdf", System.Guid.NewGuid()));
            //拆分指定转换页码pdf文件
            if (!string.IsNullOrEmpty(option.PageRange) || !option.IsUser)
            {
                if (!Directory.Exists(TempFolder))
                {
                    Directory.CreateDirectory(TempFolder);
                }
                var pageRange = option.PageRange;
                // For non-users the range is first rewritten by
                // GetSelectedPageNumberRangeForFreeUser, based on the input file.
                if (!option.IsUser)//先处理免费用户限制的页码
                {
                    pageRange = GetSelectedPageNumberRangeForFreeUser(pageRange, option.InputFile);
                }
                var op = new SplitConvert();
                // The split is run as a user conversion with NoWM set, leaving the watermark to
                // the end of this method. Afterwards PageRange is cleared, so the selection below
                // is taken over the pages of the split file.
                var splitOption = new ConvertOption { InputFile = option.InputFile, OutPath = tempFilePath, IsUser = true, UserInfo = option.UserInfo, PageRange = pageRange, NoWM = true };
                op.PopMessageEvent += OnPopMessageEvent;
                op.Convert(splitOption);
                pdfFile = new Aspose.Pdf.Document(tempFilePath);
                option.PageRange = string.Empty;
            }
            const int pagesPerBatch = 30;
            Presentation pres;
            var selectedPageNumbers = GetSelectedPageNumbers(option.PageRange, pdfFile.Pages.Count, option.IsUser);
            var topagecount = selectedPageNumbers.Count;

            // Batches hold 30 pages each. E.g. 65 selected pages give Ceiling(65/30) = 3 batches,
            // covering indexes 0 to 29, 30 to 59 and 60 to 64.
            var topptcount = (int)System.Math.Ceiling((double)topagecount / pagesPerBatch);
            var sourcePath = TempFolder;
            string pageFile;
            var tempFileName = string.Format("temp{0:N}_", System.Guid.NewGuid());
            // batchStep is computed from the batch size rather than the page count, and it is
            // added once per batch.
            var batchStep = GetStepPercentage(pagesPerBatch, 0.5);
            for (int i = 1; i <= topptcount; i++)
            {

                var tmpPresentation = new Presentation();
                tmpPresentation.SlideSize.SetSize((float)pdfFile.PageInfo.Width, (float)pdfFile.PageInfo.Height, SlideSizeScaleType.DoNotScale);
                if (tmpPresentation.Slides.Count > 0)
                {
                    tmpPresentation.Slides.RemoveAt(0);
                }

                foreach (IMasterSlide master in tmpPresentation.Masters)
                {
                    ((MasterSlide)master).Shapes.Clear();
                }
                tmpPresentation.Dispose();
                var fromIndex = (i - 1) * pagesPerBatch;
                var lastIndex = (i * pagesPerBatch) > topagecount ? topagecount : i * pagesPerBatch;
                for (int pageindex = fromIndex; pageindex < lastIndex; pageindex++)
                {
                    // Per-page files are named from tempFileName plus the index into
                    // selectedPageNumbers, so the merge loop below can find them again.
                    pageFile = Path.Combine(sourcePath, string.Format("{0}p{1}.pptx", tempFileName, pageindex));

                    try
                    {
                        // Each selected page is copied alone into a new PDF, which is saved as a
                        // one-slide PPTX.
                        var tempPdf = new Aspose.Pdf.Document { Pages = { pdfFile.Pages[selectedPageNumbers[pageindex]] } };
                        tempPdf.Save(pageFile, Aspose.Pdf.SaveFormat.Pptx);
                        tempPdf.FreeMemory();
                        tempPdf.Dispose();
                    }
                    catch (System.Exception)
                    {
                        // If that fails, a blank page is saved in its place, so a file exists for
                        // every index.
                        var ex = new Aspose.Pdf.Document();
                        ex.Pages.Add();
                        ex.Save(pageFile, Aspose.Pdf.SaveFormat.Pptx);
                        ex.FreeMemory();
                        ex.Dispose();
                    }
                }
                //分页处理
                var failedIndexes = new StringBuilder();
                var loadedIndexes = new StringBuilder();
                pres = new Presentation();
                if (pres.Slides.Count > 0)
                {
                    pres.Slides.RemoveAt(0);
                }
                foreach (IMasterSlide master in pres.Masters)
                {
                    ((MasterSlide)master).Shapes.Clear();
                }
                for (int u = fromIndex; u < lastIndex; u++)
                {
                    var p = Path.Combine(sourcePath, string.Format("{0}p{1}.pptx", tempFileName, u));
                    Presentation source = null;
                    try
                    {
                        source = new Presentation(p);
                        // The first file that loads becomes the batch presentation itself; later
                        // ones have their slides cloned in and are then disposed.
                        if (pres.Slides.Count == 0)
                        {
                            pres = source;
                        }
                        else
                        {
                            foreach (ISlide slide in source.Slides)
                            {
                                pres.Slides.AddClone(slide);
                            }
                            source.Dispose();
                        }
                        // Indexes are collected as comma-separated text, so the failed ones can be
                        // filled in after the loop.
                        loadedIndexes.Append(u.ToString() + ",");
                    }
                    catch
                    {
                        failedIndexes.Append(u.ToString() + ",");
                    }
                    finally
                    {
                        // Each per-page file is deleted whether or not it loaded.
                        if (File.Exists(p))
                        {
                            File.Delete(p);
                        }
                    }
                }
                //去除不能转换的页面
                string[] lstRmPage = null;
                string[] lstRmPageOp = null;
                if (failedIndexes.Length > 0)
                {

                    lstRmPage = failedIndexes.Remove(failedIndexes.Length - 1, 1).ToString().Split(',');
                }
                if (loadedIndexes.Length > 0)
                {
                    lstRmPageOp = loadedIndexes.Remove(loadedIndexes.Length - 1, 1).ToString().Split(',');
                }
                //根据页码顺序做空白页替补
                if (lstRmPage != null && lstRmPageOp != null)
                {
                    foreach (var resultItem in lstRmPage.Select(int.Parse))
                    {
                        pres.Slides.InsertEmptySlide(resultItem % pagesPerBatch, pres.LayoutSlides[0]);
                    }
                }
                // Batch i is written as tempFileName plus i, and the second loop opens the batch
                // files in that same order.
                pres.Save(Path.Combine(sourcePath, string.Format("{0}{1}.pptx", tempFileName, i)), Aspose.Slides.Export.SaveFormat.Pptx);
                pres.Dispose();

                AddStep(batchStep);
            }

            var presout = new Presentation();
            if (presout.Slides.Count > 0)
            {
                presout.Slides.RemoveAt(0);
            }
            foreach (IMasterSlide master in presout.Masters)
            {
                ((MasterSlide)master).Shapes.Clear();
            }
            presout.SlideSize.SetSize((float)pdfFile.PageInfo.Width, (float)pdfFile.PageInfo.Height, SlideSizeScaleType.DoNotScale);
            var step = GetStepPercentage(topptcount, 0.9);
            // The first batch presentation becomes presout itself. Later batches are appended
            // slide by slide, and each is disposed before its file is deleted.
            for (int i = 1; i <= topptcount; i++)
            {
                var batchFile = Path.Combine(sourcePath, string.Format("{0}{1}.pptx", tempFileName, i));
                var fs = new FileStream(batchFile, FileMode.Open, FileAccess.Read);
                var p = new Presentation(fs);
                if (i == 1)
                {
                    presout = p;

                }
                else
                {
                    foreach (ISlide slide in p.Slides)
                    {

                        presout.Slides.AddClone(slide);

                    }
                    p.Dispose();
                }

                fs.Close();
                fs.Dispose();
                //删除临时元素
                if (File.Exists(batchFile))
                {
                    File.Delete(batchFile);
                }
                //进度条
                AddStep(step);
            }
            // The trial watermark is added only here on the merged presentation; the split ran
            // with NoWM, and the per-page and batch steps add none.
            if (!option.IsUser && !BnConfig._noWMFlag)
            {
                //文本水印
                PptWatermark.AddWatermarkShape(presout, bnWaterMark.TrialText);
            }
            presout.Save(outpath, Aspose.Slides.Export.SaveFormat.Pptx);
            presout.Dispose();
            
            // In this case pdfFile is the split document, so it is disposed before its file is
            // deleted.
            if (File.Exists(tempFilePath))
            {
                pdfFile.Dispose();
                File.Delete(tempFilePath);
            }
        }


        #endregion
    }
}
