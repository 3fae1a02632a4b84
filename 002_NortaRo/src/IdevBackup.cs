using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Claunia.PropertyList;

namespace NortaRo
{
  /// <summary>
  /// Finds local iPhone and iPad backups and reads their device details from Info.plist and
  /// Manifest.plist.
  /// </summary>
  public static class IdevBackup
  {
    public enum Version : int
    {
      Empty,
      V9Below,
      V10Above
    }

    /// <summary>
    /// Stopwatch timestamp before which failures are not logged; zero until the first failed scan,
    /// so the first scan always logs.
    /// </summary>
    private static ulong m_silentUntil;

    public static Dictionary<string, NSDictionary> Discover(Dictionary<string, NSDictionary> backups)
    {
      string path;
      ulong num;
      bool flag;
      bool flag2;
      string str;
      // Raw Stopwatch ticks, not DateTime ticks; the quiet window below is computed in the same
      // unit.
      num = ((ulong)Stopwatch.GetTimestamp());
      if (num < m_silentUntil)
      {
        flag = true;
      }
      else
      {
        flag = false;
      }
      flag2 = flag;
      bool result = false;
      str = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      path = Path.Combine(str, "Apple", "MobileSync", "Backup");
      if (Directory.Exists(path))
      {
        // Both known backup roots are scanned; a folder found under both is keyed by its full
        // path, so the two never collide.
        result = ProcessBackupsPlace(path, backups, flag2);
      }
      path = Path.Combine(str, "AppData", "Roaming", "Apple Computer", "MobileSync", "Backup");
      if (Directory.Exists(path))
      {
        // Non-short-circuit OR so the second root is scanned even when the first already failed.
        result = ProcessBackupsPlace(path, backups, flag2) | result;
      }
      if (result && !flag2)
      {
        // After a logged failure, further failures stay quiet for 900 seconds, e.g. with a
        // frequency of 10,000,000 that is 9,000,000,000 ticks past now.
        m_silentUntil = (ulong)(Stopwatch.Frequency * 900) + num;
      }
      // The caller's dictionary is filled in place and returned; entries from earlier calls are
      // kept or overwritten, never removed.
      return backups;
    }

    /// <summary>
    /// Builds a summary dictionary for one backup folder; throws when neither manifest file exists
    /// or a plist cannot be parsed.
    /// </summary>
    public static NSDictionary InfoForFolder(string path, [MarshalAs(UnmanagedType.U1)] bool isCustom)
    {
      IdevBackup.Version version;
      NSDictionary nSDictionary;
      NSDictionary nSDictionary2;
      NSObject nSObject = null;
      NSString model;
      NSObject nSObject2;
      version = DetectVersion(path);
      if (version == IdevBackup.Version.Empty)
      {
        throw new global::System.Exception("Unknown backup version.");
      }
      model = null;
      nSObject = null;
      nSDictionary = new NSDictionary();
      NSNumber nSNumber;
      NSNumber nSNumber2;
      nSObject2 = NSObject.Wrap(path);
      nSDictionary["path"] = nSObject2;
      nSNumber2 = new NSNumber((int)version);
      nSDictionary["version"] = (NSObject)(object)nSNumber2;
      nSNumber = new NSNumber(isCustom);
      nSDictionary["isCustom"] = (NSObject)(object)nSNumber;
      nSDictionary2 = PropertyListParser.Parse(Path.Combine(path, "Info.plist")) as NSDictionary;
      // Display Name wins over Device Name; only the first key found is used.
      if (nSDictionary2.TryGetValue("Display Name", out nSObject) || nSDictionary2.TryGetValue("Device Name", out nSObject))
      {
        model = nSObject as NSString;
      }
      if (nSDictionary2.TryGetValue("Target Identifier", out nSObject))
      {
        nSDictionary["udid"] = nSObject;
      }
      if (nSDictionary2.TryGetValue("Serial Number", out nSObject))
      {
        nSDictionary["serialNumber"] = nSObject;
      }
      if (nSDictionary2.TryGetValue("Product Version", out nSObject))
      {
        nSDictionary["os.version"] = nSObject;
      }
      if (nSDictionary2.TryGetValue("Last Backup Date", out nSObject))
      {
        nSDictionary["lastBackup"] = nSObject;
      }
      nSDictionary2 = PropertyListParser.Parse(Path.Combine(path, "Manifest.plist")) as NSDictionary;
      if (nSDictionary2.TryGetValue("IsEncrypted", out nSObject))
      {
        nSDictionary["isEncrypted"] = nSObject;
      }
      // Manifest.plist values only fill gaps left by Info.plist, so Info.plist takes precedence
      // for date and serial number.
      if (!nSDictionary.ContainsKey("lastBackup") && nSDictionary2.TryGetValue("Date", out nSObject))
      {
        nSDictionary["lastBackup"] = nSObject;
      }
      if (!nSDictionary.ContainsKey("serialNumber") && nSDictionary2.TryGetValue("SerialNumber", out nSObject))
      {
        nSDictionary["serialNumber"] = nSObject;
      }
      // An empty name counts as missing, so the manifest's DeviceName is tried next.
      if (model == null || (model.Content.Length == 0))
      {
        if (nSDictionary2.TryGetValue("DeviceName", out nSObject))
        {
          model = nSObject as NSString;
        }
      }
      NSObject nSObject3;
      if (model != null && (model.Content.Length > 0))
      {
        nSObject3 = model;
      }
      else
      {
        // Last resort: the folder name itself, so displayName is always set.
        nSObject3 = NSObject.Wrap(Path.GetFileName(path));
      }
      nSDictionary["displayName"] = nSObject3;
      return nSDictionary;
    }

    /// <summary>
    /// Manifest.db is checked first, so a folder holding both files is treated as the newer format.
    /// </summary>
    public static IdevBackup.Version DetectVersion(string path)
    {
      string value;
      value = Path.Combine(path, "Manifest.db");
      if (File.Exists(value))
      {
        return IdevBackup.Version.V10Above;
      }
      value = Path.Combine(path, "Manifest.mbdb");
      if (File.Exists(value))
      {
        return IdevBackup.Version.V9Below;
      }
      return IdevBackup.Version.Empty;
    }

    /// <summary>
    /// Returns true when any folder or the root itself failed, which arms the quiet window in
    /// Discover.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private static bool ProcessBackupsPlace(string root, Dictionary<string, NSDictionary> backups, [MarshalAs(UnmanagedType.U1)] bool silent)
    {
      int i;
      DirectoryInfo[] directories;
      string text;
      object[] args;
      object[] details;
      bool result = false;
      try
      {
        directories = new DirectoryInfo(root).GetDirectories();
        for (i = 0; i < directories.Length; i++)
        {
          DirectoryInfo directoryInfo;
          directoryInfo = directories[i];
          text = directoryInfo.FullName;
          try
          {
            // One damaged backup is logged and skipped without stopping the scan of its siblings.
            NSDictionary value2 = InfoForFolder(text, false);
            backups[text] = value2;
          }
          catch (global::System.Exception ex)
          {
            result = true;
            if (!silent)
            {
              details = new object[2] { text, ex.Message };
              Logger.Info("[iOS] Backup at {0} is damaged. {1}", details);
            }
          }
        }
      }
      catch (global::System.Exception ex)
      {
        result = true;
        if (!silent)
        {
          args = new object[2] { root, ex.Message };
          Logger.Info("[iOS] Could not enumerate backups under {0}. {1}", args);
        }
      }
      return result;
    }
  }
}
