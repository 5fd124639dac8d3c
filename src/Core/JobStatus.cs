/*
 * Int-backed job status codes, internal to the assembly, with explicit non-consecutive values.
 */
namespace SolmeRen.Core
{
    internal enum JobStatus : int
    {
        Inqueue = 0,
        Processing = 200,
        Error = 400,
        Ignore = 401,
        UseFreeAccount = 700,
        Success = 800
    }
}
