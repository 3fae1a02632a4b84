/*
 * Keeps the scan state of a DeepAbstract subclass and round-trips it through a property-list
 * dictionary after the base class's keys. The state is three search flags, two detected-type
 * flags, a next-chunk position and a native block of DeepASFBlockSize bytes. Encoding copies the
 * native block out into a byte array, and decoding copies a stored array back in, so m_asf_block
 * must already point at that many bytes. Disposing frees the block before the base is disposed.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class DeepASF : DeepAbstract
	{
		/// <summary>
		/// Length of m_asf_block used by both copies; changing it changes how many bytes are saved
		/// and how many a restore expects.
		/// </summary>
		public static int DeepASFBlockSize = 24;
		public bool isWMA;
		public bool isWMV;
		public bool searchWMA;
		public bool searchASF;
		public bool searchWMV;
		private long m_asf_nextchunk;
		private unsafe byte* m_asf_block;
		private void Destroy()
		{
			ReleaseNative();
		}

		private unsafe void ReleaseNative()
		{
			byte* a = m_asf_block;
			if (a != null)
			{
				Module1.delete(a, 1uL);
				// Clearing the pointer makes a second release do nothing.
				m_asf_block = null;
			}
		}

		public override unsafe NSDictionary encodeToDictionary()
		{
			NSDictionary dict = base.encodeToDictionary();
			dict["searchWMV"] = NSObject.Wrap(searchWMV);
			dict["searchASF"] = NSObject.Wrap(searchASF);
			dict["searchWMA"] = NSObject.Wrap(searchWMA);
			dict["isWMA"] = NSObject.Wrap(isWMA);
			dict["isWMV"] = NSObject.Wrap(isWMV);
			dict["m_asf_nextchunk"] = NSObject.Wrap(m_asf_nextchunk);
			byte[] array = new byte[DeepASFBlockSize];
			Marshal.Copy(new IntPtr(m_asf_block), array, 0, DeepASFBlockSize);
			dict["m_asf_block"] = NSObject.Wrap(array);
			// Keeps this object reachable until the copy out of native memory has finished, so a
			// finalizer cannot free the block mid-copy.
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
				if (dic.TryGetValue("searchWMV", out value))
				{
					searchWMV = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("searchASF", out value))
				{
					searchASF = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("searchWMA", out value))
				{
					searchWMA = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("isWMA", out value))
				{
					isWMA = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("isWMV", out value))
				{
					isWMV = ((NSNumber)value).ToBool();
				}
				value = null;
				if (dic.TryGetValue("m_asf_nextchunk", out value))
				{
					m_asf_nextchunk = ((NSNumber)value).ToLong();
				}
				if (dic.TryGetValue("m_asf_block", out value))
				{
					Marshal.Copy((byte[])value.ToObject(), 0, new IntPtr(m_asf_block), DeepASFBlockSize);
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
