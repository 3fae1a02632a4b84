/*
 * Detects LHA archive headers during a deep scan and keeps the header bytes and next-chunk
 * position of a found entry. scanForSignature either reports a hit or starts a new DeepLHA at that
 * block. encodeToDictionary and initWithDictionary save and restore those two values as
 * property-list entries. ReleaseEntry frees the native header buffer and is shared by Cleanup and
 * Dispose.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.InteropServices;

namespace NortaRo
{
	internal partial class DeepLHA : DeepAbstract
	{
		public unsafe byte* m_lha_entry;
		public long m_nextchunk;
		/// <summary>
		/// Number of header bytes copied in and out of m_lha_entry during serialization.
		/// </summary>
		private static int DeepLHAHeaderSize = 26;
		private void Cleanup()
		{
			ReleaseEntry();
		}
		private unsafe void ReleaseEntry()
		{
			byte* ptr = m_lha_entry;
			if (ptr != null)
			{
				Module1.delete(ptr, 1uL);
				// Nulling the pointer makes a second ReleaseEntry call do nothing.
				m_lha_entry = null;
			}
		}
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe override bool scanForSignature(byte* buffer, int size, ulong nblock)
		{
			if (Module1.lha_check_header(buffer) != null)
			{
				// In quick mode a matching header counts as a hit without being processed.
				if (scanner.quick)
				{
					return true;
				}
				// A scan that is already in progress reports no new hit.
				if (inProcess())
				{
					return false;
				}
                DeepLHA obj = (DeepLHA)addToProcess(new DeepLHA(scanner, nblock));
				obj.process(buffer, size, nblock);
				GC.KeepAlive(this);
				return true;
			}
			return false;
		}
		public unsafe override NSDictionary encodeToDictionary()
		{
		NSDictionary ret = base.encodeToDictionary();
			byte[] bytes = new byte[DeepLHAHeaderSize];
			// Copies exactly 26 bytes from the native entry, so m_lha_entry must point to at least
			// that many bytes.
			Marshal.Copy((IntPtr)(void*)m_lha_entry, bytes, 0, DeepLHAHeaderSize);
		ret["m_lha_entry"] = NSObject.Wrap(bytes);

		ret["m_nextchunk"] = NSNumber.Wrap(m_nextchunk);
		
		GC.KeepAlive(this);
            return ret;
		}
		public unsafe override void initWithDictionary(NSDictionary dic)
		{
		NSObject obj = null;
			base.initWithDictionary(dic);
			if (dic != null)
			{
				obj = null;
				if (dic.TryGetValue("m_lha_entry", out obj))
				{
					byte[] array = (byte[])obj.ToObject();
					// Writes into the existing m_lha_entry buffer and does not allocate one, so
					// the buffer must already hold 26 bytes.
					Marshal.Copy(array, 0, (IntPtr)(void*)m_lha_entry, DeepLHAHeaderSize);
				}
				if (dic.TryGetValue("m_nextchunk", out obj))
				{
					m_nextchunk = ((NSNumber)obj).ToLong();
				}
			}
			GC.KeepAlive(this);
		}
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			if (A_0)
			{
				try
				{
					ReleaseEntry();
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
					ReleaseEntry();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}
}
