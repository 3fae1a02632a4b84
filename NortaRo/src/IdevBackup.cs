/*
 * Finds iOS device backups in the two per-user MobileSync backup folders and describes each one as
 * a property-list dictionary. Discover hands each existing root to ProcessBackupsPlace, which
 * turns every subfolder into an entry keyed by its full path through InfoForFolder. InfoForFolder
 * first requires DetectVersion to find a manifest database, then reads Info.plist and
 * Manifest.plist. Failures are logged; after a run with failures, logging is muted for 900
 * seconds, tracked in the shared m_silentUntil timestamp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Claunia.PropertyList;

namespace NortaRo
{
  public static class IdevBackup
  {
    /// <summary>
    /// Stored as its integer value under the version key: 1 for Manifest.mbdb backups and 2 for
    /// Manifest.db backups. Empty marks a folder with neither and is never stored.
    /// </summary>
    public enum Version : int
    {
      Empty,
      V9Below,
      V10Above
    }

    /// <summary>
    /// Stopwatch timestamp before which failure messages are suppressed. It starts at zero, so the
    /// first call always logs.
    /// </summary>
    private static ulong m_silentUntil;

    /// <summary>
    /// Adds or replaces entries in the given dictionary and returns that same instance; no entry is
    /// removed here. The failure flags of the two roots are ORed. The mute window of Frequency *
    /// 900 ticks starts only when a non-silent run finds a failure, so failures during a silent run
    /// do not extend it.
    /// </summary>
    public static Dictionary<string, NSDictionary> Discover(Dictionary<string, NSDictionary> backups)
    {
      string path;
      ulong now;
      bool silent;
      string userProfile;
      now = ((ulong)Stopwatch.GetTimestamp());
      if (now < m_silentUntil)
      {
        silent = true;
      }
      else
      {
        silent = false;
      }
      bool result = false;
      userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      path = Path.Combine(userProfile, "Apple", "MobileSync", "Backup");
      if (Directory.Exists(path))
      {
        result = ProcessBackupsPlace(path, backups, silent);
      }
      path = Path.Combine(userProfile, "AppData", "Roaming", "Apple Computer", "MobileSync", "Backup");
      if (Directory.Exists(path))
      {
        result = ProcessBackupsPlace(path, backups, silent) | result;
      }
      if (result && !silent)
      {
        m_silentUntil = (ulong)(Stopwatch.Frequency * 900) + now;
      }
      return backups;
    }

    /// <summary>
    /// Throws when neither manifest file exists. A missing or malformed plist also throws, and a
    /// plist whose root is not a dictionary leaves plist null. ProcessBackupsPlace reports any of
    /// these as a damaged backup.
    /// </summary>
    public static NSDictionary InfoForFolder(string path, [MarshalAs(UnmanagedType.U1)] bool isCustom)
    {
      IdevBackup.Version version;
      NSDictionary info;
      NSDictionary plist;
      NSObject value = null;
      NSString model;
      version = DetectVersion(path);
      if (version == IdevBackup.Version.Empty)
      {
        throw new global::System.Exception("Unknown backup version.");
      }
      model = null;
      value = null;
      info = new NSDictionary();
      info["path"] = NSObject.Wrap(path);
      info["version"] = (NSObject)(object)new NSNumber((int)version);
      info["isCustom"] = (NSObject)(object)new NSNumber(isCustom);
      plist = PropertyListParser.Parse(Path.Combine(path, "Info.plist")) as NSDictionary;
      // Display Name wins; Device Name is read only when Display Name is absent, since ||
      // short-circuits. A value that is not an NSString leaves model null.
      if (plist.TryGetValue("Display Name", out value) || plist.TryGetValue("Device Name", out value))
      {
        model = value as NSString;
      }
      if (plist.TryGetValue("Target Identifier", out value))
      {
        info["udid"] = value;
      }
      if (plist.TryGetValue("Serial Number", out value))
      {
        info["serialNumber"] = value;
      }
      if (plist.TryGetValue("Product Version", out value))
      {
        info["os.version"] = value;
      }
      if (plist.TryGetValue("Last Backup Date", out value))
      {
        info["lastBackup"] = value;
      }
      plist = PropertyListParser.Parse(Path.Combine(path, "Manifest.plist")) as NSDictionary;
      if (plist.TryGetValue("IsEncrypted", out value))
      {
        info["isEncrypted"] = value;
      }
      // Manifest.plist fills lastBackup and serialNumber only when Info.plist did not supply them.
      if (!info.ContainsKey("lastBackup") && plist.TryGetValue("Date", out value))
      {
        info["lastBackup"] = value;
      }
      if (!info.ContainsKey("serialNumber") && plist.TryGetValue("SerialNumber", out value))
      {
        info["serialNumber"] = value;
      }
      // DeviceName from the manifest is used when Info.plist gave no name, a non-string name or an
      // empty one.
      if (model == null || (model.Content.Length == 0))
      {
        if (plist.TryGetValue("DeviceName", out value))
        {
          model = value as NSString;
        }
      }
      NSObject displayName;
      if (model != null && (model.Content.Length > 0))
      {
        displayName = model;
      }
      else
      {
        displayName = NSObject.Wrap(Path.GetFileName(path));
      }
      info["displayName"] = displayName;
      return info;
    }

    /// <summary>
    /// Manifest.db is checked first, so a folder holding both files is reported as V10Above.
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
    /// Returns true if the root could not be listed or any subfolder failed. Each subfolder has its
    /// own try, so one damaged backup does not hide the rest.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private static bool ProcessBackupsPlace(string root, Dictionary<string, NSDictionary> backups, [MarshalAs(UnmanagedType.U1)] bool silent)
    {
      int i;
      DirectoryInfo[] directories;
      string folder;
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
          folder = directoryInfo.FullName;
          try
          {
            backups[folder] = InfoForFolder(folder, false);
          }
          catch (global::System.Exception ex)
          {
            result = true;
            if (!silent)
            {
              details = new object[2] { folder, ex.Message };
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
