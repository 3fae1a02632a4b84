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
	public static int DeepR3DBlockSize = 8;

	private unsafe byte* m_block;

	private int m_nextchunk;

	private bool isBlocked;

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
			ValueType imageDate = GetImageDate();
			if (imageDate != null)
			{
				metaData[6] = imageDate;
				modifiedDate = imageDate;
			}
			uint num = m_Width;
			if (num > 0)
			{
				uint num2 = m_Height;
				if (num2 > 0)
				{
					metaData[9] = num;
					metaData[10] = num2;
				}
			}
			string text2 = Labeling.makeFileName(metaData);
			if (text2 != null)
			{
				text2 = Labeling.normalizeFileName(text2);
				base.setDetectedFileName(text2);
			}
		}
	}

	/// <summary>
	/// Unlike PNG and PSD there is no digitized date, so only two candidates are checked.
	/// </summary>
	public ValueType GetImageDate()
	{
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
		NSDictionary nSDictionary = base.encodeToDictionary();
		NSNumber nSNumber = NSObject.Wrap(isBlocked);
		nSDictionary["isBlocked"] = nSNumber;
		NSNumber nSNumber2 = NSObject.Wrap(m_nextchunk);
		nSDictionary["m_nextchunk"] = nSNumber2;
		byte[] array = new byte[DeepR3DBlockSize];
		// m_block must hold DeepR3DBlockSize bytes; a null block cannot be encoded.
		Marshal.Copy(new IntPtr(m_block), array, 0, DeepR3DBlockSize);
		NSData nSData = NSObject.Wrap(array);
		nSDictionary["m_block"] = nSData;
		uint num = m_Width;
		if (num > 0)
		{
			NSNumber nSNumber3 = NSObject.Wrap(num);
			nSDictionary["width"] = nSNumber3;
		}
		uint num2 = m_Height;
		if (num2 > 0)
		{
			NSNumber nSNumber4 = NSObject.Wrap(num2);
			nSDictionary["height"] = nSNumber4;
		}
		string text = m_Model;
		if (text != null)
		{
			NSObject nSObject = NSObject.Wrap(text);
			nSDictionary["model"] = nSObject;
		}
		text = m_Description;
		if (text != null)
		{
			NSObject nSObject2 = NSObject.Wrap(text);
			nSDictionary["description"] = nSObject2;
		}
		text = m_Creator;
		if (text != null)
		{
			NSObject nSObject3 = NSObject.Wrap(text);
			nSDictionary["creator"] = nSObject3;
		}
		ValueType valueType = m_DateTime;
		if (valueType != null)
		{
			NSObject nSObject4 = NSObject.Wrap(valueType);
			nSDictionary["dateTime"] = nSObject4;
		}
		valueType = m_DateTimeOriginal;
		if (valueType != null)
		{
			NSObject nSObject5 = NSObject.Wrap(valueType);
			nSDictionary["dateTimeOriginal"] = nSObject5;
		}
		text = m_DocumentName;
		if (text != null)
		{
			NSObject nSObject6 = NSObject.Wrap(text);
			nSDictionary["documentName"] = nSObject6;
		}
		text = m_TimeCode;
		if (text != null)
		{
			NSObject nSObject7 = NSObject.Wrap(text);
			nSDictionary["timeCode"] = nSObject7;
		}
		NSDictionary result = nSDictionary;
		GC.KeepAlive(this);
		return result;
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
