using System;
using System.Diagnostics;

namespace SolmeRen.Core
{
    /// <summary>
    /// Writes the program's log lines to the trace listeners.
    /// </summary>
    internal sealed class BnLogger
    {
        public void Info(string msg)
        {
            Write("INFO", msg);
        }

        public void Warn(string msg)
        {
            Write("WARN", msg);
        }

        public void Err(string msg)
        {
            Write("ERROR", msg);
        }

        private static void Write(string level, string msg)
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, level, msg));
        }
    }
}
