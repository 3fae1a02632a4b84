/*
 * Tracks one candidate image during a scan: its size, text and date metadata, search switches,
 * trailer sizes and a small unmanaged block. Metadata fields are kept once set, and
 * processIptcData only fills gaps. setFileNameAndDate turns the metadata into a detected name and
 * modified date. finishSearchPixelMotionPhoto adds any trailer sizes, checks the total against a
 * size range, inserts the file as jpg if it passes and always removes the candidate afterward.
 * Dispose releases the block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Claunia.PropertyList;
using NortaRo.API;
using directory = NortaRo.API.directory;
using static NortaRo.P2Tools;
using static NortaRo.Settings;
using static Module1;
using static NortaRo.DC;
using static NortaRo.Miscellaneous;
using static NortaRo.Strings;
using static NortaRo.DDUtils;
using static NortaRo.MyPaths;
using static NortaRo.FileSearch;
using static NortaRo.DiskExplorer;
using static NortaRo.Labeling;
using static NortaRo.IOBuffer;

namespace NortaRo
{
	internal unsafe partial class DeepJPG : DeepAbstract
	{
		public bool searchJPG;

        public bool searchMPO;

        public bool searchINSP;

        /// <summary>
        /// An unmanaged buffer of DeepJPGBlockSize bytes that encodeToDictionary copies out. qes
        /// releases it and sets the field to null.
        /// </summary>
        private byte* m_jpg_block;

        public static int DeepJPGBlockSize = 4;

		private int m_jpg_nextchunk;

		private bool m_jpg_img_scan;

		private bool be;

		private uint xres;

		private uint yres;

		private bool flagMPO;

		private bool isBaselineMpFile;

		private int mpoImages;

		private string m_Title;

		private string m_Head;

		private string m_Model;

		private string m_Make;

		private string m_Description;

		private string m_Creator;

		/// <summary>
		/// Dates are held boxed as ValueType so that null means unknown. GetImageDate picks among
		/// the three in the order they are declared.
		/// </summary>
		private ValueType m_DateTime;

		private ValueType m_DateTimeOriginal;

		private ValueType m_DateTimeDigitized;

		private string m_DocumentName;

		private bool m_search_insta360_trailer;

		private ulong m_insta64_trailer_size;

		private ulong m_pixel_motion_photo_size;

		private ulong m_pixel_photo_aec_debug_size;

		private bool m_search_pixel_motion_photo;

		private void qer()
		{
			qes();
		}

		private unsafe void qes()
		{
			byte* jpg_block = m_jpg_block;
			if (jpg_block != null)
			{
				delete(jpg_block, 1ul);
				m_jpg_block = null;
			}
		}

		public void finishSearchPixelMotionPhoto([MarshalAs(UnmanagedType.U1)] bool cancel)
		{
			if (!cancel)
			{
				// Unless the search was cancelled, both trailer sizes are added, so the size
				// checked and inserted below includes them.
				fileSize = m_pixel_motion_photo_size + m_pixel_photo_aec_debug_size + fileSize;
			}
			// The raw size assumes 3 bytes per pixel. For example, 4000 x 3000 gives 36,000,000,
			// which is below 104857600, so the limit stays 104857600. 8000 x 6000 gives
			// 144,000,000, which becomes the limit instead.
			ulong rawSize = ((ulong)yres * xres * 24L) >> 3;
			long maxSize = (rawSize <= 104857600) ? 104857600 : ((long)rawSize);
			ulong size = fileSize;
			// Sizes of 512 bytes or less, or at or above the limit, are not inserted. removeMe
			// runs in both cases.
			if (size > 512 && size < (ulong)maxSize)
			{
				// This must run before the file is inserted, so the detected name and modifiedDate
				// are already set.
				setFileNameAndDate();
				AbstractFilePlace fileLocation = buildFilePlace();
				string text = msg1002;
				insertRezFileWithExt("jpg", text, fileLocation);
			}
			removeMe();
		}

		public override unsafe NSDictionary encodeToDictionary()
		{
			NSDictionary dict = base.encodeToDictionary();
			byte[] array = new byte[DeepJPGBlockSize];
			Marshal.Copy((IntPtr)((void*)m_jpg_block), array, 0, DeepJPGBlockSize);
			dict["m_jpg_block"] = NSObject.Wrap(array);
			dict["m_jpg_nextchunk"] = NSObject.Wrap(m_jpg_nextchunk);
			dict["m_jpg_img_scan"] = NSObject.Wrap(m_jpg_img_scan);
			uint resolution = xres;
			// Zero sizes and null strings or dates are left out of the dictionary rather than
			// stored as empty entries.
			if (resolution > 0u)
			{
				dict["xres"] = NSObject.Wrap(resolution);
			}
			resolution = yres;
			if (resolution > 0u)
			{
				dict["yres"] = NSObject.Wrap(resolution);
			}
			string text = m_Title;
			if (text != null)
			{
				// Several keys differ from their field names, such as title, head and isMPO, so
				// anything reading this dictionary must use these keys.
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
			dict["mpoImages"] = NSObject.Wrap(mpoImages);
			dict["isMPO"] = NSObject.Wrap(flagMPO);
			dict["isBaselineMpFile"] = NSObject.Wrap(isBaselineMpFile);
			dict["searchMPO"] = NSObject.Wrap(searchMPO);
			dict["searchJPG"] = NSObject.Wrap(searchJPG);
			dict["searchINSP"] = NSObject.Wrap(searchINSP);
			dict["m_search_insta360_trailer"] = NSObject.Wrap(m_search_insta360_trailer);
			// Unsigned sizes are cast to long before wrapping. Values up to long.MaxValue keep
			// their value.
			dict["m_insta64_trailer_size"] = NSObject.Wrap((long)m_insta64_trailer_size);
			dict["m_search_pixel_motion_photo"] = NSObject.Wrap(m_search_pixel_motion_photo);
			dict["m_pixel_motion_photo_size"] = NSObject.Wrap((long)m_pixel_motion_photo_size);
			dict["m_pixel_photo_aec_debug_size"] = NSObject.Wrap((long)m_pixel_photo_aec_debug_size);
			GC.KeepAlive(this);
			return dict;
		}

		private void processIptcData(Dictionary<ushort, object> metaIptc)
		{
			// Each field is taken from the map only while it is still null, so values set earlier
			// win. Every value used must be a string, or the cast throws.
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
				// The date is set only when both the date and time entries are present and the
				// conversion returns a value.
				if (iptcDate != null && iptcTime != null)
				{
					ValueType dateTimeFromIptcDateAndTime = getDateTimeFromIptcDateAndTime(iptcDate, iptcTime);
					if (dateTimeFromIptcDateAndTime != null)
					{
						m_DateTime = dateTimeFromIptcDateAndTime;
					}
				}
			}
		}

		private void setFileNameAndDate()
		{
			// An already detected name wins. The early return also leaves modifiedDate untouched.
			if (!string.IsNullOrEmpty(detectedFileName()))
			{
				return;
			}
			// Slots 0 to 7 carry text and the date, and slots 9 and 10 carry width and height.
			// Slot 8 is never filled here. makeFileName builds the name from whichever slots are
			// present.
			Dictionary<ushort, object> dictionary = new Dictionary<ushort, object>();
			string text = m_Title;
			if (text != null)
			{
				dictionary[0] = text;
			}
			text = m_Head;
			if (text != null)
			{
				dictionary[1] = text;
			}
			text = m_Make;
			if (text != null)
			{
				dictionary[2] = text;
			}
			text = m_Model;
			if (text != null)
			{
				dictionary[3] = text;
			}
			text = m_Description;
			if (text != null)
			{
				dictionary[4] = text;
			}
			text = m_Creator;
			if (text != null)
			{
				dictionary[5] = text;
			}
			ValueType dateNTime = GetImageDate();
			if (dateNTime != null)
			{
				dictionary[6] = dateNTime;
				// The chosen image date also becomes the file's modified date.
				modifiedDate = dateNTime;
			}
			text = m_DocumentName;
			if (text != null)
			{
				dictionary[7] = text;
			}
			uint width = xres;
			// Width and height are added only as a pair, and only when both are above zero.
			if (width > 0u && yres > 0u)
			{
				dictionary[9] = width;
				dictionary[10] = yres;
			}
			string fileName = makeFileName(dictionary);
			// A null result leaves the detected name unset. Otherwise the name is normalized
			// before it is stored.
			if (fileName != null)
			{
				fileName = normalizeFileName(fileName);
				setDetectedFileName(fileName);
			}
		}

		/// <summary>
		/// Returns the first non-null value of m_DateTime, m_DateTimeOriginal and
		/// m_DateTimeDigitized, or null when none is set.
		/// </summary>
		private ValueType GetImageDate()
		{
			ValueType dateTimeDigitized;
			ValueType result = (dateTimeDigitized = m_DateTime);
			if (!(dateTimeDigitized == null))
			{
				return result;
			}
			dateTimeDigitized = m_DateTimeOriginal;
			if (dateTimeDigitized != null)
			{
				return dateTimeDigitized;
			}
			dateTimeDigitized = m_DateTimeDigitized;
			if (dateTimeDigitized != null)
			{
				return dateTimeDigitized;
			}
			return null;
		}

		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			// Both paths release the block first. The finally block still runs the base disposal
			// with the same flag if that release throws.
			if (A_0)
			{
				try
				{
					qes();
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
					qes();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}
}
