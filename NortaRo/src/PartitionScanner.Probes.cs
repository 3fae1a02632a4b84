using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace NortaRo
{
    /// <summary>
    /// Searches a disk for partitions that its partition table no longer lists: the partition
    /// probes (the DeepAbstract types named *Partition) look at every block for the boot sectors
    /// of their file systems, and each partition they find is kept in m_partitions and added to
    /// the disk as a new source.
    /// </summary>
    partial class PartitionScanner
    {
        internal List<AbstractFSObject> m_partitions = new List<AbstractFSObject>();
        internal List<DeepAbstract> m_probes = new List<DeepAbstract>();
        private DeepScanner m_deep;
        private DiskInfo m_disk;

        internal PartitionScanner(int blockSize, DiskInfo disk)
        {
            m_disk = disk;
            m_deep = new DeepScanner(blockSize, 0, disk != null ? disk.size : 0);
            m_deep.fsplit1000 = false;
            foreach (Type t in DeepScanner.carverTypes(true).OrderBy(t => t.Name, StringComparer.Ordinal))
            {
                try
                {
                    m_probes.Add(m_deep.createCarver(t));
                }
                catch (Exception ex)
                {
                    Logger.Trace("{0}", "partition probe " + t.Name + " left out: " + (ex.InnerException ?? ex).Message);
                }
            }
            m_deep.deepersList.AddRange(m_probes);
            m_sentinel = m_deep.blockCount;
            m_current = 0;
        }

        /// <summary>
        /// Reads the whole disk with the probes. Found partitions go to m_partitions, into the
        /// results and onto the disk (as virtual partitions).
        /// </summary>
        internal void scan(Scanner scanner, DiskInfo disk, DBScannerSession sc, DoWorkEventArgs e)
        {
            m_state = 1;
            m_sentinel = m_deep.blockCount;
            NortaRo.Scanners.ScanMethod.run(scanner, disk, sc, m_deep, false, e, found =>
            {
                m_current = m_deep.currentBlock;
                lock (m_partitions)
                    m_partitions.AddRange(found);
                SessionManager.shared._processList(found);
            });
            m_current = m_deep.currentBlock;
            m_state = scanner.isCancelled ? 3 : 2;
        }

        /// <summary>
        /// Releases the probes and the lists (called by Dispose and the finalizer).
        /// </summary>
        private void qkb()
        {
            var deep = m_deep;
            m_deep = null;
            if (deep != null)
            {
                deep.deepersList.Clear();
                deep.Dispose();
            }
            foreach (DeepAbstract probe in m_probes)
                probe.Dispose();
            m_probes.Clear();
            m_disk = null;
        }
    }
}
