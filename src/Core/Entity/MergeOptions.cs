/*
 * Merge settings: a list of input files, each with its own range and password, plus one output
 * path.
 */
using System.Collections.Generic;


namespace SolmeRen.Core.Entity
{
    public class MergeOptions : BnOption
    {
        /// <summary>
        /// 输入文件
        /// </summary>
        public List<MergeFile> InputFiles { get; set; }
        public string OutPath { get; set; }
    }
}
