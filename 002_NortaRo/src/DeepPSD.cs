using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Claunia.PropertyList;

namespace NortaRo;

/// <summary>
/// Carries PSD/PSB header fields and IPTC/metadata text to build a file name for the recovered
/// image.
/// </summary>
internal partial class DeepPSD : DeepAbstract
{
	/// <summary>
	/// Bytes copied in and out of m_psd_block; the block must hold at least this many.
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

	private unsafe void finalizePsdb()
	{
		byte* ptr = m_psd_block;
		if (ptr != null)
		{
			Module1.delete(ptr, 1uL);
			m_psd_block = null;
		}
	}

	public override unsafe NSDictionary encodeToDictionary()
	{
		NSDictionary nSDictionary = base.encodeToDictionary();
		byte[] array = new byte[DeepPSDBlockSize];
		// A null m_psd_block cannot be encoded.
		Marshal.Copy(new IntPtr(m_psd_block), array, 0, DeepPSDBlockSize);
		NSData nSData = NSObject.Wrap(array);
		nSDictionary["m_psd_block"] = nSData;
		NSNumber nSNumber = NSObject.Wrap(m_nextchunk);
		nSDictionary["m_nextchunk"] = nSNumber;
		NSNumber nSNumber2 = NSObject.Wrap(n_block);
		nSDictionary["n_block"] = nSNumber2;
		NSNumber nSNumber3 = NSObject.Wrap(isPSB);
		nSDictionary["isPSB"] = nSNumber3;
		NSNumber nSNumber4 = NSObject.Wrap(searchPSB);
		nSDictionary["searchPSB"] = nSNumber4;
		NSNumber nSNumber5 = NSObject.Wrap(searchPSD);
		nSDictionary["searchPSD"] = nSNumber5;
		NSNumber nSNumber6 = NSObject.Wrap(m_channels);
		nSDictionary["channels"] = nSNumber6;
		NSNumber nSNumber7 = NSObject.Wrap(m_depth);
		nSDictionary["depth"] = nSNumber7;
		NSNumber nSNumber8 = NSObject.Wrap(m_rows);
		nSDictionary["rows"] = nSNumber8;
		NSNumber nSNumber9 = NSObject.Wrap(m_columns);
		nSDictionary["columns"] = nSNumber9;
		NSNumber nSNumber10 = NSObject.Wrap(m_colorMode);
		nSDictionary["colorMode"] = nSNumber10;
		string text = m_Title;
		if (text != null)
		{
			NSObject nSObject = NSObject.Wrap(text);
			nSDictionary["title"] = nSObject;
		}
		text = m_Head;
		if (text != null)
		{
			NSObject nSObject2 = NSObject.Wrap(text);
			nSDictionary["head"] = nSObject2;
		}
		text = m_Model;
		if (text != null)
		{
			NSObject nSObject3 = NSObject.Wrap(text);
			nSDictionary["model"] = nSObject3;
		}
		text = m_Make;
		if (text != null)
		{
			NSObject nSObject4 = NSObject.Wrap(text);
			nSDictionary["make"] = nSObject4;
		}
		text = m_Description;
		if (text != null)
		{
			NSObject nSObject5 = NSObject.Wrap(text);
			nSDictionary["description"] = nSObject5;
		}
		text = m_Creator;
		if (text != null)
		{
			NSObject nSObject6 = NSObject.Wrap(text);
			nSDictionary["creator"] = nSObject6;
		}
		ValueType valueType = m_DateTime;
		if (valueType != null)
		{
			NSObject nSObject7 = NSObject.Wrap(valueType);
			nSDictionary["dateTime"] = nSObject7;
		}
		valueType = m_DateTimeOriginal;
		if (valueType != null)
		{
			NSObject nSObject8 = NSObject.Wrap(valueType);
			nSDictionary["dateTimeOriginal"] = nSObject8;
		}
		valueType = m_DateTimeDigitized;
		if (valueType != null)
		{
			NSObject nSObject9 = NSObject.Wrap(valueType);
			nSDictionary["dateTimeDigitized"] = nSObject9;
		}
		text = m_DocumentName;
		if (text != null)
		{
			NSObject nSObject10 = NSObject.Wrap(text);
			nSDictionary["documentName"] = nSObject10;
		}
		GC.KeepAlive(this);
		return nSDictionary;
	}

	/// <summary>
	/// IPTC values fill only fields that are still null, so earlier sources keep priority. Each
	/// matched value must be a string or the cast throws.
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
		// A date is built only when both the IPTC date and the time are present; one alone is
		// ignored.
		if (m_DateTime == null)
		{
			string text = null;
			string text2 = null;
			if (metaIptc.ContainsKey(14082))
			{
				text = (string)metaIptc[14082];
			}
			if (metaIptc.ContainsKey(15362))
			{
				text2 = (string)metaIptc[15362];
			}
			if (text != null && text2 != null)
			{
				ValueType valueType = Labeling.getDateTimeFromIptcDateAndTime(text, text2);
				if (valueType != null)
				{
					m_DateTime = valueType;
				}
			}
		}
	}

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
		// Rows, columns and depth are always added, even when zero, unlike PNG and R3D, which skip
		// a zero size.
		metaData[9] = m_rows;
		metaData[10] = m_columns;
		metaData[11] = m_depth;
		string text2 = Labeling.makeFileName(metaData);
		if (text2 != null)
		{
			text2 = Labeling.normalizeFileName(text2);
			base.setDetectedFileName(text2);
		}
	}

	/// <summary>
	/// Same order as PNG: DateTime, then Original, then Digitized.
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
