using Aspose.Cells;

namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// The trial watermark of Excel output: the trial text in each sheet's header.
    /// </summary>
    internal static class ExcelWatermark
    {
        public static void InsertWatermarkToSheet(Worksheet sheet, string text)
        {
            sheet.PageSetup.SetHeader(1, text);
        }

        /// <summary>
        /// Marks every sheet of the workbook at this path and overwrites the same file.
        /// </summary>
        public static void InsertWatermarkToSheet(string f)
        {
            using (var workbook = new Workbook(f))
            {
                for (var i = 0; i < workbook.Worksheets.Count; i++)
                {
                    InsertWatermarkToSheet(workbook.Worksheets[i], bnWaterMark.TrialText);
                }
                workbook.Save(f);
            }
        }
    }
}
