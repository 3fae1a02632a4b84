using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NortaRo
{
    /// <summary>
    /// The other half of DeviceChange: a hidden top-level window that receives WM_DEVICECHANGE
    /// (volume broadcasts and the disk-interface notifications it registers for) and restarts a
    /// one-second timer, so a burst of device messages gives one enumeration.
    /// </summary>
    unsafe internal partial class DeviceChange
    {
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private const int EnumerateDelay = 1000;

        // GUID_DEVINTERFACE_DISK
        private static readonly Guid DiskInterface = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");

        [DllImport("user32.dll", SetLastError = true)]
        private static extern void* RegisterDeviceNotificationW(IntPtr hRecipient, void* notificationFilter, uint flags);

        public DeviceChange()
        {
            CreateHandle(new CreateParams());

            timer = new Timer();
            timer.Interval = EnumerateDelay;
            timer.Tick += OnTimer;

            var filter = new DEV_BROADCAST_DEVICEINTERFACE_W();
            filter.dbcc_size = sizeof(DEV_BROADCAST_DEVICEINTERFACE_W);
            filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            filter.dbcc_classguid = DiskInterface;
            hDeviceNotify = RegisterDeviceNotificationW(Handle, &filter, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == (int)WindowMessage.WM_DEVICECHANGE && !_isDisposed)
            {
                timer.Stop();
                timer.Start();
            }
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// The filter of RegisterDeviceNotification for a device interface class. Kept outside
    /// DeviceChange, whose WinForms base is not loadable where WinForms is absent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DEV_BROADCAST_DEVICEINTERFACE_W
    {
        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
        public Guid dbcc_classguid;
        public char dbcc_name;
    }
}
