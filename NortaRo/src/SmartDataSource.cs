using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace NortaRo
{
    /// <summary>
    /// Where a drive's raw S.M.A.R.T. data comes from: the 512-byte attribute table (ATA SMART
    /// READ DATA) and the 512-byte threshold table (SMART READ THRESHOLDS).
    /// </summary>
    internal abstract class SmartDataSource : IDisposable
    {
        /// <summary>
        /// Fills both 512-byte tables; false when the drive gives no S.M.A.R.T. data.
        /// </summary>
        internal abstract bool read(byte[] attributes, byte[] thresholds);

        internal virtual string firmwareRevision => null;

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// Raw S.M.A.R.T. data handed in as it is, for a drive that is read elsewhere.
    /// </summary>
    internal sealed class SmartRawData : SmartDataSource
    {
        private readonly byte[] _attributes;
        private readonly byte[] _thresholds;
        private readonly string _firmware;

        internal SmartRawData(byte[] attributes, byte[] thresholds, string firmware)
        {
            _attributes = attributes;
            _thresholds = thresholds;
            _firmware = firmware;
        }

        internal override bool read(byte[] attributes, byte[] thresholds)
        {
            if (_attributes == null)
            {
                return false;
            }
            Array.Copy(_attributes, attributes, Math.Min(_attributes.Length, attributes.Length));
            if (_thresholds != null)
            {
                Array.Copy(_thresholds, thresholds, Math.Min(_thresholds.Length, thresholds.Length));
            }
            return true;
        }

        internal override string firmwareRevision => _firmware;
    }

    /// <summary>
    /// Reads an ATA drive's S.M.A.R.T. data on Windows with the SMART_RCV_DRIVE_DATA pass-through
    /// IOCTL on \\.\PhysicalDriveN.
    /// </summary>
    internal sealed class AtaSmartDevice : SmartDataSource
    {
        private const uint SMART_RCV_DRIVE_DATA = 0x0007C088;
        private const byte SMART_CMD = 0xB0;
        private const byte ID_CMD = 0xEC;
        private const byte READ_ATTRIBUTES = 0xD0;
        private const byte READ_THRESHOLDS = 0xD1;
        private const int InSize = 33;          // SENDCMDINPARAMS without its buffer byte, packed
        private const int OutHeader = 16;       // cBufferSize + DRIVERSTATUS

        private readonly int _drive;

        internal AtaSmartDevice(int physicalNumber)
        {
            _drive = physicalNumber;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] inBuffer, int inSize, byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

        private byte[] command(byte cmd, byte feature)
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }
            // GENERIC_READ | GENERIC_WRITE, shared read/write, OPEN_EXISTING.
            using SafeFileHandle h = CreateFileW(@"\\.\PhysicalDrive" + _drive, 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (h.IsInvalid)
            {
                return null;
            }
            byte[] input = new byte[InSize];
            BitConverter.GetBytes(512).CopyTo(input, 0);
            input[4] = feature;                 // bFeaturesReg
            input[5] = 1;                       // bSectorCountReg
            input[6] = 1;                       // bSectorNumberReg
            input[7] = cmd == SMART_CMD ? (byte)0x4F : (byte)0;   // bCylLowReg
            input[8] = cmd == SMART_CMD ? (byte)0xC2 : (byte)0;   // bCylHighReg
            input[9] = (byte)(0xA0 | ((_drive & 1) << 4));        // bDriveHeadReg
            input[10] = cmd;                    // bCommandReg
            input[12] = (byte)_drive;           // bDriveNumber
            byte[] output = new byte[OutHeader + 512];
            if (!DeviceIoControl(h, SMART_RCV_DRIVE_DATA, input, input.Length, output, output.Length, out int returned, IntPtr.Zero) || returned < OutHeader + 512)
            {
                return null;
            }
            byte[] data = new byte[512];
            Array.Copy(output, OutHeader, data, 0, 512);
            return data;
        }

        internal override bool read(byte[] attributes, byte[] thresholds)
        {
            byte[] a = command(SMART_CMD, READ_ATTRIBUTES);
            byte[] t = command(SMART_CMD, READ_THRESHOLDS);
            if (a == null)
            {
                return false;
            }
            Array.Copy(a, attributes, 512);
            if (t != null)
            {
                Array.Copy(t, thresholds, 512);
            }
            return true;
        }

        /// <summary>
        /// Words 23 to 26 of the IDENTIFY data, whose two bytes are swapped.
        /// </summary>
        internal override string firmwareRevision
        {
            get
            {
                byte[] id = command(ID_CMD, 0);
                if (id == null)
                {
                    return null;
                }
                StringBuilder sb = new StringBuilder();
                for (int i = 46; i < 54; i += 2)
                {
                    sb.Append((char)id[i + 1]);
                    sb.Append((char)id[i]);
                }
                return sb.ToString().Trim();
            }
        }
    }
}
