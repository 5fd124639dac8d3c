namespace SolmeRen.Core.Entity
{
    /// <summary>
    /// One input file for a merge, with its own page range and password.
    /// </summary>
    public class MergeFile
    {
        /// <summary>
        /// 输入文件
        /// </summary>
        public string Input { get;set; }
        /// <summary>
        /// 页面范围
        /// </summary>
        public string PageRange { get; set; }
        public string Pwd { get; set; }
    }
}
