/*
 * Walks a caller-supplied buffer of disk clusters one cluster at a time, tracking the byte offset
 * inside the buffer and the matching starting block number. The expected order is: construct, call
 * setClustersBuffer, then loop on nextCluster or isEOF. Two 256-byte lookup tables are kept in
 * native memory and released through freeTables on Dispose or finalization. The two scan methods
 * first wait on a shared event and then copy skipBytes. Unless the whole cluster is skipped, they
 * pass this scanner to the GprScanner frame test or section test.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace NortaRo
{
    public partial class ClusterGroupScanner : IDisposable
    {
        /// <summary>
        /// Both tables are allocated with 256 entries, aligned to 64 bytes, and filled in the
        /// constructor.
        /// </summary>
        public unsafe byte *jumpTable;
        public unsafe Boolean *testTable;

        GprScanner gprScanner;

        /// <summary>
        /// This buffer comes from setClustersBuffer, and freeTables releases only the two tables,
        /// never this buffer.
        /// </summary>
        unsafe byte* clustersBuffer = (byte*)0;
        ulong clustersBufferSize = 0;
        ulong currentStartBlock;
        ulong currentClusterOffset;
        /// <summary>
        /// When this equals clusterSizeBytes, isLastClusterEmpty reports the cluster as empty and
        /// both scan methods skip their test.
        /// </summary>
        uint skipBytes = 0;

        Task[] allScans = null;

        System.Action framesScannerAction, sectionScannerAction, checkBufferEmptyAction;
        /// <summary>
        /// Both scan methods block here before reading skipBytes, so neither runs its test until
        /// this event is set.
        /// </summary>
        private ManualResetEventSlim waitForEmptyDataCheck;

        void scanFramesMethod()
        {
            waitForEmptyDataCheck.Wait();
            uint skipBytesLocal = this.skipBytes; // save the value here un order to protect it from overwritting

            // With clusterSizeBytes 4096, a skipBytes of 4096 skips the test, while 512 is passed
            // on to it.
            if (skipBytesLocal != gprScanner.clusterSizeBytes)
            {
                gprScanner.test_mp4_frame(this, skipBytesLocal);
            }
        }

        void scanSectionsMethod()
        {
            waitForEmptyDataCheck.Wait();
            uint skipBytesLocal = this.skipBytes; // save the value here un order to protect it from overwritting

            if (skipBytesLocal != gprScanner.clusterSizeBytes)
            {
                gprScanner.test_mp4_sect(this, skipBytesLocal);
            }
        }

        #region Interface IDisposable
        protected virtual void Dispose(Boolean disposing)
        {
            freeTables();
        }

        void releaseTables()
        {
            freeTables();
        }

        unsafe void freeTables()
        {
            byte* z = this.jumpTable;
            // Each pointer is reset to null after freeing, so a repeated call frees nothing twice.
            if (z != null)
            {
                NativeMemory.AlignedFree(z);
                this.jumpTable = null;
            }
            bool* x = this.testTable;
            if ((IntPtr)x != 0)
            {
                NativeMemory.AlignedFree(x);
                this.testTable = null;
            }
        }
        #endregion

        public unsafe ClusterGroupScanner(GprScanner _scanner)
        {
            framesScannerAction = scanFramesMethod;
            sectionScannerAction = scanSectionsMethod;
            checkBufferEmptyAction = this.checkBufferEmptyMethod;
            waitForEmptyDataCheck = new ManualResetEventSlim();

            // The buffers must exist before setTestTable and prepareJumpTable write into them.
            this.jumpTable = (byte*)NativeMemory.AlignedAlloc(256, 64);
            this.testTable = (bool*)NativeMemory.AlignedAlloc(256, 64);
            this.setTestTable();
            this.prepareJumpTable();
            this.gprScanner = _scanner;
            this.clustersBuffer = (byte *) IntPtr.Zero;
            this.clustersBufferSize = 0;
            this.currentStartBlock = 0;
            this.currentClusterOffset = 0;
            this.allScans = new Task[2];
        }

        public unsafe void setClustersBuffer(byte* _clusterBuffer, ulong _clustersBufferSize, ulong _currentStartBlock)
        {
            this.clustersBuffer = _clusterBuffer;
            this.clustersBufferSize = _clustersBufferSize;
            this.currentStartBlock = _currentStartBlock;
            this.currentClusterOffset = 0;
        }

        public Boolean isEOF()
        {
            return this.currentClusterOffset >= this.clustersBufferSize;
        }

        /// <summary>
        /// Worked example with an 8192-byte buffer and 4096-byte clusters: the first call moves to
        /// offset 4096 and returns false, the second moves to 8192 and returns true.
        /// </summary>
        public Boolean nextCluster()
        {
            this.currentClusterOffset += this.gprScanner.clusterSizeBytes;
            this.currentStartBlock += this.gprScanner.clusterSizeSectors;

            return this.currentClusterOffset >= this.clustersBufferSize;
        }

        public ulong currentBlock()
        {
            return this.currentStartBlock;
        }

        public Boolean isLastClusterEmpty()
        {
            return this.skipBytes == gprScanner.clusterSizeBytes;
        }

        ~ClusterGroupScanner()
		{
			this.Dispose(false);
		}

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps the object reachable until finalization has been suppressed.
            GC.KeepAlive(this);
        }
    }
}
