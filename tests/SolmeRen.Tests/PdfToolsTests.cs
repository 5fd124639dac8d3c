using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SolmeRen.Core;
using SolmeRen.Core.Entity;
using SolmeRen.Core.Tools;
using Xunit;
using static SolmeRen.Tests.TestFiles;

namespace SolmeRen.Tests
{
    /// <summary>
    /// PDF to text, the PDF tools, merge, images to PDF, the trial rules and the file facts.
    /// </summary>
    public class PdfToolsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder.
        /// </summary>
        private readonly string _dir = Folder();

        [Fact]
        public void PdfToTextWritesEachPageInOrder()
        {
            var pdf = Pdf(Path.Combine(_dir, "in.pdf"), null, "Alpha first", "Bravo second", "Charlie third");
            var txt = Path.Combine(_dir, "out.txt");
            Assert.Equal(100, Convert(Option(pdf, txt)).Last());
            var text = File.ReadAllText(txt);
            Assert.True(text.IndexOf("Alpha") < text.IndexOf("Bravo") && text.IndexOf("Bravo") < text.IndexOf("Charlie"), text);
        }

        [Fact]
        public void SplitKeepsTheRange()
        {
            var pdf = Pdf(Path.Combine(_dir, "in.pdf"), null, "one", "two", "three", "four");
            var output = Path.Combine(_dir, "out.pdf");
            var option = Option(pdf, output, "3-01");
            option.PageRange = "2-3";
            Assert.Equal(100, Convert(option).Last());
            Assert.Equal(new[] { "two", "three" }, PageTexts(output));
        }

        [Fact]
        public void DecryptTakesThePasswordFromPageRange()
        {
            var pdf = Pdf(Path.Combine(_dir, "in.pdf"), "secret", "locked text");
            var output = Path.Combine(_dir, "out.pdf");
            var option = Option(pdf, output, "3-02");
            // Decrypt reads the password from PageRange, not a separate field.
            option.PageRange = "secret";
            Assert.Equal(100, Convert(option).Last());
            Assert.Equal(new[] { "locked text" }, PageTexts(output));

            option = Option(pdf, Path.Combine(_dir, "wrong.pdf"), "3-02");
            option.PageRange = "wrong";
            // A wrong password ends with -1 in the progress values rather than an exception.
            Assert.Equal(-1, Convert(option).Last());
        }

        [Fact]
        public void CompressKeepsPagesAndIsNotLarger()
        {
            var pdf = Pdf(Path.Combine(_dir, "in.pdf"), null, "one", "two", "three");
            var output = Path.Combine(_dir, "out.pdf");
            Assert.Equal(100, Convert(Option(pdf, output, "3-03")).Last());
            Assert.Equal(new[] { "one", "two", "three" }, PageTexts(output));
            // Compression may keep the size but must never grow the file.
            Assert.True(new FileInfo(output).Length <= new FileInfo(pdf).Length);
        }

        [Fact]
        public void ExtractImagesWritesEachImage()
        {
            var pdf = PdfWithImages(Path.Combine(_dir, "in.pdf"),
                Image(Path.Combine(_dir, "a.png"), 80, 40, ImageFormat.Png),
                Image(Path.Combine(_dir, "b.jpg"), 60, 60, ImageFormat.Jpeg));
            var outDir = Path.Combine(_dir, "images");
            Assert.Equal(100, Convert(Option(pdf, Path.Combine(outDir, "img.png"), "3-05")).Last());
            // Output names follow the "img" stem, and the JPEG image is also written as .png.
            Assert.Equal(2, Directory.GetFiles(outDir, "img*.png").Length);
        }

        [Fact]
        public void RotateTurnsOnlyTheSelectedPages()
        {
            var pdf = Pdf(Path.Combine(_dir, "in.pdf"), null, "one", "two", "three");
            for (var index = 0; index < 3; index++)
            {
                var output = Path.Combine(_dir, index + ".pdf");
                var option = Option(pdf, output, "3-06");
                option.PageRange = "2";
                option.RotateIndex = index;
                Assert.Equal(100, Convert(option).Last());
                using (var result = UglyToad.PdfPig.PdfDocument.Open(output))
                {
                    // RotateIndex 0, 1, 2 gives 90, 180, 270 degrees, and pages 1 and 3 stay at 0.
                    Assert.Equal(new[] { 0, 90 * (index + 1), 0 }, result.GetPages().Select(p => p.Rotation.Value));
                }
            }
        }

        [Fact]
        public void MergeJoinsRangesOfProtectedAndPlainFiles()
        {
            var first = Pdf(Path.Combine(_dir, "a.pdf"), null, "a1", "a2", "a3");
            var second = Pdf(Path.Combine(_dir, "b.pdf"), "pw", "b1", "b2");
            var output = Path.Combine(_dir, "out.pdf");
            var utils = new BnPdfUtils();
            double last = 0;
            // Merge reports progress only through this event, so the last value seen is the final
            // one.
            utils.ProcessUpdatedEvent += (s, p, e) => last = p;
            utils.Merge(new MergeOptions
            {
                IsUser = true,
                OutPath = output,
                InputFiles = new List<MergeFile>
                {
                    new MergeFile { Input = first, PageRange = "1,3" },
                    new MergeFile { Input = second, PageRange = "2", Pwd = "pw" }
                }
            });
            Assert.Equal(100, last);
            Assert.Equal(new[] { "a1", "a3", "b2" }, PageTexts(output));
        }

