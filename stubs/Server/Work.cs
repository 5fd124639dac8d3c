// Stand-in for the work behind the product's server and the OCR web service: OCR by Debian's
// poppler-utils (pdftoppm) and tesseract-ocr, PDF text by PdfPig, results written as minimal
// .docx/.xlsx with DocumentFormat.OpenXml; and the DES encoding of freeTrail's date.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using X = DocumentFormat.OpenXml.Spreadsheet;
using UglyToad.PdfPig;

class Work
{
    readonly string dir;

    public Work(string dir)
    {
        this.dir = dir;
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        foreach (var d in new[] { "files", "work", "logs" })
            Directory.CreateDirectory(Path.Combine(dir, d));
    }

    public string FilePath(string name) => Path.Combine(dir, "files", name);

    public void SaveLog(byte[] zip) => File.WriteAllBytes(Path.Combine(dir, "logs", DateTime.Now.Ticks + ".zip"), zip);

    // OCRs the PDF's pages (opts: outputformat, language, pagerange "1-N") and returns the result's file name.
    public string Ocr(byte[] pdf, Dictionary<string, string> opts, string name)
    {
        string w = Directory.CreateDirectory(Path.Combine(dir, "work", name)).FullName;
        try
        {
            return Write(OcrLines(pdf, opts, w), opts.GetValueOrDefault("outputformat") == "xlsx" ? "xlsx" : "docx", name);
        }
        finally
        {
            Directory.Delete(w, true);
        }
    }

    static List<string> OcrLines(byte[] pdf, Dictionary<string, string> opts, string w)
    {
        File.WriteAllBytes(Path.Combine(w, "in.pdf"), pdf);
        var args = new List<string> { "-r", "300", "-png" };
        if (opts.TryGetValue("pagerange", out string range))
        {
            var p = range.Split('-');
            args.AddRange(new[] { "-f", p[0], "-l", p[^1] });
        }
        Run("pdftoppm", w, args.Concat(new[] { "in.pdf", "page" }).ToArray());
        string lang = opts.GetValueOrDefault("language");
        var lines = new List<string>();
        foreach (var png in Directory.GetFiles(w, "page*.png").Order())
            lines.AddRange(Run("tesseract", w, Path.GetFileName(png), "stdout", "-l", string.IsNullOrEmpty(lang) ? "eng" : lang)
                .Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0));
        return lines;
    }

    static string Run(string exe, string cwd, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardError = true };
        args.ToList().ForEach(psi.ArgumentList.Add);
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception($"{exe} failed: {err.Result.Trim()}");
        return output;
    }

    // The PDF's text lines: words grouped by baseline, top to bottom, left to right.
    public static List<string> PdfLines(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return doc.GetPages().SelectMany(page => page.GetWords()
            .GroupBy(wd => Math.Round(wd.BoundingBox.Bottom)).OrderByDescending(g => g.Key)
            .Select(g => string.Join(" ", g.OrderBy(wd => wd.BoundingBox.Left).Select(wd => wd.Text)))).ToList();
    }

    // Writes one paragraph (docx) or one row (xlsx) per line; returns the file name.
    public string Write(List<string> lines, string fmt, string name)
    {
        string file = name + "." + fmt, path = FilePath(file);
        if (fmt == "xlsx")
        {
            using var x = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
            var wb = x.AddWorkbookPart();
            wb.Workbook = new X.Workbook();
            var ws = wb.AddNewPart<WorksheetPart>();
            var data = new X.SheetData();
            for (int i = 0; i < lines.Count; i++)
                data.Append(new X.Row(new X.Cell { CellReference = "A" + (i + 1), DataType = X.CellValues.InlineString, InlineString = new X.InlineString(new X.Text(lines[i])) }) { RowIndex = (uint)i + 1 });
            ws.Worksheet = new X.Worksheet(data);
            wb.Workbook.AppendChild(new X.Sheets(new X.Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "Sheet1" }));
        }
        else
        {
            using var d = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
            d.AddMainDocumentPart().Document = new W.Document(new W.Body(lines.Select(s => new W.Paragraph(new W.Run(new W.Text(s))))));
        }
        return file;
    }
}

