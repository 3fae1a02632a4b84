/*
 * Holds native pointers to a parser and an image-info structure, both null after construction,
 * plus a static lock object. Dispose and the finalizer both go through close(), and Dispose then
 * suppresses finalization so the finalizer does not call close() a second time.
 */
using System;
using System.Runtime.CompilerServices;

namespace NortaRo
{
    partial class BitlockerParserWrapper : IDisposable
    {
        public unsafe BitlockerParser*
            bitlockerParser;
        public unsafe BITLOCKER_IMG_INFO*
             imgInfo;

        /// <summary>
        /// Static, so every wrapper instance shares this one lock object.
        /// </summary>
        public readonly static object
            _lock = new object();

        public unsafe BitlockerParserWrapper()
        {
            bitlockerParser = null;
            imgInfo = null;
        }

        ~BitlockerParserWrapper()
        {
            this.Dispose(false);
        }

        protected virtual void Dispose(bool
        #pragma warning disable 0169
        disposing
        #pragma warning restore 0169
        )
        {
            close();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
