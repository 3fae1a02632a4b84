// Stand-in for the generated Win32 interop class (PInvoke.X) and the kernel32 functions the
// translated native code calls as Module1.x: real [DllImport]s into user32 and kernel32, plus the
// message and reparse-tag numbers the code names.
using System;
using System.Runtime.InteropServices;

namespace NortaRo
{
    internal static unsafe class PInvoke
    {
        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool PostMessageW(HWND__* hWnd, uint Msg, nuint wParam, nint lParam);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool UnregisterDeviceNotification(void* Handle);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool WaitMessage();
    }

    /// <summary>Window message numbers.</summary>
    internal enum WindowMessage : uint
    {
        WM_CLOSE = 0x0010,
        WM_DEVICECHANGE = 0x0219,
    }

    /// <summary>Reparse point tags, compared with the dwReserved0 of a find record.</summary>
    internal static class ReparseTagType
    {
        public const uint MOUNT_POINT = 0xA0000003;
        public const uint SYMLINK = 0xA000000C;
    }
}

internal partial class Module1
{
    /// <summary>The calling thread's last Win32 error code.</summary>
    internal static uint GetLastError()
    {
        return (uint)Marshal.GetLastSystemError();
    }

    [DllImport("kernel32.dll", ExactSpelling = true)]
    internal static extern uint GetTickCount();

    [DllImport("kernel32.dll", ExactSpelling = true)]
    internal static extern ulong GetTickCount64();

    [DllImport("kernel32.dll", ExactSpelling = true)]
    internal static extern void Sleep(uint dwMilliseconds);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern uint SetThreadExecutionState(uint esFlags);
}
