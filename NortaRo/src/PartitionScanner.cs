/*
 * Exposes a partition scan's results and progress: the found partitions and probes, their count,
 * and a current/total pair read from m_current and m_sentinel. Release, the finalizer and both
 * Dispose paths all end in qkb().
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NortaRo
{
	partial class PartitionScanner: IDisposable
	{
        public unsafe Coll.Index.aeu* m_locations;
        public int m_state;
        public AbstractFileSystem m_afs;
        public ulong m_sentinel, m_current;

		private void Release()
		{
            qkb();
		}


        /// <summary>
        /// Returns the list object itself, not a copy, so callers see later additions and can
        /// change it.
        /// </summary>
        public List<AbstractFSObject> partitions ()
        {
            return m_partitions;
        }

        public List<DeepAbstract> probes ()
        {
            return m_probes;
        }
        
        public ulong foundPartitions() {
            long result = m_partitions.Count;
            GC.KeepAlive(this);
            return (ulong)result;
        }
        

        public ulong progressCurrent()
        {
            return m_current;
        }
        
        public ulong progressTotal()
        {
            return m_sentinel;
        }

        ~PartitionScanner() {
            Dispose(false);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if(disposing) {
                qkb();
            }
            else {
                qkb();
            }
        }
        
        /// <summary>
        /// SuppressFinalize stops the finalizer from calling qkb() a second time after an explicit
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
