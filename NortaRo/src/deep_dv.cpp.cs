/*
 * Keeps a next-chunk position and a native block of DeepDVBlockSize bytes for a DeepAbstract
 * subclass. It copies both into a property-list dictionary after the base class's keys and back
 * out of one, and frees the block when disposed, before the base.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class DeepDV : DeepAbstract
	{
		public static int DeepDVBlockSize = 8;
		private int m_dv_nextchunk;
		/// <summary>
		/// Must point at DeepDVBlockSize bytes whenever encodeToDictionary or initWithDictionary
		/// runs, since both copy that many bytes.
		/// </summary>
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
			NSDictionary dict = base.encodeToDictionary();
			dict["m_dv_nextchunk"] = NSObject.Wrap(m_dv_nextchunk);
			byte[] array = new byte[DeepDVBlockSize];
			Marshal.Copy(new IntPtr(m_dv_block), array, 0, DeepDVBlockSize);
			dict["m_dv_block"] = NSObject.Wrap(array);
			GC.KeepAlive(this);
			return dict;
		}

		public override unsafe void initWithDictionary(NSDictionary dic)
		{
			NSObject value = null;
			base.initWithDictionary(dic);
			if (dic != null)
			{
				value = null;
				if (dic.TryGetValue("m_dv_nextchunk", out value))
				{
					// The number is read back as long and narrowed to int; a value beyond the int
					// range wraps, so 2147483648 becomes -2147483648.
					m_dv_nextchunk = (int)((NSNumber)value).ToLong();
				}
				if (dic.TryGetValue("m_dv_block", out value))
				{
					Marshal.Copy((byte[])value.ToObject(), 0, new IntPtr(m_dv_block), DeepDVBlockSize);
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
