using System;
using System.Collections.Generic;

namespace NortaRo
{
    /// <summary>
    /// The other half of SmartInfoWrapper: making one over a drive's S.M.A.R.T. data, the
    /// attribute list and the firmware revision. One wrapper is kept per physical drive number.
    /// </summary>
    public partial class SmartInfoWrapper
    {
        internal static Dictionary<int, SmartInfoWrapper> wrappers;

        internal unsafe SmartInfoWrapper(SmartDataSource source)
        {
            smart = SmartInfo.Create(source);
        }

        /// <summary>
        /// The wrapper of physical drive physicalNumber (read through the ATA pass-through).
        /// </summary>
        public static SmartInfoWrapper wrapperFor(int physicalNumber)
        {
            lock (typeof(SmartInfoWrapper))
            {
                if (wrappers == null)
                {
                    wrappers = new Dictionary<int, SmartInfoWrapper>();
                }
                SmartInfoWrapper w;
                if (!wrappers.TryGetValue(physicalNumber, out w))
                {
                    w = new SmartInfoWrapper(new AtaSmartDevice(physicalNumber));
                    wrappers[physicalNumber] = w;
                }
                return w;
            }
        }

        /// <summary>
        /// A wrapper over raw S.M.A.R.T. data read elsewhere: the 512-byte attribute table and
        /// threshold table.
        /// </summary>
        public static SmartInfoWrapper fromRawData(byte[] attributes, byte[] thresholds, string firmwareRevision)
        {
            return new SmartInfoWrapper(new SmartRawData(attributes, thresholds, firmwareRevision));
        }

        /// <summary>
        /// The drive's attributes with their status, or null without S.M.A.R.T. data.
        /// </summary>
        public unsafe SmartInfoAttribute[] smartAttributes()
        {
            List<SmartInfo.Entry> list;
            lock (_smartLock)
            {
                if (smart == null || !SmartInfo.CapabilityExists(smart))
                {
                    return null;
                }
                list = SmartInfo.GetAttributes(smart);
            }
            SmartInfoAttribute[] result = new SmartInfoAttribute[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                SmartInfo.Entry e = list[i];
                result[i] = new SmartInfoAttribute
                {
                    Id = e.id,
                    StatusFlags = e.flags,
                    CurrentValue = e.current,
                    WorstValue = e.worst,
                    RawValue = e.raw,
                    Reserved = e.reserved,
                    BadValue = e.threshold,
                    Status = SmartInfo.StatusOf(e)
                };
            }
            GC.KeepAlive(this);
            return result;
        }

        public unsafe string diskFirmwareRev()
        {
            lock (_smartLock)
            {
                string r = smart == null ? null : SmartInfo.GetFirmwareRevision(smart);
                GC.KeepAlive(this);
                return r ?? "";
            }
        }
    }
}
