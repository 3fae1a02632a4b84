// Stand-in for the COM IStream declarations of the WIC interop library that the code implements
// (namespace WIC). The interface is the COM IStream of System.Runtime.InteropServices.ComTypes
// (same GUID, same vtable order), with its flags typed as enums and the out-parameters as return
// values, so a DDStream can be handed to any COM consumer of IStream. STATSTG has the layout of
// ComTypes.STATSTG with its type field typed as STGTY.
using System;
using System.Runtime.InteropServices;

namespace WIC
{
    public enum STREAM_SEEK
    {
        STREAM_SEEK_SET = 0,
        STREAM_SEEK_CUR = 1,
        STREAM_SEEK_END = 2,
    }

    [Flags]
    public enum STGC
    {
        STGC_DEFAULT = 0,
        STGC_OVERWRITE = 1,
        STGC_ONLYIFCURRENT = 2,
        STGC_DANGEROUSLYCOMMITMERELYTODISKCACHE = 4,
        STGC_CONSOLIDATE = 8,
    }

    [Flags]
    public enum LOCKTYPE
    {
        LOCK_WRITE = 1,
        LOCK_EXCLUSIVE = 2,
        LOCK_ONLYONCE = 4,
    }

    public enum STATFLAG
    {
        STATFLAG_DEFAULT = 0,
        STATFLAG_NONAME = 1,
        STATFLAG_NOOPEN = 2,
    }

    public enum STGTY
    {
        STGTY_STORAGE = 1,
        STGTY_STREAM = 2,
        STGTY_LOCKBYTES = 3,
        STGTY_PROPERTY = 4,
    }

    /// <summary>The COM STATSTG record, laid out as ComTypes.STATSTG, with the type as STGTY.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STATSTG
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwcsName;
        public STGTY type;
        public long cbSize;
        public System.Runtime.InteropServices.ComTypes.FILETIME mtime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ctime;
        public System.Runtime.InteropServices.ComTypes.FILETIME atime;
        public int grfMode;
        public int grfLocksSupported;
        public Guid clsid;
        public int grfStateBits;
        public int reserved;
    }

    /// <summary>The COM sequential/seekable stream interface.</summary>
    [ComImport]
    [Guid("0000000c-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStream
    {
        void Read([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, int cb, IntPtr pcbRead);

        void Write([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, int cb, IntPtr pcbWritten);

        void Seek(long dlibMove, STREAM_SEEK dwOrigin, IntPtr plibNewPosition);

        void SetSize(long libNewSize);

        void CopyTo(IStream pstm, long cb, ref long pcbRead, ref long pcbWritten);

        void Commit(STGC grfCommitFlags);

        void Revert();

        void LockRegion(long libOffset, long cb, LOCKTYPE dwLockType);

        void UnlockRegion(long libOffset, long cb, LOCKTYPE dwLockType);

        void Stat(out STATSTG pstatstg, STATFLAG grfStatFlag);

        IStream Clone();
    }
}
