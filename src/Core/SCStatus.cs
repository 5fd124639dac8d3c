namespace SolmeRen.Core
{
    /// <summary>
    /// The state of a finished server conversion task, as SConv reads it.
    /// </summary>
    internal enum SCStatus : int
    {
        Done = 800
    }
}
