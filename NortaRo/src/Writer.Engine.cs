using System;
using System.Diagnostics;
using System.IO;

namespace NortaRo;

/// <summary>
/// A block of data and the file offset it is written to.
/// </summary>
internal sealed class DataWithOffset
{
    internal readonly byte[] data;
    internal readonly long offset;

    internal DataWithOffset(byte[] data, long offset)
    {
        this.data = data;
        this.offset = offset;
    }
}

/// <summary>
/// The jobs that Writer queues: every file operation runs on writeQueue's thread, in order. The
/// time spent writing (wtime, seconds) and the bytes written (wbytes) give the write speed; the
/// first failure is kept in error and later writes are skipped.
/// </summary>
internal partial class Writer
{
    internal Writer()
    {
        writeQueue = new SerialQueue();
    }

    internal Writer(FileStream stream) : this()
    {
        f = stream;
    }

    private void _write(object data)
    {
        _writeAt((byte[])data, -1);
    }

    private void _write2offset(object state)
    {
        DataWithOffset d = (DataWithOffset)state;
        _writeAt(d.data, d.offset);
    }

    private void _writeAt(byte[] data, long offset)
    {
        FileStream fileStream = f;
        if (fileStream == null || data == null || error != null)
        {
            return;
        }
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            if (offset >= 0)
            {
                fileStream.Seek(offset, SeekOrigin.Begin);
            }
            fileStream.Write(data, 0, data.Length);
            wbytes += data.Length;
        }
        catch (Exception e)
        {
            error = e.Message;
        }
        wtime += sw.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// Waits until what was written so far has reached the disk.
    /// </summary>
    private void _waitWrite()
    {
        FileStream fileStream = f;
        if (fileStream == null || error != null)
        {
            return;
        }
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            fileStream.Flush(true);
        }
        catch (Exception e)
        {
            error = e.Message;
        }
        wtime += sw.Elapsed.TotalSeconds;
    }

    private void _close()
    {
        FileStream fileStream = f;
        f = null;
        if (fileStream == null)
        {
            return;
        }
        try
        {
            fileStream.Dispose();
        }
        catch (Exception e)
        {
            if (error == null)
            {
                error = e.Message;
            }
        }
    }
}
