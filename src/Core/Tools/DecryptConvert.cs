using System;
using SolmeRen.Core.Entity;

namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// Opens the PDF with the password in FilePwd and saves it without encryption.
    /// </summary>
    class DecryptConvert : SolmeRen
    {
        public override void Convert(ConvertOption o)
        {
            try
            {
                OnProcessUpdatedEvent(20, null);
                using (var document = new Aspose.Pdf.Document(o.InputFile, o.FilePwd ?? ""))
                {
                    Process(document);
                    if (!o.IsUser && !o.NoWM)
                    {
                        PdfWatermark.WatermarkTxt(document, bnWaterMark.TrialText, o.OutPath, TempFolder, true);
                    }
                    else
                    {
                        document.Save(o.OutPath);
                    }
                }
                OnProcessUpdatedEvent(100, null);
            }
            catch (Exception ex)
            {
                OnProcessUpdatedEvent(-1, ex);
            }
        }

        protected virtual void Process(Aspose.Pdf.Document document)
        {
            document.Decrypt();
        }
    }
}