// DES with the all-zero key, CBC with a zero IV, PKCS7, base64: the protocol's encoding of the
// first-use date. .NET refuses this weak key, so the cipher is written out (all round keys are 0).
static class ZeroDes
{
    const string S = "e4d12fb83a6c59070f74e2d1a6cb953841e8d62bfc973a50fc8249175b3ea06d" +
        "f18e6b34972dc05a3d47f28ec01a69b50e7ba4d158c6932fd8a13f42b67c05e9" +
        "a09e63f51dc7b428d709346a285ecbf1d6498f30b12c5ae71ad069874fe3b52c" +
        "7de3069a1285bc4fd8b56f03472c1ae9a690cb7df13e52843f06a1d8945bc72e" +
        "2c417ab6853fd0e9eb2c47d150fa3986421bad78f9c5630eb8c71e2d6f09a453" +
        "c1af92680d34e75baf427c9561de0b389ef528c3704a1db6432c95fabe17608d" +
        "4b2ef08d3c975a61d0b7491ae35c2f8614bdc37eaf6805926bd814a7950fe23c" +
        "d2846fb1a93e50c71fd8a374c56b0e927b419ce206adf35821e74a8dfc90356b";
    static readonly int[] P = { 16, 7, 20, 21, 29, 12, 28, 17, 1, 15, 23, 26, 5, 18, 31, 10, 2, 8, 24, 14, 32, 27, 3, 9, 19, 13, 30, 6, 22, 11, 4, 25 };

    // IP: the 1-based source bit of output bit i.
    static int Ip(int i) => (i / 8 < 4 ? 58 + 2 * (i / 8) : 57 + 2 * (i / 8 - 4)) - 8 * (i % 8);

    static ulong Perm(ulong x, Func<int, int> src, int n, int inBits)
    {
        ulong r = 0;
        for (int i = 0; i < n; i++) r = (r << 1) | ((x >> (inBits - src(i))) & 1);
        return r;
    }

    static uint F(uint r)
    {
        ulong e = Perm(r, j => (4 * (j / 6) + j % 6 + 31) % 32 + 1, 48, 32);
        uint s = 0;
        for (int k = 0; k < 8; k++)
        {
            int b = (int)(e >> (42 - 6 * k)) & 63;
            s = (s << 4) | (uint)Convert.ToInt32(S[k * 64 + (b & 32) + ((b & 1) << 4) + ((b >> 1) & 15)].ToString(), 16);
        }
        return (uint)Perm(s, j => P[j], 32, 32);
    }

    static ulong Block(ulong x)
    {
        x = Perm(x, Ip, 64, 64);
        uint l = (uint)(x >> 32), r = (uint)x;
        for (int round = 0; round < 16; round++) (l, r) = (r, l ^ F(r));
        ulong pre = ((ulong)r << 32) | l, y = 0;
        for (int i = 0; i < 64; i++) y |= ((pre >> (63 - i)) & 1) << (64 - Ip(i));
        return y;
    }

    public static string Encrypt(string text)
    {
        var data = Encoding.UTF8.GetBytes(text).ToList();
        int pad = 8 - data.Count % 8;
        data.AddRange(Enumerable.Repeat((byte)pad, pad));
        var output = new byte[data.Count];
        ulong prev = 0;
        for (int i = 0; i < data.Count; i += 8)
        {
            prev = Block(BinaryPrimitives.ReadUInt64BigEndian(data.GetRange(i, 8).ToArray()) ^ prev);
            BinaryPrimitives.WriteUInt64BigEndian(output.AsSpan(i), prev);
        }
        return Convert.ToBase64String(output);
    }
}
