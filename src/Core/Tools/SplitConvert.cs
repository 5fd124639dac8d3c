/*
 * Copies the selected pages of a source PDF into a new document and writes that document to the
 * output path. Progress is reported at 20, rises once per copied page, and reaches 100, or -1 with
 * the exception on failure. Both documents are disposed in finally, whether or not the copy
 * succeeds.
 */
using SolmeRen.Core.Entity;
using SolmeRen.Core.Tools;
using System;

namespace SolmeRen.Core.Tools
{
    class SplitConvert : SolmeRen
    {

        public override void Convert(ConvertOption o)
        {
            Aspose.Pdf.Document document = null, source = null;
            try
            {
                OnProcessUpdatedEvent(20, null);
                document = new Aspose.Pdf.Document();
                source = new Aspose.Pdf.Document(o.InputFile, o.FilePwd);
                var selectedPages = GetSelectedPageNumbers(o.PageRange, source.Pages.Count, o.IsUser);

                var progress = 20d;
                // Spreads 70 points over the source's total page count: for 10 pages, step is 7,
                // giving 27, 34 … 90 when every page is selected.
                var step = (100 - progress - 10) / source.Pages.Count;

                selectedPages.ForEach(x =>
                {
                    document.Pages.Add(source.Pages[x]);
                    progress += step;
                    OnProcessUpdatedEvent((int)progress, null);
                });

                // If no page was selected, nothing is written, yet progress still reports 100.
                if (document.Pages.Count > 0)
                {
                    // Non-users get the trial watermark unless NoWM is set on the option.
                    if (!o.IsUser && !o.NoWM)
                    {
                        PdfWatermark.WatermarkTxt(document, bnWaterMark.TrialText,o.OutPath,TempFolder);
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
            finally
            {
                if (document != null)
                {
                    document.FreeMemory();
                    document.Dispose();
                }
                if (source != null)
                {
                    source.Dispose();
                }
            }
        }
    }
}
