using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class DeepDV : DeepAbstract
	{
		/// <summary>
		/// The native m_dv_block buffer is saved and restored as exactly 8 bytes.
		/// </summary>
		public static int DeepDVBlockSize = 8;
		private int m_dv_nextchunk;
		private unsafe byte* m_dv_block;
		private void Destroy()
		{
			ReleaseNative();
		}

		private unsafe void ReleaseNative()
		{
			byte* a = m_dv_block;
			if (a != null)
			{
				Module1.delete(a, 1uL);
				m_dv_block = null;
			}
		}

		public override unsafe NSDictionary encodeToDictionary()
		{
			NSDictionary nSDictionary = base.encodeToDictionary();
			NSDictionary nSDictionary2 = nSDictionary;
			// The int is widened to long for the plist and narrowed back on restore, so values
			// stay within int range.
			NSObject nSObject = NSObject.Wrap(m_dv_nextchunk);
			nSDictionary2["m_dv_nextchunk"] = nSObject;
			byte[] array = new byte[DeepDVBlockSize];
			Marshal.Copy(new IntPtr(m_dv_block), array, 0, DeepDVBlockSize);
			NSDictionary nSDictionary3 = nSDictionary;
			NSData nSData = NSObject.Wrap(array);
			nSDictionary3["m_dv_block"] = nSData;
			GC.KeepAlive(this);
			return nSDictionary;
		}

		public override unsafe void initWithDictionary(NSDictionary dic)
		{
			NSObject nSObject = null;
			base.initWithDictionary(dic);
			if (dic != null)
			{
				nSObject = null;
				if (dic.TryGetValue("m_dv_nextchunk", out nSObject))
				{
					// The cast drops the high bits of a stored value outside the int range.
					m_dv_nextchunk = (int)((NSNumber)nSObject).ToLong();
				}
				// The stored data must have at least 8 bytes and m_dv_block must be allocated
				// before restoring.
				if (dic.TryGetValue("m_dv_block", out nSObject))
				{
					byte[] src = (byte[])nSObject.ToObject();
					int count = DeepDVBlockSize;
					IntPtr destination = new IntPtr(m_dv_block);
					Marshal.Copy(src, 0, destination, count);
				}
			}
			GC.KeepAlive(this);
		}

		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			try
			{
				if (A_0)
				{
					ReleaseNative();
				}
				else
				{
					ReleaseNative();
				}
			}
			finally
			{
				base.Dispose(A_0);
			}
		}
	}
}
