/*
 * Holds the fixed trial text that the watermark helpers stamp.
 */
namespace SolmeRen.Core.Tools
{
    class bnWaterMark
    {
        public static string TrialText { get { return "Trail Version"; } }
    }
}
