/*
 * Keeps a next-chunk position and a native atom buffer for a DeepAbstract subclass, and saves them
 * to and restores them from a property-list dictionary after the base class's keys. Both copies
 * move exactly DeepBKFBlockSize bytes, so m_atom must point at a buffer that large. Dispose frees
 * it and then disposes the base.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class DeepBKF : DeepAbstract
	{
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

		public override unsafe NSDictionary encodeToDictionary()
		{
			NSDictionary dict = base.encodeToDictionary();
			dict["m_nextchunk"] = NSObject.Wrap(m_nextchunk);
			byte[] array = new byte[DeepBKFBlockSize];
			Marshal.Copy(new IntPtr(m_atom), array, 0, DeepBKFBlockSize);
			dict["m_atom"] = NSObject.Wrap(array);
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
				if (dic.TryGetValue("m_nextchunk", out value))
				{
					m_nextchunk = ((NSNumber)value).ToLong();
				}
				if (dic.TryGetValue("m_atom", out value))
				{
					// A stored array shorter than DeepBKFBlockSize makes Marshal.Copy throw; a
					// missing key leaves the buffer as it was.
					Marshal.Copy((byte[])value.ToObject(), 0, new IntPtr(m_atom), DeepBKFBlockSize);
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
