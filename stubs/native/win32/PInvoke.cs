// Stand-in for the generated Win32 interop class (PInvoke.X) and the kernel32 functions the
// translated native code calls as Module1.x: real [DllImport]s into user32 and kernel32 (the
// tick counts and Sleep over their .NET equivalents), plus the message and reparse-tag numbers
// the code names.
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

    /// <summary>Milliseconds since the system started, wrapping every 49.7 days.</summary>
    internal static uint GetTickCount()
    {
        return (uint)Environment.TickCount;
    }

    /// <summary>Milliseconds since the system started.</summary>
    internal static ulong GetTickCount64()
    {
        return (ulong)Environment.TickCount64;
    }

    /// <summary>Suspends the calling thread; INFINITE (0xFFFFFFFF) waits forever.</summary>
    internal static void Sleep(uint dwMilliseconds)
    {
        System.Threading.Thread.Sleep(dwMilliseconds == uint.MaxValue ? System.Threading.Timeout.Infinite : (int)Math.Min(dwMilliseconds, (uint)int.MaxValue));
    }

    /// <summary>Keeps the system awake while a scan runs; elsewhere than Windows there is no
    /// such request to make, and 0 (not set) is returned.</summary>
    internal static uint SetThreadExecutionState(uint esFlags)
    {
        return OperatingSystem.IsWindows() ? SetThreadExecutionStateW(esFlags) : 0;
    }

    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState", ExactSpelling = true, SetLastError = true)]
    private static extern uint SetThreadExecutionStateW(uint esFlags);
}
