using System;

namespace NortaRo
{
    internal partial class DDEXT4Restorer
    {
        /// <summary>
        /// Closes the disk reader and forgets the last file's reader, then closes the source, so
        /// the next restore opens everything afresh.
        /// </summary>
        private unsafe void releaseReaders()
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
