/*
 * Exception whose only payload is an IdevErrorCode stored in HResult, with an empty message. Code
 * casts it back, and ToString reports it.
 */
using System;

namespace NortaRo
{
    class IdevException : Exception
    {
        public IdevException(Exception inner, IdevErrorCode code) : base(string.Empty, inner)
        {
            HResult = (int)code;
        }

        public IdevErrorCode Code { get { return (IdevErrorCode)HResult; } }
        public override string ToString()
        {
            return String.Format("iOS scan exception, code {0}.", Code);
        }
    }
}
