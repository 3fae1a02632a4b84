using System;

namespace NortaRo
{
    internal unsafe partial class DDNTFSRestorerV2
    {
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
