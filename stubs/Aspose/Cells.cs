// Stand-in for Aspose.Cells (paid, not served): a workbook is a list of sheets, each with its rows
// of cell strings, its visibility and its page header, read and written as .xlsx (a .xls path
// holds the same Open XML) through DocumentFormat.OpenXml. PDF output is each visible sheet's rows
// as lines of columns on one or more pages (PDFsharp).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Aspose.Cells
{
    public class License
    {
        public void SetLicense(Stream stream)
        {
            throw new InvalidOperationException("licence refused");
        }
    }

    public enum SaveFormat { Auto, Pdf }

    public class PdfSaveOptions
    {
        public PdfSaveOptions(SaveFormat saveFormat) { }

        public bool OnePagePerSheet { get; set; }
        public bool AllColumnsInOnePagePerSheet { get; set; }
        public Rendering.PdfOptimizationType OptimizationType { get; set; }
    }

    public class RowCollection
    {
        private readonly Worksheet _sheet;

        internal RowCollection(Worksheet sheet)
        {
            _sheet = sheet;
        }

        public int Count => _sheet.Data.Count;
    }

    public class Cells
    {
        internal Cells(Worksheet sheet)
        {
            Rows = new RowCollection(sheet);
        }

        public RowCollection Rows { get; }
    }

    public class PageSetup
    {
        internal readonly string[] Header = { "", "", "" };

        /// <summary>Section 0, 1, 2: left, centre, right part of the header.</summary>
        public void SetHeader(int section, string headerScript)
        {
            Header[section] = headerScript ?? "";
        }

        internal string OddHeader => string.Concat(Header.Select((h, i) => h.Length == 0 ? "" : "&" + "LCR"[i] + h));

        internal void ReadOddHeader(string text)
        {
            int part = 1;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '&' && i + 1 < text.Length && "LCR".IndexOf(text[i + 1]) >= 0) part = "LCR".IndexOf(text[++i]);
                else Header[part] += text[i];
            }
        }
    }

    public class Worksheet
    {
        internal List<List<string>> Data = new List<List<string>>();

        internal Worksheet(string name)
        {
            Name = name;
            Cells = new Cells(this);
        }

        public string Name { get; }
        public bool IsVisible { get; set; } = true;
        public Cells Cells { get; }
        public PageSetup PageSetup { get; } = new PageSetup();

        public void Copy(Worksheet sourceSheet)
        {
            Data = sourceSheet.Data.Select(r => r.ToList()).ToList();
            Array.Copy(sourceSheet.PageSetup.Header, PageSetup.Header, 3);
        }

        internal void Set(int row, int column, string value)
        {
            while (Data.Count <= row) Data.Add(new List<string>());
            var cells = Data[row];
            while (cells.Count <= column) cells.Add("");
            cells[column] = value;
        }
    }

    public class WorksheetCollection
    {
        private readonly List<Worksheet> _items = new List<Worksheet>();

        public int Count => _items.Count;

        public Worksheet this[int index] => _items[index];

        public Worksheet this[string sheetName] => _items.FirstOrDefault(s => s.Name == sheetName);

        public Worksheet Add(string sheetName)
        {
            var sheet = new Worksheet(sheetName);
            _items.Add(sheet);
            return sheet;
        }

        public void Clear()
        {
            _items.Clear();
        }

        internal IEnumerable<Worksheet> All => _items;
    }

    public class Workbook : IDisposable
    {
        public Workbook()
        {
            Worksheets.Add("Sheet1");
        }

        public Workbook(string file) : this(new MemoryStream(File.ReadAllBytes(file))) { }

        public Workbook(Stream stream)
        {
            var ms = new MemoryStream();
            if (stream.CanSeek) stream.Position = 0;
            stream.CopyTo(ms);
            ms.Position = 0;
            using (var sd = SpreadsheetDocument.Open(ms, false))
            {
                var book = sd.WorkbookPart;
                var strings = book.SharedStringTablePart?.SharedStringTable.Elements<S.SharedStringItem>().Select(x => x.InnerText).ToList();
                foreach (var s in book.Workbook.Sheets.Elements<S.Sheet>())
                {
                    var sheet = Worksheets.Add(s.Name);
                    sheet.IsVisible = s.State == null || s.State.Value == S.SheetStateValues.Visible;
                    if (!(book.GetPartById(s.Id) is WorksheetPart part)) continue;
                    foreach (var row in part.Worksheet.Descendants<S.Row>())
                    {
                        int r = row.RowIndex != null ? (int)row.RowIndex.Value - 1 : sheet.Data.Count, c = 0;
                        foreach (var cell in row.Elements<S.Cell>())
                        {
                            if (cell.CellReference != null) c = Column(cell.CellReference.Value);
                            var text = cell.DataType == null ? cell.CellValue?.Text
                                : cell.DataType.Value == S.CellValues.SharedString ? strings?[int.Parse(cell.CellValue.Text)]
                                : cell.DataType.Value == S.CellValues.InlineString ? cell.InlineString?.InnerText : cell.CellValue?.Text;
                            sheet.Set(r, c++, text ?? "");
                        }
                    }
                    var header = part.Worksheet.GetFirstChild<S.HeaderFooter>()?.OddHeader?.Text;
                    if (header != null) sheet.PageSetup.ReadOddHeader(header);
                }
            }
        }

        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();

        public void Save(string fileName)
        {
            using (var fs = File.Create(fileName)) Save(fs, SaveFormat.Auto);
        }

        public void Save(Stream stream, SaveFormat saveFormat)
        {
            if (saveFormat == SaveFormat.Pdf)
            {
                Save(stream, new PdfSaveOptions(saveFormat));
                return;
            }
            using (var ms = new MemoryStream())
            {
                using (var sd = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
                {
                    var book = sd.AddWorkbookPart();
                    var sheets = new S.Sheets();
                    uint id = 1;
                    foreach (var sheet in Worksheets.All)
                    {
                        var part = book.AddNewPart<WorksheetPart>();
                        var data = new S.SheetData();
                        for (int r = 0; r < sheet.Data.Count; r++)
                        {
                            var row = new S.Row { RowIndex = (uint)(r + 1) };
                            for (int c = 0; c < sheet.Data[r].Count; c++)
                            {
                                if (sheet.Data[r][c].Length == 0) continue;
                                row.Append(new S.Cell
                                {
                                    CellReference = ColumnName(c) + (r + 1),
                                    DataType = S.CellValues.InlineString,
                                    InlineString = new S.InlineString(new S.Text(OfficePdf.Clean(sheet.Data[r][c])) { Space = SpaceProcessingModeValues.Preserve })
                                });
                            }
                            if (row.HasChildren) data.Append(row);
                        }
                        var ws = new S.Worksheet(data);
                        var header = sheet.PageSetup.OddHeader;
                        if (header.Length > 0) ws.Append(new S.HeaderFooter(new S.OddHeader(OfficePdf.Clean(header))));
                        part.Worksheet = ws;
                        sheets.Append(new S.Sheet
                        {
                            Name = sheet.Name,
                            SheetId = id++,
                            Id = book.GetIdOfPart(part),
                            State = sheet.IsVisible ? null : (EnumValue<S.SheetStateValues>)S.SheetStateValues.Hidden
                        });
                    }
                    book.Workbook = new S.Workbook(sheets);
                }
                ms.WriteTo(stream);
            }
        }

        /// <summary>Each visible sheet: its rows as lines, cells in columns as wide as their widest text.</summary>
        public void Save(Stream stream, PdfSaveOptions saveOptions)
        {
            const double margin = 36, lineHeight = 13, maxSize = 14400;
            var pdf = new OfficePdf();
            var font = OfficePdf.Font(10);
            foreach (var sheet in Worksheets.All.Where(s => s.IsVisible))
            {
                var rows = sheet.Data;
                var x = new List<double> { margin };
                for (int c = 0; c < rows.Select(r => r.Count).DefaultIfEmpty(0).Max(); c++)
                {
                    x.Add(x[c] + 12 + rows.Where(r => r.Count > c).Max(r => OfficePdf.Width(r[c], font)));
                }
                double width = 595.28, height = 841.89;
                if (saveOptions.AllColumnsInOnePagePerSheet || saveOptions.OnePagePerSheet) width = Math.Min(maxSize, Math.Max(width, x[x.Count - 1] + margin));
                if (saveOptions.OnePagePerSheet && rows.Count * lineHeight + 2 * margin <= maxSize) height = Math.Max(height, rows.Count * lineHeight + 2 * margin);
                int perPage = (int)((height - 2 * margin) / lineHeight);
                for (int start = 0; start == 0 || start < rows.Count; start += perPage)
                {
                    pdf.AddPage(width, height);
                    for (int r = start; r < Math.Min(rows.Count, start + perPage); r++)
                    {
                        for (int c = 0; c < rows[r].Count; c++) pdf.Text(rows[r][c], font, x[c], margin + (r - start) * lineHeight);
                    }
                }
            }
            pdf.Save(stream);
        }

        public void Dispose() { }

        private static int Column(string reference)
        {
            int n = 0;
            foreach (var ch in reference.TakeWhile(char.IsLetter)) n = n * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
            return n - 1;
        }

        private static string ColumnName(int column)
        {
            var name = "";
            for (column++; column > 0; column = (column - 1) / 26) name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }
    }
}

namespace Aspose.Cells.Rendering
{
    public enum PdfOptimizationType { Standard }
}
