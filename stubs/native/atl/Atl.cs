// Stand-in for the ATL/MFC shared utility classes (CString instances, the conversion buffers of
// the string-conversion macros, CTime, CComBSTR, CComCriticalSection) and the COM _bstr_t class.
// The code holds them by pointer; the short names are the translator's names for the CString
// (ba/cy wide, dl/dm narrow) and conversion-buffer template instances. The CString functions the
// code calls (length, buffer, compare, release) are here under the translator's names.
using System;
using System.Runtime.InteropServices;

namespace ATL
{
    public unsafe struct ba { }

    public unsafe struct cy { }

    public unsafe struct dh { }

    public unsafe struct di { }

    public unsafe struct dl { }

    public unsafe struct dm { }

    public unsafe struct dz { }

    public unsafe struct ea { }

    public unsafe struct CTime { }

    public unsafe struct CComBSTR { }
}

public unsafe struct CComCriticalSection { }

public unsafe struct _bstr_t { }

internal partial class Module1
{
    // A CString is a single pointer to its zero-terminated characters, null when empty. The
    // characters come right after a header that holds their count.
    [StructLayout(LayoutKind.Sequential)]
    private struct AtlStringHeader
    {
        public long length;
    }

    private static unsafe char* atlEmptyString;

    private static unsafe AtlStringHeader* AtlHeader(void* chars)
    {
        return (AtlStringHeader*)((byte*)chars - sizeof(AtlStringHeader));
    }

    /// <summary>CStringW::GetLength: the number of characters.</summary>
    internal static unsafe int otd(ATL.cy* str)
    {
        char* chars = *(char**)str;
        return chars == null ? 0 : (int)AtlHeader(chars)->length;
    }

    /// <summary>CStringW::GetString: the characters, an empty string when there are none.</summary>
    internal static unsafe char* osd(ATL.cy* str)
    {
        char* chars = *(char**)str;
        if (chars != null)
        {
            return chars;
        }
        if (atlEmptyString == null)
        {
            atlEmptyString = (char*)NativeMemory.AllocZeroed(sizeof(char));
        }
        return atlEmptyString;
    }

    /// <summary>CStringA::GetLength: the number of bytes.</summary>
    internal static unsafe int oug(ATL.dm* str)
    {
        sbyte* chars = *(sbyte**)str;
        return chars == null ? 0 : (int)AtlHeader(chars)->length;
    }

    /// <summary>CStringW destructor: frees the characters and leaves the string empty.</summary>
    internal static unsafe void osf(ATL.ba* str)
    {
        char* chars = *(char**)str;
        if (chars != null)
        {
            NativeMemory.Free(AtlHeader(chars));
            *(char**)str = null;
        }
    }

    /// <summary>
    /// CStringW::Compare with a zero-terminated string, ordinal: negative, zero or positive as
    /// the string sorts before, equal to or after other.
    /// </summary>
    internal static unsafe int osk(ATL.ba* str, char* other)
    {
        char* chars = osd((ATL.cy*)str);
        int length = otd((ATL.cy*)str);
        int otherLength = 0;
        while (other[otherLength] != '\0')
        {
            otherLength++;
        }
        return new ReadOnlySpan<char>(chars, length).SequenceCompareTo(new ReadOnlySpan<char>(other, otherLength));
    }

    /// <summary>The same comparison for a string given by its address.</summary>
    internal static unsafe int osk(ulong str, char* other)
    {
        return osk((ATL.ba*)str, other);
    }

    /// <summary>Frees a BSTR (OLE automation string); a null BSTR is accepted.</summary>
    internal static unsafe void SysFreeString(char* bstr)
    {
        if (bstr != null)
        {
            Marshal.FreeBSTR((IntPtr)bstr);
        }
    }
}
