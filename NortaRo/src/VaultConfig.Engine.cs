using System;
using System.Collections.Generic;
using VaultService;

namespace NortaRo
{
    /// <summary>
    /// The other half of VaultConfig: the volume's protection settings as lists the host edits
    /// (folders, exclusion patterns and their flags) and writes back through the service.
    /// folders is null when the service has no settings for the volume or is not connected.
    /// </summary>
    public partial class VaultConfig
    {
        public List<string> folders;
        public List<string> patterns;
        public List<uint> patternFlags;

        private unsafe void _updateInfo()
        {
            Service serv = DisksEnumerator.m_AdminAccess?.DDServ;
            _clearConf();
            if (serv == null || !serv.isConnected())
            {
                folders = null;
                patterns = null;
                patternFlags = null;
                isActive = false;
                return;
            }
            _basket_value_t_* conf = serv.getConfForVolume(path);
            vaultConf = conf;
            VolumeConfig c = Service.unpackConfig(conf);
            if (c == null)
            {
                // A volume that was never set up starts from the service's defaults, not yet
                // active.
                _basket_value_t_* defaults = serv.getDefaults();
                c = Service.unpackConfig(defaults);
                _clearConf();
                vaultConf = defaults;
            }
            if (c == null)
            {
                folders = null;
                patterns = null;
                patternFlags = null;
                isActive = false;
                return;
            }
            isActive = c.isActive;
            folders = c.folders ?? new List<string>();
            patterns = c.patterns ?? new List<string>();
            patternFlags = c.patternFlags ?? new List<uint>();
            // The two pattern lists are read by the same index.
            while (patternFlags.Count < patterns.Count)
            {
                patternFlags.Add(VaultServiceHost.FilterFile);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sends the settings to the service. False when it is not connected or refuses them.
        /// </summary>
        public unsafe bool write()
        {
            Service serv = DisksEnumerator.m_AdminAccess?.DDServ;
            if (serv == null || !serv.isConnected() || folders == null)
            {
                return false;
            }
            VolumeConfig c = new VolumeConfig
            {
                isActive = isActive,
                folders = new List<string>(folders),
                patterns = new List<string>(patterns ?? new List<string>()),
                patternFlags = new List<uint>(patternFlags ?? new List<uint>())
            };
            _clearConf();
            _basket_value_t_* conf = Service.packConfig(c);
            vaultConf = conf;
            bool ok = serv.setConfForVolume(path, conf);
            GC.KeepAlive(this);
            return ok;
        }

        private VolumeConfig defaultsFromService()
        {
            unsafe
            {
                Service serv = DisksEnumerator.m_AdminAccess?.DDServ;
                if (serv == null || !serv.isConnected())
                {
                    return null;
                }
                _basket_value_t_* defaults = serv.getDefaults();
                VolumeConfig c = Service.unpackConfig(defaults);
                _clearConf();
                vaultConf = defaults;
                return c;
            }
        }

        /// <summary>
        /// Puts the default protected folders back, keeping the patterns, and writes.
        /// </summary>
        public void restoreDefaultFolders()
        {
            VolumeConfig d = defaultsFromService();
            if (d == null)
            {
                return;
            }
            folders = d.folders;
            write();
        }

        /// <summary>
        /// Puts the default exclusion patterns back, keeping the folders, and writes.
        /// </summary>
        public void restoreDefaultExt()
        {
            VolumeConfig d = defaultsFromService();
            if (d == null)
            {
                return;
            }
            patterns = d.patterns;
            patternFlags = d.patternFlags;
            write();
        }
    }
}
