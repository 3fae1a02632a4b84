using System;

namespace NortaRo
{
    internal unsafe partial class DDNTFSRestorerV2
    {
        internal DDNTFSRestorerV2()
        {
        }

        /// <summary>
        /// A restorer of the file system that starts offset bytes into the disk or image at
        /// devicePath, whose file places count in blocks of blockSize bytes.
        /// </summary>
        internal DDNTFSRestorerV2(string devicePath, ulong offset, ulong blockSize)
            : base(devicePath, offset, blockSize)
        {
            m_offset = offset;
        }

        internal override ulong offsetOnSource => m_offset;

        /// <summary>
        /// Closes the disk reader and forgets the last file's reader, then closes the source.
        /// </summary>
        void __del_refs_internal()
        {
            if (rd != null)
            {
                Module1.tskdr_close(rd);
                rd = null;
            }
            lastReader = null;
            lastAF = null;
            closeSource();
        }
    }
}
