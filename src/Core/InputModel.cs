/*
 * Holds one input file's row state for a DevExpress MVVM view: its path, size, page count, page
 * range, progress status, output and errors. Instances from Create are runtime-generated POCO view
 * models whose virtual properties raise change notifications. The computed read-only properties
 * carry DependsOnProperties, so they are re-notified when the properties they read change. Status
 * drives the status text format and the start and output flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace SolmeRen.Core
{
    public class InputModel
    {
        public InputModel()
        {
            ErrorMessages = new List<string>();
        }

        public virtual string FileName { get; set; }

        [DependsOnProperties("FileName")]
        public string FileNameDisplay
        {
            get
            {
                if (string.IsNullOrEmpty(FileName))
                {
                    return string.Empty;
                }
                return Path.GetFileName(FileName);
            }
        }

        public List<string> ErrorMessages { get; set; }

        public virtual string Size { get; set; }

        public virtual string Pages { get; set; }

        public virtual double Status { get; set; }

        /// <summary>
        /// Gives a composite format string, not the final text; {0:p} renders its argument as a
        /// percent, so 0.5 shows as about 50 %. Status 0 is not started, 100 success, -1 error, and
        /// any other value is in progress.
        /// </summary>
        [DependsOnProperties("Status","OutPut")]
        public string StatusFormat
        {
            get
            {
                if (Status == 0)
                {
                    return "Not Start:{0:p}";
                }
                if (Status == 100)
                {
                    return "Success:{0:p}";
                }
                if (Status == -1)
                {
                    return "Error:{0:p}";
                }
                return "Progress: {0:p}";
            }
        }
        [DependsOnProperties("Status", "OutPut")]
        public bool IsValidOutPut
        {
            get
            {
                return Status >= 100 && !string.IsNullOrEmpty(OutPut);
            }
        }

        /// <summary>
        /// False while a job is running or after an error: Status 50 or -1 gives false, 0 or 100
        /// gives true.
        /// </summary>
        [DependsOnProperties("Status")]
        public bool CanStart
        {
            get { return Status >= 100 || Status ==0 ; }
        }
        public virtual string PageRange { get; set; }
        /// <summary>
        /// Because it depends on PageRange, editing PageRange raises a notification for it; reading
        /// the getter sets _ischanged to true and returns it, and the setter lets callers clear the
        /// flag.
        /// </summary>
        [DependsOnProperties("PageRange")]
        public bool InputChanged
        {
            get
            {
                _ischanged = true;
                return _ischanged;
            }
            set { _ischanged = value; }
        }
        public virtual bool IsScannedPdf { get; set; }

        public bool _ischanged;
        public virtual string OutPut { get; set; }

        public virtual string ConvertError { get; set; }

        public virtual int Sequence { get; set; }

        public virtual bool IsFirst { get; set; }

        public virtual bool IsLast { get; set; }

        /// <summary>
        /// Use this instead of new so the virtual properties notify bound views.
        /// </summary>
        public static InputModel Create()
        {
            return ViewModelSource.Create(() => new InputModel());
        }
    }
}
