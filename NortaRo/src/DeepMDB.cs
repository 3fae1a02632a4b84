/*
 * Adds one int chunk counter, zero after construction, to the DeepAbstract state. It carries the
 * counter through the base dictionary encoding under the key m_nextchunk.
 */
using System;
using dokan;
using Claunia.PropertyList;

namespace NortaRo
{
    partial class DeepMDB : DeepAbstract

    {

        private int m_nextchunk;

        public DeepMDB(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            try
            {
                m_nextchunk = 0;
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
            NSNumber m_nextchunk_;
            m_nextchunk_ = NSObject.Wrap(this.m_nextchunk);
            // initWithDictionary reads this same key back; renaming it on one side breaks
            // restoring.
            ret["m_nextchunk"] = m_nextchunk_;
            GC.KeepAlive(this);
            return ret;
        }

        public override void initWithDictionary(NSDictionary dic)
        {
            NSObject obj = null;
            base.initWithDictionary(dic);
            if (dic != null)
            {
                if (dic.TryGetValue("m_nextchunk", out obj))
                {
                    // Saved as a number, read as a long, then cast back to the int field. A
                    // missing key keeps the current value.
                    this.m_nextchunk = ((int)(((NSNumber)obj).ToLong()));
                };
            };
            GC.KeepAlive(this);
        }

    }
}
