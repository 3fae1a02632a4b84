using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NortaRo
{
    partial class ScannerRezult
    {
        /// <summary>
        /// Every file the scan found, whatever the filters show: the children of the raw-files
        /// folder (reassigned whenever the trees are recreated).
        /// </summary>
        internal List<AbstractFSObject> m_resultFiles;

        private readonly Dictionary<(DiskInfo, uint), object> partitionSessions = new Dictionary<(DiskInfo, uint), object>();

        /// <summary>
        /// The file-system session the scan keeps open for a partition, made the first time it is
        /// asked for; ftype 0x0A is exFAT. Other types keep no session.
        /// </summary>
        internal object _getSessionForPartition(DiskInfo part, uint ftype)
        {
            lock (partitionSessions)
            {
                if (partitionSessions.TryGetValue((part, ftype), out object s))
                    return s;
                object created = null;
                if (ftype == 0x0A)
                {
                    m_exfatSession = new ExfatSession();
                    created = m_exfatSession;
                }
                if (created != null)
                    partitionSessions[(part, ftype)] = created;
                return created;
            }
        }

        /// <summary>
        /// Clears the FAT32 cluster index (48 bytes) before its memory is freed.
        /// </summary>
        internal static unsafe void FatTableClusterIndex_Destruct(FatTableClusterIndex* index)
        {
            if (index != null)
                NativeMemory.Clear(index, 48);
        }

        /// <summary>
        /// Clears the FAT32 file record index (16 bytes) before its memory is freed.
        /// </summary>
        internal static unsafe void Fat32FileRecordIndex_Destruct(Fat32FileRecordIndex* index)
        {
            if (index != null)
                NativeMemory.Clear(index, 16);
        }

        /// <summary>
        /// Closes the partition sessions.
        /// </summary>
        internal void closePartitionSessions()
        {
            lock (partitionSessions)
            {
                foreach (var s in partitionSessions.Values)
                    (s as IDisposable)?.Dispose();
                partitionSessions.Clear();
                m_exfatSession = null;
            }
        }
    }
}
