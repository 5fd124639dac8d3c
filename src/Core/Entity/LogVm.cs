/*
 * Internal log entry carrying a token, a MAC, a log type and a message.
 */
namespace SolmeRen.Core.Entity
{
    internal sealed class LogVm
    {
        public string Token { get; set; }
        public string Mac { get; set; }
        public string LogType { get; set; }
        public string Msg { get; set; }
    }
}
