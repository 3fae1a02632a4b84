/*
 * Represents one deep-scan hit carrying a title, a date, a format version and a size limit
 * inherited as fileSize. setFileNameAndDate builds a normalized detected name from the title and
 * date, but only when no name is set yet. checkFilePositionAndSize checks a position/size pair
 * against fileSize without 32-bit wraparound. The two search flags round-trip through the
 * property-list dictionary on top of the base class's keys.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Claunia.PropertyList;

namespace NortaRo
{
    partial class DeepNSF : DeepAbstract
    {
        string m_Title;
        /// <summary>
        /// Kept as a boxed ValueType so null can mean that no date was found.
        /// </summary>
        System.ValueType m_DateTime;
        bool isNTF;
        uint m_Version;

        public bool searchNSF;
        public bool searchNTF;

        public DeepNSF(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_Title = null;
            m_DateTime = null;
            isNTF = false;

            searchNSF = false;
            searchNTF = false;
        }

        ~DeepNSF()
        {
           this.Dispose(false);
        }

        public void setFileNameAndDate()
        {
            // Runs only when no name has been detected, so an existing name is never overwritten.
            if (string.IsNullOrEmpty(detectedFileName()))
            {
                string detName;

                // Key 0 carries the title and key 6 the date into Labeling.makeFileName; absent
                // values are simply left out of the dictionary.
                Dictionary<System.UInt16, object> dic = new Dictionary<System.UInt16, object>();

                string t = m_Title;
                if (t != null)
                {
                    dic[0] = t;
                }

                System.ValueType d = m_DateTime;
                if (d != null)
                {
                    dic[6] = d;
                    // The date becomes modifiedDate even if makeFileName later returns null.
                    modifiedDate = d;
                }

                detName = Labeling.makeFileName(dic);

                // A null result leaves the detected name unset.
                if (detName != null)
                {
                    detName = Labeling.normalizeFileName(detName);
                    setDetectedFileName(detName);
                }
            }
        }

        public System.ValueType getDateTime()
        {
            return m_DateTime;
        }

        public bool checkFilePositionAndSize(uint pos, uint size)
        {           

            // Position and size must be both positive or both zero; a pair with exactly one zero
            // is rejected by the else branch.
            if (pos > 0 && size > 0)
            {
                // From version 21, pos counts 256-byte units, so for example pos 16 and size 100
                // give byte range 4096 to 4196, which must not pass fileSize.
                if (m_Version >= 21)
                {
                    // 0x1000000 * 256 is 2^32, so any larger pos would wrap the uint product.
                    if (pos > 0xffffff)
                        return false;

                    uint rPs = pos * 256U;
                    // Rejects sums that would exceed 0xFFFFFFFF instead of letting them wrap to a
                    // small value.
                    if (rPs > 0xFFFFFFFF - size)
                        return false;

                    return ((rPs + size) <= fileSize);
                }
                else
                {
                    // Check for 4 GB                        
                    if (pos > 0xFFFFFFFF - size)
                        return false;

                    // Here pos is a plain byte offset.
                    return ((pos + size) <= fileSize);
                }
            }
            else
            {
                return (pos == 0 && size == 0);
            }
        }

        public override NSDictionary encodeToDictionary()
        {
            NSDictionary baseDic = base.encodeToDictionary();

            // The keys must match the ones read in initWithDictionary.
            NSNumber searchNSFNum = NSNumber.Wrap(searchNSF);
            baseDic["searchNSF"] = searchNSFNum;

            NSNumber searchNTFNum = NSNumber.Wrap(searchNTF);
            baseDic["searchNTF"] = searchNTFNum;

            GC.KeepAlive(this);
            return baseDic;
        }

        public override void initWithDictionary(NSDictionary dic)
        {
            NSObject valObj = null;

            base.initWithDictionary(dic);

            if (dic != null)
            {                
                valObj = null;
                // A missing key leaves the flag at its current value, false after construction.
                if (dic.TryGetValue("searchNSF", out valObj))
                {
                    searchNSF = ((NSNumber)valObj).ToBool();
                }

                if (dic.TryGetValue("searchNTF", out valObj))
                {
                    searchNTF = ((NSNumber)valObj).ToBool();
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Nothing to release here; Dispose still forwards to the base.
        /// </summary>
        void free_struct()
        {

        }

        protected override void Dispose(
            #pragma warning disable 0169
            bool
            #pragma warning restore 0169
            disposing)
        {
            // Both branches differ only in the flag passed on; the finally makes base disposal run
            // even if free_struct throws.
            if (disposing)
            {
                try
                {
                    free_struct();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    free_struct();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
