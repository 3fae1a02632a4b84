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

namespace Gu.Wpf.SingleInstance
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Interop;

    /// <summary>Window messages that the single-instance hook handles.</summary>
    public enum WM : uint
    {
        NULL = 0x0000,
        DESTROY = 0x0002,
        CLOSE = 0x0010,
        COPYDATA = 0x004A,
    }

    /// <summary>
    /// Keeps one instance of the application per user session. The first instance owns a named
    /// mutex and a hidden message window; a later instance finds that window, hands it its command
    /// line by WM_COPYDATA and learns that it must quit. The first instance receives the arguments
    /// on its UI thread.
    /// </summary>
    public static class SingleInstance
    {
        private const string Delimiter = ":";
        private static Mutex singleInstanceMutex;
        private static HwndSource messageWindow;
        private static Action<IList<string>> secondInstanceHandler;

        /// <summary>The arguments of this start, without the program path.</summary>
        public static IList<string> CommandLineArgs { get; private set; }

        /// <summary>
        /// True when this is the first instance: the handler then gets each later instance's
        /// arguments (without the program path). False when another instance runs: this start's
        /// arguments have been handed to it.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName, Action<IList<string>> onSecondInstance)
        {
            CommandLineArgs = GetCommandLineArgs();
            string key = uniqueName + Delimiter + Environment.UserName;
            singleInstanceMutex = new Mutex(true, @"Local\" + key, out bool firstInstance);
            if (firstInstance)
            {
                secondInstanceHandler = onSecondInstance;
                CreateMessageWindow(key);
            }
            else
            {
                SignalFirstInstance(key, Environment.CommandLine);
            }
            return firstInstance;
        }

        /// <summary>Releases the mutex and the message window of the first instance.</summary>
        public static void Cleanup()
        {
            messageWindow?.Dispose();
            messageWindow = null;
            if (singleInstanceMutex != null)
            {
                try
                {
                    singleInstanceMutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                    // Not owned (a later instance): nothing to release.
                }
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        private static IList<string> GetCommandLineArgs()
        {
            var args = NativeMethods.CommandLineToArgvW(Environment.CommandLine);
            var list = new List<string>(args);
            if (list.Count > 0)
                list.RemoveAt(0);
            return list;
        }

        private static void CreateMessageWindow(string key)
        {
            var parameters = new HwndSourceParameters(key)
            {
                WindowStyle = 0,
                ParentWindow = HWND_MESSAGE,
            };
            messageWindow = new HwndSource(parameters);
            NativeMethods.MessageHandler handler = OnMessage;
            messageWindow.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                IntPtr result = handler((WM)msg, wParam, lParam, out bool done);
                handled |= done;
                return result;
            });
        }

        private static IntPtr OnMessage(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled)
        {
            handled = false;
            if (uMsg != WM.COPYDATA || lParam == IntPtr.Zero)
                return IntPtr.Zero;
            var data = Marshal.PtrToStructure<COPYDATASTRUCT>(lParam);
            if (data.lpData == IntPtr.Zero)
                return IntPtr.Zero;
            string commandLine = Marshal.PtrToStringUni(data.lpData, data.cbData / 2);
            var args = new List<string>(NativeMethods.CommandLineToArgvW(commandLine));
            if (args.Count > 0)
                args.RemoveAt(0);
            handled = true;
            var dispatcher = Application.Current?.Dispatcher;
            if (secondInstanceHandler != null)
            {
                // Answer the sender at once; the handler runs after the message returns.
                if (dispatcher != null)
                    dispatcher.BeginInvoke(secondInstanceHandler, args);
                else
                    secondInstanceHandler(args);
            }
            return new IntPtr(1);
        }

        private static void SignalFirstInstance(string key, string commandLine)
        {
            // The first instance may still be starting: wait a little for its window.
            IntPtr target = IntPtr.Zero;
            for (int attempt = 0; attempt < 50 && target == IntPtr.Zero; attempt++)
            {
                target = FindWindowEx(HWND_MESSAGE, IntPtr.Zero, null, key);
                if (target == IntPtr.Zero)
                    Thread.Sleep(100);
            }
            if (target == IntPtr.Zero)
                return;

            IntPtr text = Marshal.StringToHGlobalUni(commandLine);
            IntPtr block = Marshal.AllocHGlobal(Marshal.SizeOf<COPYDATASTRUCT>());
            try
            {
                var data = new COPYDATASTRUCT
                {
                    dwData = IntPtr.Zero,
                    cbData = (commandLine.Length + 1) * 2,
                    lpData = text,
                };
                Marshal.StructureToPtr(data, block, false);
                SendMessageTimeout(target, (uint)WM.COPYDATA, IntPtr.Zero, block, SMTO_ABORTIFHUNG, 5000, out _);
            }
            finally
            {
                Marshal.FreeHGlobal(block);
                Marshal.FreeHGlobal(text);
            }
        }

        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
    }
}