        [Fact]
        public void ImagesToPdfMakesAPageSizedToEachImage()
        {
            var output = Path.Combine(_dir, "out.pdf");
            new BnPdfUtils().ImageToPdf(new MergeOptions
            {
                IsUser = true,
                OutPath = output,
                InputFiles = new List<MergeFile>
                {
                    new MergeFile { Input = Image(Path.Combine(_dir, "a.png"), 300, 200, ImageFormat.Png) },
                    new MergeFile { Input = Image(Path.Combine(_dir, "b.jpg"), 150, 400, ImageFormat.Jpeg) }
                }
            });
            using (var result = UglyToad.PdfPig.PdfDocument.Open(output))
            {
                // Each page takes the image's pixel size as its point size, e.g. 300x200 gives a
                // 300x200 page.
                Assert.Equal(new[] { 300.0, 150.0 }, result.GetPages().Select(p => p.Width));
                Assert.Equal(new[] { 200.0, 400.0 }, result.GetPages().Select(p => p.Height));
                Assert.All(result.GetPages(), p => Assert.Single(p.GetImages()));
            }
        }

        [Fact]
        public void TrialSplitAndMergeFollowTheWatermarkFlag()
        {
            var pdf = Pdf(Path.Combine(_dir, "in.pdf"), null, "p1", "p2", "p3", "p4", "p5", "p6", "p7", "p8");
            var output = Path.Combine(_dir, "trial.pdf");
            // A trial run is capped at the free page count, and every page carries the "Trail
            // Version" text.
            Assert.Equal(100, Convert(Option(pdf, output, "3-01", isUser: false)).Last());
            var pages = PageTexts(output);
            Assert.Equal(new BnConfig().GetFreePages(), pages.Count);
            Assert.All(pages, text => Assert.Contains("Trail Version", text));

            // IsUser is left at its default, so the merge runs as a trial. Two 8-page inputs still
            // give only the free page count in total.
            var merge = new MergeOptions
            {
                OutPath = Path.Combine(_dir, "merged.pdf"),
                InputFiles = new List<MergeFile> { new MergeFile { Input = pdf }, new MergeFile { Input = pdf } }
            };
            new BnPdfUtils().Merge(merge);
            pages = PageTexts(merge.OutPath);
            Assert.Equal(new BnConfig().GetFreePages(), pages.Count);
            Assert.All(pages, text => Assert.Contains("Trail Version", text));

            // The flag is static, so the finally block resets it even when an assert fails.
            BnConfig._noWMFlag = true;
            try
            {
                output = Path.Combine(_dir, "nowm.pdf");
                // Without the watermark, the free-page limit still applies.
                Convert(Option(pdf, output, "3-01", isUser: false));
                pages = PageTexts(output);
                Assert.Equal(new BnConfig().GetFreePages(), pages.Count);
                Assert.DoesNotContain(pages, text => text.Contains("Trail Version"));
                new BnPdfUtils().Merge(merge);
                Assert.Equal(new BnConfig().GetFreePages(), PageTexts(merge.OutPath).Count);
            }
            finally
            {
                BnConfig._noWMFlag = false;
            }
        }

        [Fact]
        public void FileFactsOfAPdfAndOfAMissingFile()
        {
            var text = string.Join("\n", Enumerable.Range(1, 150).Select(i => "line" + i));
            var pdf = Pdf(Path.Combine(_dir, "in.pdf"), null, text, text);
            bool scanned;
            // The page count comes back as a string.
            Assert.Equal("2", AsposeFile.GetPageCount(pdf, out scanned));
            Assert.False(scanned);
            // Size is in megabytes with one decimal. The comma swap covers cultures that use a
            // decimal comma.
            Assert.Equal("0.0M", AsposeFile.GetFileSize(pdf).Replace(',', '.'));

            var scan = PdfWithImages(Path.Combine(_dir, "scan.pdf"), Image(Path.Combine(_dir, "s.png"), 400, 500, ImageFormat.Png));
            AsposeFile.GetPageCount(scan, out scanned);
            // A PDF holding only an image is reported as scanned.
            Assert.True(scanned);

            var missing = Path.Combine(_dir, "missing.pdf");
            // A missing file gives empty strings and an unopened file instead of throwing.
            Assert.Equal("", AsposeFile.GetPageCount(missing, out scanned));
            Assert.False(scanned);
            Assert.Equal("", AsposeFile.GetFileSize(missing));
            Assert.False(new AsposeFile(missing).IsOpened);
        }
    }
}
