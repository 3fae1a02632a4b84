using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NortaRo;

/// <summary>
/// The S.M.A.R.T. reader behind SmartInfoWrapper. The 224-byte native block holds a handle to
/// the managed state: where the drive's data comes from (SmartDataSource) and the last attribute
/// table and thresholds read from it. Every value is computed from those two 512-byte sectors
/// as the ATA standard lays them out (30 entries of 12 bytes from offset 2).
/// </summary>
internal partial struct SmartInfo
{
    internal enum SMART_TEMPERATURE_STATUS
    {
        Unknown = 0,
        Good,
        Caution,
        Bad
    }

    /// <summary>
    /// Temperatures from this many degrees Celsius up are a caution, and from TempBad up bad.
    /// </summary>
    private const int TempCaution = 50;
    private const int TempBad = 60;

    /// <summary>
    /// What getters return when the drive does not report the value.
    /// </summary>
    internal const int NoTemperature = -1000;

    private sealed class State
    {
        internal SmartDataSource source;
        internal byte[] attributes;
        internal byte[] thresholds;
        internal bool valid;
    }

    internal static unsafe SmartInfo* Create(SmartDataSource source)
    {
        SmartInfo* p = (SmartInfo*)Module1.@new(224UL);
        new Span<byte>(p, 224).Clear();
        State st = new State { source = source };
        p->alignment = GCHandle.ToIntPtr(GCHandle.Alloc(st));
        Refresh(p);
        return p;
    }

    private static unsafe State stateOf(SmartInfo* p)
    {
        if (p == null || p->alignment == 0)
        {
            return null;
        }
        return (State)GCHandle.FromIntPtr((IntPtr)p->alignment).Target;
    }

    /// <summary>
    /// Releases the managed state; the caller frees the block.
    /// </summary>
    internal static unsafe void Destruct(SmartInfo* p)
    {
        if (p == null || p->alignment == 0)
        {
            return;
        }
        GCHandle h = GCHandle.FromIntPtr((IntPtr)p->alignment);
        (h.Target as State)?.source?.Dispose();
        h.Free();
        p->alignment = 0;
    }

    /// <summary>
    /// Reads the attribute table and the thresholds from the drive again.
    /// </summary>
    internal static unsafe void Refresh(SmartInfo* p)
    {
        State st = stateOf(p);
        if (st == null)
        {
            return;
        }
        byte[] a = new byte[512];
        byte[] t = new byte[512];
        bool ok;
        try
        {
            ok = st.source != null && st.source.read(a, t);
        }
        catch (Exception)
        {
            ok = false;
        }
        lock (st)
        {
            st.attributes = ok ? a : null;
            st.thresholds = ok ? t : null;
            st.valid = ok;
        }
    }

    internal static unsafe bool CapabilityExists(SmartInfo* p)
    {
        State st = stateOf(p);
        return st != null && st.valid && entries(st).Count > 0;
    }

    /// <summary>
    /// One attribute: its id, flags, current and worst normalized values, the six raw bytes and
    /// the threshold.
    /// </summary>
    internal struct Entry
    {
        internal byte id;
        internal ushort flags;
        internal byte current;
        internal byte worst;
        internal byte[] raw;
        internal byte reserved;
        internal byte threshold;

        /// <summary>
        /// The raw value as a little-endian 48-bit number.
        /// </summary>
        internal long rawValue
        {
            get
            {
                long v = 0;
                for (int i = 5; i >= 0; i--)
                {
                    v = (v << 8) | raw[i];
                }
                return v;
            }
        }

        /// <summary>
        /// At or below its threshold (a threshold of 0 never trips).
        /// </summary>
        internal bool failing => threshold != 0 && current <= threshold;
    }

    private static List<Entry> entries(State st)
    {
        List<Entry> list = new List<Entry>();
        byte[] a, t;
        lock (st)
        {
            a = st.attributes;
            t = st.thresholds;
        }
        if (a == null)
        {
            return list;
        }
        for (int i = 0; i < 30; i++)
        {
            int o = 2 + i * 12;
            byte id = a[o];
            if (id == 0)
            {
                continue;
            }
            Entry e = new Entry
            {
                id = id,
                flags = (ushort)(a[o + 1] | (a[o + 2] << 8)),
                current = a[o + 3],
                worst = a[o + 4],
                raw = new byte[6],
                reserved = a[o + 11]
            };
            Array.Copy(a, o + 5, e.raw, 0, 6);
            if (t != null)
            {
                for (int j = 0; j < 30; j++)
                {
                    int q = 2 + j * 12;
                    if (t[q] == id)
                    {
                        e.threshold = t[q + 1];
                        break;
                    }
                }
            }
            list.Add(e);
        }
        return list;
    }

    internal static unsafe List<Entry> GetAttributes(SmartInfo* p)
    {
        State st = stateOf(p);
        return st == null ? new List<Entry>() : entries(st);
    }

