/*
 * Holds four public flags for a DeepAbstract subtype and round-trips them through a property-list
 * dictionary, each under a key that matches its field name, after the base class has written or
 * read its own entries. The raw pointer field is not serialized.
 */
using System;
using System.Runtime.CompilerServices;

namespace NortaRo
{
    class DeepRFL : DeepAbstract
    {
        public bool searchRNS;

        public bool searchRFL;

        public bool isRNS;

        public bool isRFL;

        private unsafe byte* fLocation;

        /// <summary>
        /// Adds nothing to construction; scanner and block go straight to the base.
        /// </summary>
        public DeepRFL(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }

        public override Claunia.PropertyList.NSDictionary encodeToDictionary()
        {
            Claunia.PropertyList.NSDictionary NSDictionary;
            NSDictionary = base.encodeToDictionary();
            NSDictionary["searchRFL"] = Claunia.PropertyList.NSObject.Wrap(this.searchRFL);
            NSDictionary["searchRNS"] = Claunia.PropertyList.NSObject.Wrap(this.searchRNS);
            NSDictionary["isRNS"] = Claunia.PropertyList.NSObject.Wrap(this.isRNS);
            NSDictionary["isRFL"] = Claunia.PropertyList.NSObject.Wrap(this.isRFL);
            // Keeps the instance reachable until the dictionary is complete.
            GC.KeepAlive(this);
            return NSDictionary;
        }

        public override void initWithDictionary(Claunia.PropertyList.NSDictionary dic)
        {
            Claunia.PropertyList.NSObject objA = null;
            base.initWithDictionary(dic);
            // Each key is optional, so a missing key, or a null dictionary, leaves the matching
            // flag unchanged.
            if (dic != null)
            {
                objA = null;
                if (dic.TryGetValue("searchRFL", out objA))
                {
                    // The stored value must be an NSNumber, because the cast throws for any other
                    // plist type.
                    this.searchRFL = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("searchRNS", out objA))
                {
                    this.searchRNS = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isRNS", out objA))
                {
                    this.isRNS = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isRFL", out objA))
                {
                    this.isRFL = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
            }
            GC.KeepAlive(this);
        }
    }
}
