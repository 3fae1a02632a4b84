// Stand-in for the MFC library that the native part of the module was linked with: its classes
// are only held by pointer (object factories, runtime-class records, the application base class), an
// archive writes to a System.IO.Stream, and the few Afx helpers the code calls do what their
// names say.
using System;
using System.IO;
using System.Runtime.InteropServices;

public unsafe struct CObject { }

public unsafe struct CRuntimeClass { }

/// <summary>
/// An archive: a stream that serialized objects are written to. Its first field is a GCHandle
/// to the System.IO.Stream underneath.
/// </summary>
public unsafe struct CArchive
{
    internal IntPtr stream;

    /// <summary>CArchive::Write: appends size bytes from buffer to the archive's stream.</summary>
    internal static void Write(CArchive* ar, void* buffer, uint size)
    {
        if (size == 0)
        {
            return;
        }
        if (ar == null || ar->stream == IntPtr.Zero)
        {
            throw new InvalidOperationException("The archive has no stream to write to.");
        }
        Stream target = (Stream)GCHandle.FromIntPtr(ar->stream).Target;
        target.Write(new ReadOnlySpan<byte>(buffer, checked((int)size)));
    }
}

public unsafe struct CWinApp { }

public unsafe struct CDumpContext { }

public unsafe struct CStringArray { }

internal partial class Module1
{
    /// <summary>
    /// Writes the length prefix of a string to an archive. A wide string is marked by 0xFF
    /// followed by the 16-bit 0xFFFE. The length takes one byte below 0xFF; otherwise the byte
    /// 0xFF announces a wider field, and each all-ones field announces the next wider one (16,
    /// 32, then 64 bits).
    /// </summary>
    internal static unsafe void AfxWriteStringLength(CArchive* ar, ulong length, uint unicode)
    {
        if (unicode != 0)
        {
            WriteArchiveValue(ar, 0xFFUL, 1U);
            WriteArchiveValue(ar, 0xFFFEUL, 2U);
        }
        if (length < 0xFFUL)
        {
            WriteArchiveValue(ar, length, 1U);
            return;
        }
        WriteArchiveValue(ar, 0xFFUL, 1U);
        if (length < 0xFFFEUL)
        {
            WriteArchiveValue(ar, length, 2U);
            return;
        }
        WriteArchiveValue(ar, 0xFFFFUL, 2U);
        if (length < 0xFFFFFFFFUL)
        {
            WriteArchiveValue(ar, length, 4U);
            return;
        }
        WriteArchiveValue(ar, 0xFFFFFFFFUL, 4U);
        WriteArchiveValue(ar, length, 8U);
    }

    /// <summary>Writes the low size bytes of value, little-endian, to the archive.</summary>
    private static unsafe void WriteArchiveValue(CArchive* ar, ulong value, uint size)
    {
        ulong buffer = value;
        osn(ar, &buffer, size);
    }

    /// <summary>CArchive::Write under the translator's name.</summary>
    internal static unsafe void osn(CArchive* ar, void* buffer, uint size)
    {
        CArchive.Write(ar, buffer, size);
    }

    internal static void AfxThrowInvalidArgException()
    {
        throw new ArgumentException("Invalid argument.");
    }

    internal static void AfxThrowMemoryException()
    {
        throw new OutOfMemoryException();
    }

    internal static void AfxThrowOleException(int hr)
    {
        throw new COMException(null, hr);
    }
}
