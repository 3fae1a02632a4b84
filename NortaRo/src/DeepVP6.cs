/*
 * Keeps a chunk counter and a pointer to a native buffer of DeepVP6BlockSize bytes. Persistence
 * copies exactly that many bytes out of the buffer into a managed array and back into it. Dispose
 * frees the buffer through releaseBlock on both paths and then calls the base Dispose.
 */
using Claunia.PropertyList;
using System;

namespace NortaRo
{
    internal partial class DeepVP6 : DeepAbstract
    {
        /// <summary>
        /// The byte count copied in both directions between m_block and the dictionary.
        /// </summary>
        static int DeepVP6BlockSize = 8;

        private int m_nextchunk;
        /// <summary>
        /// Must be non-null and hold at least DeepVP6BlockSize bytes whenever encodeToDictionary or
        /// initWithDictionary runs, since both copy through it.
        /// </summary>
        private unsafe byte* m_block;

        public override unsafe NSDictionary encodeToDictionary()
        {
            NSDictionary dic = base.encodeToDictionary();

            NSNumber value_nextchunk = NSObject.Wrap(this.m_nextchunk);
            dic["m_nextchunk"] = value_nextchunk;

            // Copies the bytes into a managed array so the dictionary holds the data rather than
            // the pointer.
            byte[] blockBytes = new byte[DeepVP6.DeepVP6BlockSize];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)this.m_block, blockBytes, 0, DeepVP6.DeepVP6BlockSize);
            var blockWrapper = NSObject.Wrap(blockBytes);
            dic["m_block"] = blockWrapper;

            GC.KeepAlive(this);
            return dic;
        }

        public override unsafe void initWithDictionary(NSDictionary dic)
        {
            NSObject aux = null;
            base.initWithDictionary(dic);

            if (dic != null)
            {
                aux = null;
                if (dic.TryGetValue("m_nextchunk", out aux))
                {
                    this.m_nextchunk = ((NSNumber)aux).ToInt();
                }

                if (dic.TryGetValue("m_block", out aux))
                {
                    // The stored array needs at least DeepVP6BlockSize bytes or Marshal.Copy
                    // throws. Any extra bytes are ignored.
                    byte[] blockData = (byte[])aux.ToObject();
                    System.Runtime.InteropServices.Marshal.Copy(blockData, 0, (IntPtr)this.m_block, DeepVP6.DeepVP6BlockSize);
                }
            }

            GC.KeepAlive(this);
        }

        protected override void Dispose(bool disposing)
        {
            unsafe
            {
                if (disposing)
                {
                    try
                    {
                        this.releaseBlock();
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
                        this.releaseBlock();
                    }
                    finally
                    {
                        base.Dispose(false);
                    }
                }
            }
        }

        /// <summary>
        /// Nulling the pointer after delete makes a second call, such as from the finalizer after
        /// Dispose(true), do nothing.
        /// </summary>
        private unsafe void releaseBlock()
        {
            byte* blockLeft = this.m_block;
            if (blockLeft != null)
            {
                Module1.delete(blockLeft, 1);
                this.m_block = (byte*)0;
            }
        }
    }
}
