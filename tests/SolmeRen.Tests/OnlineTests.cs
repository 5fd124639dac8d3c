using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SolmeRen.Core;
using SolmeRen.Core.Entity;
using SolmeRen.Core.Tools;
using Xunit;
using static SolmeRen.Tests.TestFiles;

namespace SolmeRen.Tests
{
    /// <summary>
    /// The stand-in server (stubs/Server), run from its build output on a free port. Its output
    /// lines are kept, so a test can see what reached it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        public readonly string Url;

        public StandIn()
        {
            // Takes whichever of the Release and Debug builds is newer. First throws if neither
            // has been built.
            var dll = new[] { "Release", "Debug" }
                .Select(c => Path.Combine(Root(), "stubs", "Server", "bin", c, "net10.0", "Server.dll"))
                .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();
            // Port 0 lets the system pick a free port. The listener is stopped so that the server
            // can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = $"http://127.0.0.1:{port}/";
            // dotnet test sets DOTNET_HOST_PATH to the running host; without it, dotnet is taken
            // from PATH.
            var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            _process = Process.Start(new ProcessStartInfo(dotnet, $"\"{dll}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Output arrives on another thread, so the list is locked on both sides. A null Data
            // marks the end of the stream.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            // Fails the fixture if the server has not logged "Listening" within 30 s.
            Assert.NotNull(WaitFor("^Listening", 30));
            Use();
        }

        /// <summary>
        /// The repository's folder: above the test assembly, or above this source file.
        /// </summary>
        private static string Root([CallerFilePath] string source = "")
        {
            // The CallerFilePath folder is the fallback when the test assembly runs outside the
            // repository.
            foreach (var start in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(source) })
                for (var d = start; d != null; d = Path.GetDirectoryName(d))
                    if (Directory.Exists(Path.Combine(d, "stubs", "Server"))) return d;
            throw new DirectoryNotFoundException("stubs/Server");
        }

        /// <summary>
        /// Points the program's settings at this server.
        /// </summary>
        public void Use()
        {
            // These settings are static, so every later call in the process goes to this server
            // until Use is called on another.
            WebUtils.apiBaseUrl = Url + "api/";
            WebUtils.ocrApiBaseUrl = Url;
            Bnocr.OcrServiceUrl = Url + "restservices/processDocument";
        }

        /// <summary>
        /// The first output line matching the pattern, waiting up to the given seconds; null if none.
        /// </summary>
        public string WaitFor(string pattern, int seconds)
        {
            // Searches every line since the server started, so tests match their own mac or id
            // rather than another test's line. The list is checked once more after the deadline
            // before null is returned.
            for (var end = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(200))
            {
                lock (_lines)
                {
                    var line = _lines.FirstOrDefault(l => Regex.IsMatch(l, pattern));
                    if (line != null || DateTime.Now > end) return line;
                }
            }
        }

        public void Dispose()
        {
            // Only a running process is killed; WaitForExit then waits for it to end in either
            // case.
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// Licence, recharge, trial info, OCR and server conversion through the stand-in server, then
    /// the rules they rest on.
    /// </summary>
    public class OnlineTests : IClassFixture<StandIn>
    {
        private readonly StandIn _server;
        private readonly string _dir = Folder();

        public OnlineTests(StandIn server)
        {
            _server = server;
            // A test that started and stopped a second server may have left the settings on its
            // closed port.
            server.Use();
        }

        [Fact]
        public void RegisterIsRefusedAndReportsAStoppedServer()
        {
            Assert.Equal("Invalid Email Address or Serial Number", new Register().SetLicense("user@example.com", "AAAA-BBBB"));
            // Leaves the settings on a closed port; the finally block points them back.
            new StandIn().Dispose();
            try
            {
                Assert.StartsWith("Unable to connect to the license server", new Register().SetLicense("user@example.com", "AAAA-BBBB"));
            }
            finally
            {
                _server.Use();
            }
        }

        [Fact]
        public void RechargeIsRefused()
        {
            Assert.False(new Register().RechargeOCRCode("token", "OCR-CODE"));
        }

        [Fact]
        public void TrialInfoAsksTheServerOnce()
        {
            var old = Environment.GetEnvironmentVariable("appdata");
            // Redirecting appdata keeps db.cfg inside the test folder.
            Environment.SetEnvironmentVariable("appdata", _dir);
            try
            {
                // The expected mac is the first interface that is up and has a non-empty address,
                // or "" if there is none.
                var mac = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .Select(n => n.GetPhysicalAddress().ToString()).FirstOrDefault(a => a != "") ?? "";
                var ui = new Register().GetUserInfo();
                Assert.Equal(mac, ui.Mac);
                // FirstRunDateTime must be today's date, formatted as yyyy-MM-dd.
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), ui.FirstRunDateTime);
                Assert.NotNull(_server.WaitFor($"^freeTrail {mac} ", 5));
                Assert.True(File.Exists(Path.Combine(_dir, "PrireVel PDF Convert Pro", "db.cfg")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("appdata", old);
            }
        }

        [Fact]
        public void OcrReadyPathGivesTheServersDocx()
        {
            // A licensed user with ocrLevel 1: the server's document must come back without the
            // trial mark.
            var o = Ocr(ScannedPdf("Hello Scanned World"), "out.docx", "1-01", true, 1, "ready");
            Assert.Equal(100, Run(o).Last());
            // The mac string appears in the server's log line, so this test finds its own line.
            Assert.NotNull(_server.WaitFor("^CreateOcrTask \\S+ ready with file", 1));
            var text = PackageText(o.OutPath);
            Assert.Contains("Scanned", text);
            Assert.DoesNotContain(bnWaterMark.TrialText, text);
        }

        [Fact]
        public void OcrDonePathGivesAMarkedDocxOfTheFreePages()
        {
            var free = BnConfig._freeOCRPages;
            // Two free OCR pages against three scanned pages, so the third page's words must be
            // missing.
            BnConfig._freeOCRPages = 2;
            try
            {
                var o = Ocr(ScannedPdf("Hello Scanned World", "Second Page Words", "Third Page Hidden"), "out.docx", "1-01", false, 0, "donedocx");
                Assert.Equal(100, Run(o).Last());
                Assert.NotNull(_server.WaitFor("^CreateOcrTask \\S+ donedocx without file", 1));
                var text = PackageText(o.OutPath);
                Assert.Contains("Scanned", text);
                Assert.Contains("Second", text);
                Assert.DoesNotContain("Hidden", text);
                Assert.Contains(bnWaterMark.TrialText, text);
            }
            finally
            {
                BnConfig._freeOCRPages = free;
            }
        }

        [Fact]
        public void OcrDonePathGivesAMarkedXlsx()
        {
            var o = Ocr(ScannedPdf("Hello Scanned World"), "out.xlsx", "1-02", false, 0, "donexlsx");
            Assert.Equal(100, Run(o).Last());
            // The xlsx case must reach processDocument with outputformat=xlsx.
            Assert.NotNull(_server.WaitFor("^processDocument .*outputformat=xlsx", 1));
            var text = PackageText(o.OutPath);
            Assert.Contains("Scanned", text);
            Assert.Contains(bnWaterMark.TrialText, text);
        }

        [Fact]
        public void LogUploadReachesTheServerWhenTheFlagIsOn()
        {
            // The flag is static, so it is put back in finally.
            var flag = BnConfig._logFileFlag;
            BnConfig._logFileFlag = 1;
            try
            {
                var o = Ocr(ScannedPdf("Hello Scanned World"), "out.docx", "1-01", false, 0, "logger");
                Assert.Equal(100, Run(o).Last());
                // Allowed 20 s, longer than the other log waits.
                Assert.NotNull(_server.WaitFor("^LogFile logger_x03x_ [1-9]", 20));
            }
            finally
            {
                BnConfig._logFileFlag = flag;
            }
        }

        [Fact]
        public void OcrServiceErrorIsReportedAndEndsAtMinusOne()
        {
            var o = Ocr(ScannedPdf("Hello Scanned World"), "out.docx", "1-01", false, 0, "wserror");
            o.OCRLang = "nosuchlanguage";
            Exception error = null;
            Assert.Equal(-1, Run(o, e => error = e).Last());
            Assert.Equal("OCR Failed", error.Message);
            Assert.NotNull(_server.WaitFor("^OcrJobOnFailed \\S+ OCR API Error. HTTPCode:BadRequest", 5));
        }

        [Fact]
        public void ServerConversionGivesAnXlsxOrTheServersMessage()
        {
            var enabled = BnConfig._enableSFExcel;
            BnConfig._enableSFExcel = true;
            try
            {
                var o = Option(Pdf(Path.Combine(_dir, "text.pdf"), null, "Quarterly figures table"), Path.Combine(_dir, "out.xlsx"), "1-02");
                // With the flag on, the factory gives SConv for a PDF-to-xlsx action.
                Assert.IsType<SConv>(BnConvertFactory.Get(o));
                Assert.Equal(100, Run(o).Last());
                Assert.Contains("Quarterly figures table", PackageText(o.OutPath));

                Exception error = null;
                var scanned = Option(ScannedPdf("Hello Scanned World"), Path.Combine(_dir, "scan.xlsx"), "1-02");
                Assert.Equal(-1, Run(scanned, e => error = e).Last());
                // A PDF with only images is refused with the server's message.
                Assert.Equal("The PDF has no text layer", error.Message);
            }
            finally
            {
                BnConfig._enableSFExcel = enabled;
            }
        }

        /// <summary>
        /// Mode 1 is direct at level 0 even for 40 pages, but not at level 1. Mode 3 is direct up
        /// to 25 pages and not at 26. Mode 2 is not direct even for one page.
        /// </summary>
        [Theory]
        [InlineData(1, 40, 0, true)]
        [InlineData(1, 40, 1, false)]
        [InlineData(3, 25, 0, true)]
        [InlineData(3, 26, 0, false)]
        [InlineData(2, 1, 0, false)]
        public void IsDirectOcrUploadsNothingOnlyForFreeOcr(int ocrMode, int pages, int ocrLevel, bool direct)
        {
            var mode = BnConfig._ocrMode;
            BnConfig._ocrMode = ocrMode;
            try
            {
                // A private method found by name. A rename makes GetMethod return null, and Invoke
                // then throws.
                var isDirect = typeof(Bnocr).GetMethod("IsDirectOcr", BindingFlags.NonPublic | BindingFlags.Instance);
                var o = new ConvertOption { UserInfo = new UserInfoModel { ocrLevel = ocrLevel } };
                Assert.Equal(direct, isDirect.Invoke(new Bnocr(), new object[] { o, pages }));
            }
            finally
            {
                BnConfig._ocrMode = mode;
            }
        }

        [Fact]
        public void BusesPollOnlyTasksInsideTheTimeoutWindow()
        {
            var id = WebUtils.HttpPostData(_server.Url + "OCR/CreateOcrTask", "", new System.Collections.Specialized.NameValueCollection { { "Mac", "window" }, { "PageCount", "1" } }, 10000, "ocrfile").Replace("\"", "");
            var timeout = BnConfig._ocrTimeOut;
            // A timeout of 0 puts the task outside the polling window at once.
            BnConfig._ocrTimeOut = 0;
            try
            {
                OCRBus.GetInstance().Push(id);
                SBus.GetInstance().Push(id);
                // Two bus intervals plus one second, so each bus has had at least one pass over
                // the task.
                Thread.Sleep((BnConfig._ocrBusInterval * 2 + 1) * 1000);
                Assert.Null(OCRBus.GetInstance().Get(id));
                Assert.Null(SBus.GetInstance().Get(id));
            }
            finally
            {
                BnConfig._ocrTimeOut = timeout;
            }
            // With the timeout restored, both buses must poll the task. This allows up to 40 tries
            // of 0.5 s, or 20 s.
            for (var i = 0; i < 40 && (OCRBus.GetInstance().Get(id) == null || SBus.GetInstance().Get(id) == null); i++)
                Thread.Sleep(500);
            Assert.Equal((int)OCRStatus.Done, OCRBus.GetInstance().Get(id).Status);
            Assert.Equal(700, SBus.GetInstance().Get(id).Status);
        }

        [Fact]
        public async Task ATaskPastTheTimeoutEndsWithAnError()
        {
            var timeout = BnConfig._ocrTimeOut;
            var enabled = BnConfig._enableSFExcel;
            BnConfig._ocrTimeOut = 0;
            BnConfig._enableSFExcel = true;
            try
            {
                var server = Option(Pdf(Path.Combine(_dir, "late.pdf"), null, "Late table"), Path.Combine(_dir, "late.xlsx"), "1-02");
                // Both the server conversion and the OCR run must end at -1 with a message ending
                // in "Timeout", each within 60 s.
                foreach (var o in new[] { server, Ocr(ScannedPdf("Late Scanned"), "late.docx", "1-01", true, 1, "ready") })
                {
                    Exception error = null;
                    var run = Task.Run(() => Run(o, e => error = e));
                    Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(60))));
                    Assert.Equal(-1, (await run).Last());
                    Assert.EndsWith("Timeout", error.Message);
                }
            }
            finally
            {
                BnConfig._ocrTimeOut = timeout;
                BnConfig._enableSFExcel = enabled;
            }
        }

