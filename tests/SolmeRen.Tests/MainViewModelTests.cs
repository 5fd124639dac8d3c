using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SolmeRen.Core;
using SolmeRen.Core.Entity;
using SolmeRen.ViewModel;
using Xunit;
using static SolmeRen.Tests.TestFiles;

namespace SolmeRen.Tests
{
    /// <summary>
    /// The main window's view model, driven as the window drives it, as a trial user, with the
    /// stand-in server running.
    /// </summary>
    public class MainViewModelTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// Kept so that a test which repoints the settings can point them back.
        /// </summary>
        private readonly StandIn _server;
        private readonly string _dir = Folder();
        /// <summary>
        /// A new view model for each test, since each test gets its own class instance.
        /// </summary>
        private readonly MainViewModel _vm = MainViewModel.Create();

        public MainViewModelTests(StandIn server)
        {
            _server = server;
            // Another test may have left the settings on a stopped server, so each test starts
            // pointed at the shared one.
            server.Use();
        }

        /// <summary>
        /// Returns the entry by its path. Single also fails if the same path was listed twice.
        /// </summary>
        private InputModel Add(string path)
        {
            _vm.AddFiles(new[] { path });
            return _vm.Files.Single(f => f.FileName == path);
        }

        /// <summary>
        /// Start converts the listed files to the chosen target. The status must be 100 and the
        /// output must exist; on failure the file's error text is shown.
        /// </summary>
        private async Task<InputModel> Run(InputModel file, string target)
        {
            _vm.SelectedTarget = _vm.Targets.Single(t => t.Name == target);
            await _vm.Start();
            Assert.True(file.Status == 100, file.ConvertError);
            Assert.True(File.Exists(file.OutPut), file.OutPut);
            return file;
        }

        [Fact]
        public void AddFilesReadsTheirFacts()
        {
            var pdf = Add(Pdf(Path.Combine(_dir, "a.pdf"), null, "one", "two"));
            var docx = Add(OfficeFiles.Docx(Path.Combine(_dir, "b.docx"), "hello"));
            var png = Add(Image(Path.Combine(_dir, "c.png"), 40, 30, ImageFormat.Png));
            // Adding the same path again must not list it twice.
            _vm.AddFiles(new[] { pdf.FileName });
            Assert.Equal(3, _vm.Files.Count);
            Assert.Equal("2", pdf.Pages);
            Assert.Equal("1", docx.Pages);
            // Images have no page count, given as the empty string rather than "0".
            Assert.Equal("", png.Pages);
            Assert.False(docx.IsScannedPdf || png.IsScannedPdf);
            // Sizes end in "M" even for files of a few bytes or kilobytes.
            Assert.All(_vm.Files, f => Assert.EndsWith("M", f.Size));
            Assert.Equal("c.png", png.FileNameDisplay);
            _vm.Remove(png);
            Assert.Equal(2, _vm.Files.Count);
        }

        [Fact]
        public async Task PdfToWordTextAndTiff()
        {
            var pdf = Add(Pdf(Path.Combine(_dir, "a.pdf"), null, "Alpha page", "Bravo page"));
            _vm.OutputFolder = Path.Combine(_dir, "out");
            // The same entry is run three times, and OutPut is replaced on each run.
            await Run(pdf, "PDF to Word");
            // With OutputFolder set, the output goes there under the input's base name.
            Assert.Equal(Path.Combine(_dir, "out", "a.docx"), pdf.OutPut);
            Assert.Contains("Bravo", OfficeFiles.DocxText(pdf.OutPut));
            await Run(pdf, "PDF to Text");
            Assert.Contains("Alpha", File.ReadAllText(pdf.OutPut));
            await Run(pdf, "PDF to TIFF");
            Assert.Equal(Path.Combine(_dir, "out", "a.tif"), pdf.OutPut);
        }

        [Fact]
        public async Task DocxToPdfBesideTheInput()
        {
            var docx = Add(OfficeFiles.Docx(Path.Combine(_dir, "b.docx"), "Word text"));
            await Run(docx, "Word, Excel, PowerPoint, DWG, EPUB to PDF");
            // With no OutputFolder, the PDF is written beside its input.
            Assert.Equal(Path.Combine(_dir, "b.pdf"), docx.OutPut);
            Assert.Contains("Word text", PageTexts(docx.OutPut)[0]);
        }

        [Fact]
        public async Task ToolOutputDoesNotOverwriteItsInput()
        {
            var pdf = Add(Pdf(Path.Combine(_dir, "a.pdf"), null, "one", "two", "three"));
            pdf.PageRange = "2";
            await Run(pdf, "Split / extract pages");
            // The tool writes a_out.pdf, so the three-page input keeps all its pages.
            Assert.Equal(Path.Combine(_dir, "a_out.pdf"), pdf.OutPut);
            Assert.Contains("two", PageTexts(pdf.OutPut).Single());
            Assert.Equal(3, PageTexts(pdf.FileName).Count);
        }

