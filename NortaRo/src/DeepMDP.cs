/*
 * Holds detection state for a scanned file: resolution, a date, and the base file size and
 * integrity flag, all reset by clearData when the object is constructed. setFileNameAndDate turns
 * the resolution and date into a generated file name through Labeling, but only when no name has
 * been detected yet. It also records the date as the file's modified date.
 */
using System;
using System.Collections.Generic;

namespace NortaRo
{
    internal partial class DeepMDP : DeepAbstract
    {
        public DeepMDP(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            // If clearData throws, the finally block disposes the base before the exception leaves
            // the constructor, so a half-built object does not keep its base resources.
            bool constructed = false;
            try
            {
                this.clearData();
                constructed = true;
            }
            finally
            {
                if (!constructed)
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
            this.xres = 0u;
            this.yres = 0u;
            this.m_DateTime = null;
        }

        private void setFileNameAndDate()
        {
            // Only a null name triggers naming; an empty string counts as already named.
            if (this.detectedFileName() == null)
            {
                Dictionary<ushort, object> dictionary = new Dictionary<ushort, object>();
                ValueType dateTime = this.m_DateTime;
                ValueType date;
                if (dateTime != null)
                {
                    date = dateTime;
                }
                else
                {
                    date = null;
                }
                if (date != null)
                {
                    dictionary[6] = date;
                    base.modifiedDate = date;
                }
                uint width = this.xres;
                // Size keys are added only when both dimensions are nonzero; for example, 640 by 0
                // adds neither key.
                if (width > 0u && this.yres > 0u)
                {
                    dictionary[9] = width;
                    dictionary[10] = this.yres;
                }
                string fileName = Labeling.makeFileName(dictionary);
                if (fileName != null)
                {
                    fileName = Labeling.normalizeFileName(fileName);
                    this.setDetectedFileName(fileName);
                }
            }
        }

        private ValueType GetImageDate()
        {
            ValueType dateTime = this.m_DateTime;
            if (dateTime != null)
            {
                return dateTime;
            }
            return null;
        }

        private uint xres;

        private uint yres;

        private ValueType m_DateTime;
    }
}
