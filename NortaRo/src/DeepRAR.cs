/*
 * Keeps per-item state for a DeepAbstract subtype: an unmanaged block reached through a raw
 * pointer, a 64-bit value, six flags, a name string and three 16-bit numbers. encodeToDictionary
 * and initWithDictionary round-trip all of it through a property-list dictionary under fixed keys,
 * with the block carried as a byte blob. The object owns the block, and ReleaseBlock and Dispose
 * both free it only through FreeBlock, which nulls the pointer so that a repeat call does nothing.
 */
using System;

namespace NortaRo
{
    partial class DeepRAR : DeepAbstract
    {
        /// <summary>
        /// Unmanaged storage of DeepRARBlockSize bytes; both dictionary methods copy through this
        /// pointer, so they need it to be non-null when they run.
        /// </summary>
        private unsafe byte* m_rar_block;

        private long m_rar_nextchunk64;

        private bool m_isV5;

        private bool m_isVolume;

        private bool m_isNewPartName;

        private bool m_isVolumeNotLast;

        private bool m_isEncrypted;

        private bool m_isMainHeadPresent;

        private string m_firstFileName;

        private short m_volumeNumber;

        private short m_fileCount;

        private short m_UnpVer;

        /// <summary>
        /// Evaluates to 11; the blob in the dictionary and the pointed-to block must each hold at
        /// least this many bytes.
        /// </summary>
        public static int DeepRARBlockSize = sizeof(byte) * 11;

        private void ReleaseBlock()
        {
            FreeBlock();
        }

        private unsafe void FreeBlock()
        {
			byte* block;

			block = m_rar_block;
			// Skipping a null pointer means a second release, such as ReleaseBlock followed by
			// Dispose, never reaches Module1.delete.
			if ((IntPtr) block != 0)
			{
				Module1.delete(block, 1);
				m_rar_block = null;
			}
        }

        public override unsafe Claunia.PropertyList.NSDictionary encodeToDictionary()
        {
			Claunia.PropertyList.NSDictionary NSDictionary;
			NSDictionary = base.encodeToDictionary();
			byte[] numArray = new byte[DeepRARBlockSize];
			// Copies the unmanaged bytes into a managed array that the plist library can wrap.
			System.Runtime.InteropServices.Marshal.Copy((IntPtr) this.m_rar_block, numArray, 0, DeepRAR.DeepRARBlockSize);
			Claunia.PropertyList.NSData Wrap = Claunia.PropertyList.NSObject.Wrap(numArray);
			NSDictionary["m_rar_block"] = Wrap;
			NSDictionary["m_rar_nextchunk64"] = Claunia.PropertyList.NSObject.Wrap(this.m_rar_nextchunk64);
			NSDictionary["isV5"] = Claunia.PropertyList.NSObject.Wrap(this.m_isV5);
			NSDictionary["isVolume"] = Claunia.PropertyList.NSObject.Wrap(this.m_isVolume);
			NSDictionary["isNewPartName"] = Claunia.PropertyList.NSObject.Wrap(this.m_isNewPartName);
			NSDictionary["isVolumeNotLast"] = Claunia.PropertyList.NSObject.Wrap(this.m_isVolumeNotLast);
			NSDictionary["isEncrypted"] = Claunia.PropertyList.NSObject.Wrap(this.m_isEncrypted);
			NSDictionary["isMainHeadPresent"] = Claunia.PropertyList.NSObject.Wrap(this.m_isMainHeadPresent);
			string str = this.m_firstFileName;
			// A null name is left out rather than wrapped, so decoding such a dictionary leaves
			// the receiver's existing name untouched.
			if (str != null)
			{
				NSDictionary["firstFileName"] = Claunia.PropertyList.NSObject.Wrap(str);
			}
			NSDictionary["volumeNumber"] = Claunia.PropertyList.NSObject.Wrap(this.m_volumeNumber);
			NSDictionary["fileCount"] = Claunia.PropertyList.NSObject.Wrap(this.m_fileCount);
			NSDictionary["unpVer"] = Claunia.PropertyList.NSObject.Wrap(this.m_UnpVer);
			// Keeps this instance reachable until the end of the method, so that a finalizer
			// running Dispose(false) cannot free the block while it is being copied.
			GC.KeepAlive(this);
			return NSDictionary;
        }

        public override unsafe void initWithDictionary(Claunia.PropertyList.NSDictionary dic)
        {
            Claunia.PropertyList.NSObject objA = null;
            base.initWithDictionary(dic);
            // With a null dictionary only the base state is restored; otherwise each key is
            // optional, and a missing key leaves its field as it was.
            if (dic != null)
            {
                objA = null;
                if (dic.TryGetValue("m_rar_block", out objA))
                {
                    byte[] objArray = (byte[])objA.ToObject();
					// Writes into the block the pointer already refers to instead of allocating a
					// new one.
					System.Runtime.InteropServices.Marshal.Copy( objArray, 0, (IntPtr) this.m_rar_block, DeepRAR.DeepRARBlockSize);
                }
                if (dic.TryGetValue("m_rar_nextchunk64", out objA))
                {
                    this.m_rar_nextchunk64 = ((Claunia.PropertyList.NSNumber)objA).ToLong();
                }
                if (dic.TryGetValue("isV5", out objA))
                {
                    this.m_isV5 = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isVolume", out objA))
                {
                    this.m_isVolume = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isNewPartName", out objA))
                {
                    this.m_isNewPartName = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isVolumeNotLast", out objA))
                {
                    this.m_isVolumeNotLast = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isEncrypted", out objA))
                {
                    this.m_isEncrypted = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isMainHeadPresent", out objA))
                {
                    this.m_isMainHeadPresent = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("firstFileName", out objA))
                {
                    this.m_firstFileName = (string)objA.ToObject();
                }
                if (dic.TryGetValue("volumeNumber", out objA))
                {
                    // Like the two conversions below, this goes through ushort and then short,
                    // which in the default unchecked context keeps the bits, so a stored 65535
                    // comes back as -1.
                    this.m_volumeNumber = (short)((ushort)((Claunia.PropertyList.NSNumber)objA));
                }
                if (dic.TryGetValue("fileCount", out objA))
                {
                    this.m_fileCount = (short)((ushort)((Claunia.PropertyList.NSNumber)objA));
                }
                if (dic.TryGetValue("unpVer", out objA))
                {
                    this.m_UnpVer = (short)((ushort)((Claunia.PropertyList.NSNumber)objA));
                }
            }
            GC.KeepAlive(this);
        }

        protected override void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool A_0)
        {
            // Both branches free the block first and then call the base with the same flag; the
            // finally makes sure the base call happens even if FreeBlock throws, and the return
            // inside try still runs it.
            if (!A_0)
            {
                try
                {
                    this.FreeBlock();
                    return;
                }
                finally
                {
                    base.Dispose(false);
                }
            }
            try
            {
                this.FreeBlock();
            }
            finally
            {
                base.Dispose(true);
            }
        }
    }
}
