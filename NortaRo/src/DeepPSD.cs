/*
 * Holds a copied header buffer, a chunk position, image header values (channels, depth, rows,
 * columns, color mode) and text and date metadata for one entry. processIptcData fills metadata
 * fields that are still empty from a keyed map. setFileNameAndDate builds a detected name and a
 * modified date from the metadata. encodeToDictionary saves all of it, and Dispose releases the
 * native buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Claunia.PropertyList;

namespace NortaRo;

internal partial class DeepPSD : DeepAbstract
{
	/// <summary>
	/// The number of bytes copied from m_psd_block into the plist, so the buffer must hold at least
	/// this many.
	/// </summary>
	public static int DeepPSDBlockSize = 4;

	public bool isPSB;

	public bool searchPSB;

	public bool searchPSD;

	private unsafe byte* m_psd_block;

	private long m_nextchunk;

	private int n_block;

	private ushort m_channels;

	private ushort m_depth;

	private uint m_rows;

	private uint m_columns;

	private ushort m_colorMode;

	private string m_Title;

	private string m_Head;

	private string m_Model;

	private string m_Make;

	private string m_Description;

	private string m_Creator;

	private ValueType m_DateTime;

	private ValueType m_DateTimeOriginal;

	private ValueType m_DateTimeDigitized;

	private string m_DocumentName;

	private unsafe void finalizePsd()
	{
		finalizePsdb();
	}

	/// <summary>
	/// A set buffer goes to Module1.delete and is then nulled, so finalizePsd and Dispose can both
	/// call this without a second release.
	/// </summary>
	private unsafe void finalizePsdb()
	{
		byte* ptr = m_psd_block;
		if (ptr != null)
		{
			Module1.delete(ptr, 1uL);
			m_psd_block = null;
		}
	}

	/// <summary>
	/// Flags, position and header values are written every time, even when zero. Text and date
	/// fields are written only when set.
	/// </summary>
	public override unsafe NSDictionary encodeToDictionary()
	{
		NSDictionary dict = base.encodeToDictionary();
		byte[] array = new byte[DeepPSDBlockSize];
		// Reads DeepPSDBlockSize bytes through the raw pointer, and the KeepAlive at the end keeps
		// this object reachable until that read is done.
		Marshal.Copy(new IntPtr(m_psd_block), array, 0, DeepPSDBlockSize);
		dict["m_psd_block"] = NSObject.Wrap(array);
		dict["m_nextchunk"] = NSObject.Wrap(m_nextchunk);
		dict["n_block"] = NSObject.Wrap(n_block);
		dict["isPSB"] = NSObject.Wrap(isPSB);
		dict["searchPSB"] = NSObject.Wrap(searchPSB);
		dict["searchPSD"] = NSObject.Wrap(searchPSD);
		dict["channels"] = NSObject.Wrap(m_channels);
		dict["depth"] = NSObject.Wrap(m_depth);
		dict["rows"] = NSObject.Wrap(m_rows);
		dict["columns"] = NSObject.Wrap(m_columns);
		dict["colorMode"] = NSObject.Wrap(m_colorMode);
		string text = m_Title;
		if (text != null)
		{
			dict["title"] = NSObject.Wrap(text);
		}
		text = m_Head;
		if (text != null)
		{
			dict["head"] = NSObject.Wrap(text);
		}
		text = m_Model;
		if (text != null)
		{
			dict["model"] = NSObject.Wrap(text);
		}
		text = m_Make;
		if (text != null)
		{
			dict["make"] = NSObject.Wrap(text);
		}
		text = m_Description;
		if (text != null)
		{
			dict["description"] = NSObject.Wrap(text);
		}
		text = m_Creator;
		if (text != null)
		{
			dict["creator"] = NSObject.Wrap(text);
		}
		ValueType valueType = m_DateTime;
		if (valueType != null)
		{
			dict["dateTime"] = NSObject.Wrap(valueType);
		}
		valueType = m_DateTimeOriginal;
		if (valueType != null)
		{
			dict["dateTimeOriginal"] = NSObject.Wrap(valueType);
		}
		valueType = m_DateTimeDigitized;
		if (valueType != null)
		{
			dict["dateTimeDigitized"] = NSObject.Wrap(valueType);
		}
		text = m_DocumentName;
		if (text != null)
		{
			dict["documentName"] = NSObject.Wrap(text);
		}
		GC.KeepAlive(this);
		return dict;
	}

	/// <summary>
	/// Fills only fields that are still null, so values already present win. Each key that is
	/// present must map to a string, or the cast throws.
	/// </summary>
	private void processIptcData(Dictionary<ushort, object> metaIptc)
	{
		if (m_Title == null && metaIptc.ContainsKey(1282))
		{
			m_Title = (string)metaIptc[1282];
		}
		if (m_Head == null && metaIptc.ContainsKey(26882))
		{
			m_Head = (string)metaIptc[26882];
		}
		if (m_Description == null && metaIptc.ContainsKey(30722))
		{
			m_Description = (string)metaIptc[30722];
		}
		if (m_Creator == null && metaIptc.ContainsKey(20482))
		{
			m_Creator = (string)metaIptc[20482];
		}
		// A date is built only when both the date entry and the time entry exist and Labeling
		// combines them into a non-null value. A lone date entry leaves m_DateTime null.
		if (m_DateTime == null)
		{
			string iptcDate = null;
			string iptcTime = null;
			if (metaIptc.ContainsKey(14082))
			{
				iptcDate = (string)metaIptc[14082];
			}
			if (metaIptc.ContainsKey(15362))
			{
				iptcTime = (string)metaIptc[15362];
			}
			if (iptcDate != null && iptcTime != null)
			{
				ValueType dateTime = Labeling.getDateTimeFromIptcDateAndTime(iptcDate, iptcTime);
				if (dateTime != null)
				{
					m_DateTime = dateTime;
				}
			}
		}
	}

	/// <summary>
	/// Unlike DeepPNG.setFileNameAndDate, this also adds the document name as key 7. Rows, columns
	/// and depth always go in as keys 9, 10 and 11, even when they are zero.
	/// </summary>
	private void setFileNameAndDate()
	{
		Dictionary<ushort, object> metaData = new Dictionary<ushort, object>();
		string text = m_Title;
		if (text != null)
		{
			metaData[0] = text;
		}
		text = m_Head;
		if (text != null)
		{
			metaData[1] = text;
		}
		text = m_Make;
		if (text != null)
		{
			metaData[2] = text;
		}
		text = m_Model;
		if (text != null)
		{
			metaData[3] = text;
		}
		text = m_Description;
		if (text != null)
		{
			metaData[4] = text;
		}
		text = m_Creator;
		if (text != null)
		{
			metaData[5] = text;
		}
		// The preferred date, if any, also becomes the entry's modified date, whatever
		// makeFileName returns.
		ValueType imageDate = GetImageDate();
		if (imageDate != null)
		{
			metaData[6] = imageDate;
			modifiedDate = imageDate;
		}
		text = m_DocumentName;
		if (text != null)
		{
			metaData[7] = text;
		}
		metaData[9] = m_rows;
		metaData[10] = m_columns;
		metaData[11] = m_depth;
		// The name is stored only when makeFileName returns one, and it is normalized first.
		string fileName = Labeling.makeFileName(metaData);
		if (fileName != null)
		{
			fileName = Labeling.normalizeFileName(fileName);
			base.setDetectedFileName(fileName);
		}
	}

	/// <summary>
	/// Prefers m_DateTime, then the original date, then the digitized one, and returns null when
	/// none is set.
	/// </summary>
	private ValueType GetImageDate()
	{
		if (m_DateTime != null)
		{
			return m_DateTime;
		}
		if (m_DateTimeOriginal != null)
		{
			return m_DateTimeOriginal;
		}
		if (m_DateTimeDigitized != null)
		{
			return m_DateTimeDigitized;
		}
		return null;
	}

	/// <summary>
	/// Releases the buffer before the base is disposed with the same flag. The finally still
	/// reaches the base if that release throws.
	/// </summary>
	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				finalizePsdb();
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
				finalizePsdb();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
