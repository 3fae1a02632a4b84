/*
 * Adds a long chunk position and a native byte buffer m_atom to DeepAbstract. Encoding copies
 * DeepMLVBlockSize bytes out of the buffer into NSData, and loading copies the same count back in,
 * so m_atom must point at at least that many bytes whenever either runs. Dispose releases the
 * buffer through qew and then lets the base class dispose.
 */
using System;
using dokan;
using Claunia.PropertyList;

namespace NortaRo
{
    partial class DeepMLV : DeepAbstract

    {

        /// <summary>
        /// One static size governs every instance and both copy directions. A stored array shorter
        /// than this makes the load copy throw.
        /// </summary>
        public static int DeepMLVBlockSize = 8;
        private long m_nextchunk;
        private unsafe Byte *m_atom;

        private void qev()
        {
            qew();
        }

        private unsafe void qew()
        {
            // Shut down.
            {
                var v = m_atom;
                // The null check together with clearing the pointer below makes a second release,
                // through qev or Dispose, a no-op.
                if (v != null)
                {
                    NativeMethods.delete(v, 1ul);
                    m_atom = null;
                };
            };
        }

        public override unsafe NSDictionary encodeToDictionary()
        {
            NSDictionary ret = base.encodeToDictionary();
            NSNumber m_nextchunk_;
            m_nextchunk_ = NSObject.Wrap(this.m_nextchunk);
            ret["m_nextchunk"] = m_nextchunk_;
            byte[] aout;
            aout = new byte[DeepMLVBlockSize];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)this.m_atom, aout, 0, DeepMLVBlockSize);
            NSData atom_arr;
            atom_arr = NSObject.Wrap(aout);
            ret["m_atom"] = atom_arr;
            GC.KeepAlive(this);
            return ret;
        }

        public override unsafe void initWithDictionary(NSDictionary dic)
        {
            NSObject obj = null;
            base.initWithDictionary(dic);
            if (dic != null)
            {
                if (dic.TryGetValue("m_nextchunk", out obj))
                {
                    this.m_nextchunk = ((NSNumber)obj).ToLong();
                };
                if (dic.TryGetValue("m_atom", out obj))
                {
                    byte[] aout;
                    aout = (byte[])obj.ToObject();
                    // Fills the buffer already owned by this object; the pointer itself is
                    // unchanged.
                    System.Runtime.InteropServices.Marshal.Copy(aout, 0, (IntPtr)this.m_atom, DeepMLVBlockSize);
                };
            };
            GC.KeepAlive(this);
        }

        protected override void Dispose(bool A_0)
        {
            if (A_0)
            {
                try
                {
                    // The finally block guarantees base disposal, with the same flag, even if the
                    // release throws.
                    qew();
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
                    qew();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

    }
}
