using System.IO;
using Aspose.Cells;
using Aspose.Slides;
using SolmeRen.Core.Entity;

namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// PDF转Word转换工具
    /// </summary>
    internal sealed class BnWordConverter : BnByPdf
    {
        protected override void ConvertFromPdf(Aspose.Pdf.Document pdfFile, ConvertOption option)
        {
            base.ConvertFromPdf(pdfFile, option);
            var list = GetUnSelectedPageNumbers(option.PageRange, pdfFile.Pages.Count, option.IsUser);
            if (list.Count > 0)
            {
                pdfFile.Pages.Delete(list.ToArray());
            }
            var format = Path.GetExtension(option.OutPath).ToLower() == ".doc" ? Aspose.Pdf.SaveFormat.Doc : Aspose.Pdf.SaveFormat.DocX;
            pdfFile.Save(option.OutPath, format);
            if (!option.IsUser && !BnConfig._noWMFlag)
            {
                WordWatermark.InsertWatermarkText(option.OutPath);
            }
        }

        protected override void ConvertFromExcel(Workbook excelFile, ConvertOption option)
        {
            base.ConvertFromExcel(excelFile, option);
            ConvertByPdf(option);
        }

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
    }
}
