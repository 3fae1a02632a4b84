using System;
using System.Collections.Generic;

namespace NortaRo;

/// <summary>
/// The managed half of RangeBackup: the log the host takes with takeLog, and the bad blocks
/// (block numbers counted from the start of the backed-up range, in blocks of blockSize bytes)
/// that could not be read, and those that a later stage read after all.
/// </summary>
public partial class RangeBackup
{
    internal readonly List<LogItem> _log = new List<LogItem>();
    internal readonly SortedSet<ulong> _bad = new SortedSet<ulong>();
    internal readonly SortedSet<ulong> _recovered = new SortedSet<ulong>();

    /// <summary>
    /// Bytes per block; the bad lists count in these.
    /// </summary>
    public ulong blockSize = 512;

    public RangeBackup()
    {
    }

    public RangeBackup(ulong location, ulong length) : base(location, length)
    {
    }

    /// <summary>
    /// The blocks that are still unread.
    /// </summary>
    public ulong[] badList
    {
        get
        {
            lock (this)
            {
                ulong[] r = new ulong[_bad.Count];
                _bad.CopyTo(r);
                return r;
            }
        }
    }

    /// <summary>
    /// The blocks that failed at first and were read in a later stage.
    /// </summary>
    public ulong[] recoveredBadList
    {
        get
        {
            lock (this)
            {
                ulong[] r = new ulong[_recovered.Count];
                _recovered.CopyTo(r);
                return r;
            }
        }
    }

    internal void log(LogItemType type, string description)
    {
        lock (this)
        {
            _log.Add(new LogItem(type, description));
        }
    }

    internal void addBad(ulong block)
    {
        lock (this)
        {
            if (_bad.Add(block))
            {
                totalBad++;
            }
        }
    }

    internal void setRecovered(ulong block)
    {
        lock (this)
        {
            if (_bad.Remove(block) && _recovered.Add(block))
            {
                recoveredBad++;
            }
        }
    }
}
