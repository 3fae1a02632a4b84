using System;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace NortaRo
{
    /// <summary>
    /// The writing half of Logger: lines go to the log file at logPath() with the time and
    /// thread, and to the console. Verbose output (Trace) follows the host's MonitoringVerbosity
    /// setting (1 = on), which the host keeps under the company's registry key.
    /// </summary>
    public partial class Logger
    {
        private const string CompanyKey = @"Software\RalleRen";
        private const string VerbosityValue = "MonitoringVerbosity";

        private static readonly object _logLock = new object();
        private static bool _verbose;
        private static long _verboseReadTicks = long.MinValue;

        static Logger()
        {
            _appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalleRen");
        }

        /// <summary>
        /// Writes one line: f is a composite format string for args (as string.Format); without
        /// args it is written as is.
        /// </summary>
        public static void Info(string f, params object[] args)
        {
            string text;
            try
            {
                text = (args == null || args.Length == 0) ? f : string.Format(CultureInfo.InvariantCulture, f ?? "", args);
            }
            catch (FormatException)
            {
                text = f;
            }
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, Environment.CurrentManagedThreadId, text);
            write(line);
        }

        /// <summary>
        /// Writes a block of text (a dump) as it is, framed by marker lines.
        /// </summary>
        public static void InfoDump(string m)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] ----- dump -----", DateTime.Now, Environment.CurrentManagedThreadId);
            sb.AppendLine();
            sb.AppendLine(m);
            sb.Append("----- end of dump -----");
            write(sb.ToString());
        }

        private static void write(string line)
        {
            Console.WriteLine(line);
            lock (_logLock)
            {
                try
                {
                    string path = logPath();
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // The log must never stop the program; the console still has the line.
                }
            }
        }

        /// <summary>
        /// True when MonitoringVerbosity is 1 in the Settings key of any of the company's
        /// products. Read at most once every five seconds.
        /// </summary>
        private static bool DDMonitoringIsVerbose()
        {
            long now = Environment.TickCount64;
            if (_verboseReadTicks != long.MinValue && now - _verboseReadTicks < 5000)
            {
                return _verbose;
            }
            bool verbose = false;
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    using RegistryKey company = Registry.CurrentUser.OpenSubKey(CompanyKey);
                    if (company != null)
                    {
                        foreach (string product in company.GetSubKeyNames())
                        {
                            using RegistryKey settings = company.OpenSubKey(product + @"\Settings");
                            if (settings?.GetValue(VerbosityValue) is int v && v == 1)
                            {
                                verbose = true;
                                break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            _verbose = verbose;
            _verboseReadTicks = now;
            return verbose;
        }
    }
}
