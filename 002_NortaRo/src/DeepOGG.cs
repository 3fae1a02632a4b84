using System;
using System.Runtime.InteropServices;
using Claunia.PropertyList;
using std;

namespace NortaRo;

/// <summary>
/// Carries its OGG/OGM scan position across blocks so a saved session can resume mid-stream.
/// </summary>
internal partial class DeepOGG : DeepAbstract
{
	public bool isOGG;

	public bool isOGM;

	public bool searchOGG;

	public bool searchOGM;

	/// <summary>
	/// Number of bytes in m_block that are saved and restored; both directions copy exactly this
	/// many bytes.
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
	/// Nulls the pointer after freeing it, so a second call through Dispose does nothing.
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
		NSDictionary nSDictionary = base.encodeToDictionary();
		NSNumber nSNumber = NSObject.Wrap(searchOGG);
		nSDictionary["searchOGG"] = nSNumber;
		NSNumber nSNumber2 = NSObject.Wrap(searchOGM);
		nSDictionary["searchOGM"] = nSNumber2;
		NSNumber nSNumber3 = NSObject.Wrap(isOGG);
		nSDictionary["isOGG"] = nSNumber3;
		NSNumber nSNumber4 = NSObject.Wrap(isOGM);
		nSDictionary["isOGM"] = nSNumber4;
		NSNumber nSNumber5 = NSObject.Wrap(m_nextchunk);
		nSDictionary["m_nextchunk"] = nSNumber5;
		// m_block must point at least DeepOGGBlockSize bytes here, or the copy reads past it; a
		// null block cannot be encoded.
		byte[] array = new byte[DeepOGGBlockSize];
		Marshal.Copy(new IntPtr(m_block), array, 0, DeepOGGBlockSize);
		NSData nSData = NSObject.Wrap(array);
		nSDictionary["m_block"] = nSData;
		// Keeps this object alive until the native block has been copied out.
		GC.KeepAlive(this);
		return nSDictionary;
	}

	public override unsafe void initWithDictionary(NSDictionary dic)
	{
		NSObject nSObject = null;
		base.initWithDictionary(dic);
		// A null dictionary restores only what the base restores; a missing key leaves that field
		// unchanged.
		if (dic != null)
		{
			nSObject = null;
			if (dic.TryGetValue("searchOGG", out nSObject))
			{
				searchOGG = ((NSNumber)nSObject).ToBool();
			}
			if (dic.TryGetValue("searchOGM", out nSObject))
			{
				searchOGM = ((NSNumber)nSObject).ToBool();
			}
			if (dic.TryGetValue("isOGG", out nSObject))
			{
				isOGG = ((NSNumber)nSObject).ToBool();
			}
			if (dic.TryGetValue("isOGM", out nSObject))
			{
				isOGM = ((NSNumber)nSObject).ToBool();
			}
			if (dic.TryGetValue("m_nextchunk", out nSObject))
			{
				// Stored as a long in the plist and narrowed back to int.
				m_nextchunk = (int)((NSNumber)nSObject).ToLong();
			}
			if (dic.TryGetValue("m_block", out nSObject))
			{
				// The saved data must hold at least DeepOGGBlockSize bytes and m_block must
				// already be allocated.
				byte[] array = (byte[])nSObject.ToObject();
				IntPtr destination = new IntPtr(m_block);
				Marshal.Copy(array, 0, destination, DeepOGGBlockSize);
			}
		}
		GC.KeepAlive(this);
	}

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
