namespace Gu.Wpf.SingleInstance
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Windows;
    using System.Windows.Interop;

    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        /// Parses a Unicode command line string and returns an array of pointers to the command line arguments,
        /// along with a count of such arguments, in a way that is similar to the standard C run-time argv and argc values.
        /// https://msdn.microsoft.com/en-us/library/bb776391.aspx
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        /// Frees the memory allocated for the specified local memory object and invalidates the handle.
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa366730.aspx
        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        /// <summary>
        /// Splits a command line by the shell's rules into separate strings. Throws Win32Exception
        /// when the shell returns no array, and the native block is freed in every case.
        /// </summary>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;
                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                var result = new string[numArgs];
                for (int i = 0; i < numArgs; i++)
                {
                    // The array holds numArgs pointers back to back, so entry i sits at i times
                    // the pointer size: 8 bytes per step in a 64-bit process, 4 in a 32-bit one.
                    var current = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(current);
                }

                return result;
            }
            finally
            {
                // The strings were already copied into managed memory, so freeing the native block
                // here leaves the returned array intact.
                _LocalFree(argv);
            }
        }

        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
