using System;

namespace NortaRo
{
    public partial class DiskInfo
    {
        /// <summary>
        /// The volume's protection figures for the protection screen: protected folders, file
        /// patterns, files kept in the vault and their bytes; null when the volume can't be
        /// protected or the protection service isn't there.
        /// </summary>
        public Tuple<int, int, int, long> vaultStats
        {
            get
            {
                VaultConfig conf = vaultConf;
                var files = conf == null ? null : DisksEnumerator.m_AdminAccess.DDServ.getRVFiles(DevicePath);
                if (files == null)
                    return null;
                long bytes = 0;
                foreach (AbstractFSObject f in files)
                    bytes += (long)((AbstractFile)f).size;
                return Tuple.Create(conf.folders.Count, conf.patterns?.Count ?? 0, files.Count, bytes);
            }
        }
    }
}
