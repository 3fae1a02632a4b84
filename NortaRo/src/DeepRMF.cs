/*
 * Holds three public flags and two private integer counters for a DeepAbstract subtype, sets them
 * all to false or zero at construction, and round-trips them through a property-list dictionary
 * under keys that match their field names. Decoding builds on whatever the base class restores and
 * only overwrites fields whose keys are present.
 */
using System;
using System.Runtime.CompilerServices;

namespace NortaRo
{
    partial class DeepRMF : DeepAbstract
    {
        public bool searchRA;

        public bool searchRM;

        public bool isRA;

        private int m_nextchunk;

        private int chunkcnt;

        public DeepRMF(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            bool flag;
            flag = false;
            // The flag becomes true only after every field is set; if anything before that throws,
            // the finally disposes the base so its resources are released before the exception
            // leaves the constructor.
            try
            {
                this.searchRA = false;
                this.searchRM = false;
                this.isRA = false;
                this.m_nextchunk = 0;
                this.chunkcnt = 0;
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

        public override Claunia.PropertyList.NSDictionary encodeToDictionary()
        {
            Claunia.PropertyList.NSDictionary NSDictionary;
            NSDictionary = base.encodeToDictionary();
            NSDictionary["searchRA"] = Claunia.PropertyList.NSObject.Wrap(this.searchRA);
            NSDictionary["searchRM"] = Claunia.PropertyList.NSObject.Wrap(this.searchRM);
            NSDictionary["isRA"] = Claunia.PropertyList.NSObject.Wrap(this.isRA);
            // Both integers are wrapped as int, and they are read back through ToLong, which
            // covers the full int range.
            NSDictionary["m_nextchunk"] = Claunia.PropertyList.NSObject.Wrap(this.m_nextchunk);
            NSDictionary["chunkcnt"] = Claunia.PropertyList.NSObject.Wrap(this.chunkcnt);
            GC.KeepAlive(this);
            return NSDictionary;
        }

        public override void initWithDictionary(Claunia.PropertyList.NSDictionary dic)
        {
            Claunia.PropertyList.NSObject objA = null;
            base.initWithDictionary(dic);
            // A null dictionary restores only the base state.
            if (dic != null)
            {
                objA = null;
                if (dic.TryGetValue("searchRA", out objA))
                {
                    this.searchRA = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("searchRM", out objA))
                {
                    this.searchRM = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isRA", out objA))
                {
                    this.isRA = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("m_nextchunk", out objA))
                {
                    // The number is read as a 64-bit value and narrowed without a check, so a
                    // stored 4294967297 would become 1.
                    this.m_nextchunk = (int)((Claunia.PropertyList.NSNumber)objA).ToLong();
                }
                if (dic.TryGetValue("chunkcnt", out objA))
                {
                    this.chunkcnt = (int)((Claunia.PropertyList.NSNumber)objA).ToLong();
                }
            }
            GC.KeepAlive(this);
        }
    }
}
