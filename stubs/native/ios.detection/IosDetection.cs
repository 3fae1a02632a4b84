// Stand-in for the native ios.detection device watcher (it listens to Apple's mobile device
// service over usbmux, a device host that is not rebuilt here). It keeps the watcher state and the
// callbacks the managed code registers; with no device service on this machine no device is ever
// reported, so OnAttach and OnDetach stay silent.
using System;
using System.Runtime.InteropServices;

namespace ios.detection
{
    /// <summary>
    /// Details of an attached device, as the watcher hands them to the attach callback; the
    /// strings are zero-terminated UTF-8.
    /// </summary>
    public unsafe struct Device
    {
        public sbyte* udid;
        public sbyte* name;
        public sbyte* productType;
        public sbyte* productVersion;
        public sbyte* serialNumber;
        public int paired;
        public int willEncrypt;
    }

    /// <summary>
    /// One watcher: the attach and detach callbacks and whether it is running.
    /// </summary>
    public unsafe struct iOSDeviceDetector
    {
        public IntPtr onAttach;
        public IntPtr onDetach;
        public int watching;
    }

    public static unsafe class Detection
    {
        public static iOSDeviceDetector* Create(IntPtr onAttach, IntPtr onDetach)
        {
            var detector = (iOSDeviceDetector*)NativeMemory.AllocZeroed((nuint)sizeof(iOSDeviceDetector));
            detector->onAttach = onAttach;
            detector->onDetach = onDetach;
            return detector;
        }

        /// <summary>
        /// Starts watching; the device service would call onAttach for each device present and
        /// for each one plugged in later.
        /// </summary>
        public static void Start(iOSDeviceDetector* detector)
        {
            if (detector != null)
                detector->watching = 1;
        }

        public static void Stop(iOSDeviceDetector* detector)
        {
            if (detector != null)
                detector->watching = 0;
        }

        public static void Destroy(iOSDeviceDetector* detector)
        {
            if (detector != null)
            {
                detector->watching = 0;
                NativeMemory.Free(detector);
            }
        }
    }
}
