using System;
using System.Threading.Tasks;

namespace NortaRo
{
    // The other half: the byte tables of the section search, the empty-cluster check, and the
    // step that runs the three checks on the current cluster.
    public partial class ClusterGroupScanner
    {
        /// <summary>
        /// testTable[b] is true when b is the last letter of one of the box types the section
        /// pass looks for.
        /// </summary>
        unsafe void setTestTable()
        {
            for (int b = 0; b < 256; b++)
            {
                testTable[b] = false;
            }
            foreach (uint type in GprScanner.sectionBoxTypes)
            {
                testTable[(byte)type] = true;
            }
        }

        /// <summary>
        /// Horspool shifts for the box types: how far the window may move when byte b is under its
        /// last position; 4 for a byte in none of the first three letters.
        /// </summary>
        unsafe void prepareJumpTable()
        {
            for (int b = 0; b < 256; b++)
            {
                jumpTable[b] = 4;
            }
            foreach (uint type in GprScanner.sectionBoxTypes)
            {
                for (int i = 0; i < 3; i++)
                {
                    byte letter = (byte)(type >> (8 * (3 - i)));
                    byte shift = (byte)(3 - i);
                    if (shift < jumpTable[letter])
                    {
                        jumpTable[letter] = shift;
                    }
                }
            }
        }

        /// <summary>
        /// Counts the empty (zero) bytes the current cluster starts with, in whole sectors, into
        /// skipBytes: a full cluster means it is empty. Then lets the two scans go on.
        /// </summary>
        unsafe void checkBufferEmptyMethod()
        {
            uint size = currentClusterSize();
            uint sector = (uint)gprScanner.sectorSize;
            byte* data = currentClusterData();
            uint empty = 0;
            if (data != null && sector > 0)
            {
                while (empty + sector <= size && new ReadOnlySpan<byte>(data + empty, (int)sector).IndexOfAnyExcept((byte)0) < 0)
                {
                    empty += sector;
                }
                if (empty + sector > size && empty < size && new ReadOnlySpan<byte>(data + empty, (int)(size - empty)).IndexOfAnyExcept((byte)0) < 0)
                {
                    empty = size;
                }
            }
            else
            {
                empty = gprScanner.clusterSizeBytes;
            }
            // A cluster shorter than a whole one (at the buffer's end) that is all zero is empty
            // too.
            skipBytes = empty >= size ? gprScanner.clusterSizeBytes : empty;
            if (skipBytes == gprScanner.clusterSizeBytes)
            {
                gprScanner.noteEmptyCluster();
            }
            waitForEmptyDataCheck.Set();
        }

        /// <summary>The current cluster's bytes, or null past the buffer.</summary>
        internal unsafe byte* currentClusterData()
        {
            if (clustersBuffer == null || currentClusterOffset >= clustersBufferSize)
            {
                return null;
            }
            return clustersBuffer + currentClusterOffset;
        }

        /// <summary>How many bytes of the current cluster are in the buffer.</summary>
        internal uint currentClusterSize()
        {
            if (currentClusterOffset >= clustersBufferSize)
            {
                return 0;
            }
            ulong left = clustersBufferSize - currentClusterOffset;
            return (uint)Math.Min(left, gprScanner.clusterSizeBytes);
        }

        /// <summary>
        /// Runs the frame and section scans of the current cluster on two tasks, once the
        /// empty-data check (run here) has set skipBytes, and waits for both.
        /// </summary>
        public void scanCurrentCluster()
        {
            waitForEmptyDataCheck.Reset();
            allScans[0] = Task.Run(framesScannerAction);
            allScans[1] = Task.Run(sectionScannerAction);
            checkBufferEmptyAction();
            Task.WaitAll(allScans);
        }
    }
}
