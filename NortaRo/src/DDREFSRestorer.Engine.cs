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
            : base(devicePath, offset, blockSize)
        {
            m_offset = offset;
        }

        internal override ulong offsetOnSource => m_offset;
    }
}
