/*
 * Asks WinINet whether a connection to the given URL can be made and returns its true or false
 * answer.
 */
using System.Runtime.InteropServices;

namespace DD
{
    public class InternetAvailability
    {
        [DllImport("wininet.dll")]
        private extern static bool InternetCheckConnection(string url, int flag, int ReservedValue);

        public static bool IsUrlAvailable(string url)
        {
            return InternetCheckConnection(url, 1, 0);
        }
    }
}
