/*
 * Exposes one AbstractFile as a read-only COM stream in two forms: DDStream for the WIC IStream
 * interface and DDComStream for the .NET ComTypes IStream. Each keeps only the file and a 64-bit
 * cursor. Read fetches bytes at the cursor through the file system of the disk selected in
 * DisksEnumerator, then advances the cursor. Seek moves the cursor within the file's size, and
 * Stat reports the file's name and size. Every write, lock, commit, revert, resize, copy and clone
 * call throws NotSupportedException.
 */
using System;
using System.Runtime.InteropServices;
using WIC;

namespace NortaRo
{
    /// <summary>
    /// The cursor belongs to each instance and Clone throws, so two readers of the same file need
    /// two separate instances.
    /// </summary>
    public class DDStream : WIC.IStream
    {
        AbstractFile _file;
        /// <summary>
        /// Byte offset for the next Read. Seek keeps it between 0 and the file size, and Read adds
        /// whatever count the file system reports.
        /// </summary>
        Int64  pos = 0;

        public DDStream(AbstractFile file) {
            _file = file;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            // The file system is taken from whichever disk is selected at the moment of the call,
            // not when the stream was built.
            var di = DisksEnumerator.shared.selected;

            int _readBytes = 0;
            // Fills pv starting at pos. The count actually read comes back in _readBytes, and the
            // cursor advances by that count, not by cb.
            di.fs.ReadFile(_file, pv, out _readBytes, pos);
            pos += _readBytes;

            // pcbRead is optional in the IStream contract. When it is present, it receives the
            // count as a 32-bit int written through the raw pointer.
            if ( pcbRead != IntPtr.Zero ) { unsafe { *((int*)pcbRead.ToPointer()) = _readBytes; } }
            // Keeps this instance reachable until the read and the pointer write have finished.
            GC.KeepAlive(this);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }

        public unsafe void Seek(Int64 dlibMove, STREAM_SEEK dwOrigin, IntPtr plibNewPosition)
        {
            // Example for a 100-byte file: SET 30 gives 30, then CUR +50 gives 80, and END -10
            // gives 90. An unknown origin throws before pos changes.
            switch ( dwOrigin ) {
               case STREAM_SEEK.STREAM_SEEK_SET: pos = dlibMove; break;
               case STREAM_SEEK.STREAM_SEEK_CUR: pos += dlibMove; break;
               case STREAM_SEEK.STREAM_SEEK_END: pos = (long)_file.size + dlibMove; break;
               default : throw new InvalidOperationException();
            }

            // Out-of-range results are clamped, not rejected: CUR +50 from 80 gives 130, which is
            // cut to 100, and END -200 gives -100, which becomes 0.
            if ( pos < 0 ) { pos = 0; }
            // The ulong cast compares against the unsigned size. Negative values were already
            // raised to 0 on the line above.
            if ( (ulong)pos > _file.size ) { pos = (long)_file.size; }

            // The new position is written only when the caller passed a non-null pointer, and it
            // is written as an 8-byte long.
            if ( plibNewPosition.ToPointer() != null ) { *((long*)plibNewPosition.ToPointer()) = pos; }
        }

        public void SetSize(Int64 libNewSize)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(IStream pstm, Int64 cb, ref Int64 pcbRead, ref Int64 pcbWritten)
        {
            throw new NotSupportedException();
        }

        public void Commit(STGC grfCommitFlags)
        {
            throw new NotSupportedException();
        }

        public void Revert()
        {
            throw new NotSupportedException();
        }

        public void LockRegion(Int64 libOffset, Int64 cb, LOCKTYPE dwLockType)
        {
            throw new NotSupportedException();
        }

        public void UnlockRegion(Int64 libOffset, Int64 cb, LOCKTYPE dwLockType)
        {
            throw new NotSupportedException();
        }

        public void Stat(out STATSTG pstatstg, STATFLAG grfStatFlag)
        {
            // Starting from default leaves every field not set below, such as times and mode, at
            // zero.
            pstatstg = default(STATSTG);
            pstatstg.pwcsName = _file.name;
            pstatstg.cbSize = (long)_file.size;
            pstatstg.type = STGTY.STGTY_STREAM;
            GC.KeepAlive(this);
        }

        public IStream Clone()
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Same behavior as DDStream, but against the ComTypes interface, which takes origins, flags
    /// and lock types as plain ints; the constants below supply those values.
    /// </summary>
    public class DDComStream : System.Runtime.InteropServices.ComTypes.IStream
    {
        /// <summary>
        /// These match the COM STREAM_SEEK values. Any other dwOrigin makes Seek throw.
        /// </summary>
        const int STREAM_SEEK_SET = 0;
        const int STREAM_SEEK_CUR = 1;
        const int STREAM_SEEK_END = 2;
        const int STGTY_STREAM = 2;

        AbstractFile _file;
        Int64  pos = 0;

        public DDComStream(AbstractFile file) {
            _file = file;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            var di = DisksEnumerator.shared.selected;

            int _readBytes = 0;
            // Same cursor logic as DDStream.Read: the selected disk's file system fills pv from
            // pos, and pos advances by the reported count.
            di.fs.ReadFile(_file, pv, out _readBytes, pos);
            pos += _readBytes;

            if ( pcbRead != IntPtr.Zero ) { unsafe { *((int*)pcbRead.ToPointer()) = _readBytes; } }
            GC.KeepAlive(this);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }

        public unsafe void Seek(Int64 dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            switch ( dwOrigin ) {
               case STREAM_SEEK_SET: pos = dlibMove; break;
               case STREAM_SEEK_CUR: pos += dlibMove; break;
               case STREAM_SEEK_END: pos = (long)_file.size + dlibMove; break;
               default : throw new InvalidOperationException();
            }

            // Same clamping as DDStream.Seek, which keeps pos between 0 and the file size.
            if ( pos < 0 ) { pos = 0; }
            if ( (ulong)pos > _file.size ) { pos = (long)_file.size; }

            if ( plibNewPosition.ToPointer() != null ) { *((long*)plibNewPosition.ToPointer()) = pos; }
        }

        public void SetSize(Int64 libNewSize)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, Int64 cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }

        public void Commit(int grfCommitFlags)
        {
            throw new NotSupportedException();
        }

        public void Revert()
        {
            throw new NotSupportedException();
        }

        public void LockRegion(Int64 libOffset, Int64 cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void UnlockRegion(Int64 libOffset, Int64 cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = default(System.Runtime.InteropServices.ComTypes.STATSTG);
            pstatstg.pwcsName = _file.name;
            pstatstg.cbSize = (long)_file.size;
            // Zero locks and zero mode are reported, which is consistent with LockRegion and
            // UnlockRegion throwing.
            pstatstg.grfLocksSupported = 0;
            pstatstg.type = STGTY_STREAM;
            pstatstg.grfMode = 0;
            GC.KeepAlive(this);
        }

        public void Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm)
        {
            throw new NotSupportedException();
        }
    }

}
