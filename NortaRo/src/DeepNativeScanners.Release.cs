using System;

namespace NortaRo
{
    // Release of the native scanners and disk readers the file-system carvers hold; each pointer
    // is freed once and nulled, so the dispose paths may call these more than once.
    internal partial class DeepEXT4
    {
        private unsafe void pzt()
        {
            if (rd != null)
            {
                Module1.tskdr_close(rd);
                rd = null;
            }
            if (ext4Scanner != null)
            {
                Module1.delete(ext4Scanner, (ulong)sizeof(Ext4DeepScanner));
                ext4Scanner = null;
            }
        }
    }

    internal partial class DeepBTRFS
    {
        private unsafe void mnf()
        {
            if (btrfsScanner != null)
            {
                Module1.delete(btrfsScanner, (ulong)sizeof(BtrfsDeepScanner));
                btrfsScanner = null;
            }
        }
    }

    internal partial class DeepNTFS
    {
        private unsafe void finalizeTSKDiskReader()
        {
            if (rd != null)
            {
                Module1.tskdr_close(rd);
                rd = null;
            }
            if (ntfsScanner != null)
            {
                Module1.delete(ntfsScanner, (ulong)sizeof(NtfsDeepScanner));
                ntfsScanner = null;
            }
        }
    }

    internal partial class DeepFat32
    {
        private unsafe void ReleaseNative()
        {
            if (fatScanner != null)
            {
                Module1.delete(fatScanner, (ulong)sizeof(Fat32Scanner));
                fatScanner = null;
            }
        }
    }

    internal partial class DeepRefsPartition
    {
        /// <summary>
        /// Allocates the zeroed native scan state, bench and hops blocks (freed together by
        /// ReleaseNative) and tells the GC about their size.
        /// </summary>
        private unsafe void commonInit()
        {
            m_pscan = (_refs_pscan_t_*)Module1.@new(4272UL);
            new Span<byte>(m_pscan, 4272).Clear();
            m_bench = (_apc_bench_t_*)Module1.@new(24UL);
            new Span<byte>(m_bench, 24).Clear();
            m_hops = (_refs_pscan_hops_t_*)Module1.@new(80UL);
            new Span<byte>(m_hops, 80).Clear();
            GC.AddMemoryPressure(4376L);
        }
    }

    internal unsafe partial class DeepExfatPartition
    {
        /// <summary>
        /// Allocates the zeroed native scan state, bench and hops blocks that __del_refs frees.
        /// </summary>
        public DeepExfatPartition(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_pscan = (_exfat_pscan_t_*)Module1.@new(600UL);
            new Span<byte>(m_pscan, 600).Clear();
            m_bench = (_apc_bench_t_*)Module1.@new(24UL);
            new Span<byte>(m_bench, 24).Clear();
            m_hops = (_exfat_pscan_hops_t_*)Module1.@new(160UL);
            new Span<byte>(m_hops, 160).Clear();
            GC.AddMemoryPressure(784L);
        }
    }

    internal partial class DeepExfat
    {
        /// <summary>
        /// The carver owns its exFAT session; the native deep-scan state comes later, when the
        /// scan is made ready with a file system.
        /// </summary>
        public unsafe DeepExfat(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_ownSess = new ExfatSession();
            m_sess = m_ownSess;
            m_dscan = null;
        }
    }

    internal partial class ExfatLoop
    {
        // Which kinds of entries the loop collects.
        private uint m_roles;

        public ExfatLoop setRoles(uint v)
        {
            m_roles = v;
            return this;
        }
    }
}
