/*
 * Saves and restores the restorer's m_offset through property-list dictionaries, layered on top of
 * the base class's entries, and releases its readers when disposed. The native reader pointers rd
 * and lastReader and the lastAF field are held alongside it as state.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.InteropServices;

namespace NortaRo
{
    internal partial class DDEXT4Restorer : AbstractRestorer, IDisposable
    {
        /// <summary>
        /// Both the disposing and the finalizing path call releaseReaders, so the readers are freed
        /// whichever way disposal is reached.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                releaseReaders();
            }
            else
            {
                releaseReaders();
            }
        }

        public override NSDictionary encodeToDictionary()
        {
            NSDictionary nSDictionary = base.encodeToDictionary();
            if (nSDictionary == null)
            {
                nSDictionary = new NSDictionary();
            }
            // The unsigned offset is stored as a signed 64-bit number and initWithDictionary casts
            // it back to ulong, so its bit pattern survives a round trip even above long.MaxValue.
            NSNumber value = NSObject.Wrap((long)this.m_offset);
            nSDictionary["m_offset"] = value;
            GC.KeepAlive(this);
            return nSDictionary;
        }

        public override void initWithDictionary(NSDictionary dic)
        {
            NSObject obj = null;
            base.initWithDictionary(dic);
            if (dic != null)
            {
                obj = null;
                if (dic.TryGetValue("m_offset", out obj))
                {
                    this.m_offset = (ulong)((NSNumber)obj).ToLong();
                }
            }
            GC.KeepAlive(this);
        }

        private void delete()
        {
            releaseReaders();
        }

        private ulong m_offset;

        private AbstractFile lastAF;

        private unsafe TskDiskReader* rd;

        private unsafe Ext4FileReader* lastReader;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
