/*
 * Adds a byte offset to the base restorer's property-list state and reads it back. It also owns a
 * native disk reader and a native ReFS file reader. Dispose and the finalizer both release them
 * through free_struct, which nulls each pointer after closing it, so a second call skips the
 * closes.
 */
using System;

using Claunia.PropertyList;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic.CompilerServices;

namespace NortaRo
{
    partial class DDREFSRestorer : AbstractRestorer, IDisposable
    {
        public override NSDictionary encodeToDictionary()
        {
            NSDictionary baseDic = base.encodeToDictionary();
            // The base may return null; the fresh dictionary then carries only m_offset.
            if (baseDic == null)
            {
                baseDic = new NSDictionary();
            }

            // The unchecked ulong-to-long cast keeps the bit pattern, so 0xFFFFFFFFFFFFFFFF is
            // stored as -1, and the cast back in initWithDictionary restores the same value.
            NSNumber m_offsetNum = NSNumber.Wrap((long)m_offset);

            baseDic["m_offset"] = m_offsetNum;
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
                if (dic.TryGetValue("m_offset", out valObj))
                {
                    // The cast throws InvalidCastException if the key holds something other than
                    // an NSNumber; a missing key leaves m_offset unchanged.
                    m_offset = (ulong)((NSNumber)valObj).ToLong();
                }
            }
            GC.KeepAlive(this);
        }

        ulong m_offset;

        ~DDREFSRestorer()
        {
            this.Dispose(false);
        }

        protected virtual void Dispose(bool
#pragma warning disable 0169
            disposing
#pragma warning restore 0169
            )
        {
            free_struct();
        }


        AbstractFile lastAF = null;

        unsafe TskDiskReader* rd = null;

        unsafe RefsFileReader* lastReader = null;


        private unsafe void free_struct()
        {
            if (rd != null)
            {
                Module1.tskdr_close(rd);
                rd = null;
            }

            if (lastReader != null)
            {
                Module1.refsfdr_close(lastReader, 0);
                lastReader = null;
            }
            // The cached file reference is dropped with the readers, and closeSource() runs even
            // when both pointers were already null.
            lastAF = null;
            closeSource();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
