using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class DeepASF : DeepAbstract
	{
		/// <summary>
		/// Size in bytes of the native block behind m_asf_block; encode and restore copy exactly
		/// this many bytes.
		/// </summary>
		public static int DeepASFBlockSize = 24;
		public bool isWMA;
		public bool isWMV;
		public bool searchWMA;
		public bool searchASF;
		public bool searchWMV;
		/// <summary>
		/// Saved and restored as a 64-bit number, so a scan can resume mid-stream.
		/// </summary>
		private long m_asf_nextchunk;
		private unsafe byte* m_asf_block;
		private void Destroy()
		{
			ReleaseNative();
		}

		/// <summary>
		/// Sets the pointer to null after freeing, so a second call (Destroy, then Dispose) frees
		/// nothing twice.
		/// </summary>
		private unsafe void ReleaseNative()
		{
			byte* a = m_asf_block;
			if (a != null)
			{
				Module1.delete(a, 1uL);
				m_asf_block = null;
			}
		}

		/// <summary>
		/// Adds this detector's flags and partial state to the base dictionary. m_asf_block must be
		/// non-null here, since its bytes are copied out unconditionally.
		/// </summary>
		public override unsafe NSDictionary encodeToDictionary()
		{
			NSDictionary nSDictionary = base.encodeToDictionary();
			NSDictionary nSDictionary2 = nSDictionary;
			NSObject nSObject = NSObject.Wrap(searchWMV);
			nSDictionary2["searchWMV"] = nSObject;
			NSDictionary nSDictionary3 = nSDictionary;
			NSObject nSObject2 = NSObject.Wrap(searchASF);
			nSDictionary3["searchASF"] = nSObject2;
			NSDictionary nSDictionary4 = nSDictionary;
			NSObject nSObject3 = NSObject.Wrap(searchWMA);
			nSDictionary4["searchWMA"] = nSObject3;
			NSDictionary nSDictionary5 = nSDictionary;
			NSObject nSObject4 = NSObject.Wrap(isWMA);
			nSDictionary5["isWMA"] = nSObject4;
			NSDictionary nSDictionary6 = nSDictionary;
			NSObject nSObject5 = NSObject.Wrap(isWMV);
			nSDictionary6["isWMV"] = nSObject5;
			NSDictionary nSDictionary7 = nSDictionary;
			NSObject nSObject6 = NSObject.Wrap(m_asf_nextchunk);
			nSDictionary7["m_asf_nextchunk"] = nSObject6;
			// Takes a managed snapshot of the 24 native bytes so the plist holds plain data, not a
			// pointer.
			byte[] array = new byte[DeepASFBlockSize];
			Marshal.Copy(new IntPtr(m_asf_block), array, 0, DeepASFBlockSize);
			NSDictionary nSDictionary8 = nSDictionary;
			NSData nSData = NSObject.Wrap(array);
			nSDictionary8["m_asf_block"] = nSData;
			GC.KeepAlive(this);
			return nSDictionary;
		}

		/// <summary>
		/// Restores only the keys present; a missing key leaves the field as it was. A value of the
		/// wrong plist type throws on the cast.
		/// </summary>
		public override unsafe void initWithDictionary(NSDictionary dic)
		{
			NSObject nSObject = null;
			base.initWithDictionary(dic);
			if (dic != null)
			{
				nSObject = null;
				if (dic.TryGetValue("searchWMV", out nSObject))
				{
					searchWMV = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("searchASF", out nSObject))
				{
					searchASF = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("searchWMA", out nSObject))
				{
					searchWMA = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("isWMA", out nSObject))
				{
					isWMA = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("isWMV", out nSObject))
				{
					isWMV = ((NSNumber)nSObject).ToBool();
				}
				nSObject = null;
				if (dic.TryGetValue("m_asf_nextchunk", out nSObject))
				{
					m_asf_nextchunk = ((NSNumber)nSObject).ToLong();
				}
				// The stored data must hold at least DeepASFBlockSize bytes, or Marshal.Copy
				// throws; extra bytes are ignored. The native buffer must already exist.
				if (dic.TryGetValue("m_asf_block", out nSObject))
				{
					byte[] src = (byte[])nSObject.ToObject();
					int count = DeepASFBlockSize;
					IntPtr destination = new IntPtr(m_asf_block);
					Marshal.Copy(src, 0, destination, count);
				}
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Both branches free the native block, so the finalizer path releases it too; the base
		/// class is disposed even if release throws.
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
