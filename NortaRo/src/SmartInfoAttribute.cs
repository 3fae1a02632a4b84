/*
 * Stores one attribute record: id, flags, current and worst values, raw bytes and status, plus a
 * lowercase alias for BadValue.
 */
namespace NortaRo
{
    using System;

    public class SmartInfoAttribute
    {
        public byte Id;
        public ushort StatusFlags;
        public byte CurrentValue;
        public byte WorstValue;
        public byte[] RawValue;
        public byte Reserved;
        public SmartStatus Status;
        public UInt32 BadValue;
        public UInt32 badValue
        {
            get
            {
                return BadValue;
            }
        }

        /// <summary>
        /// Reads the first four raw bytes little-endian. Bytes 01 02 03 04 give d=0x0403 and
        /// p=0x0201, so 0x04030201. Fewer than four bytes throws.
        /// </summary>
        public UInt32 RawDECValue
        {
            get
            {
                var b = RawValue;
                var d = (UInt32)(b[3] << 8 | b[2]);
                var p = (UInt32)(b[1] << 8 | b[0]);
                return (d << 16 | p);
            }
        }
        private WeakReference<SmartInfoWrapper> smart;
    }
}
