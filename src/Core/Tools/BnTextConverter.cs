/*
 * Writes the text of selected PDF pages to a plain text file, and sends Excel, PowerPoint and Word
 * input through ConvertByPdf from the BnByPdf base.
 */
using System.Collections.Generic;
using System.IO;
using Aspose.Cells;
using Aspose.Pdf.Text;
using Aspose.Slides;
using Aspose.Words;
using SolmeRen.Core.Entity;

namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// PDF转Text转换工具
    /// </summary>
    internal sealed class BnTextConverter : BnByPdf
    {
        #region  PDF转Text格式
        protected override void ConvertFromPdf(Aspose.Pdf.Document pdfFile, ConvertOption option)
        {
            base.ConvertFromPdf(pdfFile, option);
            // The selected numbers are used as 1-based Aspose.Pdf page numbers and are passed to
            // WriteTXT in the order returned.
            var selectedPageNumbers = GetSelectedPageNumbers(option.PageRange, pdfFile.Pages.Count, option.IsUser);
            WriteTXT(pdfFile, option.OutPath, selectedPageNumbers);
        }

        /// <summary>
        /// 保存文本文件
        /// </summary>
        /// <param name="pdfFile">PDF文档</param>
        /// <param name="outPath">保存路径</param>
        /// <param name="pageRange">要转换的页码范围</param>
        private void WriteTXT(Aspose.Pdf.Document pdfFile, string outPath, List<int> pageRange)
        {
            // Opening a StreamWriter on a path creates the file, or overwrites one that already
            // exists there.
            TextWriter tw = new StreamWriter(outPath);

            // Each page's text is extracted by a fresh TextAbsorber and written, followed by a
            // line break. A page whose extraction throws is skipped and leaves no line, and an
            // empty page list yields an empty file.
            for (int i = 0; i < pageRange.Count; i++)
            {
                try
                {
                    var abs = new TextAbsorber();
                    pdfFile.Pages[pageRange[i]].Accept(abs);
                    tw.WriteLine(abs.Text);
                }
                catch
                {
                }
            }
            // Closing the writer flushes the buffered text to disk.
            tw.Close();
            tw.Dispose();
        }

        #endregion


        #region  EXCEL转Text格式
        protected override void ConvertFromExcel(Workbook excelFile, ConvertOption option)
        {
            base.ConvertFromExcel(excelFile, option);
            ConvertByPdf(option);
        }

        #endregion

        #region  PPT转Text格式
        protected override void ConvertFromPpt(Presentation pptFile, ConvertOption option)
        {
            base.ConvertFromPpt(pptFile, option);
            ConvertByPdf(option);
        }


        #endregion


        #region  Word转Text格式
        protected override void ConvertFromWord(Document wordFile, ConvertOption option)
        {
            base.ConvertFromWord(wordFile, option);
            ConvertByPdf(option);
        }

        #endregion
    }
}
