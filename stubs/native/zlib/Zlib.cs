// Stand-in for zlib's inflate stream as the native code uses it: z_stream_s is the stream state
// it holds by pointer, and inflateEnd releases it. Inflation itself belongs to
// System.IO.Compression (ZLibStream); a stream's state field holds a GCHandle to that inflater.
using System;
using System.Runtime.InteropServices;

/// <summary>An inflate stream; held by pointer. Its first field is a handle to its inflater.</summary>
public unsafe struct z_stream_s
{
    internal IntPtr state;
}

internal partial class Module1
{
    private const int Z_OK = 0;
    private const int Z_STREAM_ERROR = -2;

    /// <summary>Frees the inflater of a stream. Returns Z_STREAM_ERROR for a stream that has none.</summary>
    internal static unsafe int inflateEnd(z_stream_s* strm)
    {
        if (strm == null || strm->state == IntPtr.Zero)
        {
            return Z_STREAM_ERROR;
        }
        GCHandle handle = GCHandle.FromIntPtr(strm->state);
        (handle.Target as IDisposable)?.Dispose();
        handle.Free();
        strm->state = IntPtr.Zero;
        return Z_OK;
    }
}
