/*
 * Keeps detection state for a scanned file and resets it through clearData. The constructor runs
 * clearData inside a try, so a failure disposes the base before the exception propagates.
 */
using System;

namespace NortaRo
{
    internal partial class DeepPPM : DeepAbstract
    {
        public DeepPPM(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            bool flag = false;
            try
            {
                this.clearData();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    base.Dispose(true);
                }
            }
        }

        public void clearData()
        {
            this.setDetectedFileName(null);
            base.fileSize = 0UL;
            base.badFileDataIntegrity = false;
            this.m_DateTime = null;
        }

        private ValueType m_DateTime;
    }
}
