/*
 * Keeps two search flags for a DeepAbstract scanner block, both false after construction. It saves
 * them to a property-list dictionary under keys equal to the field names, and loads them back, on
 * top of what the base class stores. Loading leaves a flag unchanged when its key is missing.
 */
using System;
using dokan;
using Claunia.PropertyList;

namespace NortaRo
{
    partial class DeepMB : DeepAbstract

    {

        public bool searchMB;
        public bool searchMP;

        public DeepMB(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            // On failure the base part is disposed before the exception is rethrown.
            try
            {
                searchMB = false;
                searchMP = false;
            }
            catch 
            {
                base.Dispose(true);
                throw;
            }
        }
        public override NSDictionary encodeToDictionary()
        {
            NSDictionary ret = base.encodeToDictionary();
            NSNumber search_mb;
            search_mb = NSObject.Wrap(this.searchMB);
            ret["searchMB"] = search_mb;
            NSNumber search_mp;
            search_mp = NSObject.Wrap(this.searchMP);
            ret["searchMP"] = search_mp;
            GC.KeepAlive(this);
            return ret;
        }

        public override void initWithDictionary(NSDictionary dic)
        {
            NSObject obj = null;
            // Base state loads first; a null dic loads nothing more here.
            base.initWithDictionary(dic);
            if (dic != null)
            {
                if (dic.TryGetValue("searchMB", out obj))
                {
                    this.searchMB = ((NSNumber)obj).ToBool();
                };
                if (dic.TryGetValue("searchMP", out obj))
                {
                    this.searchMP = ((NSNumber)obj).ToBool();
                };
            };
            GC.KeepAlive(this);
        }

    }
}
