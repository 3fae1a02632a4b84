/*
 * Keeps search and match flags, a chunk position and a native byte buffer for one scanner entry.
 * The flags, the position and the buffer's bytes are saved to and restored from a plist
 * dictionary. Dispose releases the buffer through finalizeOggb.
 */
using System;
using System.Runtime.InteropServices;
using Claunia.PropertyList;
using std;

namespace NortaRo;

internal partial class DeepOGG : DeepAbstract
{
	public bool isOGG;

	public bool isOGM;

	public bool searchOGG;

	public bool searchOGM;

	/// <summary>
	/// The number of bytes copied each way between m_block and the plist, so m_block must hold at
	/// least this many.
	/// </summary>
	public static int DeepOGGBlockSize = 282;

	private unsafe byte* m_block;

	private int m_nextchunk;

	private int n_block;

	private unsafe void finalizeOgg()
	{
		finalizeOggb();
	}

	/// <summary>
	/// A set m_block goes to Module1.delete and is then nulled, so a second call, from finalizeOgg
	/// or Dispose, does nothing.
	/// </summary>
	private unsafe void finalizeOggb()
	{
		byte* ptr = m_block;
		if (ptr != null)
		{
			Module1.delete(ptr, 1uL);
			m_block = null;
		}
	}

	public override unsafe NSDictionary encodeToDictionary()
	{
		NSDictionary dict = base.encodeToDictionary();
		dict["searchOGG"] = NSObject.Wrap(searchOGG);
		dict["searchOGM"] = NSObject.Wrap(searchOGM);
		dict["isOGG"] = NSObject.Wrap(isOGG);
		dict["isOGM"] = NSObject.Wrap(isOGM);
		dict["m_nextchunk"] = NSObject.Wrap(m_nextchunk);
		byte[] array = new byte[DeepOGGBlockSize];
		Marshal.Copy(new IntPtr(m_block), array, 0, DeepOGGBlockSize);
		dict["m_block"] = NSObject.Wrap(array);
		// KeepAlive keeps this object reachable until here, so it is not collected while m_block
		// is read through the raw pointer.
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
			if (dic.TryGetValue("searchOGG", out value))
			{
				searchOGG = ((NSNumber)value).ToBool();
			}
			if (dic.TryGetValue("searchOGM", out value))
			{
				searchOGM = ((NSNumber)value).ToBool();
			}
			if (dic.TryGetValue("isOGG", out value))
			{
				isOGG = ((NSNumber)value).ToBool();
			}
			if (dic.TryGetValue("isOGM", out value))
			{
				isOGM = ((NSNumber)value).ToBool();
			}
			if (dic.TryGetValue("m_nextchunk", out value))
			{
				m_nextchunk = (int)((NSNumber)value).ToLong();
			}
			if (dic.TryGetValue("m_block", out value))
			{
				// Copies into the existing buffer without allocating one, so m_block must already
				// be set, and the stored array must hold at least DeepOGGBlockSize bytes.
				Marshal.Copy((byte[])value.ToObject(), 0, new IntPtr(m_block), DeepOGGBlockSize);
			}
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Both branches release the buffer first, and the finally passes the same disposing flag to
	/// the base even if that release throws.
	/// </summary>
	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				finalizeOggb();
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
				finalizeOggb();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
