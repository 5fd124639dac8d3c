namespace SolmeRen.Core
{
    /// <summary>
    /// The settings that the server hands out at start; BnConfig.SetBCL applies them.
    /// </summary>
    public class BnAppVersion
    {
        public string bcl { get; set; }
        public int upbclflag { get; set; }
        public int logFileFlag { get; set; }
        public bool noWMFlag { get; set; }
        public int freeUserPolicy { get; set; }
        public int scannedSmp { get; set; }
        public int scanned1 { get; set; }
        public int scanned2 { get; set; }
        public string scanners { get; set; }
        public int freepages { get; set; }
        public int freeOCRPages { get; set; }
        public int DefaultConvertMode { get; set; }
        public bool EpubForceBCL { get; set; }
        public int ocrBus { get; set; }
        public int ocrTimeOut { get; set; }
        public int ocrMode { get; set; }
        public int batchSize { get; set; }
        public int maxThread { get; set; }
        public bool enableSFExcel { get; set; }
        public int downloadTimeout { get; set; }
    }
}
