using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class DeepBKF : DeepAbstract
	{
		/// <summary>
		/// Byte count of the m_atom buffer that is saved to and restored from the dictionary.
		/// </summary>
		public static int DeepBKFBlockSize = 16;
		private long m_nextchunk;
		private unsafe byte* m_atom;
		private void Destroy()
		{
			ReleaseNative();
		}

		private unsafe void ReleaseNative()
		{
			byte* a = m_atom;
			if (a != null)
			{
				Module1.delete(a, 1uL);
				m_atom = null;
			}
		}

		/// <summary>
		/// Saves m_nextchunk and a copy of the 16-byte m_atom buffer; m_atom must not be null.
		/// </summary>
		public override unsafe NSDictionary encodeToDictionary()
		{
			NSDictionary nSDictionary = base.encodeToDictionary();
			NSDictionary nSDictionary2 = nSDictionary;
			NSObject nSObject = NSObject.Wrap(m_nextchunk);
			nSDictionary2["m_nextchunk"] = nSObject;
			byte[] array = new byte[DeepBKFBlockSize];
			Marshal.Copy(new IntPtr(m_atom), array, 0, DeepBKFBlockSize);
			NSDictionary nSDictionary3 = nSDictionary;
			NSData nSData = NSObject.Wrap(array);
			nSDictionary3["m_atom"] = nSData;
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
				if (dic.TryGetValue("m_nextchunk", out nSObject))
				{
					m_nextchunk = ((NSNumber)nSObject).ToLong();
				}
				// Needs at least 16 bytes of stored data and an allocated m_atom, or the copy
				// fails.
				if (dic.TryGetValue("m_atom", out nSObject))
				{
					byte[] src = (byte[])nSObject.ToObject();
					int count = DeepBKFBlockSize;
					IntPtr destination = new IntPtr(m_atom);
					Marshal.Copy(src, 0, destination, count);
				}
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Native memory is freed whether disposing or finalizing; base disposal always runs last.
		/// </summary>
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
