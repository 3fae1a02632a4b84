/*
 * Releases three native structures kept for a deep exFAT partition scan, and answers a signature
 * probe by passing the caller's buffer to ScanBytes at an offset counted in scanner blocks.
 * Disposal always runs the release before the base class's Dispose.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.InteropServices;

namespace NortaRo
{
    unsafe internal partial class DeepExfatPartition : DeepAbstract
    {
        private _exfat_pscan_t_* m_pscan;
        private _apc_bench_t_* m_bench;
        private _exfat_pscan_hops_t_* m_hops;

        void __del_refs() {
            __del_refs_internal();
        }

        void __del_refs_internal() {
            if (m_hops != null) {
                // 784 is the sum of the three sizes passed below (160 + 24 + 600). m_bench and
                // m_pscan are handed to Cg.delete only when m_hops is set.
                GC.RemoveMemoryPressure(784);
                Cg.delete(m_hops, 160);
                m_hops = null;

                Cg.delete(m_bench, 24);
                m_bench = null;

                Cg.delete(m_pscan, 600);
                m_pscan = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool scanForSignature(byte* buffer, int size, ulong nblock) {
            // The second argument scales the block number by scanner.blocksize: for example,
            // nblock 3 with blocksize 512 gives 1536.
            return ScanBytes(0, (ulong)scanner.blocksize * nblock, (ulong)size, buffer) != null ? true : false;
        }

        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0) {
            if (A_0) {
                try {
                    __del_refs_internal();
                } finally {
                    base.Dispose(true);
                }
            } else {
                try {
                    __del_refs_internal();
                } finally {
                    base.Dispose(false);
                }
            }
        }
    }
}
