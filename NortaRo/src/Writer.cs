/*
 * Writes byte arrays to a file opened from a native handle, sending each write and the close
 * through a serial job queue. Once more than five jobs are pending, it also enqueues a wait job.
 * Open must run before writing. SetLength acts on the stream directly rather than through the
 * queue.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
namespace NortaRo;

internal partial class Writer : IDisposable
{
    internal FileStream f;
    internal double wtime;
    internal double wbytes;
    internal string error;
    internal readonly SerialQueue writeQueue;
    internal unsafe void Open(void* hFile)
    {
        nint handle = (nint)hFile;
        // With ownsHandle true, closing or disposing this FileStream also closes the native handle
        // it was given.
        f = new FileStream(new SafeFileHandle(handle, ownsHandle: true), FileAccess.Write);
        GC.KeepAlive(this);
    }

    ~Writer()
    {
        FinalizeWriter();
    }

    private void DestroyWriter()
    {
        _close();
    }

    private void FinalizeWriter()
    {
        _close();
    }

    internal void waitWrite()
    {
        writeQueue.Enqueue(_waitWrite, async: true);
        GC.KeepAlive(this);
    }

    internal void Close()
    {
        writeQueue.Enqueue(_close, async: true);
        GC.KeepAlive(this);
    }

    internal void Write(byte[] data, long offset)
    {
        DataWithOffset stateArgument = new DataWithOffset(data, offset);
        writeQueue.Enqueue(_write2offset, stateArgument, async: false);
        // With more than five jobs counted, for example the sixth pending write, a _waitWrite job
        // is enqueued after this write.
        if (writeQueue.jobCount > 5)
        {
            waitWrite();
        }
    }

    internal void Write(byte[] data)
    {
        writeQueue.Enqueue(_write, data, async: false);
        if (writeQueue.jobCount > 5)
        {
            waitWrite();
        }
    }

    internal void SetLength(ulong value)
    {
        FileStream fileStream = f;
        // Does nothing if Open has not yet set f.
        if (fileStream != null)
        {
            fileStream.SetLength((long)value);
        }

        GC.KeepAlive(this);
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
    {
        if (A_0)
        {
            // The finally block disposes writeQueue even if _close throws.
            try
            {
                _close();
            }
            finally
            {
                writeQueue.Dispose();
            }

            return;
        }

        // On the finalizer path only _close runs, and writeQueue is left alone.
        _close();
    }

    public void Dispose()
    {
        Dispose(A_0: true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
