/*
 * Holds a parse state, chunk counters, pixel dimensions and text and date metadata for one carved
 * entry. setFileNameAndDate turns the metadata into a detected file name and a modified date.
 * encodeToDictionary saves the state, writing optional values only when they are set.
 */
using System;
using System.Collections.Generic;
using Claunia.PropertyList;

namespace NortaRo;

internal partial class DeepPNG : DeepAbstract
{
	/// <summary>
	/// Starts at PNG_HEADER and is saved as its int value.
	/// </summary>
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

	/// <summary>
	/// The flag stays false only if an assignment throws. In that case the finally disposes the
	/// base before the exception leaves, so no half-built entry keeps its base resources.
	/// </summary>
	public DeepPNG(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
		bool constructed = false;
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
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				base.Dispose(true);
			}
		}
	}

	/// <summary>
	/// Prefers m_DateTime, then the original date, then the digitized one, and returns null when
	/// none is set.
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
	/// Builds a map keyed by number from whichever fields are set: keys 0 to 5 hold title, head,
	/// make, model, description and creator in that order, and key 6 holds the date. A non-null
	/// result from Labeling.makeFileName is normalized and stored as the detected name.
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
			// The chosen date also becomes the entry's modified date, even when no file name comes
			// out.
			modifiedDate = imageDate;
		}
		// The dimensions go in as keys 9 and 10 only when both are nonzero. For example, 640 by 0
		// adds neither.
		uint width = xres;
		if (width > 0)
		{
			uint height = yres;
			if (height > 0)
			{
				metaData[9] = width;
				metaData[10] = height;
			}
		}
		string fileName = Labeling.makeFileName(metaData);
		if (fileName != null)
		{
			fileName = Labeling.normalizeFileName(fileName);
			base.setDetectedFileName(fileName);
		}
	}

	/// <summary>
	/// Dimensions are written only when nonzero and text and dates only when set, so a reader must
	/// treat each of those keys as optional.
	/// </summary>
	public override NSDictionary encodeToDictionary()
	{
		NSDictionary dict = base.encodeToDictionary();
		dict["m_parseState"] = NSObject.Wrap((int)m_parse_state);
		dict["m_png_chunksize"] = NSObject.Wrap(m_png_chunksize);
		dict["m_png_nextchunk"] = NSObject.Wrap(m_png_nextchunk);
		uint width = xres;
		if (width > 0)
		{
			dict["xres"] = NSObject.Wrap(width);
		}
		uint height = yres;
		if (height > 0)
		{
			dict["yres"] = NSObject.Wrap(height);
		}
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
		GC.KeepAlive(this);
		return dict;
	}
}
