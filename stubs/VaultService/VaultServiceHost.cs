// Stand-in for the program's Windows protection service (a separate host program that watches
// the protected volumes and keeps a copy of each protected file before it is deleted). This
// stand-in runs in-process: it keeps each volume's protection settings and the protected files
// under a state folder, so that the library's code that configures protection and lists the
// vault's files runs here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VaultService
{
    /// <summary>
    /// One volume's protection settings: whether protection is on, the protected folders, and the
    /// exclusion patterns with their flags (1 = match file names, 2 = folder names, 4 = whole
    /// paths).
    /// </summary>
    public sealed class VolumeConfig
    {
        public bool isActive { get; set; }
        public List<string> folders { get; set; } = new List<string>();
        public List<string> patterns { get; set; } = new List<string>();
        public List<uint> patternFlags { get; set; } = new List<uint>();

        public VolumeConfig Clone()
        {
            return new VolumeConfig
            {
                isActive = isActive,
                folders = new List<string>(folders ?? new List<string>()),
                patterns = new List<string>(patterns ?? new List<string>()),
                patternFlags = new List<uint>(patternFlags ?? new List<uint>())
            };
        }
    }

    /// <summary>
    /// A file kept in the vault: where it was, where its copy is, its size and dates.
    /// </summary>
    public sealed class ProtectedFile
    {
        public string originalPath { get; set; }
        public string storedPath { get; set; }
        public long size { get; set; }
        public DateTime modified { get; set; }
        public DateTime protectedAt { get; set; }
    }

    public sealed class VaultServiceHost
    {
        public const uint FilterFile = 1;
        public const uint FilterFolder = 2;
        public const uint FilterPath = 4;

        private static readonly object _lock = new object();
        private static VaultServiceHost _running;

        /// <summary>
        /// The folder the stand-in keeps its state in; set it before the first connect to keep the
        /// state elsewhere.
        /// </summary>
        public static string stateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalleRen", "VaultService");

        private readonly string _dir;

        private VaultServiceHost(string dir)
        {
            _dir = dir;
            Directory.CreateDirectory(_dir);
        }

        /// <summary>
        /// Connects to the service, starting the stand-in on first use.
        /// </summary>
        public static VaultServiceHost connect()
        {
            lock (_lock)
            {
                if (_running == null || _running._dir != stateDirectory)
                {
                    _running = new VaultServiceHost(stateDirectory);
                }
                return _running;
            }
        }

        /// <summary>
        /// The settings a volume gets when protection is first set up: the user's profile folder,
        /// with temporary files excluded.
        /// </summary>
        public VolumeConfig defaults()
        {
            VolumeConfig c = new VolumeConfig { isActive = false };
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile))
            {
                c.folders.Add(profile);
            }
            foreach (string p in new[] { "*.tmp", "~$*", "*.temp" })
            {
                c.patterns.Add(p);
                c.patternFlags.Add(FilterFile);
            }
            return c;
        }

        private static string keyOf(string volume)
        {
            byte[] h = MD5.HashData(Encoding.UTF8.GetBytes((volume ?? "").ToUpperInvariant()));
            return Convert.ToHexString(h);
        }

        private string volumeDir(string volume)
        {
            return Path.Combine(_dir, keyOf(volume));
        }

        /// <summary>
        /// The volume's settings, or null when protection was never set up for it.
        /// </summary>
        public VolumeConfig getConfig(string volume)
        {
            lock (_lock)
            {
                string file = Path.Combine(volumeDir(volume), "config.json");
                if (!File.Exists(file))
                {
                    return null;
                }
                return JsonSerializer.Deserialize<VolumeConfig>(File.ReadAllText(file));
            }
        }

        public bool setConfig(string volume, VolumeConfig config)
        {
            if (config == null)
            {
                return false;
            }
            lock (_lock)
            {
                string dir = volumeDir(volume);
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "config.json"), JsonSerializer.Serialize(config));
                return true;
            }
        }

        private List<ProtectedFile> catalog(string volume)
        {
            string file = Path.Combine(volumeDir(volume), "files.json");
            if (!File.Exists(file))
            {
                return new List<ProtectedFile>();
            }
            return JsonSerializer.Deserialize<List<ProtectedFile>>(File.ReadAllText(file)) ?? new List<ProtectedFile>();
        }

        private void saveCatalog(string volume, List<ProtectedFile> list)
        {
            string dir = volumeDir(volume);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "files.json"), JsonSerializer.Serialize(list));
        }

        /// <summary>
        /// The files the vault keeps for the volume.
        /// </summary>
        public List<ProtectedFile> files(string volume)
        {
            lock (_lock)
            {
                return catalog(volume).Where(f => File.Exists(f.storedPath)).ToList();
            }
        }

        /// <summary>
        /// Empties the volume's vault.
        /// </summary>
        public void reset(string volume)
        {
            lock (_lock)
            {
                string store = Path.Combine(volumeDir(volume), "files");
                if (Directory.Exists(store))
                {
                    Directory.Delete(store, true);
                }
                saveCatalog(volume, new List<ProtectedFile>());
            }
        }

        private static bool wildcard(string pattern, string text)
        {
            string re = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text ?? "", re, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True when protection is on and the file lies in a protected folder and no exclusion
        /// pattern matches it.
        /// </summary>
        public static bool isProtected(VolumeConfig c, string filePath)
        {
            if (c == null || !c.isActive || string.IsNullOrEmpty(filePath))
            {
                return false;
            }
            string full = Path.GetFullPath(filePath);
            bool inFolder = c.folders.Any(f => !string.IsNullOrEmpty(f) &&
                full.StartsWith(Path.GetFullPath(f).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            if (!inFolder)
            {
                return false;
            }
            string name = Path.GetFileName(full);
            string[] dirs = (Path.GetDirectoryName(full) ?? "").Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < c.patterns.Count; i++)
            {
                string p = c.patterns[i];
                uint flags = i < c.patternFlags.Count ? c.patternFlags[i] : FilterFile;
                if (string.IsNullOrEmpty(p))
                {
                    continue;
                }
                if ((flags & FilterFile) != 0 && wildcard(p, name))
                {
                    return false;
                }
                if ((flags & FilterFolder) != 0 && dirs.Any(d => wildcard(p, d)))
                {
                    return false;
                }
                if ((flags & FilterPath) != 0 && wildcard(p, full))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// What the service does when a file is about to be deleted: keeps a copy when the
        /// volume's settings protect it. Returns true when a copy was kept.
        /// </summary>
        public bool protectBeforeDelete(string volume, string filePath)
        {
            lock (_lock)
            {
                VolumeConfig c = getConfig(volume);
                if (!isProtected(c, filePath) || !File.Exists(filePath))
                {
                    return false;
                }
                string store = Path.Combine(volumeDir(volume), "files");
                Directory.CreateDirectory(store);
                List<ProtectedFile> list = catalog(volume);
                string stored = Path.Combine(store, Guid.NewGuid().ToString("N"));
                File.Copy(filePath, stored);
                FileInfo fi = new FileInfo(filePath);
                list.Add(new ProtectedFile
                {
                    originalPath = Path.GetFullPath(filePath),
                    storedPath = stored,
                    size = fi.Length,
                    modified = fi.LastWriteTime,
                    protectedAt = DateTime.Now
                });
                saveCatalog(volume, list);
                return true;
            }
        }
    }
}
