// Stand-in for the ATL/MFC shared utility classes (CString instances, the conversion buffers of
// the string-conversion macros, CTime, CComBSTR, CComCriticalSection) and the COM _bstr_t class.
// The code only holds them by pointer; the short names are the translator's names for the
// CString and conversion-buffer template instances.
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
    /// <summary>Frees a BSTR (OLE automation string); a null BSTR is accepted.</summary>
    internal static unsafe void SysFreeString(char* bstr)
    {
        if (bstr != null)
        {
            Marshal.FreeBSTR((IntPtr)bstr);
        }
    }
}
