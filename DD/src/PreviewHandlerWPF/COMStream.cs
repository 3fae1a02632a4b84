using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace PreviewHandlerWPF
{
    /// <summary>
    /// Class for converting a FileStream to an IStream interface
    /// </summary>
    /// <remarks>
    /// To be used when the stream needs to be passed to a native, unmanaged method, e.g. through an ActiveX interface
    /// Since IStream is a COM interface, it is not garbage collected and needs to be released! To do so, use Marshal.ReleaseComObject
    /// </remarks>
    public sealed class COMStream : IStream, IDisposable
    {
        /// <summary>
        /// Owned by this wrapper: Dispose and the finalizer both close it and then set the field to
        /// null, so the close runs at most once.
        /// </summary>
        private Stream _stream = null;

        /// <summary>
        /// Destructor
        /// </summary>
        ~COMStream()
        {
            // Make sure the stream gets closed no matter what
            if (_stream != null)
            {
                this._stream.Close();
                this._stream.Dispose();
                this._stream = null;
            }
        }

        /// <summary>
        /// Private constructor, always force a Stream object in the constructor
        /// </summary>
        private COMStream() { }

        /// <summary>
        /// Public constructor
        /// </summary>
        /// <param name="sourceStream"></param>
        public COMStream(Stream sourceStream)
        {
            // The stream is used as given, and disposing this wrapper closes it.
            this._stream = sourceStream;
        }

        #region IStream Members

        /// <summary>
        /// Clone, Commit, CopyTo, LockRegion, Revert and UnlockRegion all throw
        /// NotSupportedException; callers get only read, write, seek, resize and Stat.
        /// </summary>
        public void Clone(out IStream ppstm)
        {
            throw new NotSupportedException();
        }

        public void Commit(int grfCommitFlags)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads a block of information from the stream
        /// </summary>
        /// <param name="pv">Pointer to a buffer to read the stream into</param>
        /// <param name="cb">Number of bytes to read from the stream</param>
        /// <param name="pcbRead">Pointer to a long value describing the number of bytes really read from the stream</param>
        [System.Security.SecurityCritical]
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            // Near the end of the stream fewer than cb bytes may come back; the real count goes to
            // pcbRead, which callers may pass as null.
            int bytesRead = this._stream.Read(pv, 0, cb);

            //Write the number a bytes read to the buffer
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, bytesRead);
            }
        }

        public void Revert()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Moves the stream pointer to a different location
        /// </summary>
        /// <param name="dlibMove">Offset to move the </param>
        /// <param name="dwOrigin">SeekOrigin for the offset, may be SeekOrigin.Begin, SeekOrigin.Current or SeekOrigin.End</param>
        /// <param name="plibNewPosition">Pointer to a buffer to hold the new stream position</param>
        [System.Security.SecurityCritical]
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // The COM origin values 0, 1 and 2 (STREAM_SEEK_SET, STREAM_SEEK_CUR, STREAM_SEEK_END)
            // match SeekOrigin.Begin, Current and End, so a plain cast maps them.
            SeekOrigin so = (SeekOrigin)dwOrigin;
            long pos = this._stream.Seek(dlibMove, so);

            if (plibNewPosition != IntPtr.Zero)
            {
                // The position is 64-bit, hence WriteInt64 here but WriteInt32 for the byte counts
                // in Read and Write.
                Marshal.WriteInt64(plibNewPosition, pos);
            }
        }

        public void SetSize(long libNewSize)
        {
            this._stream.SetLength(libNewSize);
        }

        /// <summary>
        /// Only type, size and access mode are filled; the other STATSTG fields keep their defaults
        /// and grfStatFlag is not read.
        /// </summary>
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            //Create the structure
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.type = 2; // STGTY_STREAM

            //Fill in only what we need
            pstatstg.cbSize = this._stream.Length;
            // Zero is STGM_READ, so only the write flag chosen below is added to it.
            pstatstg.grfMode = 0;

            // A stream that can neither be read nor written reaches the else branch and throws
            // IOException.
            if (this._stream.CanRead && this._stream.CanWrite)
            {
                //Stream can be read and written to, i.e. exists
                pstatstg.grfMode |= 0x00000002; // STGM_READWRITE
            }
            else if (this._stream.CanWrite && !this._stream.CanRead)
            {
                //Stream is write only
                pstatstg.grfMode |= 0x00000001; // STGM_WRITE
            }
            else if (this._stream.CanRead)
            {
                //Stream is read only, grfMode stays STGM_READ
            }
            else
            {
                //Must not be able to write, this is an invalid state
                throw new IOException();
            }
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes a block of information to the stream
        /// </summary>
        /// <param name="pv">Pointer to a buffer containing the information to write to the stream</param>
        /// <param name="cb">Number of bytes to read from the buffer and write to the stream</param>
        /// <param name="pcbWritten">Pointer to a value which describes the number of bytes actually written to the stream</param>
        [System.Security.SecurityCritical]
        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            //Write the bytes to the stream
            this._stream.Write(pv, 0, cb);

            //Write the number a bytes written to the buffer
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbWritten, cb); // in scenarios we know cb always == pcbWritten
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// A second call does nothing, since the field is null after the first.
        /// </summary>
        public void Dispose()
        {
            // Make sure the stream gets closed no matter what
            if (_stream != null)
            {
                this._stream.Close();
                this._stream.Dispose();
                this._stream = null;
            }
        }

        #endregion
    }

}
