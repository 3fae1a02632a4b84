/*
 * Keeps one int, m_nextchunk, beside the base entry state and carries it through plist save and
 * restore.
 */
using System;
using Claunia.PropertyList;

namespace NortaRo;

internal class DeepPTF : DeepAbstract
{
	private int m_nextchunk;

	/// <summary>
	/// If the assignment throws, the finally disposes the base before the exception leaves.
	/// </summary>
	public DeepPTF(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
		bool flag = false;
		try
		{
			m_nextchunk = 0;
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				base.Dispose(true);
			}
		}
	}

	/// <summary>
	/// The value is always written, even when it is zero.
	/// </summary>
	public override NSDictionary encodeToDictionary()
	{
		NSDictionary nSDictionary = base.encodeToDictionary();
		NSNumber nSNumber = NSObject.Wrap(m_nextchunk);
		nSDictionary["m_nextchunk"] = nSNumber;
		NSDictionary result = nSDictionary;
		GC.KeepAlive(this);
		return result;
	}

	/// <summary>
	/// A null dictionary or a missing key leaves m_nextchunk unchanged, and the stored long is cut
	/// to an int.
	/// </summary>
	public override void initWithDictionary(NSDictionary dic)
	{
		NSObject nSObject = null;
		base.initWithDictionary(dic);
		if (dic != null)
		{
			nSObject = null;
			if (dic.TryGetValue("m_nextchunk", out nSObject))
			{
				m_nextchunk = (int)((NSNumber)nSObject).ToLong();
			}
		}
		GC.KeepAlive(this);
	}
}
