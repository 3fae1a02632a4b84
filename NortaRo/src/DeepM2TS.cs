/*
 * Holds scan state for one DeepAbstract subclass: four search flags, four detection flags and a
 * chunk counter, all false or zero after construction. encodeToDictionary adds them to the base
 * class's property-list dictionary under keys equal to the field names. initWithDictionary reads
 * the same keys back, so saved scanner state can be restored. Both methods must use identical key
 * strings, or a round trip silently drops values.
 */
using System;
using dokan;
using Claunia.PropertyList;

namespace NortaRo
{
    partial class DeepM2TS : DeepAbstract

    {

        /// <summary>
        /// Public flags that any caller can set; each is saved and restored by name along with the
        /// base state.
        /// </summary>
        public bool searchM2T;
        public bool searchTS;
        public bool searchM2TS;
        public bool searchTOD;
        public bool isM2T;
        public bool isM2TS;
        public bool isTOD;
        public bool isTS;
        /// <summary>
        /// Chunk position held as an int; it is saved as a number and narrowed back to int on load.
        /// </summary>
        private int m_nextchunk;

        public DeepM2TS(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            // If field setup fails, the base part is disposed before the exception is rethrown, so
            // no half-built object is left holding base resources.
            try
            {
                m_nextchunk = 0;
                searchM2T = false;
                searchTS = false;
                searchM2TS = false;
                searchTOD = false;
                isM2T = false;
                isM2TS = false;
                isTOD = false;
                isTS = false;
            }
            catch 
            {
                base.Dispose(true);
                throw;
            }
        }
        public override NSDictionary encodeToDictionary()
        {
            // Starts from the base dictionary so inherited entries are kept, then adds each field
            // as an NSNumber under its own name.
            NSDictionary ret = base.encodeToDictionary();
            NSNumber search_m2_t;
            search_m2_t = NSObject.Wrap(this.searchM2T);
            ret["searchM2T"] = search_m2_t;
            NSNumber search_m2_ts;
            search_m2_ts = NSObject.Wrap(this.searchM2TS);
            ret["searchM2TS"] = search_m2_ts;
            NSNumber search_tod;
            search_tod = NSObject.Wrap(this.searchTOD);
            ret["searchTOD"] = search_tod;
            NSNumber search_ts;
            search_ts = NSObject.Wrap(this.searchTS);
            ret["searchTS"] = search_ts;
            NSNumber is_m2_t;
            is_m2_t = NSObject.Wrap(this.isM2T);
            ret["isM2T"] = is_m2_t;
            NSNumber is_m2_ts;
            is_m2_ts = NSObject.Wrap(this.isM2TS);
            ret["isM2TS"] = is_m2_ts;
            NSNumber is_tod;
            is_tod = NSObject.Wrap(this.isTOD);
            ret["isTOD"] = is_tod;
            NSNumber is__ts;
            is__ts = NSObject.Wrap(this.isTS);
            ret["isTS"] = is__ts;
            NSNumber m_nextchunk_;
            m_nextchunk_ = NSObject.Wrap(this.m_nextchunk);
            ret["m_nextchunk"] = m_nextchunk_;
            // Keeps this instance reachable until the dictionary is complete.
            GC.KeepAlive(this);
            return ret;
        }

        public override void initWithDictionary(NSDictionary dic)
        {
            NSObject obj = null;
            // Base fields load first. A key absent from dic leaves the current value, such as the
            // constructor's false or zero.
            base.initWithDictionary(dic);
            if (dic != null)
            {
                if (dic.TryGetValue("searchM2T", out obj))
                {
                    // A stored value that is not an NSNumber makes this cast throw.
                    this.searchM2T = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("searchM2TS", out obj))
                {
                    this.searchM2TS = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("searchTOD", out obj))
                {
                    this.searchTOD = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("searchTS", out obj))
                {
                    this.searchTS = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("isM2T", out obj))
                {
                    this.isM2T = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("isM2TS", out obj))
                {
                    this.isM2TS = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("isTOD", out obj))
                {
                    this.isTOD = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("isTS", out obj))
                {
                    this.isTS = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("m_nextchunk", out obj))
                {
                    // Read as a long and cast back to int, the reverse of wrapping the int field
                    // when saving.
                    this.m_nextchunk = ((int)(((NSNumber)obj).ToLong()));
                };
            };
            GC.KeepAlive(this);
        }

    }
}
