/*
 * Exposes the stored application-data path and a log path derived from it. Trace and TraceDump
 * forward to Info or InfoDump only while DDMonitoringIsVerbose reports true, and that check runs
 * on every call.
 */
namespace NortaRo
{
    using static Module1;

    public partial class Logger
    {
        private static string _appDataPath;

        public static string appDataPath()
        {
            return _appDataPath;
        }

        public static string logPath()
        {
            // If _appDataPath is null, the concatenation yields just \dd.log.
            return _appDataPath + "\\dd.log";
        }

        public static bool IsVerbose
        {
            get
            {
                return DDMonitoringIsVerbose();
            }
        }

        public static void Trace(string f, params object[] args)
        {
            if (DDMonitoringIsVerbose())
            {
                Info(f, args);
            }
        }

        public static void TraceDump(string m)
        {
            if (DDMonitoringIsVerbose())
            {
                InfoDump(m);
            }
        }
    }
}
