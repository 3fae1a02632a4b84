/*
 * Turns R3D clip metadata into a detected file name and modified date, and saves the handler's
 * scan state to a plist dictionary. setFileNameAndDate fills the numbered slots that
 * Labeling.makeFileName reads, using the date that GetImageDate picks. encodeToDictionary copies
 * DeepR3DBlockSize bytes out of the native m_block and saves them with the flag, the chunk
 * position and whatever metadata is set. Dispose frees m_block before the base is disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Claunia.PropertyList;

namespace NortaRo;

/// <summary>
/// Keeps an 8-byte native block and clip metadata that name the recovered R3D file.
/// </summary>
internal partial class DeepR3D : DeepAbstract
{
	/// <summary>
	/// Length of the m_block entry written when encoding; as a static it applies to every instance.
	/// </summary>
	public static int DeepR3DBlockSize = 8;

	/// <summary>
	/// Freed and nulled by finalizeR3db, so a second Dispose does nothing.
	/// </summary>
	private unsafe byte* m_block;

	private int m_nextchunk;

	private bool isBlocked;

	/// <summary>
	/// Metadata strings stay null until found; a null one goes neither into the name nor into the
	/// saved dictionary.
	/// </summary>
	private string m_Model;

	private string m_Description;

	private string m_DocumentName;

	private string m_Creator;

	private string m_TimeCode;

	private uint m_Width;

	private uint m_Height;

	private ValueType m_DateTime;

	private ValueType m_DateTimeOriginal;

	public void setFileNameAndDate()
	{
		// Runs only when no name has been detected yet, so an earlier name is never overwritten.
		if (string.IsNullOrEmpty(detectedFileName()))
		{
			Dictionary<ushort, object> metaData = new Dictionary<ushort, object>();
			string text = m_DocumentName;
			// A document name fills slot 7 alone; model, description, creator and time code are
			// used only when there is no document name.
			if (text != null)
			{
				metaData[7] = text;
			}
			else
			{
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
				text = m_TimeCode;
				if (text != null)
				{
					metaData[8] = text;
				}
			}
			// Date and size slots are added either way.
			ValueType imageDate = GetImageDate();
			if (imageDate != null)
			{
				metaData[6] = imageDate;
				modifiedDate = imageDate;
			}
			uint width = m_Width;
			// Both sides must be non-zero: 4096 by 0 adds neither slot.
			if (width > 0)
			{
				uint height = m_Height;
				if (height > 0)
				{
					metaData[9] = width;
					metaData[10] = height;
				}
			}
			// On a null result the detected name stays empty, so a later call tries again.
			string fileName = Labeling.makeFileName(metaData);
			if (fileName != null)
			{
				fileName = Labeling.normalizeFileName(fileName);
				base.setDetectedFileName(fileName);
			}
		}
	}

	/// <summary>
	/// Unlike PNG and PSD there is no digitized date, so only two candidates are checked.
	/// </summary>
	public ValueType GetImageDate()
	{
		// DateTime wins when both dates are set.
		if (m_DateTime != null)
		{
			return m_DateTime;
		}
		if (m_DateTimeOriginal != null)
		{
			return m_DateTimeOriginal;
		}
		return null;
	}

	private unsafe void finalizeR3d()
	{
		finalizeR3db();
	}

	private unsafe void finalizeR3db()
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
		dict["isBlocked"] = NSObject.Wrap(isBlocked);
		dict["m_nextchunk"] = NSObject.Wrap(m_nextchunk);
		byte[] array = new byte[DeepR3DBlockSize];
		// m_block must hold DeepR3DBlockSize bytes; a null block cannot be encoded.
		Marshal.Copy(new IntPtr(m_block), array, 0, DeepR3DBlockSize);
		dict["m_block"] = NSObject.Wrap(array);
		uint width = m_Width;
		if (width > 0)
		{
			dict["width"] = NSObject.Wrap(width);
		}
		uint height = m_Height;
		if (height > 0)
		{
			dict["height"] = NSObject.Wrap(height);
		}
		string text = m_Model;
		if (text != null)
		{
			dict["model"] = NSObject.Wrap(text);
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
		text = m_DocumentName;
		if (text != null)
		{
			dict["documentName"] = NSObject.Wrap(text);
		}
		text = m_TimeCode;
		if (text != null)
		{
			dict["timeCode"] = NSObject.Wrap(text);
		}
		// Keeps this object reachable until the native copy above has finished.
		GC.KeepAlive(this);
		return dict;
	}

	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				finalizeR3db();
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
				finalizeR3db();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