        [Fact]
        public async Task ATargetThatDoesNotFitIsAnError()
        {
            var png = Add(Image(Path.Combine(_dir, "c.png"), 40, 30, ImageFormat.Png));
            _vm.SelectedTarget = _vm.Targets.Single(t => t.Name == "PDF to Word");
            await _vm.Start();
            // Both a PNG under "PDF to Word" and a PDF under the Office-to-PDF target end at -1
            // with an error text.
            Assert.Equal(-1, png.Status);
            Assert.False(string.IsNullOrEmpty(png.ConvertError));

            var pdf = Add(Pdf(Path.Combine(_dir, "a.pdf"), null, "one"));
            _vm.SelectedTarget = _vm.Targets.Single(t => t.Name == "Word, Excel, PowerPoint, DWG, EPUB to PDF");
            await _vm.Start();
            Assert.Equal(-1, pdf.Status);
            Assert.Equal("This file cannot be converted: " + _vm.SelectedTarget.Name, pdf.ConvertError);
        }

        [Fact]
        public async Task MergeTwoPdfs()
        {
            Add(Pdf(Path.Combine(_dir, "a.pdf"), null, "one", "two"));
            Add(Pdf(Path.Combine(_dir, "b.pdf"), null, "three"));
            Add(Image(Path.Combine(_dir, "c.png"), 40, 30, ImageFormat.Png));
            var output = Path.Combine(_dir, "merged.pdf");
            // Only the PDFs are merged, in the order they were added; the PNG is left out. That
            // gives three pages, with "three" last.
            Assert.True(await _vm.Merge(output));
            var pages = PageTexts(output);
            Assert.Equal(3, pages.Count);
            Assert.Contains("three", pages[2]);
            // Progress must reach 100 when the merge ends.
            Assert.Equal(100, _vm.Progress);
        }

        [Fact]
        public async Task ImagesToPdf()
        {
            Add(Image(Path.Combine(_dir, "a.png"), 40, 30, ImageFormat.Png));
            Add(Image(Path.Combine(_dir, "b.jpg"), 50, 20, ImageFormat.Jpeg));
            Add(Pdf(Path.Combine(_dir, "c.pdf"), null, "not an image"));
            var output = Path.Combine(_dir, "images.pdf");
            Assert.True(await _vm.ImagesToPdf(output));
            // Only the two images become pages; the PDF is left out.
            Assert.Equal(2, PageTexts(output).Count);
        }
    
        [Fact]
        public void RegisterIsRefusedWithItsMessage()
        {
            _vm.Load();
            var message = _vm.Register(new LoginModel { licensedTo = "user@example.com", serialNumber = "AAAA-BBBB" });
            Assert.Equal("Invalid Email Address or Serial Number", message);
            Assert.False(_vm.IsUser);
        }

        [Fact]
        public void RechargeIsRefused()
        {
            _vm.Load();
            Assert.False(_vm.Recharge("OCR-CODE"));
        }

        [Fact]
        public async Task LoadSkipsAStoppedServerThenTakesItsSettings()
        {
            // _enableSFExcel is static, so its value is saved here and restored in finally.
            var enabled = BnConfig._enableSFExcel;
            BnConfig._enableSFExcel = false;
            try
            {
                // Starting a second server repoints the settings at its port, and disposing it
                // leaves them on a closed port.
                new StandIn().Dispose();
                // Load against a stopped server must still yield UserInfo and leave the flag
                // unchanged.
                _vm.Load();
                Assert.NotNull(_vm.UserInfo);
                Assert.False(_vm.IsUser);
                Assert.False(BnConfig._enableSFExcel);

                _server.Use();
                _vm.Load();
                // Load with the server up sets the flag, which makes the factory choose SConv for
                // PDF to Excel.
                Assert.True(BnConfig._enableSFExcel);
                Assert.IsType<SConv>(BnConvertFactory.Get(new ConvertOption { OutPath = "x.xlsx", action = "1-02", Mode = 1 }));
                var pdf = Add(Pdf(Path.Combine(_dir, "a.pdf"), null, "Quarterly figures"));
                await Run(pdf, "PDF to Excel");
                Assert.Contains("Quarterly figures", OfficeFiles.AllText(pdf.OutPut));
            }
            finally
            {
                BnConfig._enableSFExcel = enabled;
                // Points the settings back at the shared server for the tests that follow.
                _server.Use();
            }
        }
    }
}
