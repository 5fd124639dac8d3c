/*
 * Forwards every conversion request and option setting to a remote side through one IPC channel
 * that is created on first use. Each member follows the same steps. It opens a call with
 * CallMethod, SetProperty or GetProperty and a numeric member code, pushes the arguments in order
 * with Send, runs the call with ExecuteRemote, and then calls Receive when a result is expected.
 * The channel is built from LaunchTimeout and LoaderSettings the first time any remote member
 * runs, so those two must be set before that. Dispose drops the channel, and the next remote
 * member builds a new one.
 */
using System;
using System.Runtime.CompilerServices;
using SolmeRen.Core.BCL.Word;

namespace SolmeRen.BCL.Word
{
    public sealed class PDF2Word : IDisposable
    {
        /// <summary>
        /// Read only when the channel is first created, so changing it after the first remote call
        /// has no effect until Dispose lets a new channel be built.
        /// </summary>
        public PDF2WordLoaderSettings LoaderSettings = new PDF2WordLoaderSettings();
        /// <summary>
        /// Passed to the IPC constructor together with LoaderSettings and, like it, captured once
        /// per channel.
        /// </summary>
        public int LaunchTimeout = 600000;
        
        /// <summary>
        /// Handlers receive the error code passed to FireConversionFinished.
        /// </summary>
        public delegate void OnConversionFinishedEventHandler(int ErrCode);
        public event OnConversionFinishedEventHandler OnConversionFinished;
        /// <summary>
        /// The handler's returned cnvResponse becomes the result of FirePageStart; with no
        /// subscriber that result is CNV_CONTINUE.
        /// </summary>
        public delegate cnvResponse OnPageStartEventHandler(int PageNumber, int PageCount, string FileName);
        public event OnPageStartEventHandler OnPageStart;
        /// <summary>
        /// Null until first needed, and null again after Dispose.
        /// </summary>
        private IPC m_ipc = null;

