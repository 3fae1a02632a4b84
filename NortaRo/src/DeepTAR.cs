/*
 * Holds a scan handler's chunk position, file count, empty-block count and detection flags, and
 * carries them through a property-list dictionary. The constructor sets the starting values and
 * disposes the base if setup throws. encodeToDictionary writes the base state and then the
 * counters and four flags. initWithDictionary restores the base state and then each key that is
 * present, so a dictionary from encodeToDictionary brings back those counters and flags.
 */
using Claunia.PropertyList;
using System;

namespace NortaRo
{
    internal partial class DeepTAR : DeepAbstract
    {
        /// <summary>
        /// Starts with no chunk, no files and no detected variant, except isXHW, which starts true.
        /// </summary>
        public DeepTAR(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            // constructed becomes true only after every field is set. If an assignment before it
            // throws, the finally block disposes the base, so a half-built handler keeps no
            // resources.
            bool constructed = false;
            try
            {
                this.m_nextchunk = 0u;
                this.m_fileCount = 0;
                this.isUSTAR = false;
                this.isGNU = false;
                this.isPAXHeader = false;
                this.isTAR = false;
                this.isXHW = true;
                this.m_emptyBlockCount = 0;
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

        /// <summary>
        /// isUSTAR, isGNU and isPAXHeader are not saved, so a restored handler keeps the values it
        /// had before loading.
        /// </summary>
        public override NSDictionary encodeToDictionary()
        {
            NSDictionary dict = base.encodeToDictionary();
            // The unsigned chunk counter is stored as a long and narrowed back to uint on load.
            NSNumber nextChunk = NSObject.Wrap(this.m_nextchunk);
            dict["m_nextchunk"] = nextChunk;
            NSNumber fileCount = NSObject.Wrap(this.m_fileCount);
            dict["m_fileCount"] = fileCount;
            NSNumber emptyBlockCount = NSObject.Wrap(this.m_emptyBlockCount);
            dict["m_emptyBlockCount"] = emptyBlockCount;
            // All four flags are written whatever their value, so a save followed by a load
            // reproduces each one.
            NSNumber searchTar = NSObject.Wrap(this.searchTAR);
            dict["searchTAR"] = searchTar;
            NSNumber searchXhw = NSObject.Wrap(this.searchXHW);
            dict["searchXHW"] = searchXhw;
            NSNumber isTar = NSObject.Wrap(this.isTAR);
            dict["isTAR"] = isTar;
            NSNumber isXhw = NSObject.Wrap(this.isXHW);
            dict["isXHW"] = isXhw;
            GC.KeepAlive(this);
            return dict;
        }

        /// <summary>
        /// Each key is optional; a missing key leaves its field as the constructor set it.
        /// </summary>
        public override void initWithDictionary(NSDictionary dic)
        {
            NSObject obj = null;
            // The base state is restored before any key here, even when dic is null.
            base.initWithDictionary(dic);
            if (dic != null)
            {
                obj = null;
                if (dic.TryGetValue("m_nextchunk", out obj))
                {
                    this.m_nextchunk = (uint)((NSNumber)obj);
                }
                if (dic.TryGetValue("m_fileCount", out obj))
                {
                    // A dictionary without this key leaves the count as it was, which is zero on a
                    // freshly constructed handler.
                    this.m_fileCount = (int)((NSNumber)obj);
                }
                if (dic.TryGetValue("m_emptyBlockCount", out obj))
                {
                    this.m_emptyBlockCount = (int)((NSNumber)obj);
                }
                if (dic.TryGetValue("searchTAR", out obj))
                {
                    this.searchTAR = ((NSNumber)obj).ToBool();
                }
                if (dic.TryGetValue("searchXHW", out obj))
                {
                    this.searchXHW = ((NSNumber)obj).ToBool();
                }
                if (dic.TryGetValue("isTAR", out obj))
                {
                    this.isTAR = ((NSNumber)obj).ToBool();
                }
                if (dic.TryGetValue("isXHW", out obj))
                {
                    // isXHW starts true, so on a freshly constructed handler a missing key leaves
                    // it true, not false.
                    this.isXHW = ((NSNumber)obj).ToBool();
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The constructor does not set searchTAR or searchXHW, so both start false until they are
        /// assigned or loaded.
        /// </summary>
        public bool searchTAR;

        public bool searchXHW;

        private uint m_nextchunk;

        private bool isUSTAR;

        private bool isGNU;

        private bool isPAXHeader;

        private bool isTAR;

        private bool isXHW;

        private int m_fileCount;

        private int m_emptyBlockCount;
    }
}
