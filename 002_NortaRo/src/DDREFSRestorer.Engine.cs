using System;

namespace NortaRo
{
    partial class DDREFSRestorer
    {
        internal DDREFSRestorer()
        {
        }

        /// <summary>
        /// A restorer of the file system that starts offset bytes into the disk or image at
        /// devicePath, whose file places count in blocks of blockSize bytes.
        /// </summary>
        internal DDREFSRestorer(string devicePath, ulong offset, ulong blockSize)
        {
            this.devicePath = devicePath;
            m_offset = offset;
            partOffset = offset;
            this.blockSize = blockSize;
        }

        internal override ulong offsetOnSource => m_offset;
    }
}
