/*
 * Holds per-probe state as a next-chunk counter, a page size and two sets of flags, search* and
 * is*, which the constructor all sets to false or zero. encodeToDictionary writes every one of
 * these fields into the base class's dictionary under a key spelled exactly like the field.
 * initWithDictionary reads the same keys back, so both methods must keep the same key strings for
 * state to survive a round trip. In both directions the base class's own encode or init runs
 * first.
 */
using System;
using Claunia.PropertyList;

namespace NortaRo
{
    partial class DeepSQLITE: DeepAbstract
    {


        /// <summary>
        /// Next-chunk counter; it is stored as a number and read back as a long narrowed to int.
        /// </summary>
        public int m_nextchunk;
      

        /// <summary>
        /// Starts at zero and is persisted the same way as m_nextchunk.
        /// </summary>
        public int pageSize;
        /// <summary>
        /// Each search* and is* flag below starts false in the constructor and is persisted under a
        /// key identical to its field name.
        /// </summary>
        public bool searchLRCAT;
        public bool searchSQLITE;
        public bool searchABCDDB;
        public bool searchBOK;
        public bool searchIBANK;
        public bool searchFCPEVENT;
        public bool searchSKETCH;
        public bool searchSTOREDATA;
        public bool searchMUSE;
        public bool isLRCAT;
        public bool isABCDDB;
        public bool isBOK;
        public bool isIBANK;
        public bool isFCPEVENT;
        public bool isSKETCH;
        public bool isSTOREDATA;
        public bool isMUSE;

       
        /// Constructor
        ///
        /// <parm n="scanner">Scanner doing the work
        /// <\parm>
        /// <parm n="block">Starting block.
        /// <\parm>
        public DeepSQLITE (DeepScanner scanner, ulong block) : base (scanner, block)
        {
            // f0 becomes true only after every field is set. If an assignment throws first, the
            // finally block calls Dispose(true) before the exception leaves the constructor, so a
            // half-built object is disposed rather than left behind.
            bool f0 = false;
            try {
                m_nextchunk = 0;
                pageSize = 0;
                searchLRCAT = false;
                searchSQLITE = false;
                searchABCDDB = false;
                searchBOK = false;
                searchIBANK = false;
                searchFCPEVENT = false;
                searchSKETCH = false;
                searchSTOREDATA = false;
                searchMUSE = false;
                isLRCAT = false;
                isABCDDB = false;
                isBOK = false;
                isIBANK = false;
                isFCPEVENT = false;
                isSKETCH = false;
                isSTOREDATA = false;
                isMUSE = false;
                f0 = true;
            } finally {
                if (!f0) {
                    Dispose (true);
                }
            }
        }

        
        /// <summary>
        /// Adds each field to the base class's dictionary as an NSNumber, with booleans and ints
        /// wrapped the same way. Each key is distinct, so the order of the blocks does not change
        /// the result.
        /// </summary>
        public override NSDictionary encodeToDictionary ()
        {
            NSDictionary dict = base.encodeToDictionary ();

            {
                NSNumber b = NSNumber.Wrap (searchBOK);
                dict ["searchBOK"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (searchIBANK);
                dict ["searchIBANK"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (searchLRCAT);
                dict ["searchLRCAT"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (searchSKETCH);
                dict ["searchSKETCH"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (searchSQLITE);
                dict ["searchSQLITE"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (searchABCDDB);
                dict ["searchABCDDB"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (searchFCPEVENT);
                dict ["searchFCPEVENT"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (searchSTOREDATA);
                dict ["searchSTOREDATA"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (searchMUSE);
                dict ["searchMUSE"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (isBOK);
                dict ["isBOK"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (isIBANK);
                dict ["isIBANK"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (isLRCAT);
                dict ["isLRCAT"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (isABCDDB);
                dict ["isABCDDB"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (isSKETCH);
                dict ["isSKETCH"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (isFCPEVENT);
                dict ["isFCPEVENT"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (isSTOREDATA);
                dict ["isSTOREDATA"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (isMUSE);
                dict ["isMUSE"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (m_nextchunk);
                dict ["m_nextchunk"] = b;
            }

            {
                NSNumber b = NSNumber.Wrap (pageSize);
                dict ["pageSize"] = b;
            }

            // KeepAlive holds this object reachable until every field has been read, so a
            // finalizer cannot run partway through encoding.
            GC.KeepAlive (this);
            return dict;
        }

        /// <summary>
        /// Restores what encodeToDictionary wrote. A missing key leaves its field as it is, so on a
        /// freshly built probe it keeps the constructor default of false or zero. A value under a
        /// known key that is not an NSNumber makes the cast throw InvalidCastException, and fields
        /// read before that point stay restored.
        /// </summary>
        public override void initWithDictionary (NSDictionary dic)
        {
            NSObject val = null;
            
            // The base class gets the dictionary even when it is null; only this class's own keys
            // are guarded by the null check below.
            base.initWithDictionary (dic);
            

            if (dic != null) {

            
                // val is cleared before each lookup; TryGetValue also resets it when the key is
                // absent.
                val = null;
                if (dic.TryGetValue ("searchBOK", out val)) {
                    searchBOK = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("searchIBANK", out val)) {
                    searchIBANK = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("searchLRCAT", out val)) {
                    searchLRCAT = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("searchSKETCH", out val)) {
                    searchSKETCH = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("searchSQLITE", out val)) {
                    searchSQLITE = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("searchABCDDB", out val)) {
                    searchABCDDB = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("searchFCPEVENT", out val)) {
                    searchFCPEVENT = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("searchSTOREDATA", out val)) {
                    searchSTOREDATA = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("searchMUSE", out val)) {
                    searchMUSE = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("isBOK", out val)) {
                    isBOK = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("isIBANK", out val)) {
                    isIBANK = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("isLRCAT", out val)) {
                    isLRCAT = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("isSKETCH", out val)) {
                    isSKETCH = ((NSNumber)val).ToBool ();
                }

                val = null;
                if (dic.TryGetValue ("isABCDDB", out val)) {
                    isABCDDB = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("isFCPEVENT", out val)) {
                    isFCPEVENT = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("isSTOREDATA", out val)) {
                    isSTOREDATA = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("isMUSE", out val)) {
                    isMUSE = ((NSNumber)val).ToBool ();
                }

            
                val = null;
                if (dic.TryGetValue ("m_nextchunk", out val)) {
                    // Read as a long and cast to int. In an unchecked context a stored value
                    // outside the int range keeps only its low 32 bits, so 4294967297 becomes 1.
                    m_nextchunk = (int)((NSNumber)val).ToLong ();
                }

            
                val = null;
                if (dic.TryGetValue ("pageSize", out val)) {
                    pageSize = (int)((NSNumber)val).ToLong ();
                }
            }

            
            GC.KeepAlive (this);
        }

        
    }
}
