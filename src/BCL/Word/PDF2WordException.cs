/*
 * Exception that carries an hrError code; the parameterless constructor sets ERROR_UNKNOWN, and
 * the other constructor takes a message and a code.
 */
using System;

namespace SolmeRen.BCL.Word
{
    public class PDF2WordException : Exception
    {
        private readonly hrError errorCode;
        public hrError ErrorCode
        {
            get
            {
                return errorCode;
            }
        }
        public PDF2WordException()
        {
            errorCode = hrError.ERROR_UNKNOWN;
        }
        public PDF2WordException(string message, hrError a_errorCode) : base(message)
        {
            errorCode = a_errorCode;
        }
    }
}
