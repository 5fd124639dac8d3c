using System;
using System.Drawing.Imaging;
using System.IO;
using SolmeRen.Core.Entity;

namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// Writes the images of the selected pages as PNG files named after the output path:
    /// "out.png", "out_1.png", "out_2.png" and so on.
    /// </summary>
    class ExtractImagesConvert : SolmeRen
    {
        public override void Convert(ConvertOption o)
        {
            try
            {
                OnProcessUpdatedEvent(20, null);
                using (var document = new Aspose.Pdf.Document(o.InputFile, o.FilePwd ?? ""))
                {
                    var pages = GetSelectedPageNumbers(o.PageRange, document.Pages.Count, o.IsUser);
                    var name = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(o.OutPath)), Path.GetFileNameWithoutExtension(o.OutPath));
                    MakeSureDir(Path.GetDirectoryName(name));
                    var step = GetStepPercentage(pages.Count, 0.7);
                    var count = 0;
                    foreach (var pageNumber in pages)
                    {
                        foreach (Aspose.Pdf.XImage image in document.Pages[pageNumber].Resources.Images)
                        {
                            var outPath = count == 0 ? name + ".png" : string.Format("{0}_{1}.png", name, count);
                            using (var stream = new FileStream(outPath, FileMode.Create))
                            {
                                image.Save(stream, ImageFormat.Png);
                            }
                            if (!o.IsUser && !o.NoWM)
                            {
                                ImageWatermark.WaterMarkText(outPath, TempFolder);
                            }
                            count++;
                        }
                        AddStep(step);
                    }
                }
                OnProcessUpdatedEvent(100, null);
            }
            catch (Exception ex)
            {
                OnProcessUpdatedEvent(-1, ex);
            }
        }
    }
}
