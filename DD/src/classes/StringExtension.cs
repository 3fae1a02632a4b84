/*
 * Formatting helpers for byte counts, time spans, directory prefixes of paths and registry
 * file-type descriptions. Each method is static and stands alone, and the path and registry
 * methods return an empty string or null instead of throwing.
 */
using System;
 

namespace DD.classes
{

  public class StringExtension
  {
    static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
    public static string StringFromSize(ulong value, bool showDecimal = true)
    {
      int iDecimals = 2;
      if (!showDecimal)
        iDecimals = 0;

      if (value == 0)
        return string.Format("{0:n" + iDecimals + "} bytes", 0);

      // The truncated base-1024 logarithm picks the unit: 1536 gives log 1.06, so magnitude 1, and
      // 1536 / 1024 = 1.5 is shown as "1.50 KB".
      int magnitude = (int)Math.Log(value, 1024);
      decimal adjustedSize = (decimal)value / (1L << (magnitude * 10));

      // A value that would round to 1000 or more moves up one unit: 1,047,552 bytes is 1023 KB,
      // which becomes 0.999 MB.
      if (Math.Round(adjustedSize, iDecimals) >= 1000)
      {
        magnitude += 1;
        adjustedSize /= 1024;
      }

      // Decimal places shrink as the integer part grows: one digit keeps 2, two digits keep 1, and
      // three or more keep 0.
      long temp = (long)adjustedSize;
      if (temp.ToString().Length == 2)
        iDecimals = 1;
      if (temp.ToString().Length > 2)
        iDecimals = 0;

      if (!showDecimal)
        iDecimals = 0;

      return string.Format("{0:n" + iDecimals + "} {1}", adjustedSize, SizeSuffixes[magnitude]);
    }

    public static string GetDirectoryName(string path)
    {
      try
      {
        if (path == null)
          return "";

        // Trailing separators are trimmed before the search, so "C:\a\b\" finds the separator
        // after "a" and returns "C:\a\" with its separator. A path with no separator yields "".
        int index = path.TrimEnd(new char[] { '/', '\\' }).LastIndexOfAny(new char[] { '\\', '/' });
        if (index >= 0)
          return path.Remove(index + 1);

        return "";
      }
      catch (Exception ex)
      {
        NortaRo.Logger.Info("GetDirectoryName - {0}, Exception: {1}", path, ex.Message);
        return "";
      }
    }
    public static string GetFileDescription(String file)
    {
      Microsoft.Win32.RegistryKey extensionKey = null;
      Microsoft.Win32.RegistryKey classKey = null;
      try
      {
        System.IO.FileInfo fileInfo = new System.IO.FileInfo(file);
        if (string.IsNullOrEmpty(fileInfo.Extension)) return null;
        string extension = fileInfo.Extension.ToLowerInvariant();
        // The extension key's default value names a file class, and that class key's default value
        // holds the description. Any missing key or non-string value gives null.
        extensionKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension);
        if (extensionKey == null) return null;
        object result = extensionKey.GetValue(null);
        if (!(result is string)) return null;
        string className = (string)result;
        classKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(className);
        if (classKey == null) return null;
        result = classKey.GetValue(null);
        if (!(result is string)) return null;
        return (string)result;
      }
      catch (System.Runtime.CompilerServices.RuntimeWrappedException)
      {
        return null;
      }
      catch (Exception)
      {
        return null;
      }
      finally
      {
        // Both keys are closed on every exit, including the early null returns.
        if (classKey != null) classKey.Close();
        if (extensionKey != null) extensionKey.Close();
      }
    }

    public static string StringTimeFromTime(double secs)
    {
      return StringTimeFromTime(secs, false);
    }

    public static string StringTimeFromTime(double secs, bool showSecs)
    {
      if (secs < 60)
      {
        if (!showSecs)
          return "<1m";

        return string.Format("{0}s", (int)(secs));
      }

      // Hours and minutes are truncated, not rounded: 3725 seconds gives 1.03 hours and 62.08 % 60
      // = 2.08 minutes, so "1h 2m".
      double hours = secs/3600;
      double minutes = (secs /60) % 60;
      
      return string.Format("{0}h {1}m", (int)(hours), (int)minutes);
    }

    public static string TimeToString(int sec)
    {
      string sTime = "";
      if (sec >= 60)
      {
        // Hours appear only above 3600, so exactly 3600 seconds prints "60m". Leftover seconds are
        // dropped.
        if (sec > 3600)
        {
          sTime = string.Format("{0}h ", (sec/3600).ToString("n0"));
          sec = sec % 3600;
        }
        sTime += string.Format("{0}m", (sec / 60).ToString("n0"));
        sec = sec % 60;
      }
      else
      {
        sTime = "<1m";
      }
      return sTime;
    }
  }
}
