using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using SolmeRen.Core;
using SolmeRen.Core.Entity;

namespace SolmeRen.ViewModel
{
    /// <summary>
    /// One choice of the target list: what a conversion asks BnConvertFactory for.
    /// </summary>
    public class ConvertTarget
    {
        public string Name { get; set; }
        public string Action { get; set; }
        /// <summary>
        /// The extension of the file written; PDF to images asks for ".png" and writes its format.
        /// </summary>
        public string Ext { get; set; }
        public int Mode { get; set; }
        public int ImageMode { get; set; }
        public int RotateIndex { get; set; }
    }

    /// <summary>
    /// The main window's state: the file list, the chosen target and the user. It holds no WPF
    /// type; the window's code-behind shows the dialogs and calls the methods here.
    /// </summary>
    public class MainViewModel
    {
        private static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

        public MainViewModel()
        {
            Files = new ObservableCollection<InputModel>();
            Targets = new List<ConvertTarget>
            {
                Target("PDF to Word", "1-01", ".docx"),
                Target("PDF to Excel", "1-02", ".xlsx"),
                Target("PDF to PowerPoint", "1-03", ".pptx"),
                Target("PDF to PNG", "1-04", ".png", image: EnumImageMode.PNG),
                Target("PDF to JPEG", "1-04", ".jpeg", image: EnumImageMode.JPEG),
                Target("PDF to TIFF", "1-04", ".tif", image: EnumImageMode.TIFF),
                Target("PDF to GIF", "1-04", ".gif", image: EnumImageMode.GIF),
                Target("PDF to BMP", "1-04", ".bmp", image: EnumImageMode.BMP),
                Target("PDF to EMF", "1-04", ".emf", image: EnumImageMode.EMF),
                Target("PDF to Text", "1-05", ".txt"),
                Target("PDF to HTML", "1-06", ".html"),
                Target("PDF to EPUB", "1-07", ".epub"),
                Target("OCR to Word", "1-01", ".docx", 2),
                Target("OCR to Excel", "1-02", ".xlsx", 2),
                Target("Word, Excel, PowerPoint, DWG, EPUB to PDF", "2-01", ".pdf"),
                Target("Split / extract pages", "3-01", ".pdf"),
                Target("Decrypt (password in page range)", "3-02", ".pdf"),
                Target("Compress", "3-03", ".pdf"),
                Target("Extract images", "3-05", ".png"),
                Target("Rotate 90", "3-06", ".pdf"),
                Target("Rotate 180", "3-06", ".pdf", rotate: 1),
                Target("Rotate 270", "3-06", ".pdf", rotate: 2),
            };
            SelectedTarget = Targets[0];
        }

        private static ConvertTarget Target(string name, string action, string ext, int mode = 1,
            EnumImageMode image = EnumImageMode.PNG, int rotate = 0)
        {
            return new ConvertTarget { Name = name, Action = action, Ext = ext, Mode = mode, ImageMode = (int)image, RotateIndex = rotate };
        }

        public static MainViewModel Create()
        {
            return ViewModelSource.Create(() => new MainViewModel());
        }

        public ObservableCollection<InputModel> Files { get; private set; }

        public List<ConvertTarget> Targets { get; private set; }

        public virtual ConvertTarget SelectedTarget { get; set; }

        /// <summary>
        /// Empty: each output goes beside its input.
        /// </summary>
        public virtual string OutputFolder { get; set; }

        public virtual UserInfoModel UserInfo { get; set; }

        [DependsOnProperties("UserInfo")]
        public bool IsUser
        {
            get { return UserInfo != null && !string.IsNullOrEmpty(UserInfo.Token); }
        }

        /// <summary>
        /// The last message that a job asked to show.
        /// </summary>
        public virtual string Message { get; set; }

        /// <summary>
        /// Progress of merge and images to PDF.
        /// </summary>
        public virtual double Progress { get; set; }

        /// <summary>
        /// The user's info, then the server's settings; an unreachable server is skipped.
        /// </summary>
        public void Load()
        {
            UserInfo = new Core.Register().GetUserInfo();
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                var r = new WebUtils().DoPost<ResponseModel<BnAppVersion>>("appVersion",
                    new Dictionary<string, string> { { "version", version } });
                if (r.code == 1)
                {
                    new BnConfig().SetBCL(r.data, version);
                }
            }
            catch (Exception)
            {
            }
        }

