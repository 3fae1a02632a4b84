/*
 * Asks the Windows wininet library whether a connection to the given URL can be made, and returns
 * its answer.
 */
using System.Runtime.InteropServices;

namespace DD.classes
{
  public class InternetAvailability
  {
    public InternetAvailability() {}

    [DllImport("wininet.dll")]
    private extern static bool InternetCheckConnection(string url, int flag, int ReservedValue);

    public static bool IsUrlAvailable(string url)
    {
      return InternetCheckConnection(url, 1, 0);
    }
  }
}