        /// <summary>
        /// Builds the channel lazily, so the constructor does no remote work; every member below
        /// reaches the remote side only through this getter.
        /// </summary>
        private IPC c
        {
            get
            {
                if (m_ipc == null)
                    m_ipc = new IPC(this, LaunchTimeout, LoaderSettings);
                return m_ipc;
            }
        }
        /// <summary>
        /// Write-only like every option here: the key is pushed as property 1 and not kept locally,
        /// so it cannot be read back.
        /// </summary>
        public string LicenseKey
        {
            set
            {
                c.SetProperty(id, 1);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        /// <summary>
        /// Always 0; it is the first argument of every CallMethod, SetProperty and GetProperty
        /// call, and the second argument picks the remote member.
        /// </summary>
        private readonly int id = 0;

        public PDF2Word()
        {
        }

        /// <summary>
        /// Disposes and forgets the channel; a later remote member builds a fresh one with the
        /// LaunchTimeout and LoaderSettings current at that moment. A second call does nothing
        /// because m_ipc is already null.
        /// </summary>
        public void Dispose()
        {
            if (m_ipc != null)
            {
                m_ipc.Dispose();
                m_ipc = null;
            }
        }

        /// <summary>
        /// Raises OnPageStart and returns the subscriber's answer; a null event means nobody
        /// subscribed, so CNV_CONTINUE is returned.
        /// </summary>
        internal cnvResponse FirePageStart(int PageNumber, int PageCount, string FileName)
        {
            if (OnPageStart == null)
                return cnvResponse.CNV_CONTINUE;
            else
                return OnPageStart(PageNumber, PageCount, FileName);
        }
        /// <summary>
        /// Raises OnConversionFinished only when a handler is attached; otherwise the code is
        /// dropped.
        /// </summary>
        internal void FireConversionFinished(int ErrCode)
        {
            if (OnConversionFinished != null)
                OnConversionFinished(ErrCode);
        }
        
        /// <summary>
        /// Sends member code 2 and then the five arguments in this order; every shorter overload
        /// funnels into this one, so they all share this order. Nothing is received back.
        /// </summary>
        public void ConvertToWord(string InputFileName, string OutputFileName, string Password, int From, int To)
        {
            c.CallMethod(id, 2);
            c.Send(InputFileName);
            c.Send(OutputFileName);
            c.Send(Password);
            c.Send(From);
            c.Send(To);
            c.ExecuteRemote();
        }

        /// <summary>
        /// Each omitted page bound is sent as -1, e.g. ConvertToWord(in, out, pw, 3) sends From 3
        /// and To -1.
        /// </summary>
        public void ConvertToWord(string InputFileName, string OutputFileName, string Password, int From)
        {
            ConvertToWord(InputFileName, OutputFileName, Password, From, -1);
        }

        public void ConvertToWord(string InputFileName, string OutputFileName, string Password)
        {
            ConvertToWord(InputFileName, OutputFileName, Password, -1, -1);
        }

        /// <summary>
        /// An omitted password is sent as an empty string, not null.
        /// </summary>
        public void ConvertToWord(string InputFileName, string OutputFileName)
        {
            ConvertToWord(InputFileName, OutputFileName, string.Empty, -1, -1);
        }

        /// <summary>
        /// IndexerName publishes this indexer under the name NumberOfPages; reading it sends member
        /// 3 with the path and password, then reads one int reply.
        /// </summary>
        [IndexerName("NumberOfPages")]
        public int this[string InputFileName, string Password]
        {
            get
            {
                c.GetProperty(id, 3);
                c.Send(InputFileName);
                c.Send(Password);
                c.ExecuteRemote();

                // The reply is read only after ExecuteRemote has run the request.
                int result;
                c.Receive(out result);
                return result;
            }
        }

        #region Byte Conversion
        /// <summary>
        /// Member 5 takes a path and page range like ConvertToWord but no output path; the
        /// converted document comes back as a byte array from Receive.
        /// </summary>
        public byte[] ConvertToWord2(string InputFileName, string Password, int From, int To)
        {
            c.CallMethod(id, 5);
            c.Send(InputFileName);
            c.Send(Password);
            c.Send(From);
            c.Send(To);
            c.ExecuteRemote();
            byte[] result;
            c.Receive(out result);
            return result;
        }
        public byte[] ConvertToWord2(string InputFileName, string Password, int From)
        {
            return ConvertToWord2(InputFileName, Password, From, -1);
        }

        public byte[] ConvertToWord2(string InputFileName, string Password)
        {
            return ConvertToWord2(InputFileName, Password, -1, -1);
        }

        public byte[] ConvertToWord2(string InputFileName)
        {
            return ConvertToWord2(InputFileName, string.Empty, -1, -1);
        }
        /// <summary>
        /// Member 6 takes the source document as a byte array instead of a path, sends the whole
        /// array, and receives the result as bytes.
        /// </summary>
        public byte[] ConvertToWord3(byte[] InStream, string Password, int From, int To)
        {
            c.CallMethod(id, 6);
            c.Send(InStream);
            c.Send(Password);
            c.Send(From);
            c.Send(To);
            c.ExecuteRemote();
            byte[] result;
            c.Receive(out result);
            return result;
        }

        public byte[] ConvertToWord3(byte[] InStream, string Password, int From)
        {
            return ConvertToWord3(InStream, Password, From, -1);
        }

        public byte[] ConvertToWord3(byte[] InStream, string Password)
        {
            return ConvertToWord3(InStream, Password, -1, -1);
        }

        public byte[] ConvertToWord3(byte[] InStream)
        {
            return ConvertToWord3(InStream, string.Empty, -1, -1);
        }
        #endregion

        /// <summary>
        /// Each option setter repeats the same three steps under its own property code; the codes
        /// in use are 4, 7 to 11, 13 to 24, 26, 28, 31, 32 and 36.
        /// </summary>
        public int JpegQuality
        {
            set
            {
                c.SetProperty(id, 4);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public int FileConversionTimeout
        {
            set
            {
                c.SetProperty(id, 7);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public bool WordpadImages
        {
            set
            {
                c.SetProperty(id, 8);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        /// <summary>
        /// Enum options are sent as their int value, so the numbers behind the enum members are
        /// what the remote side receives.
        /// </summary>
        public optOcr OcrOption
        {
            set
            {
                c.SetProperty(id, 9);
                c.Send((int)value);
                c.ExecuteRemote();
            }
        }
        public optBkmk ConvertBookmarks
        {
            set
            {
                c.SetProperty(id, 10);
                c.Send((int)value);
                c.ExecuteRemote();
            }
        }
        public bool ConnectHyphens
        {
            set
            {
                c.SetProperty(id, 11);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public bool RemoveHiddenText
        {
            set
            {
                c.SetProperty(id, 13);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public optConversionMethod ConversionMethod
        {
            set
            {
                c.SetProperty(id, 14);
                c.Send((int)value);
                c.ExecuteRemote();
            }
        }
        public bool MergeParagraphs
        {
            set
            {
                c.SetProperty(id, 15);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public bool MergeText
        {
            set
            {
                c.SetProperty(id, 16);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public bool ExtractText
        {
            set
            {
                c.SetProperty(id, 17);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public bool ExtractImages
        {
            set
            {
                c.SetProperty(id, 18);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public bool ExtractHyperlinks
        {
            set
            {
                c.SetProperty(id, 19);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public optDocumentType DocumentType
        {
            set
            {
                c.SetProperty(id, 20);
                c.Send((int)value);
                c.ExecuteRemote();
            }
        }
        public bool DetectHeader
        {
            set
            {
                c.SetProperty(id, 21);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public bool AdjustSpacing
        {
            set
            {
                c.SetProperty(id, 22);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public bool ShrinkFonts
        {
            set
            {
                c.SetProperty(id, 23);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public bool AdjustFontNames
        {
            set
            {
                c.SetProperty(id, 24);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public int WordConversionTimeout
        {
            set
            {
                c.SetProperty(id, 26);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public optOutputDocumentFormat OutputDocumentFormat
        {
            set
            {
                c.SetProperty(id, 28);
                c.Send((int)value);
                c.ExecuteRemote();
            }
        }
        public bool MatchPDFLineBreaks
        {
            set
            {
                c.SetProperty(id, 31);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public bool ShrinkCharacterSpacingToPreventWrap
        {
            set
            {
                c.SetProperty(id, 32);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        public bool Sandboxed
        {
            set
            {
                c.SetProperty(id, 36);
                c.Send(value);
                c.ExecuteRemote();
            }
        }
        /// <summary>
        /// Uses CallMethod rather than SetProperty, under code 35, and sends the name and then the
        /// value.
        /// </summary>
        public void SetAdvancedOption(string Name, string Value)
        {
            c.CallMethod(id, 35);
            c.Send(Name);
            c.Send(Value);
            c.ExecuteRemote();
        }
    }
}
