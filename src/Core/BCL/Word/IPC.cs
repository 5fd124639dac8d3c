/*
 * Launches a helper process (beconv.exe) and talks to it over a named pipe using a length-prefixed
 * binary protocol. The constructor picks one of three launch paths: asking a loader service over a
 * fixed pipe, logging on a user and starting beconv.exe under that account, or starting beconv.exe
 * directly. It then waits on a named event the helper signals and connects a pipe whose name
 * carries a fresh GUID. Callers write a header with CallMethod, GetProperty or SetProperty, append
 * arguments with Send, and call ExecuteRemote, which relays page-start and conversion-finished
 * callbacks to the PDF2Word object until the end reply arrives. Values after the reply's status
 * code are then read with Receive in the order the helper wrote them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using SolmeRen.BCL.Word;

namespace SolmeRen.Core.BCL.Word
{
    /// <summary>
    /// Owns one helper connection; requests and replies share the two buffers below, so one
    /// exchange must finish before the next starts.
    /// </summary>
    internal sealed class IPC : IDisposable
    {
        /// <summary>
        /// Per-instance pipe to the helper, connected at the end of the constructor; it is the only
        /// resource released by Dispose.
        /// </summary>
        private readonly NamedPipeClientStream sandboxPipe;
        /// <summary>
        /// Outgoing message under construction; SendCallHeader clears it first, and TransactRaw
        /// clears it after each write so callback answers start empty.
        /// </summary>
        private readonly List<byte> sendBuff;
        /// <summary>
        /// Most recent reply from the helper; every Receive overload reads from it.
        /// </summary>
        private byte[] receivedBuff;
        /// <summary>
        /// Read position inside receivedBuff, reset to 4 for each reply so reads start after the
        /// reply-type word.
        /// </summary>
        private int receivedOffset;

        /// <summary>
        /// Receives the page-start and conversion-finished callbacks raised while ExecuteRemote
        /// runs.
        /// </summary>
        internal PDF2Word pdf2word;

        /// <summary>
        /// Mirrors the Win32 PROCESS_INFORMATION that CreateProcessAsUser fills with the new
        /// process's handles and ids.
        /// </summary>
        internal struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public Int32 dwProcessId;
            public Int32 dwThreadId;
        };

        /// <summary>
        /// Mirrors the Win32 STARTUPINFO layout field for field; only cb and lpDesktop are set, and
        /// the rest stay zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public Int32 cb;
            public readonly string lpReserved;
            public string lpDesktop;
            public readonly string lpTitle;
            public readonly Int32 dwX;
            public readonly Int32 dwY;
            public readonly Int32 dwXSize;
            public readonly Int32 dwYSize;
            public readonly Int32 dwXCountChars;
            public readonly Int32 dwYCountChars;
            public readonly Int32 dwFillAttribute;
            public readonly Int32 dwFlags;
            public readonly Int16 wShowWindow;
            public readonly Int16 cbReserved2;
            public readonly IntPtr lpReserved2;
            public readonly IntPtr hStdInput;
            public readonly IntPtr hStdOutput;
            public readonly IntPtr hStdError;
        }

        /// <summary>
        /// This overload has no CharSet, so its strings follow the default ANSI marshalling; it
        /// takes the password as a plain string.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUserEx(string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            out IntPtr phToken,
            IntPtr ppLogonSid,
            IntPtr ppProfileBuffer,
            IntPtr pdwProfileLength,
            IntPtr pQuotaLimits);

        /// <summary>
        /// Unicode overload that takes the password as a pointer to unmanaged UTF-16 memory, used
        /// when the password comes from a SecureString.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LogonUserEx(string lpszUsername,
            string lpszDomain,
            IntPtr lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            out IntPtr phToken,
            IntPtr ppLogonSid,
            IntPtr ppProfileBuffer,
            IntPtr pdwProfileLength,
            IntPtr pQuotaLimits);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        /// <summary>
        /// CharSet.Auto marshals the strings as Unicode on NT-based Windows; STARTUPINFO is passed
        /// by ref and PROCESS_INFORMATION comes back filled.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CreateProcessAsUser(IntPtr hToken,
            string lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        /// <summary>
        /// launchTimeout is one total budget in milliseconds, measured from the start of this
        /// constructor; each wait below gets whatever remains, but never less than 50 ms.
        /// </summary>
        public IPC(PDF2Word a_pdf2word, int launchTimeout, PDF2WordLoaderSettings loaderSettings)
        {
            // Start mark for the shared budget; each later wait subtracts elapsed ticks from
            // launchTimeout.
            var timestampStart = Environment.TickCount;

            pdf2word = a_pdf2word;

            var isUserNameEmpty = loaderSettings.UserName == null || loaderSettings.UserName.Length == 0;
            var isPasswordEmpty = (loaderSettings.Password == null || loaderSettings.Password.Length == 0) &&
                                  (loaderSettings.SecurePassword == null || loaderSettings.SecurePassword.Length == 0);
            // The loader service is used only when UseLoader is set and the credentials are
            // incomplete, e.g. a user name with no password. With a user name and either password
            // form, UseLoader leads to the logon branch instead.
            var useLoader = loaderSettings.UseLoader && (isUserNameEmpty || isPasswordEmpty);

            if (useLoader)
            {
                // Checks the loader service before anything is created, so a missing service fails
                // fast with ERROR_INVALID_SETUP.
                using (var loaderController = new ServiceController("becldr5Service"))
                {
                    if (loaderController.Status != ServiceControllerStatus.Running)
                    {
                        if (loaderSettings.AutoStartLoader)
                        {
                            // Any failure to start, or not reaching Running within the remaining
                            // budget (WaitForStatus throws on timeout), becomes the same setup
                            // exception.
                            try
                            {
                                int timeout;
                                {
                                    var timestamp = Environment.TickCount - timestampStart;

                                    // Remaining budget with a 50 ms floor: launchTimeout 5000 and
                                    // 1200 ms elapsed gives 3800, while 4980 ms elapsed gives 50.
                                    timeout = launchTimeout > timestamp + 50 ? launchTimeout - timestamp : 50;
                                }

                                loaderController.Start();
                                loaderController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeout));
                            }
                            catch
                            {
                                throw new PDF2WordException("Loader could not be auto-started. Please make sure the BCL easyConverter SDK Loader service is running.", hrError.ERROR_INVALID_SETUP);
                            }
                        }
                        else
                        {
                            throw new PDF2WordException("Loader is not running. Please make sure the BCL easyConverter SDK Loader service is running.", hrError.ERROR_INVALID_SETUP);
                        }
                    }
                }
            }

            // One GUID per instance names both the pipe and the ready event, so concurrent
            // instances cannot collide.
            var sandboxGuid = Guid.NewGuid().ToString().ToUpper();
            var sandboxPipeName = "BclEcPipe_" + sandboxGuid;
            // The Global\ prefix puts the event in the machine-wide namespace, so a helper in
            // another session or account can open it by name.
            var sandboxEvName = "Global\\BclEcReady_" + sandboxGuid;
            // Only constructs the client; connecting waits until the helper has signalled
            // readiness. The impersonation level lets the helper's server end act as this client.
            sandboxPipe = new NamedPipeClientStream(
                ".",
                sandboxPipeName,
                PipeDirection.InOut,
                PipeOptions.None,
                TokenImpersonationLevel.Impersonation);

            NamedPipeClientStream loaderPipe = null;

            var sec = new EventWaitHandleSecurity();
            // The world SID resolves to the account covering all users. Granting it Modify and
            // Synchronize lets a helper running under another identity set the event.
            var ntAccount = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)) as
                NTAccount;
            var rule = new EventWaitHandleAccessRule(ntAccount,
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow);
            sec.AddAccessRule(rule);

            bool createdNew;
            // The event is created before any launch path runs, so it already exists when the
            // helper opens it; it starts unsignalled and stays set once signalled.
            using (var eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, sandboxEvName, out createdNew, sec))
            {
                var currentPath = string.Empty;

                if (currentPath.Length == 0)
                {
                    currentPath = AppDomain.CurrentDomain.BaseDirectory;
                }

                IntPtr userToken = IntPtr.Zero;

                if (useLoader)
                {
                    // Get access token from sandbox service
                    byte[] buff = new byte[37];
                    // 37-byte request: 'W' followed by the 36 characters of the upper-cased GUID,
                    // each an ASCII character cast to one byte, so the loader learns the pipe and
                    // event names.
                    buff[0] = (byte)'W';
                    for (var i = 0; i < 36; i++)
                    {
                        buff[i + 1] = (byte)sandboxGuid[i];
                    }

                    // Fixed, well-known pipe of the loader service; it is disposed right after the
                    // write, and no reply is read from it.
                    using (loaderPipe = new NamedPipeClientStream(
                        ".",
                        "628A6D53-65BA-44C2-8BBA-CE7C5241CB10",
                        PipeDirection.InOut,
                        PipeOptions.None,
                        TokenImpersonationLevel.Impersonation))
                    {
                        int timeout;
                        {
                            var timestamp = Environment.TickCount - timestampStart;

                            timeout = launchTimeout > timestamp + 50 ? launchTimeout - timestamp : 50;
                        }

                        loaderPipe.Connect(timeout);
                        loaderPipe.Write(buff, 0, buff.Length);
                    }
                }
                else if (loaderSettings.UseLoader)
                {
                    // Copies the SecureString into unmanaged UTF-16 memory so it can be passed as
                    // a pointer; the finally block zeroes and frees that copy.
                    var passwordSecure = loaderSettings.SecurePassword == null ? IntPtr.Zero : Marshal.SecureStringToGlobalAllocUnicode(loaderSettings.SecurePassword);
                    try
                    {
                        // Picks the overload by whether SecurePassword is null; "." as domain
                        // means the local account database. A false return throws "Could not log
                        // on user".
                        if (loaderSettings.SecurePassword == null ? LogonUserEx(loaderSettings.UserName, ".", loaderSettings.Password, 4, 3, out userToken, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) : LogonUserEx(loaderSettings.UserName, ".", passwordSecure, 4, 3, out userToken, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                        {
                            try
                            {
                                // The thread impersonates the logged-on user only around process
                                // creation; the finally below reverts even if the launch throws.
                                if (ImpersonateLoggedOnUser(userToken))
                                {
                                    try
                                    {
                                        var pi = new PROCESS_INFORMATION();
                                        var si = new STARTUPINFO();

                                        // Win32 requires cb to hold the structure's size.
                                        si.cb = Marshal.SizeOf(si);
                                        si.lpDesktop = "";

                                        string beconvPath = Path.Combine(currentPath, "beconv.exe");
                                        // Command line: quoted executable path, pipe name, event
                                        // name and a trailing 1; the direct-launch branch passes
                                        // only the pipe and event names.
                                        var args = string.Format("\"{0}\" {1} {2} 1", beconvPath, sandboxPipeName, sandboxEvName);
                                        Debug.WriteLine("CreateProcessI Args: " + args);

                                        if (!CreateProcessAsUser(userToken,
                                            beconvPath,
                                            args,
                                            IntPtr.Zero,
                                            IntPtr.Zero,
                                            false,
                                            0x00000400, // CREATE_UNICODE_ENVIRONMENT
                                            IntPtr.Zero,
                                            null,
                                            ref si,
                                            out pi))
                                        {
                                            throw new PDF2WordException("Could not launch helper process", hrError.ERROR_INVALID_PARAM);
                                        }

                                        // The helper's handles are not needed after launch, so
                                        // both are closed; this does not stop the helper.
                                        CloseHandle(pi.hProcess);
                                        CloseHandle(pi.hThread);
                                    }
                                    finally
                                    {
                                        // Restores the process's own identity on this thread
                                        // whether or not the launch succeeded.
                                        RevertToSelf();
                                    }
                                }
                                else
                                {
                                    throw new PDF2WordException("Could not impersonate user", hrError.ERROR_INVALID_PARAM);
                                }
                            }
                            finally
                            {
                                // Releases the logon token once the helper has been started or the
                                // attempt has failed.
                                CloseHandle(userToken);
                            }
                        }
                        else
                        {
                            throw new PDF2WordException("Could not log on user", hrError.ERROR_INVALID_PARAM);
                        }
                    }
                    finally
                    {
                        if (passwordSecure != IntPtr.Zero)
                        {
                            Marshal.ZeroFreeGlobalAllocUnicode(passwordSecure);
                        }
                    }
                }
                else
                {
                    // Starts beconv.exe under the current account with no console window.
                    // Disposing the Process object releases its handle but leaves the helper
                    // running.
                    using (var loaderProcess = new Process())
                    {
                        loaderProcess.StartInfo.CreateNoWindow = true;
                        loaderProcess.StartInfo.UseShellExecute = false;
                        loaderProcess.StartInfo.FileName = Path.Combine(currentPath, "beconv.exe");
                        loaderProcess.StartInfo.Arguments = sandboxPipeName + " " + sandboxEvName;
                        loaderProcess.Start();
                    }
                }

                // Wait for process launch
                {
                    int timeout;
                    {
                        var timestamp = Environment.TickCount - timestampStart;

                        timeout = launchTimeout > timestamp + 50 ? launchTimeout - timestamp : 50;
                    }
                    // Blocks until the helper sets the event or the remaining budget runs out;
                    // either way the pipe connect below applies its own deadline.
                    eventWaitHandle.WaitOne(timeout);
                }
            }

            // Connect to the process via our sandbox
            {
                int timeout;
                {
                    var timestamp = Environment.TickCount - timestampStart;

                    timeout = launchTimeout > timestamp + 50 ? launchTimeout - timestamp : 50;
                }
                // Connect throws TimeoutException if the helper's pipe is not reachable within the
                // remaining budget.
                sandboxPipe.Connect(timeout);

                // Created only after a successful connect; sendBuff is readonly, so it can be
                // assigned only here.
                sendBuff = new List<byte>();
            }
        }

        /// <summary>
        /// No finalizer exists, so SuppressFinalize only follows the usual dispose pattern; only
        /// the pipe is released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (sandboxPipe != null)
                {
                    sandboxPipe.Dispose();
                }
            }
        }

        /// <summary>
        /// A pipe Read may return fewer bytes than asked, so this loops until count bytes arrive.
        /// It stops early if Read returns 0 because the other end closed, leaving the rest of the
        /// buffer unchanged.
        /// </summary>
        private void ReadFully(byte[] buffer, int count)
        {
            var offset = 0;
            while (offset < count)
            {
                var read = sandboxPipe.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    break;
                }
                offset += read;
            }
        }

        /// <summary>
        /// Frame format in both directions: a 4-byte length, then that many bytes. A 12-byte header
        /// plus one Int32 argument writes length 16, then 16 bytes; the reply is read the same way.
        /// </summary>
        private byte[] TransactRaw(byte[] sendRaw)
        {
            var length = sendRaw.Length;
            // BitConverter uses the machine's byte order, so both ends must agree on it; lenBuff
            // is reused to receive the reply length.
            var lenBuff = System.BitConverter.GetBytes(length);

            sandboxPipe.Write(lenBuff, 0, lenBuff.Length);
            sandboxPipe.Write(sendRaw, 0, sendRaw.Length);
            ReadFully(lenBuff, lenBuff.Length);

            length = System.BitConverter.ToInt32(lenBuff, 0);

            var recvRaw = new byte[length];

            ReadFully(recvRaw, length);

            // Clearing here lets ExecuteRemote build a callback answer in sendBuff without
            // leftover request bytes.
            sendBuff.Clear();

            return recvRaw;
        }

        /// <summary>
        /// Starts a new request with a 12-byte header: the request-kind tag, then the interface id
        /// and the member id, each 4 bytes.
        /// </summary>
        private void SendCallHeader(uint function, int ifaceId, int memberId)
        {
            sendBuff.Clear();

            var buffer = System.BitConverter.GetBytes(function);
            sendBuff.AddRange(buffer);

            buffer = System.BitConverter.GetBytes(ifaceId);
            sendBuff.AddRange(buffer);

            buffer = System.BitConverter.GetBytes(memberId);
            sendBuff.AddRange(buffer);
        }

        /// <summary>
        /// Begins a method call; arguments are appended with Send, and ExecuteRemote then transmits
        /// the request.
        /// </summary>
        public void CallMethod(int ifaceId, int methodId)
        {
            SendCallHeader(0xCAFEBABE, ifaceId, methodId);
        }

        /// <summary>
        /// Begins a property read; after ExecuteRemote returns, the value can follow the status
        /// code in the reply.
        /// </summary>
        public void GetProperty(int ifaceId, int proeprtyId)
        {
            SendCallHeader(0xFACE11F1, ifaceId, proeprtyId);
        }

        /// <summary>
        /// Begins a property write; the new value is appended with Send before ExecuteRemote.
        /// </summary>
        public void SetProperty(int ifaceId, int proeprtyId)
        {
            SendCallHeader(0xFACE00F0, ifaceId, proeprtyId);
        }

        /// <summary>
        /// Maps a status code to fixed text; any value without a case falls through to "Unknown
        /// error".
        /// </summary>
        public static string ErrorCodeToMessage(hrError errorCode)
        {
            switch (errorCode)
            {
                case hrError.ERROR_UNKNOWN:
                    return "Unknown error";

                case hrError.ERROR_DLL_NOTFOUND:
                    return "PDF2Word dll not found";

                case hrError.ERROR_PERMISSIONS:
                    return "Permission error";

                case hrError.ERROR_CREATE_OUTFILE:
                    return "Cannot create output file";

                case hrError.ERROR_OPEN_INPUTFILE:
                    return "Cannot open input file";

                case hrError.ERROR_INVALID_PARAM:
                    return "Invalid input parameter";

                case hrError.ERROR_CREATE_TMP_FILE:
                    return "Unable to create temporary file";

                case hrError.ERROR_INTERNAL:
                    return "Internal error";

                case hrError.ERROR_OUT_OF_MEMORY:
                    return "Out of memory";

                case hrError.ERROR_FILE_TIMEOUT:
                    return "Conversion timed out";

                case hrError.ERROR_LOAD_LICENSE_MODULE:
                    return "Cannot load licensing module";

                case hrError.ERROR_CHECK_LICENSE_FAILED:
                    return "Check license failed";

                case hrError.ERROR_INVALID_LICENSE_KEY:
                    return "Invalid license";

                case hrError.ERROR_LICENSE_EXPIRED:
                    return "License expired";

                case hrError.ERROR_INVALID_SETUP:
                    return "This product is not setup correctly";

                case hrError.ERROR_USER_CANCEL:
                    return "Operation canceled by user";

                case hrError.ERROR_SAVEAS_DOC:
                    return "Unable to save a file to .DOC(X)";

                case hrError.ERROR_FILE_CONVERSION_TIMEOUT:
                    return "Operation timed out during .DOC(X) conversion";

                case hrError.ERROR_PROCESS_GONE:
                    return "MS Word terminated";

                case hrError.ERROR_OPEN_APP:
                    return "Unable to open MS Word";

                case hrError.ERROR_SET_APP_SETTING:
                    return "Unable to change Word application setting";

                case hrError.ERROR_PASSWORD_PROTECTED:
                    return "The RTF document is password protected";

                case hrError.ERROR_USER_MISMATCH:
                    return "MS Word is run as different user";

                case hrError.ERROR_SET_TEMP_DATA:
                    return "Unable to create temporary data";

                case hrError.ERROR_PAGE_TOO_LARGE:
                    return "Page is too large";

                case hrError.ERROR_FEATURE_NOT_ENABLED:
                    return "This feature is not enabled with supplied license.  Please contact us at info@sdk-vendor.example to purchase a license.";

                case hrError.WARNING_JBIG2_IMAGES_SKIPPED:
                    return "Warning: JBIG2 images had been skipped";

                case hrError.WARNING_MINUSCULE_FONTS_SKIPPED:
                    return "Warning: Minuscule fonts had been skipped";
            }

            return "Unknown error";
        }

        /// <summary>
        /// Request/reply loop: the first exchange sends the prepared request, and each callback
        /// reply is answered by a new message built from sendBuff, until the end reply arrives.
        /// </summary>
        public void ExecuteRemote()
        {
            while (true)
            {
                receivedBuff = TransactRaw(sendBuff.ToArray());

                // The first four bytes of every reply give its type.
                uint replyType = System.BitConverter.ToUInt32(receivedBuff, 0);
                receivedOffset = 4;

                // End reply: the bytes after the type start with the status code read below.
                if (replyType == 0xFADED)
                {
                    break;
                }

                // Page-start callback. The int, int and string must be read in exactly the order
                // the helper wrote them.
                if (replyType == 0xDECADEA4)
                {
                    int pn;
                    Receive(out pn);

                    int index;
                    Receive(out index);

                    string path;
                    Receive(out path);

                    // The handler's return value is cast to int and sent back, so the helper
                    // learns the answer before continuing.
                    int ret = (int)pdf2word.FirePageStart(pn, index, path);

                    // Acknowledgement tag, then the value; this becomes the next message at the
                    // top of the loop.
                    Send((uint)0x1DEED);
                    Send(ret);
                }
                else if (replyType == 0xDECADEA5)
                {
                    int reason;
                    Receive(out reason);

                    // Conversion-finished callback carries a single int, and only the tag is sent
                    // back.
                    pdf2word.FireConversionFinished(reason);

                    Send((uint)0x1DEED);
                }
                else
                {
                    // Any other reply type stops the exchange with an internal error.
                    throw new PDF2WordException("Communication error", hrError.ERROR_INTERNAL);
                }
            }

            // The uint status is cast through int into hrError. Any nonzero value throws with the
            // matching message; otherwise receivedOffset sits just past the status for further
            // Receive calls.
            uint eHr;
            Receive(out eHr);

            if (eHr != 0)
            {
                throw new PDF2WordException(ErrorCodeToMessage((hrError)(int)eHr), (hrError)(int)eHr);
            }
        }

        public void ExecuteQuit()
        {
            // Quit uses its own tag with interface and member ids of 0, and goes through
            // ExecuteRemote so callbacks and the status are handled like any call.
            SendCallHeader(0x000EFFFF, 0, 0);
            ExecuteRemote();
        }

        #region Send methods
        /// <summary>
        /// Appends 4 bytes in BitConverter's byte order; Receive(out Int32) reads the same width.
        /// </summary>
        public void Send(Int32 value)
        {
            var buffer = System.BitConverter.GetBytes(value);
            sendBuff.AddRange(buffer);
        }

        public void Send(uint value)
        {
            var buffer = System.BitConverter.GetBytes(value);
            sendBuff.AddRange(buffer);
        }

        /// <summary>
        /// One byte, 1 or 0, matching Receive(out bool), which advances the offset by 1.
        /// </summary>
        public void Send(bool value)
        {
            sendBuff.Add(value ? (byte)1 : (byte)0);
        }

        public void Send(double value)
        {
            var buffer = System.BitConverter.GetBytes(value);
            sendBuff.AddRange(buffer);
        }

        public void Send(string value)
        {
            // The prefix counts UTF-16 characters, not bytes: "ab" sends 2, then 4 bytes of
            // UTF-16LE text.
            Send(value.Length);
            var buffer = Encoding.Unicode.GetBytes(value);
            sendBuff.AddRange(buffer);
        }

        /// <summary>
        /// Length prefix, then the raw bytes; an empty array sends only a prefix of 0.
        /// </summary>
        public void Send(byte[] value)
        {
            Send(value.Length);

            if (value.Length > 0)
            {
                sendBuff.AddRange(value);
            }
        }
        #endregion

        #region Receive methods
        /// <summary>
        /// Each Receive reads at receivedOffset and advances past the value; BitConverter throws if
        /// too few bytes remain.
        /// </summary>
        public void Receive(out Int32 value)
        {
            value = System.BitConverter.ToInt32(receivedBuff, receivedOffset);
            receivedOffset += 4;
        }

        public void Receive(out uint value)
        {
            value = System.BitConverter.ToUInt32(receivedBuff, receivedOffset);
            receivedOffset += 4;
        }

        public void Receive(out bool value)
        {
            // Any nonzero byte reads as true.
            value = System.BitConverter.ToBoolean(receivedBuff, receivedOffset);
            receivedOffset += 1;
        }

        public void Receive(out double value)
        {
            value = System.BitConverter.ToDouble(receivedBuff, receivedOffset);
            receivedOffset += 8;
        }

        public void Receive(out string value)
        {
            int length;
            Receive(out length);

            if (length > 0)
            {
                // The prefix is a character count, so a prefix of 3 covers 6 bytes of UTF-16LE
                // text.
                int lengthInBytes = length * 2;

                value = Encoding.Unicode.GetString(receivedBuff,
                    receivedOffset,
                    lengthInBytes);

                receivedOffset += lengthInBytes;
            }
            else
            {
                // A prefix of zero or less yields an empty string, and only the 4-byte prefix is
                // consumed.
                value = string.Empty;
            }
        }

        public void Receive(out byte[] value)
        {
            int length;
            Receive(out length);

            // A prefix of 0 gives an empty array and consumes only the prefix.
            value = new byte[length];

            if (length > 0)
            {
                Buffer.BlockCopy(receivedBuff, receivedOffset, value, 0, length);
                receivedOffset += length;
            }
        }
        #endregion
    }
}