    private static Entry? find(List<Entry> list, params byte[] ids)
    {
        foreach (byte id in ids)
        {
            foreach (Entry e in list)
            {
                if (e.id == id)
                {
                    return e;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The counters that mean damaged sectors: reallocated (5), reallocation events (196),
    /// pending (197) and uncorrectable (198).
    /// </summary>
    internal static bool isSectorCounter(byte id)
    {
        return id == 0x05 || id == 0xC4 || id == 0xC5 || id == 0xC6;
    }

    /// <summary>
    /// The status of one attribute: bad at or below its threshold, caution when a damaged-sector
    /// counter is above zero, else good.
    /// </summary>
    internal static NortaRo.SmartStatus StatusOf(Entry e)
    {
        if (e.failing)
        {
            return NortaRo.SmartStatus.Bad;
        }
        if (isSectorCounter(e.id) && e.rawValue > 0)
        {
            return NortaRo.SmartStatus.Caution;
        }
        return NortaRo.SmartStatus.Good;
    }

    internal static unsafe CAtaSmart.DISK_STATUS GetStatus(SmartInfo* p)
    {
        if (!CapabilityExists(p))
        {
            return CAtaSmart.DISK_STATUS.UNKNOWN;
        }
        CAtaSmart.DISK_STATUS status = CAtaSmart.DISK_STATUS.GOOD;
        foreach (Entry e in GetAttributes(p))
        {
            NortaRo.SmartStatus s = StatusOf(e);
            if (s == NortaRo.SmartStatus.Bad)
            {
                return CAtaSmart.DISK_STATUS.BAD;
            }
            if (s == NortaRo.SmartStatus.Caution)
            {
                status = CAtaSmart.DISK_STATUS.CAUTION;
            }
        }
        return status;
    }

    /// <summary>
    /// Degrees Celsius from attribute 194 (or 190), or NoTemperature.
    /// </summary>
    internal static unsafe int GetDiskTemperature(SmartInfo* p)
    {
        Entry? e = find(GetAttributes(p), 0xC2, 0xBE);
        if (e == null)
        {
            return NoTemperature;
        }
        int t = e.Value.raw[0];
        return (t > 0 && t < 128) ? t : NoTemperature;
    }

    internal static unsafe SMART_TEMPERATURE_STATUS GetTemperatureStatus(SmartInfo* p)
    {
        int t = GetDiskTemperature(p);
        if (t == NoTemperature)
        {
            return SMART_TEMPERATURE_STATUS.Unknown;
        }
        if (t >= TempBad)
        {
            return SMART_TEMPERATURE_STATUS.Bad;
        }
        return t >= TempCaution ? SMART_TEMPERATURE_STATUS.Caution : SMART_TEMPERATURE_STATUS.Good;
    }

    /// <summary>
    /// Power-on hours (attribute 9), or 0.
    /// </summary>
    internal static unsafe int GetDiskUptime(SmartInfo* p)
    {
        Entry? e = find(GetAttributes(p), 0x09);
        return e == null ? 0 : (int)(e.Value.rawValue & 0xFFFFFFFF);
    }

    /// <summary>
    /// Power cycle count (attribute 12), or 0.
    /// </summary>
    internal static unsafe int GetDiskPowerCycles(SmartInfo* p)
    {
        Entry? e = find(GetAttributes(p), 0x0C);
        return e == null ? 0 : (int)(e.Value.rawValue & 0x7FFFFFFF);
    }

    /// <summary>
    /// Total host reads in bytes (attribute 242 counts 512-byte sectors), or 0.
    /// </summary>
    internal static unsafe long GetDiskhostReads(SmartInfo* p)
    {
        Entry? e = find(GetAttributes(p), 0xF2);
        return e == null ? 0 : e.Value.rawValue * 512;
    }

    /// <summary>
    /// Total host writes in bytes (attribute 241 counts 512-byte sectors), or 0.
    /// </summary>
    internal static unsafe long GetDiskhostWrites(SmartInfo* p)
    {
        Entry? e = find(GetAttributes(p), 0xF1);
        return e == null ? 0 : e.Value.rawValue * 512;
    }

    /// <summary>
    /// The wear attributes of an SSD, whose normalized value is the life left in percent: 231
    /// (life left), 233 (media wearout), 169 (remaining life), 202 (percent lifetime remaining),
    /// 177 (wear range).
    /// </summary>
    private static readonly byte[] WearIds = { 0xE7, 0xE9, 0xA9, 0xCA, 0xB1 };

    /// <summary>
    /// Life left of an SSD in percent, or -1 when the drive reports no wear attribute.
    /// </summary>
    internal static unsafe int GetSSDHealthPercent(SmartInfo* p)
    {
        Entry? e = find(GetAttributes(p), WearIds);
        if (e == null)
        {
            return -1;
        }
        return Math.Min((int)e.Value.current, 100);
    }

    /// <summary>
    /// Bad when the wear attribute is at or below its threshold or 10 % or less is left,
    /// caution at 30 % or less, else good; unknown without a wear attribute.
    /// </summary>
    internal static unsafe NortaRo.SmartStatus GetSSDHealthStatus(SmartInfo* p)
    {
        Entry? e = find(GetAttributes(p), WearIds);
        if (e == null)
        {
            return NortaRo.SmartStatus.Unknown;
        }
        int percent = Math.Min((int)e.Value.current, 100);
        if (e.Value.failing || percent <= 10)
        {
            return NortaRo.SmartStatus.Bad;
        }
        return percent <= 30 ? NortaRo.SmartStatus.Caution : NortaRo.SmartStatus.Good;
    }

    internal static unsafe string GetFirmwareRevision(SmartInfo* p)
    {
        State st = stateOf(p);
        try
        {
            return st?.source?.firmwareRevision;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
