using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using VaultService;

namespace NortaRo
{
    /// <summary>
    /// The other half of Service: the connection to the protection service (VaultServiceHost,
    /// a stand-in here), each volume's settings passed as a basket (a native block holding the
    /// settings as JSON: an 8-byte length, then the UTF-8 text), and the files the vault keeps.
    /// Volumes are named by their device path.
    /// </summary>
    partial class Service
    {
        private VaultServiceHost m_vault;

        private void InitService()
        {
            try
            {
                m_vault = VaultServiceHost.connect();
            }
            catch (Exception e)
            {
                m_vault = null;
                Logger.Info("Vault service is not available: {0}", e.Message);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool isConnected()
        {
            return m_vault != null;
        }

        internal static unsafe _basket_value_t_* packConfig(VolumeConfig config)
        {
            if (config == null)
            {
                return null;
            }
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(config);
            byte* p = (byte*)Module1.@new((ulong)(8 + json.Length));
            *(long*)p = json.Length;
            Marshal.Copy(json, 0, (IntPtr)(p + 8), json.Length);
            return (_basket_value_t_*)p;
        }

        internal static unsafe VolumeConfig unpackConfig(_basket_value_t_* basket)
        {
            if (basket == null)
            {
                return null;
            }
            byte* p = (byte*)basket;
            long n = *(long*)p;
            byte[] json = new byte[n];
            Marshal.Copy((IntPtr)(p + 8), json, 0, (int)n);
            return JsonSerializer.Deserialize<VolumeConfig>(json);
        }

        /// <summary>
        /// The settings a newly protected volume gets, or null without the service.
        /// </summary>
        public unsafe _basket_value_t_* getDefaults()
        {
            VaultServiceHost v = m_vault;
            return v == null ? null : packConfig(v.defaults());
        }

        /// <summary>
        /// The volume's settings, or null when the service is not connected or the volume has
        /// none yet.
        /// </summary>
        public unsafe _basket_value_t_* getConfForVolume(string path)
        {
            VaultServiceHost v = m_vault;
            return v == null ? null : packConfig(v.getConfig(path));
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool setConfForVolume(string path, _basket_value_t_* conf)
        {
            VaultServiceHost v = m_vault;
            if (v == null || conf == null)
            {
                return false;
            }
            try
            {
                return v.setConfig(path, unpackConfig(conf));
            }
            catch (Exception e)
            {
                Logger.Info("Vault: can't set the settings of {0}: {1}", path, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Empties the volume's vault.
        /// </summary>
        public void resetRV(string path)
        {
            VaultServiceHost v = m_vault;
            if (v != null)
            {
                v.reset(path);
            }
        }

        /// <summary>
        /// The files the vault keeps for the volume, as found files named by their original path
        /// on the volume and read from the vault's copies; null without the service.
        /// </summary>
        public List<AbstractFSObject> getRVFiles(string path)
        {
            VaultServiceHost v = m_vault;
            if (v == null)
            {
                return null;
            }
            List<AbstractFSObject> result = new List<AbstractFSObject>();
            VaultRestorer restorer = VaultRestorer.shared;
            foreach (ProtectedFile pf in v.files(path))
            {
                AbstractFile f = new DDFile();
                string original = pf.originalPath ?? Path.GetFileName(pf.storedPath);
                string root = Path.GetPathRoot(original) ?? "";
                f._fileName = "\\" + original.Substring(root.Length).Replace('/', '\\');
                f.size = (ulong)pf.size;
                f._date = pf.modified;
                restorer.add(f, pf.storedPath);
                result.Add(f);
            }
            return result;
        }
    }

    /// <summary>
    /// Reads the files of the vault from the copies the protection service keeps. Its files carry
    /// the restorer cookie Cookie.
    /// </summary>
    internal sealed class VaultRestorer : AbstractRestorer
    {
        internal const byte Cookie = 0xFF;

        private static VaultRestorer _shared;
        private readonly Dictionary<AbstractFile, string> _stored = new Dictionary<AbstractFile, string>();

        internal static VaultRestorer shared
        {
            get
            {
                lock (typeof(VaultRestorer))
                {
                    if (_shared == null)
                    {
                        _shared = new VaultRestorer();
                    }
                    register(Cookie, _shared);
                    return _shared;
                }
            }
        }

        internal void add(AbstractFile file, string storedPath)
        {
            file.restorerCookie = Cookie;
            lock (_stored)
            {
                _stored[file] = storedPath;
            }
        }

        internal override int readFile(AbstractFile file, ulong offset, byte[] buffer, int count)
        {
            string stored;
            lock (_stored)
            {
                if (!_stored.TryGetValue(file, out stored))
                {
                    throw new IOException("the file is not in the vault");
                }
            }
            using FileStream fs = new FileStream(stored, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (offset >= (ulong)fs.Length)
            {
                return 0;
            }
            fs.Seek((long)offset, SeekOrigin.Begin);
            int done = 0;
            while (done < count)
            {
                int r = fs.Read(buffer, done, count - done);
                if (r <= 0)
                {
                    break;
                }
                done += r;
            }
            return done;
        }
    }
}
