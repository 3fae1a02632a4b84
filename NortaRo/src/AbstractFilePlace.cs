using System;
using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// Where a found file lies on the source: its runs of blocks, in file order. size is the
    /// number of runs, and setting it resizes m_block, keeping the runs that still fit.
    /// </summary>
    internal class AbstractFilePlace
    {
        public FileRun[] m_block;

        public AbstractFilePlace()
        {
            m_block = new FileRun[0];
        }

        public int size
        {
            get { return m_block.Length; }
            set
            {
                if (value < 0)
                    value = 0;
                if (value != m_block.Length)
                    Array.Resize(ref m_block, value);
            }
        }

        /// <summary>
        /// The first block of the file, or ulong.MaxValue when no run is known.
        /// </summary>
        public ulong startBlock
        {
            get { return m_block.Length > 0 ? m_block[0].startBlock : ulong.MaxValue; }
        }

        /// <summary>
        /// The number of blocks that all runs cover.
        /// </summary>
        public ulong blockCount
        {
            get
            {
                ulong n = 0;
                for (int i = 0; i < m_block.Length; i++)
                    n += m_block[i].blockCount;
                return n;
            }
        }

        /// <summary>
        /// The bytes all runs cover with blocks of sectorSize bytes.
        /// </summary>
        public ulong sizeForSector(int sectorSize)
        {
            return blockCount * (uint)sectorSize;
        }

        public ulong sizeForSector(uint sectorSize)
        {
            return blockCount * sectorSize;
        }

        /// <summary>
        /// The runs as a flat array of numbers: start, count, start, count...
        /// </summary>
        internal NSArray encode()
        {
            var arr = new NSArray(m_block.Length * 2);
            for (int i = 0; i < m_block.Length; i++)
            {
                arr.Add(NSObject.Wrap((long)m_block[i].startBlock));
                arr.Add(NSObject.Wrap((long)m_block[i].blockCount));
            }
            return arr;
        }

        internal static AbstractFilePlace decode(NSArray arr)
        {
            if (arr == null)
                return null;
            var fp = new AbstractFilePlace();
            fp.size = arr.Count / 2;
            for (int i = 0; i < fp.size; i++)
            {
                fp.m_block[i].startBlock = (ulong)((NSNumber)arr[i * 2]).ToLong();
                fp.m_block[i].blockCount = (ulong)((NSNumber)arr[i * 2 + 1]).ToLong();
            }
            return fp;
        }
    }
}
