using System;
using System.Collections.Generic;
using Claunia.PropertyList;

namespace NortaRo;

/// <summary>
/// Walks PNG chunks and gathers metadata that becomes the recovered file name and date.
/// </summary>
internal partial class DeepPNG : DeepAbstract
{
	private ParseState m_parse_state;

	private int m_png_chunksize;

	private int m_png_nextchunk;

	private uint xres;

	private uint yres;

	private string m_Title;

	private string m_Head;

	private string m_Model;

	private string m_Make;

	private string m_Description;

	private string m_Creator;

	private ValueType m_DateTime;

	private ValueType m_DateTimeDigitized;

	private ValueType m_DateTimeOriginal;

	public DeepPNG(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
		bool flag = false;
		try
		{
			m_parse_state = ParseState.PNG_HEADER;
			m_png_chunksize = 0;
			m_png_nextchunk = 0;
			xres = 0u;
			yres = 0u;
			m_Title = null;
			m_Head = null;
			m_Model = null;
			m_Make = null;
			m_Description = null;
			m_Creator = null;
			m_DateTime = null;
			m_DateTimeDigitized = null;
			m_DateTimeOriginal = null;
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
	/// Priority: DateTime, then DateTimeOriginal, then DateTimeDigitized; null when none were
	/// found.
	/// </summary>
	public ValueType getImageDate()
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
	/// Keys 0–6 and 9–10 are the slots that Labeling.makeFileName reads for each metadata kind.
	/// </summary>
	public void setFileNameAndDate()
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
		ValueType imageDate = getImageDate();
		if (imageDate != null)
		{
			metaData[6] = imageDate;
			// The same date picked for the name also becomes the file's modified date.
			modifiedDate = imageDate;
		}
		uint num = xres;
		// Resolution goes in only when both sides are non-zero, so a half-known size never shows
		// up in the name.
		if (num > 0)
		{
			uint num2 = yres;
			if (num2 > 0)
			{
				metaData[9] = num;
				metaData[10] = num2;
			}
		}
		// A null name leaves the detected file name unchanged.
		string text2 = Labeling.makeFileName(metaData);
		if (text2 != null)
		{
			text2 = Labeling.normalizeFileName(text2);
			base.setDetectedFileName(text2);
		}
	}

	public override NSDictionary encodeToDictionary()
	{
		NSDictionary nSDictionary = base.encodeToDictionary();
		NSNumber nSNumber = NSObject.Wrap((int)m_parse_state);
		nSDictionary["m_parseState"] = nSNumber;
		NSNumber nSNumber2 = NSObject.Wrap(m_png_chunksize);
		nSDictionary["m_png_chunksize"] = nSNumber2;
		NSNumber nSNumber3 = NSObject.Wrap(m_png_nextchunk);
		nSDictionary["m_png_nextchunk"] = nSNumber3;
		// Zero sizes and null strings are left out of the dictionary rather than stored as empty.
		uint num = xres;
		if (num > 0)
		{
			NSNumber nSNumber4 = NSObject.Wrap(num);
			nSDictionary["xres"] = nSNumber4;
		}
		uint num2 = yres;
		if (num2 > 0)
		{
			NSNumber nSNumber5 = NSObject.Wrap(num2);
			nSDictionary["yres"] = nSNumber5;
		}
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
		NSDictionary result = nSDictionary;
		GC.KeepAlive(this);
		return result;
	}
}
