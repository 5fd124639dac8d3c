using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using SolmeRen.Core;
using Xunit;
using static SolmeRen.Tests.OfficeFiles;
using static SolmeRen.Tests.TestFiles;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace SolmeRen.Tests
{
    /// <summary>
    /// The conversions to and from the Office formats, images, HTML, EPUB and DWG, and the trial
    /// rules on their output.
    /// </summary>
    public class ConversionTests
    {
        /// <summary>
        /// Each test gets its own class instance, so each test gets its own Folder() result.
        /// </summary>
        private readonly string _dir = Folder();

        /// <summary>
        /// Rewrites in.pdf on every call. Page one holds "Alpha page" and page two holds "Bravo
        /// page", so the order checks can compare the two words.
        /// </summary>
        private string TwoPagePdf()
        {
            return Pdf(Path.Combine(_dir, "in.pdf"), null, "Alpha page", "Bravo page");
        }

        [Fact]
        public void PdfToWordHoldsBothPagesInOrderAlsoUnderADocName()
        {
            // The .doc name must still produce a Word package, because DocxText opens the output
            // as one.
            foreach (var name in new[] { "out.docx", "out.doc" })
            {
                var output = Path.Combine(_dir, name);
                // The last progress value is 100 on success and -1 on failure.
                Assert.Equal(100, Convert(Option(TwoPagePdf(), output)).Last());
                var text = DocxText(output);
                // The >= 0 check matters: a missing "Alpha" gives -1, which would pass the order
                // check on its own.
                Assert.True(text.IndexOf("Alpha") >= 0 && text.IndexOf("Alpha") < text.IndexOf("Bravo"), text);
            }
        }

        [Fact]
        public void PdfToExcelPutsTheTextInCells()
        {
            var output = Path.Combine(_dir, "out.xlsx");
            Assert.Equal(100, Convert(Option(TwoPagePdf(), output)).Last());
            using (var doc = SpreadsheetDocument.Open(output, false))
            {
                // Cells from every sheet are pooled, so the test holds whether the two pages share
                // a sheet or not.
                var cells = doc.WorkbookPart.WorksheetParts.SelectMany(w => w.Worksheet.Descendants<S.Cell>()).Select(c => c.InnerText).ToList();
                Assert.Contains(cells, c => c.Contains("Alpha"));
                Assert.Contains(cells, c => c.Contains("Bravo"));
            }
        }

        [Fact]
        public void PdfToPowerPointMakesASlidePerPageOfThePageSize()
        {
            var output = Path.Combine(_dir, "out.pptx");
            Assert.Equal(100, Convert(Option(TwoPagePdf(), output)).Last());
            using (var doc = PresentationDocument.Open(output, false))
            {
                var pres = doc.PresentationPart;
                // Slides are taken in SlideIdList order, which is the show order, not the order in
                // which the parts are stored.
                var slides = pres.Presentation.SlideIdList.Elements<P.SlideId>().Select(id => ((SlidePart)pres.GetPartById(id.RelationshipId)).Slide.InnerText).ToList();
                Assert.Equal(2, slides.Count);
                Assert.Contains("Alpha", slides[0]);
                Assert.Contains("Bravo", slides[1]);
                // One point is 12700 EMU. The slide must be 594 to 596 pt wide, matching the
                // source page: a 595 pt page is the 2480 px width at 300 dpi checked in the image
                // test.
                Assert.InRange(pres.Presentation.SlideSize.Cx.Value, 594 * 12700, 596 * 12700);
            }
        }

        [Fact]
        public void PdfToImagesWritesEveryModeAt300Dpi()
        {
            var pdf = TwoPagePdf();
            // The index into this array is the ImageMode value. Each mode writes its own
            // extension, whatever the output name says.
            var modes = new[] { ".png", ".jpeg", ".tif", ".gif", ".bmp", ".emf" };
            for (var mode = 0; mode < modes.Length; mode++)
            {
                // The mode prefix keeps each mode's files apart in the shared folder.
                var output = Path.Combine(_dir, mode + "out.png");
                var option = Option(pdf, output);
                option.ImageMode = mode;
                Assert.Equal(100, Convert(option).Last());
                // Page one keeps the bare name and page two gets "_1".
                var first = Path.Combine(_dir, mode + "out" + modes[mode]);
                Assert.True(File.Exists(first) && File.Exists(Path.Combine(_dir, mode + "out_1" + modes[mode])), modes[mode]);
                // Mode 5 (.emf) is only checked to exist.
                if (mode != 5)
                {
                    using (var image = System.Drawing.Image.FromFile(first))
                    {
                        // At 300 dpi a 595 x 842 pt page is 595 / 72 * 300 ≈ 2479 by 842 / 72 *
                        // 300 ≈ 3508 px. One pixel either way is allowed for rounding.
                        Assert.InRange(image.Width, 2479, 2481);
                        Assert.InRange(image.Height, 3507, 3509);
                    }
                }
            }
        }

        [Fact]
        public void AnUnknownImageModeFallsBackToPng()
        {
            var option = Option(TwoPagePdf(), Path.Combine(_dir, "out.png"));
            option.ImageMode = 42;
            Assert.Equal(100, Convert(option).Last());
            // Reads the second page's file and checks the PNG signature, so another encoder's
            // output under a .png name fails.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(_dir, "out_1.png")).Take(4));
        }

        [Fact]
        public async Task PdfToHtmlWritesTheTextAndTheStyleSheet()
        {
            var output = Path.Combine(_dir, "out.html");
            Assert.Equal(100, Convert(Option(TwoPagePdf(), output)).Last());
            Assert.Contains("Bravo", File.ReadAllText(output));
            // The style sheet goes into a folder named after the output plus "_files".
            Assert.True(File.Exists(Path.Combine(_dir, "out_files", "style.css")));

            // A name that holds ".html" elsewhere: the save ends the wait, whatever its folder.
            var saved = Path.Combine(_dir, "page.html.html");
            // Runs on a task with a 60 s cap, so a hang fails the test instead of stalling the
            // whole run.
            var run = Task.Run(() => Convert(Option(TwoPagePdf(), saved)));
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(60))));
            Assert.Equal(100, (await run).Last());
            // Only the last ".html" is dropped when naming the folder.
            Assert.True(File.Exists(Path.Combine(_dir, "page.html_files", "style.css")));
        }

        [Fact]
        public void PdfToEpubIsAValidBook()
        {
            var output = Path.Combine(_dir, "out.epub");
            Assert.Equal(100, Convert(Option(TwoPagePdf(), output)).Last());
            using (var zip = ZipFile.OpenRead(output))
            {
                // EPUB requires "mimetype" to be the first zip entry, so the entry order itself is
                // checked.
                Assert.Equal("mimetype", zip.Entries[0].FullName);
                Assert.NotNull(zip.GetEntry("META-INF/container.xml"));
                Assert.Contains(zip.Entries, e => e.Name.EndsWith(".opf"));
            }
            // AllText reads the XHTML chapters because their names end in "ml".
            Assert.Contains("Bravo", AllText(output));
        }

        [Fact]
        public void OfficeFilesBecomePdfWithTheirText()
        {
            var docx = Docx(Path.Combine(_dir, "in.docx"), "Word text");
            var xlsx = Xlsx(Path.Combine(_dir, "in.xlsx"), "Cell text");
            var pptx = Pptx(Path.Combine(_dir, "in.pptx"), "Slide one", "Slide two");
            foreach (var input in new[] { docx, xlsx, pptx })
            {
                var output = Path.ChangeExtension(input, ".pdf");
                Assert.Equal(100, Convert(Option(input, output)).Last());
                // The .docx and .xlsx texts both end in " text". The .pptx is checked by its
                // second slide, so both slides must reach the PDF.
                Assert.Contains(Path.GetExtension(input) == ".pptx" ? "Slide two" : " text", string.Join(" ", PageTexts(output)));
            }
            // The out parameter is required by the signature; only the page count is checked.
            bool scanned;
            // GetPageCount returns a string: one page for the Word file, and one per slide for the
            // presentation.
            Assert.Equal("1", AsposeFile.GetPageCount(docx, out scanned));
            Assert.Equal("2", AsposeFile.GetPageCount(pptx, out scanned));
        }

        [Fact]
        public void SlideAndSheetSelectionFollowTheRange()
        {
            var pptx = Pptx(Path.Combine(_dir, "in.pptx"), "Slide one", "Slide two", "Slide three");
            var xlsx = Xlsx(Path.Combine(_dir, "in.xlsx"), "Sheet one", "Sheet two", "Sheet three");
            foreach (var input in new[] { pptx, xlsx })
            {
                var output = Path.ChangeExtension(input, ".pdf");
                var option = Option(input, output);
                // "3,1" picks the third item, then the first. The output must follow the range
                // order rather than the file order, and must leave out the second item.
                option.PageRange = "3,1";
                Assert.Equal(100, Convert(option).Last());
                var text = string.Join(" ", PageTexts(output));
                Assert.DoesNotContain("two", text);
                Assert.True(text.IndexOf("three") < text.IndexOf("one"), text);
            }
        }

        [Fact]
        public void OfficeFilesGoThroughAPdfToOtherFormats()
        {
            var png = Path.Combine(_dir, "w.png");
            Assert.Equal(100, Convert(Option(Docx(Path.Combine(_dir, "in.docx"), "Word text"), png)).Last());
            Assert.True(File.Exists(png));

            var txt = Path.Combine(_dir, "x.txt");
            Assert.Equal(100, Convert(Option(Xlsx(Path.Combine(_dir, "in.xlsx"), "Cell text"), txt)).Last());
            Assert.Contains("Cell text", File.ReadAllText(txt));

            var docx = Path.Combine(_dir, "p.docx");
            Assert.Equal(100, Convert(Option(Pptx(Path.Combine(_dir, "in.pptx"), "Slide text"), docx)).Last());
            Assert.Contains("Slide text", DocxText(docx));

            var pptx = Path.Combine(_dir, "trial.pptx");
            // With isUser false this runs the trial path, and the one-page input's text is still
            // expected in the presentation.
            Assert.Equal(100, Convert(Option(Docx(Path.Combine(_dir, "trial.docx"), "Trial text"), pptx, isUser: false)).Last());
            Assert.Contains("Trial text", AllText(pptx));
        }

        [Fact]
        public void DwgBecomesOneSquarePageAndAnythingElseFails()
        {
            var dwg = Path.Combine(_dir, "plan.dwg");
            // A header string followed by 200 zero bytes. The file without that header, below,
            // must end at -1.
            File.WriteAllBytes(dwg, System.Text.Encoding.ASCII.GetBytes("AC1032").Concat(new byte[200]).ToArray());
            var output = Path.Combine(_dir, "plan.pdf");
            Assert.Equal(100, Convert(Option(dwg, output)).Last());
            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(output))
            {
                Assert.Equal(1, pdf.NumberOfPages);
                // Exactly one page, 1600 points on each side.
                Assert.Equal(new[] { 1600.0, 1600.0 }, new[] { pdf.GetPage(1).Width, pdf.GetPage(1).Height });
            }

            var fake = Path.Combine(_dir, "fake.dwg");
            File.WriteAllText(fake, "not a drawing");
            Assert.Equal(-1, Convert(Option(fake, Path.Combine(_dir, "fake.pdf"))).Last());
        }

        [Fact]
        public void EpubBecomesOnePdfInSpineOrder()
        {
            var epub = Epub(Path.Combine(_dir, "book.epub"), "Chapter Zulu", "Chapter Yankee");
            var output = Path.Combine(_dir, "book.pdf");
            Assert.Equal(100, Convert(Option(epub, output)).Last());
            var text = string.Join(" ", PageTexts(output));
            Assert.True(text.IndexOf("Zulu") >= 0 && text.IndexOf("Zulu") < text.IndexOf("Yankee"), text);
        }

        [Fact]
        public void TrialOutputCarriesTheWatermarkAndOnlyTheFreePages()
        {
            // Read from the config rather than fixed, so the test follows its value.
            var free = new BnConfig().GetFreePages();
            // The input has free + 2 pages, so the trial output must drop the last two.
            var pdf = Pdf(Path.Combine(_dir, "long.pdf"), null, Enumerable.Range(1, free + 2).Select(i => "Page" + i).ToArray());
            foreach (var ext in new[] { ".docx", ".xlsx", ".pptx" })
            {
                var trial = Path.Combine(_dir, "trial" + ext);
                var user = Path.Combine(_dir, "user" + ext);
                Assert.Equal(100, Convert(Option(pdf, trial, isUser: false)).Last());
                Assert.Equal(100, Convert(Option(pdf, user)).Last());
                // The watermark is matched by the text "Trail Version" exactly as written.
                Assert.Contains("Trail Version", AllText(trial));
                // "Page" + (free + 1) is the first page past the free ones.
                Assert.DoesNotContain("Page" + (free + 1), AllText(trial));
                Assert.DoesNotContain("Trail Version", AllText(user));
                Assert.Contains("Page" + (free + 2), AllText(user));
            }
            Assert.Equal(100, Convert(Option(pdf, Path.Combine(_dir, "trial.png"), isUser: false)).Last());
            // Expects one PNG per free page. The earlier trial.docx, .xlsx and .pptx files do not
            // match this pattern.
            Assert.Equal(free, Directory.GetFiles(_dir, "trial*.png").Length);
            Assert.Equal(100, Convert(Option(pdf, Path.Combine(_dir, "user.png"))).Last());
            // The second pages must differ because of the trial watermark. This needs at least two
            // free pages, or trial_1.png does not exist.
            Assert.NotEqual(File.ReadAllBytes(Path.Combine(_dir, "user_1.png")), File.ReadAllBytes(Path.Combine(_dir, "trial_1.png")));

            // free + 1 slides or sheets, one past the free count, each becoming one PDF page.
            var slides = Enumerable.Range(1, free + 1).Select(i => "Part" + i).ToArray();
            foreach (var input in new[] { Pptx(Path.Combine(_dir, "parts.pptx"), slides), Xlsx(Path.Combine(_dir, "parts.xlsx"), slides) })
            {
                var output = Path.ChangeExtension(input, ".pdf");
                Assert.Equal(100, Convert(Option(input, output, isUser: false)).Last());
                // The trial PDF stops at the free count of pages.
                Assert.Equal(free, PageTexts(output).Count);
            }
        }
    }
}
