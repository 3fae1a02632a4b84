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
	/// <summary>
	/// JPEG carver that also covers MPO and INSP. It keeps a native work block, image size, MPO
	/// data, text and date metadata used to name the file, and trailer sizes added to the length
	/// when the file is finished.
	/// </summary>
	internal unsafe partial class DeepJPG : DeepAbstract
	{
		public bool searchJPG;

        public bool searchMPO;

        public bool searchINSP;

        private byte* m_jpg_block;

        /// <summary>
        /// Byte count copied between m_jpg_block and the saved state; the native block must hold at
        /// least this many bytes.
        /// </summary>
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

		/// <summary>
		/// Frees the native block and nulls the pointer, so repeated calls do nothing.
		/// </summary>
		private unsafe void qes()
		{
			byte* jpg_block = m_jpg_block;
			if (jpg_block != null)
			{
				delete(jpg_block, 1ul);
				m_jpg_block = null;
			}
		}

		/// <summary>
		/// Ends a motion-photo search. Unless cancelled, the motion-photo and debug trailer sizes
		/// are added to fileSize. The file is kept only if its size passes the bounds check; the
		/// carver is removed in every case.
		/// </summary>
		public void finishSearchPixelMotionPhoto([MarshalAs(UnmanagedType.U1)] bool cancel)
		{
			if (!cancel)
			{
				fileSize = m_pixel_motion_photo_size + m_pixel_photo_aec_debug_size + fileSize;
			}
			// Raw 24-bit pixel size in bytes: 4000 x 3000 x 24 >> 3 = 36,000,000.
			ulong num = ((ulong)yres * xres * 24L) >> 3;
			// The upper bound is never below 104857600 bytes (100 MiB); a larger image raises it
			// to its raw pixel size.
			long num2 = (num <= 104857600) ? 104857600 : ((long)num);
			ulong num3 = fileSize;
			// Files of 512 bytes or less, or at least the bound, are dropped as unlikely to be
			// real images.
			if (num3 > 512 && num3 < (ulong)num2)
			{
				// Runs before the file is inserted so the metadata-based name and date apply to
				// it.
				setFileNameAndDate();
				AbstractFilePlace fileLocation = buildFilePlace();
				string text = msg1002;
				insertRezFileWithExt("jpg", text, fileLocation);
			}
			removeMe();
		}

		public override unsafe NSDictionary encodeToDictionary()
		{
			NSDictionary nSDictionary = base.encodeToDictionary();
			byte[] array = new byte[DeepJPGBlockSize];
			// Reads DeepJPGBlockSize bytes from m_jpg_block, so the block must be allocated
			// whenever state is saved.
			Marshal.Copy((IntPtr)((void*)m_jpg_block), array, 0, DeepJPGBlockSize);
			NSData nSData = NSObject.Wrap(array);
			nSDictionary["m_jpg_block"] = nSData;
			NSNumber nSNumber = NSObject.Wrap(m_jpg_nextchunk);
			nSDictionary["m_jpg_nextchunk"] = nSNumber;
			nSNumber = NSObject.Wrap(m_jpg_img_scan);
			nSDictionary["m_jpg_img_scan"] = nSNumber;
			uint num = xres;
			// Zero means the size is unknown, so no key is written.
			if (num > 0u)
			{
				nSNumber = NSObject.Wrap(num);
				nSDictionary["xres"] = nSNumber;
			}
			num = yres;
			if (num > 0u)
			{
				nSNumber = NSObject.Wrap(num);
				nSDictionary["yres"] = nSNumber;
			}
			string text = m_Title;
			// Null metadata is left out of the dictionary rather than stored as an empty value.
			if (text != null)
			{
				NSObject value = NSObject.Wrap(text);
				nSDictionary["title"] = value;
			}
			text = m_Head;
			if (text != null)
			{
				NSObject value2 = NSObject.Wrap(text);
				nSDictionary["head"] = value2;
			}
			text = m_Model;
			if (text != null)
			{
				NSObject value3 = NSObject.Wrap(text);
				nSDictionary["model"] = value3;
			}
			text = m_Make;
			if (text != null)
			{
				NSObject value4 = NSObject.Wrap(text);
				nSDictionary["make"] = value4;
			}
			text = m_Description;
			if (text != null)
			{
				NSObject value5 = NSObject.Wrap(text);
				nSDictionary["description"] = value5;
			}
			text = m_Creator;
			if (text != null)
			{
				NSObject value6 = NSObject.Wrap(text);
				nSDictionary["creator"] = value6;
			}
			ValueType valueType = m_DateTime;
			if (valueType != null)
			{
				NSObject value7 = NSObject.Wrap(valueType);
				nSDictionary["dateTime"] = value7;
			}
			valueType = m_DateTimeOriginal;
			if (valueType != null)
			{
				NSObject value8 = NSObject.Wrap(valueType);
				nSDictionary["dateTimeOriginal"] = value8;
			}
			valueType = m_DateTimeDigitized;
			if (valueType != null)
			{
				NSObject value9 = NSObject.Wrap(valueType);
				nSDictionary["dateTimeDigitized"] = value9;
			}
			text = m_DocumentName;
			if (text != null)
			{
				NSObject value10 = NSObject.Wrap(text);
				nSDictionary["documentName"] = value10;
			}
			nSNumber = NSObject.Wrap(mpoImages);
			nSDictionary["mpoImages"] = nSNumber;
			nSNumber = NSObject.Wrap(flagMPO);
			// Saved under the key "isMPO", not the field name flagMPO.
			nSDictionary["isMPO"] = nSNumber;
			nSNumber = NSObject.Wrap(isBaselineMpFile);
			nSDictionary["isBaselineMpFile"] = nSNumber;
			nSNumber = NSObject.Wrap(searchMPO);
			nSDictionary["searchMPO"] = nSNumber;
			nSNumber = NSObject.Wrap(searchJPG);
			nSDictionary["searchJPG"] = nSNumber;
			nSNumber = NSObject.Wrap(searchINSP);
			nSDictionary["searchINSP"] = nSNumber;
			nSNumber = NSObject.Wrap(m_search_insta360_trailer);
			nSDictionary["m_search_insta360_trailer"] = nSNumber;
			// Unsigned sizes are saved as signed longs; values above long.MaxValue would come out
			// negative.
			nSNumber = NSObject.Wrap((long)m_insta64_trailer_size);
			nSDictionary["m_insta64_trailer_size"] = nSNumber;
			nSNumber = NSObject.Wrap(m_search_pixel_motion_photo);
			nSDictionary["m_search_pixel_motion_photo"] = nSNumber;
			nSNumber = NSObject.Wrap((long)m_pixel_motion_photo_size);
			nSDictionary["m_pixel_motion_photo_size"] = nSNumber;
			nSNumber = NSObject.Wrap((long)m_pixel_photo_aec_debug_size);
			nSDictionary["m_pixel_photo_aec_debug_size"] = nSNumber;
			GC.KeepAlive(this);
			return nSDictionary;
		}

		/// <summary>
		/// Fills only metadata fields that are still null, so values found earlier are never
		/// overwritten. IPTC date and time are used only when both are present.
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
				// A date alone or a time alone cannot form a timestamp, so both are needed.
				if (text != null && text2 != null)
				{
					ValueType dateTimeFromIptcDateAndTime = getDateTimeFromIptcDateAndTime(text, text2);
					if (dateTimeFromIptcDateAndTime != null)
					{
						m_DateTime = dateTimeFromIptcDateAndTime;
					}
				}
			}
		}

		/// <summary>
		/// Keeps any name already found. Otherwise it builds a name from the metadata, using fixed
		/// numeric slots that makeFileName reads. The image date also becomes the modified date.
		/// </summary>
		private void setFileNameAndDate()
		{
			if (!string.IsNullOrEmpty(detectedFileName()))
			{
				return;
			}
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
				modifiedDate = dateNTime;
			}
			text = m_DocumentName;
			if (text != null)
			{
				dictionary[7] = text;
			}
			uint num = xres;
			// Resolution is added only when both sides are known, so a name never shows half a
			// size.
			if (num > 0u && yres > 0u)
			{
				dictionary[9] = num;
				dictionary[10] = yres;
			}
			string text2 = makeFileName(dictionary);
			if (text2 != null)
			{
				text2 = normalizeFileName(text2);
				setDetectedFileName(text2);
			}
		}

		/// <summary>
		/// Picks the date in priority order: m_DateTime, then original, then digitized. Returns
		/// null if none is set.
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

		/// <summary>
		/// The native block is freed before the base is disposed in both paths, and the finally
		/// still runs if freeing throws.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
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
