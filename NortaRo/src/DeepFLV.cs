/*
 * Adds the m_nextchunk counter and an unmanaged buffer, m_member, to the base class's dictionary
 * encoding. The buffer is copied out as NSData and back in byte for byte. qep releases that buffer
 * and nulls the field, and Dispose calls qep on both paths before the base disposal.
 */
using System;
using Claunia.PropertyList;
using System.Runtime.InteropServices;
using NortaRo.API;
using directory = NortaRo.API.directory;
using static NortaRo.Strings;
using static NortaRo.Labeling;
using static Module1;
using static NortaRo.DC;
using static NortaRo.MyPaths;
using static NortaRo.Settings;
using static NortaRo.Miscellaneous;
using static NortaRo.DDUtils;
using static NortaRo.API.Recover;
using static NortaRo.DiskExplorer;
using static NortaRo.P2Tools;
using static NortaRo.Object1;

namespace NortaRo
{
    internal partial class DeepFLV : DeepAbstract
    {
        /// <summary>
        /// Encode and restore both copy this many bytes. A saved dictionary only restores correctly
        /// while this value matches the one used to write it.
        /// </summary>
        public static int DeepFLVBlockSize = 15;

		private int m_nextchunk;

		private unsafe byte* m_member;

		private void qeo()
		{
			qep();
		}

		private unsafe void qep()
		{
			byte* member = m_member;
			if (member != null)
			{
				// Clearing the field after release makes later calls do nothing.
				delete(member, 1ul);
				m_member = null;
			}
		}

		public override unsafe NSDictionary encodeToDictionary()
		{
			NSDictionary nSDictionary = base.encodeToDictionary();
			NSNumber nSNumber = NSObject.Wrap(m_nextchunk);
			nSDictionary["m_nextchunk"] = nSNumber;
			byte[] array = new byte[DeepFLVBlockSize];
			Marshal.Copy((IntPtr)((void*)m_member), array, 0, DeepFLVBlockSize);
			NSData nSData = NSObject.Wrap(array);
			nSDictionary["m_member"] = nSData;
			// Keeps this object reachable until the copy is done, so the collector cannot treat it
			// as dead while m_member is still being read.
			GC.KeepAlive(this);
			return nSDictionary;
		}

		public override unsafe void initWithDictionary(NSDictionary dic)
		{
			NSObject item = null;
			base.initWithDictionary(dic);
			if (dic != null)
			{
				item = null;
				if (dic.TryGetValue("m_nextchunk", out item))
				{
					m_nextchunk = (int)((NSNumber)item).ToLong();
				}
				if (dic.TryGetValue("m_member", out item))
				{
					// This copies into the existing buffer. m_member must already point to at
					// least DeepFLVBlockSize bytes, and the stored data must hold that many.
					Marshal.Copy((byte[])item.ToObject(), 0, (IntPtr)((void*)m_member), DeepFLVBlockSize);
				}
			}
			GC.KeepAlive(this);
		}

		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			// Both branches release the buffer first. The finally block then passes the same flag
			// to the base, even if that release throws.
			if (A_0)
			{
				try
				{
					qep();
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
					qep();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}
}