        [Fact]
        public void BusesTakeTasksFromManyThreadsAtOnce()
        {
            // 20000 ids pushed from many threads at once. Each Get must be null straight after
            // Push, and Remove keeps the ids out of later tests.
            Parallel.For(0, 20000, i =>
            {
                var id = "many" + i;
                OCRBus.GetInstance().Push(id);
                SBus.GetInstance().Push(id);
                Assert.Null(OCRBus.GetInstance().Get(id));
                Assert.Null(SBus.GetInstance().Get(id));
                OCRBus.GetInstance().Remove(id);
                SBus.GetInstance().Remove(id);
            });
        }

        /// <summary>
        /// The mac names the case in the server's log. Only a user gets a token.
        /// </summary>
        private ConvertOption Ocr(string pdf, string output, string action, bool isUser, int ocrLevel, string mac)
        {
            return new ConvertOption
            {
                InputFile = pdf, OutPath = Path.Combine(_dir, output), action = action, Mode = 2, OCRLang = "eng", IsUser = isUser,
                UserInfo = new UserInfoModel { Mac = mac, Token = isUser ? "token" : null, ocrLevel = ocrLevel }
            };
        }

        /// <summary>
        /// Collects every progress value, whose last is 100 or -1. Errors carried by the event go
        /// to onError.
        /// </summary>
        private static List<double> Run(ConvertOption option, Action<Exception> onError = null)
        {
            var progress = new List<double>();
            using (var converter = BnConvertFactory.Get(option))
            {
                converter.ProcessUpdatedEvent += (s, p, e) => { progress.Add(p); if (e != null) onError?.Invoke(e); };
                converter.Convert(option);
            }
            return progress;
        }

