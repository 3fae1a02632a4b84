/*
 * Tracks three search flags and two detection flags for a DeepAbstract scanner block, all false
 * after construction. encodeToDictionary adds each one as an NSNumber to the base class's
 * dictionary under its field name. initWithDictionary reads those keys back after the base state
 * has loaded. A key missing from the dictionary leaves its flag as it was, so loading into a fresh
 * object gives false for that flag.
 */
using System;
using dokan;
using Claunia.PropertyList;

namespace NortaRo
{
    partial class DeepMKV : DeepAbstract

    {

        public bool searchMKV;
        public bool searchWEBM;
        public bool searchEBML;
        public bool isMKV;
        public bool isWEBM;

        public DeepMKV(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            // If setup throws, the base part is disposed and the exception is rethrown.
            try
            {
                isMKV = false;
                isWEBM = false;
                searchMKV = false;
                searchWEBM = false;
                searchEBML = false;
            }
            catch 
            {
                base.Dispose(true);
                throw;
            }
        }
        public override NSDictionary encodeToDictionary()
        {
            // Base entries go in first, so this class adds only its own five keys.
            NSDictionary ret = base.encodeToDictionary();
            NSNumber search_ebml;
            search_ebml = NSObject.Wrap(this.searchEBML);
            ret["searchEBML"] = search_ebml;
            NSNumber search_mkv;
            search_mkv = NSObject.Wrap(this.searchMKV);
            ret["searchMKV"] = search_mkv;
            NSNumber search_webm;
            search_webm = NSObject.Wrap(this.searchWEBM);
            ret["searchWEBM"] = search_webm;
            NSNumber is_mkv;
            is_mkv = NSObject.Wrap(this.isMKV);
            ret["isMKV"] = is_mkv;
            NSNumber is_webm;
            is_webm = NSObject.Wrap(this.isWEBM);
            ret["isWEBM"] = is_webm;
            GC.KeepAlive(this);
            return ret;
        }

        public override void initWithDictionary(NSDictionary dic)
        {
            NSObject obj = null;
            // A null dic skips this class's keys. A value under a known key that is not an
            // NSNumber makes the cast throw.
            base.initWithDictionary(dic);
            if (dic != null)
            {
                if (dic.TryGetValue("searchEBML", out obj))
                {
                    this.searchEBML = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("searchMKV", out obj))
                {
                    this.searchMKV = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("searchWEBM", out obj))
                {
                    this.searchWEBM = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("isMKV", out obj))
                {
                    this.isMKV = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("isWEBM", out obj))
                {
                    this.isWEBM = ((NSNumber)obj).ToBool();
                };
            };
            // Keeps the instance reachable until loading ends.
            GC.KeepAlive(this);
        }

    }
}
