/*
 * Keeps a backup range's progress counters, speeds and stage alongside native block-list pointers,
 * and releases those pointers either through Dispose or, if Dispose is never called, through the
 * finalizer. The finalizer, DestroyRange and both branches of Dispose(bool) all end in
 * FreeNativeBlocks. takeLog lets a caller drain log entries under a lock on this instance.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HyoutaUtilities;
using std;
using Microsoft.Win32.SafeHandles;
namespace NortaRo;

public partial class RangeBackup : Range, IDisposable
{
    internal unsafe kn* badBlocks;
    internal unsafe kn* recoverdBadBlocks;
    internal unsafe kn* _curBadBlocks;
    internal unsafe kn.const_iterator* _curIterator;
    internal ulong _curItBlock;

    internal ulong skipOffset;

    internal int bcount;
    internal int retryCount;
    public ulong totalBad;
    public ulong recoveredBad;
    public long nextReadSector;
    public bool disconnectDetected;
    public double rspeed;
    public double wspeed;
    public double lastBlockRspeed;
    public ulong duration;
    public ulong durationStage;
    public int stage;

    /// <summary>
    /// Releases the native pointers when Dispose was not called, because Dispose suppresses
    /// finalization.
    /// </summary>
    ~RangeBackup()
    {
        DestroyRange();
    }

    private void DestroyRange()
    {
        FreeNativeBlocks();
    }

    /// <summary>
    /// Checks each of the three list pointers for null, then passes it to Module1.gxh and to
    /// Module1.delete with size 16. The iterator goes only to delete, with size 8. The fields keep
    /// their values afterwards.
    /// </summary>
    private unsafe void FreeNativeBlocks()
    {
        kn* recovered;
        kn* current;
        kn.const_iterator* iterator;
        kn* bad = badBlocks;
        if (bad != null)
        {
            Module1.gxh((std.kx*)bad);
            Module1.delete(bad, 16uL);
        }
        recovered = recoverdBadBlocks;
        if (recovered != null)
        {
            Module1.gxh((std.kx*)recovered);
            Module1.delete(recovered, 16uL);
        }
        current = _curBadBlocks;
        if (current != null)
        {
            Module1.gxh((std.kx*)current);
            Module1.delete(current, 16uL);
        }
        iterator = _curIterator;
        if (iterator != null)
        {
            Module1.delete(iterator, 8uL);
        }
        // Keeps this instance reachable until the native pointers have been handled.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Copies and clears the log inside one lock on this instance, so code that also locks this
    /// instance cannot act between the copy and the clear.
    /// </summary>
    public LogItem[] takeLog()
    {
        LogItem[] result;
        using (new msclr.@lock(this))
        {
            result = _log.ToArray();
            _log.Clear();
            GC.KeepAlive(this);
        }

        return result;
    }

    /// <summary>
    /// Both branches do the same work, so a finalizer call and an explicit dispose release the same
    /// pointers.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
    {
        if (A_0)
        {
            FreeNativeBlocks();
        }
        else
        {
            FreeNativeBlocks();
        }
    }

    public void Dispose()
    {
        Dispose(A_0: true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