        public void AddFiles(IEnumerable<string> paths)
        {
            foreach (var f in paths.Where(p => Files.All(x => x.FileName != p)).ToList())
            {
                bool scanned;
                var m = InputModel.Create();
                m.FileName = f;
                m.Size = AsposeFile.GetFileSize(f);
                m.Pages = AsposeFile.GetPageCount(f, out scanned);
                m.IsScannedPdf = scanned;
                Files.Add(m);
            }
        }

        public void Remove(InputModel file)
        {
            Files.Remove(file);
        }

        /// <summary>
        /// Converts every file that is not running to the selected target, at most
        /// BnConfig.MaxThread at once.
        /// </summary>
        public Task Start()
        {
            var target = SelectedTarget;
            var files = Files.Where(f => f.CanStart).ToList();
            return Task.Run(() => Parallel.ForEach(files,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, BnConfig.MaxThread) },
                f => Convert(f, target)));
        }

        private void Convert(InputModel f, ConvertTarget t)
        {
            f.ConvertError = null;
            f.OutPut = null;
            f.Status = 0;
            var option = new ConvertOption
            {
                InputFile = f.FileName,
                OutPath = OutPathFor(f.FileName, t.Action == "1-04" ? ".png" : t.Ext),
                PageRange = f.PageRange,
                IsUser = IsUser,
                UserInfo = UserInfo,
                action = t.Action,
                Mode = t.Mode,
                ImageMode = t.ImageMode,
                RotateIndex = t.RotateIndex
            };
            var c = BnConvertFactory.Get(option);
            if (c == null)
            {
                f.Status = -1;
                f.ConvertError = "This file cannot be converted: " + t.Name;
                return;
            }
            c.ProcessUpdatedEvent += (s, p, ex) =>
            {
                f.Status = p;
                if (ex != null)
                {
                    f.ConvertError = ex.Message;
                }
            };
            c.PopMessageEvent += (s, m) => Message = m;
            using (c)
            {
                c.Convert(option);
            }
            var output = Path.ChangeExtension(option.OutPath, t.Ext);
            if (f.Status >= 100 && !File.Exists(output))
            {
                f.Status = -1;
                f.ConvertError = "This file cannot be converted: " + t.Name;
            }
            else if (f.Status >= 100)
            {
                f.OutPut = output;
            }
            else if (f.Status < 0 && string.IsNullOrEmpty(f.ConvertError))
            {
                f.ConvertError = "Failed to convert";
            }
        }

        private string OutPathFor(string input, string ext)
        {
            var folder = string.IsNullOrEmpty(OutputFolder) ? Path.GetDirectoryName(Path.GetFullPath(input)) : OutputFolder;
            Directory.CreateDirectory(folder);
            var name = Path.GetFileNameWithoutExtension(input);
            var path = Path.Combine(folder, name + ext);
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(folder, name + "_out" + ext)
                : path;
        }

        /// <summary>
        /// Merges the listed PDFs, each with its page range, into outPath; true when it is done.
        /// </summary>
        public Task<bool> Merge(string outPath)
        {
            return RunPdfUtils(outPath, f => Path.GetExtension(f).ToLower() == ".pdf", false);
        }

        /// <summary>
        /// Puts the listed images into one PDF at outPath, a page each.
        /// </summary>
        public Task<bool> ImagesToPdf(string outPath)
        {
            return RunPdfUtils(outPath, f => ImageExts.Contains(Path.GetExtension(f).ToLower()), true);
        }

        private Task<bool> RunPdfUtils(string outPath, Func<string, bool> pick, bool images)
        {
            var o = new MergeOptions
            {
                OutPath = outPath,
                IsUser = IsUser,
                UserInfo = UserInfo,
                InputFiles = Files.Where(f => pick(f.FileName))
                    .Select(f => new MergeFile { Input = f.FileName, PageRange = f.PageRange }).ToList()
            };
            Progress = 0;
            return Task.Run(() =>
            {
                var u = new BnPdfUtils();
                u.ProcessUpdatedEvent += (s, p, ex) => Progress = p;
                u.PopMessageEvent += (s, m) => Message = m;
                if (images)
                {
                    u.ImageToPdf(o);
                }
                else
                {
                    u.Merge(o);
                }
                return Progress >= 100;
            });
        }

        /// <summary>
        /// Registers a licence: "" when the server granted it, else the message to show.
        /// </summary>
        public string Register(LoginModel login)
        {
            var message = new Core.Register().SetLicense(login.licensedTo, login.serialNumber);
            if (message == "")
            {
                UserInfo = new Core.Register().GetUserInfo();
            }
            return message;
        }

        public bool Recharge(string code)
        {
            return new Core.Register().RechargeOCRCode(UserInfo == null ? "" : UserInfo.Token, code);
        }
    }
}
