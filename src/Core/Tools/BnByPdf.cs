using System;
using System.IO;
using SolmeRen.Core.Entity;

namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// Base of the "PDF to X" converters. A Word, Excel or PowerPoint input is first made into a
    /// whole PDF, then the subclass's ConvertFromPdf does the rest, so page selection and the trial
    /// rules apply once.
    /// </summary>
    internal class BnByPdf : SolmeRen
    {
        protected void ConvertByPdf(ConvertOption option)
        {
            var tmpPdf = Path.Combine(TempFolder, string.Format("temp{0:N}_.pdf", Guid.NewGuid()));
            var input = option.InputFile;
            try
            {
                using (var toPdf = new BnPdfConverter())
                {
                    toPdf.PopMessageEvent += OnPopMessageEvent;
                    toPdf.Convert(new ConvertOption
                    {
                        InputFile = option.InputFile,
                        OutPath = tmpPdf,
                        IsUser = true,
                        UserInfo = option.UserInfo,
                        NoWM = true
                    });
                }
                if (!File.Exists(tmpPdf))
                {
                    throw new InvalidOperationException("Failed to convert to PDF");
                }
                AddStep(10);
                using (var pdf = new Aspose.Pdf.Document(tmpPdf))
                {
                    // The subclass sees the PDF as the input, as when a PDF is given.
                    option.InputFile = tmpPdf;
                    ConvertFromPdf(pdf, option);
                }
            }
            finally
            {
                option.InputFile = input;
                CleanUp(tmpPdf);
            }
        }
    }
}