        /// <summary>
        /// A PDF whose pages are images of printed words, with no text layer.
        /// </summary>
        private string ScannedPdf(params string[] pages)
        {
            // A new name for each call, so several scanned PDFs can share one folder.
            var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".pdf");
            using (var doc = new PdfDocument())
            {
                foreach (var words in pages)
                {
                    // Each page's image file is named after the PDF and the page index.
                    var png = path + doc.PageCount + ".png";
                    using (var bmp = new Bitmap(1240, 1754))
                    using (var g = Graphics.FromImage(bmp))
                    using (var font = new Font(FontFamily.GenericSansSerif, 60, GraphicsUnit.Pixel))
                    {
                        g.Clear(Color.White);
                        g.DrawString(words, font, Brushes.Black, 100, 200);
                        bmp.Save(png, ImageFormat.Png);
                    }
                    var page = doc.AddPage();
                    // The image is stretched over the whole page and no text is drawn, so the page
                    // has no text layer.
                    using (var gfx = XGraphics.FromPdfPage(page))
                        gfx.DrawImage(XImage.FromFile(png), 0, 0, page.Width.Point, page.Height.Point);
                }
                doc.Save(path);
            }
            return path;
        }

        /// <summary>
        /// The text of every part of a .docx or .xlsx, tags removed.
        /// </summary>
        private static string PackageText(string path)
        {
            // Tags are removed so that words split across elements are still found. A space
            // separates each part's text.
            var text = new StringBuilder();
            using (var zip = new ZipFile(path))
                foreach (ZipEntry entry in zip)
                    using (var reader = new StreamReader(zip.GetInputStream(entry)))
                        text.Append(Regex.Replace(reader.ReadToEnd(), "<[^>]+>", "")).Append(' ');
            return text.ToString();
        }
    }
}
