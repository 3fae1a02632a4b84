/*
 * Supplies the state and naming logic for several scanner classes. The DeepMOV scanner turns
 * collected metadata, frame size and duration into a suggested file name and date, and its image
 * path builds a numbered-slot dictionary for Labeling.makeFileName. The DeepMPG scanner saves and
 * restores its scan position and native block through a property-list dictionary. The DeepMXF
 * scanner measures BER length prefixes and reads XML metadata into fields that setFileNameAndDate
 * later combines. Each naming path ends in Labeling.normalizeFileName and setDetectedFileName, and
 * copies the format's own date into modifiedDate when one exists. The DeepMOV and DeepMPG native
 * buffers are released through freeAndZeroResources from both Dispose paths.
 */
using Claunia.PropertyList;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.IO;
using System.Numerics;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Data;
using System.Xml;


namespace NortaRo
{
	internal partial class DeepMOV : DeepAbstract
	{
		public static int DeepMOVBlockSize = 16; // Libmagic uses 256
		/// <summary>
		/// Format flags come in search/is pairs; searchINSV is the only one here without an is
		/// counterpart.
		/// </summary>
		public bool searchMOV;
		public bool isMOV;
		public bool search3GP;
		public bool is3GP;
		public bool search3G2;
		public bool is3G2;
		public bool searchMP4;
		public bool isMP4;
		public bool searchM4A;
		public bool isM4A;
		public bool searchM4V;
		public bool isM4V;
		public bool searchM4P;
		public bool isM4P;
		public bool searchTREC;
		public bool isTREC;
		public bool searchJP2;
		public bool isJP2;
		public bool searchHEIC;
		public bool isHEIC;
		public bool searchCRM;
		public bool isCRM;
		public bool searchCR3;
		public bool isCR3;
		public bool searchJPX;
		public bool isJPX;
		public bool searchHEIF;
		public bool isHEIF;
		public bool isBRAW;
		public bool searchBRAW;
		public bool isM4B;
		public bool searchM4B;
		public bool searchINSV;

		/// <summary>
		/// Each array lists alternative keys for one naming field. getLargestProperty returns the
		/// longest value stored under any of them, so the key order only decides ties.
		/// </summary>
		public static string[] movTitleProperties = new string[] { "©nam", "tnam", "titl", "©trk", "©lab", "com.apple.quicktime.title" };
		public static string[] movHeaderProperties = new string[] { "©inf", "com.apple.quicktime.displayname" };
		public static string[] movAuthorsProperties = new string[] { "©aut", "auth", "©com", "com.apple.quicktime.author" };
		public static string[] movArtistProperties = new string[] { "com.apple.quicktime.artist", "©ART", "©ope" };
		public static string[] movAlbumProperties = new string[] { "©alb", "com.apple.quicktime.album" };
		public static string[] movDescriptionProperties = new string[] { "dscp", "©des", "©cmt", "kywd", "com.apple.quicktime.comment", "com.apple.quicktime.description", "com.apple.quicktime.information", "©snm" };
		public static string[] movMakerProperties = new string[] { "©mak", "manufacturer", "com.apple.quicktime.make" };
		public static string[] movModelProperties = new string[] { "©mod", "camera_type", "com.apple.quicktime.model" };
		public static string[] movEncoderProperties = new string[] { "encoder", "©enc", "©too", "©swr", "com.apple.quicktime.software" };
		public static string[] movGenreProperties = new string[] { "gnre", "©gen", "com.apple.quicktime.genre" };
		public static string[] movProducerProperties = new string[] { "©dir", "©wrt", "©prd", "com.apple.quicktime.producer" };
		public static string[] movCopyrightProperties = new string[] { "©cpy", "cprt", "com.apple.quicktime.copyright" };
		public static string[] movYearProperties = new string[] { "©day", "com.apple.quicktime.year" };
		public static string[] movOtherProperties = new string[] { "name", "apID", "©fmt", "©PRD", "©src" };

		/// <summary>
		/// Native buffer owned by this scanner. freeAndZeroResources deletes it and nulls it, so a
		/// second release does nothing.
		/// </summary>
		unsafe private byte* m_atom;
		private long m_nextchunk;
		private int m_atomcnt;

		// Start from HERE:
		//  http://developer.apple.com/documentation/QuickTime/QTFF/QTFFChap1/chapter_1_section_1.html#//apple_ref/doc/uid/TP40000939-CH203-BBCGFJHG
		//  http://developer.apple.com/documentation/QuickTime/QTFF/QTFFChap2/qtff2.html#//apple_ref/doc/uid/TP40000939-CH204-SW1
		//  http://developer.apple.com/documentation/QuickTime/QTFF/QTFFChap4/qtff4.html#//apple_ref/doc/uid/TP40000939-CH206-BBCGFJHG
		//  http://developer.apple.com/documentation/QuickTime/QTFF/QTFFChap2/qtff2.html#//apple_ref/doc/uid/TP40000939-CH204-SW12
		//  http://developer.apple.com/documentation/QuickTime/QTFF/QTFFChap2/qtff2.html#//apple_ref/doc/uid/TP40000939-CH204-BBCBAFBH


		private bool m_search_jp2_EOC;

		private uint m_heicPrimaryItemID;
		private uint m_heicExifItemID;
		private ulong m_heicExifLocationSize;
		private ulong m_heicExifLocationOffset;
		private uint m_xres;
		private uint m_yres;
		private string m_Title;
		private string m_Head;
		private string m_Album;
		private string m_Artist;
		private string m_Author;
		private string m_Year;
		private string m_Genre;
		private string m_Model;
		private string m_Make;
		private string m_Description;
		private string m_Creator;
		/// <summary>
		/// Dates are held boxed as ValueType so that null means absent. getImageDate tries them in
		/// field order.
		/// </summary>
		private System.ValueType m_DateTime;
		private System.ValueType m_DateTimeOriginal;
		private System.ValueType m_DateTimeDigitized;
		private string m_DocumentName;
		private bool m_search_insta360_trailer;

		private ulong m_insta64_trailer_size;
		private bool m_hasVideo;
		private bool m_hasAudio;
		private bool m_hasChapters;
		private System.ValueType m_movCreationTime;
		private System.ValueType m_movModificationTime;
		private uint m_movDuration;
		private uint m_movWidth;
		private uint m_movHeight;
		/// <summary>
		/// Keys are the names listed in the mov*Properties arrays. makeMovFileName reads Count
		/// first, so this must be non-null before naming runs.
		/// </summary>
		private Dictionary<string, string> m_movMetaProperties;

		private void freeResource()
		{
			this.freeAndZeroResources();
		}

		unsafe private void freeAndZeroResources()
		{
			// The null check plus the reset below make repeated calls from freeResource and both
			// Dispose branches harmless.
			if (m_atom != null)
			{
				Module1.delete(m_atom, 1);
				m_atom = null;
			}
		}

		unsafe public Byte[] getFirstItemOfInsta360AccelerometerRecord(UInt64 dataOffset)
		{
			//At this level the data is in network byte order aka. big endian
			Byte[] accelerometerBuf = readValue(dataOffset, 56);

			// Exactly 56 bytes are required. A null or short read sets badFileDataIntegrity and
			// returns null instead of a partial record.
			if (accelerometerBuf != null && (accelerometerBuf.Length == 56))
			{
				return accelerometerBuf;
			}

			//seems it's corrupt
			badFileDataIntegrity = true;

			return null;
		}

		private void mergeMetaData(Dictionary<string, string> mergedMetaData, Dictionary<string, string> metaData)
		{
			// Hands each pair of mergedMetaData, in enumeration order, to the pair overload
			// together with the target dictionary.
			foreach (KeyValuePair<string, string> pair in mergedMetaData)
				mergeMetaData(pair, metaData);
		}

		private string makeMovFileName()
		{
			string labeled;
			string sizeAndDuration = null;
			string author;
			string authorOrTitle;
			int intMinutes = 0;
			int intSeconds = 0;
			string str5, copyright, str7, producer, other;
			int intHours;
			string head, album, genre, model, strE;
			string label;
			uint duration;
			bool blnWH, blnTimeLen;

			//media file should have width and duration properties; add those no matter what
			intHours = 0;
			// The two flags record which parts of the size-and-duration suffix have data.
			blnWH = false;
			blnTimeLen = false;
			if (this.m_movHeight != 0 && (this.m_movWidth != 0))
				blnWH = true;
			// m_movDuration is split as seconds. For example, 3725 gives 62 min 5 s, then 1 h 2
			// min, which is shown below as 01h02m; seconds are dropped once hours exist.
			duration = this.m_movDuration;
			if (duration != 0)
			{
				intMinutes = (int)(duration / 60);
				intSeconds = (int)(duration % 60);
				intHours = intMinutes / 60;
				if (intHours > 0)
				{
					intMinutes = intMinutes - intHours * 60;
				}
				blnTimeLen = true;
			}
			else
			{
				intMinutes = 0;
				intSeconds = 0;
			}
			// Yields, for example, "1920x1080 01h02m", or only one of the two parts. It stays null
			// when neither both dimensions nor a duration is available.
			if (blnWH)
			{
				if (blnTimeLen)
				{
					if (intHours > 0)
					{
						sizeAndDuration = string.Format("{0}x{1} {2:D2}h{3:D2}m", new object[] { this.m_movWidth, this.m_movHeight, intHours, intMinutes });
					}
					else
					{
						sizeAndDuration = string.Format("{0}x{1} {2:D2}m{3:D2}s", new object[] { this.m_movWidth, this.m_movHeight, intMinutes, intSeconds });
					}
				}
				else
				{
					sizeAndDuration = string.Format("{0}x{1}", this.m_movWidth, this.m_movHeight);
				}
			}
			else
			{
				if (blnTimeLen)
				{
					if (intHours > 0)
					{
						sizeAndDuration = string.Format("{0:D2}h{1:D2}m", intHours, intMinutes);
					}
					else
					{
						sizeAndDuration = string.Format("{0:D2}m{1:D2}s", intMinutes, intSeconds);
					}
				}
			}

			// Without any metadata, the only possible name is the "file ..." fallback built from
			// size and duration.
			if (this.m_movMetaProperties.Count > 0)
			{
				// Each field gets the longest value among its alternative keys, or null when none
				// is non-empty.
				this.m_Title = getLargestProperty(movTitleProperties, m_movMetaProperties);
				this.m_Head = getLargestProperty(movHeaderProperties, m_movMetaProperties);

				this.m_Model = getLargestProperty(movModelProperties, m_movMetaProperties);
				this.m_Make = getLargestProperty(movMakerProperties, m_movMetaProperties);

				this.m_Description = getLargestProperty(movDescriptionProperties, m_movMetaProperties);
				this.m_Creator = getLargestProperty(movEncoderProperties, m_movMetaProperties);


				this.m_Artist = getLargestProperty(movArtistProperties, m_movMetaProperties);

				this.m_Album = getLargestProperty(movAlbumProperties, m_movMetaProperties);

				this.m_Author = getLargestProperty(movAuthorsProperties, m_movMetaProperties);

				this.m_Genre = getLargestProperty(movGenreProperties, m_movMetaProperties);

				this.m_Year = getLargestProperty(movYearProperties, m_movMetaProperties);

				producer = getLargestProperty(movProducerProperties, m_movMetaProperties);

				copyright = getLargestProperty(movCopyrightProperties, m_movMetaProperties);

				other = getLargestProperty(movOtherProperties, m_movMetaProperties);

				// The author falls back to the artist when no author key was found.
				if (!(this.m_Author == null))
				{
					author = this.m_Author;
				}
				else
				{
					if (!(this.m_Artist == null))
					{
						author = this.m_Artist;
					}
					else
						author = null;
				}
				// str7 carries the title only when an author exists, so "author - title" needs
				// both.
				if (!(author == null))
				{
					str7 = this.m_Title;
				}
				else
					str7 = null;
				if (!(str7 == null))
				{
					label = string.Format("{0} - {1}", author, str7);
				}
				else
				{
					// At most one of author and title is present here, and authorOrTitle takes
					// whichever it is.
					if (author != null)
						authorOrTitle = author;
					else
					{
						if (!(this.m_Title == null))
						{
							authorOrTitle = this.m_Title;
						}
						else
							authorOrTitle = null;
					}
					label = authorOrTitle;

					//if we have album title candidate, and a filename section candidate
					album = this.m_Album;
					if (!(album == null))
					{
						if (!(authorOrTitle == null))
						{
							label = string.Format("{0} - {1}", authorOrTitle, album);
						}
						else
						{
							// Album without any name: album "Live" with genre "Rock" gives "Live -
							// Rock", and a year "1999" then makes "Live - Rock - 1999".
							genre = this.m_Genre;
							if (!(genre == null))
							{
								label = album + " - " + genre;
							}


							strE = this.m_Year;
							if (!(strE == null))
							{
								// strE and m_Year are the same string, so only 2- or 4-character
								// years are appended.
								if (strE.Length == 2 || this.m_Year.Length == 4)
								{
									string prefix;
									if (label == null)
									{
										prefix = this.m_Album;
									}
									else
									{
										prefix = label;
									}

									label = prefix + " - " + this.m_Year;
								}
							}
							if (label == null)
							{
								//lastly, adding a description or copyright if found to album
								str5 = this.m_Description;
								if (str5 != null)
								{
									label = this.m_Album + " - " + str5;
								}
								if (label == null && copyright != null)
								{
									label = this.m_Album + " - " + copyright;
								}
							}
						}
					}
					else
					{
						label = null;
						if (authorOrTitle != null)
						{
							//lastly, adding a description or copyright if found to album
							str5 = this.m_Description;
							if (str5 != null)
							{
								label = authorOrTitle + " - " + str5;
							}
							else if (copyright != null)
							{
								label = authorOrTitle + " - " + copyright;
							}
						}
					}
				}

				// Returns as soon as the name-based rules produced something, with the size and
				// duration added through addStringWithEllipsis.
				if (label != null)
				{
					if (!(sizeAndDuration == null))
					{
						labeled = Labeling.addStringWithEllipsis(label, sizeAndDuration); GC.KeepAlive(this); return labeled;
					}
					GC.KeepAlive(this); return label;
				}

				//if no obvious name fits, then maybe use 'type' or something more obscure, starting
				//with device
				strE = null;
				// Make is dropped when the model already contains it, compared case-insensitively.
				// For example, make "ACME" and model "Acme X1" give "Acme X1".
				model = this.m_Model;
				if (model != null && this.m_Make != null)
				{
					if (model.ToLower().Contains(this.m_Make.ToLower()))
					{
						this.m_Make = null;
					}
				}
				if (this.m_Make != null)
				{
					model = this.m_Model;
					if (model != null)
					{
						strE = this.m_Make + " " + model;
					}
					else
					{
						strE = this.m_Make;
					}
				}
				else
				{
					model = this.m_Model;
					if (model != null)
					{
						strE = model;
					}
				}

				// Picks the first available name in the order title, author, album, head,
				// producer.
				if (!(this.m_Title == null))
				{
					label = this.m_Title;
				}
				else
				{
					if (author != null)
					{
						label = author;
					}
					else
					{
						str5 = this.m_Album;
						if (str5 != null)
						{
							label = str5;
						}
						else
						{
							head = this.m_Head;
							if (head != null)
							{
								label = head;
							}
							else
							{
								if (producer != null)
									label = producer;
							}
						}
					}
				}
				// Returns "name - device", or the device string alone, each with the size and
				// duration suffix when present.
				if (!(label == null))
				{
					if (strE != null)
					{
						label = label + " - " + strE;
						if (!(sizeAndDuration == null))
						{
							labeled = Labeling.addStringWithEllipsis(label, sizeAndDuration); GC.KeepAlive(this); return labeled;
						}
						GC.KeepAlive(this); return label;
					}
				}
				else if (strE != null)
				{
					if (sizeAndDuration != null)
					{
						labeled = Labeling.addStringWithEllipsis(strE, sizeAndDuration); GC.KeepAlive(this); return labeled;
					}
					GC.KeepAlive(this); return strE;
				}

				// Reached only when there is no device string, so this label never has a device
				// part.
				if (!(label == null))
				{
					//add description if nothing yet, or add what is left: info, creator, genre, copyright
					str7 = this.m_Description;
					if (str7 != null)
					{
						label = label + " - " + str7;
						// With no size or duration suffix, label is replaced by the bare
						// description here, discarding the joined name; the encoder and genre
						// branches below do the same.
						if (!(sizeAndDuration == null))
						{
							label = Labeling.addStringWithEllipsis(label, sizeAndDuration);
						}
						else
						{
							label = this.m_Description;
						}
					}
					else
					{
						str5 = this.m_Creator;
						if (str5 != null)
						{
							label = label + " - " + str5;
							if (!(sizeAndDuration == null))
							{
								label = Labeling.addStringWithEllipsis(label, sizeAndDuration);
							}
							else
							{
								label = this.m_Creator;
							}
						}
						else
						{
							genre = this.m_Genre;
							if (genre != null)
							{
								label = label + " - " + genre;
								if (!(sizeAndDuration == null))
								{
									label = Labeling.addStringWithEllipsis(label, sizeAndDuration);
								}
								else
								{
									label = this.m_Genre;
								}
							}
						}
					}
				}
				else
				{
					// With no name, the first of description, creator, genre and the other keys
					// becomes the label.
					str7 = this.m_Description;
					if (str7 != null)
					{
						label = str7;
					}
					else
					{
						str5 = this.m_Creator;
						if (str5 != null)
						{
							label = str5;
						}
						else
						{
							genre = this.m_Genre;
							if (genre != null)
							{
								label = genre;
							}
							else
							{
								if (other != null)
									label = other;
							}
						}
					}
				}

				//add copyright at the end at in the album case
				if (copyright != null)
				{
					if (!(label == null))
					{
						label = label + " - " + copyright;
					}
					else
					{
						label = copyright;
					}
				}

				// The size and duration suffix is added once more, after any that the description,
				// creator or genre branches already added.
				if (!(label == null))
				{
					if (!(sizeAndDuration == null))
					{
						label = Labeling.addStringWithEllipsis(label, sizeAndDuration);
					}
					if (!(label == null))
					{
						GC.KeepAlive(this); return label;
					}
				}

				// Last resort for metadata without usable names, for example "file 1920x1080
				// 03m20s".
				if (sizeAndDuration != null)
				{
					labeled = string.Format("file {0}", sizeAndDuration); GC.KeepAlive(this); return labeled;
				}

			}
			else
			{
				if (sizeAndDuration != null)
				{
					labeled = string.Format("file {0}", sizeAndDuration); GC.KeepAlive(this); return labeled;
				}
			}

			// Null means no name could be built, and callers then leave the detected name unset.
			GC.KeepAlive(this); return null;
		}

		private void setMovFileNameAndDateByMetadata()
		{
			//use properties to make title L1 U127
			string tstr = this.makeMovFileName();
			// A null result leaves the detected file name untouched.
			if (tstr != null)
			{
				tstr = Labeling.normalizeFileName(tstr);
				this.setDetectedFileName(tstr);
			} //sets Found label; upper-case 1st letter in every word

			//what's more interesting: the date of the mov creation or the day it was produced or captured?
			//will discuss later, for now, we take the movie date over the filesystem date
			if (!(this.m_movCreationTime == null))
			{
				// The movie creation time replaces modifiedDate only when present; otherwise the
				// existing date is kept.
				this.modifiedDate = this.m_movCreationTime;
			}
		}

		private void setImageFileNameAndDateByMetadata()
		{
			// Slot numbers are keys read by Labeling.makeFileName: 0 title, 1 head, 2 make, 3
			// model, 4 description, 5 creator, 6 date, 7 document name, and 9 and 10 for
			// resolution. Slot 8 is not filled here.
			Dictionary<ushort, object> dic = new Dictionary<ushort, object>();
			string tstr;
			ValueType vt;
			string str1;
			string description;
			string model;
			string make;
			string head;

			str1 = this.m_Title;
			if (!(str1 == null))
				dic[0] = str1;
			head = this.m_Head;
			if (!(head == null))
				dic[1] = head;
			make = this.m_Make;
			if (!(make == null))
				dic[2] = make;
			model = this.m_Model;
			if (!(model == null))
				dic[3] = model;
			description = this.m_Description;
			if (!(description == null))
				dic[4] = description;
			str1 = this.m_Creator;
			if (!(str1 == null))
				dic[5] = str1;
			// The date priority is DateTime, then DateTimeOriginal, then DateTimeDigitized. The
			// chosen date also replaces modifiedDate.
			vt = this.getImageDate();
			if (!(vt == null))
			{
				dic[6] = vt;
				//...........................[normalize the file system date]---
				this.modifiedDate = vt;
			}
			str1 = this.m_DocumentName;
			if (!(str1 == null))
				dic[7] = str1;
			// Resolution is stored only when both axes are positive, so slots 9 and 10 are always
			// set together.
			if (this.m_xres > 0 && this.m_yres > 0)
			{
				dic[9] = this.m_xres;
				dic[10] = this.m_yres;
			}

			tstr = Labeling.makeFileName(dic);
			if (tstr != null)
			{
				tstr = Labeling.normalizeFileName(tstr);
				this.setDetectedFileName(tstr);
			}
		}

		private string getLargestProperty(string[] propNames, Dictionary<string, string> props)
		{
			string str = null;
			string result;
			// Starting from an empty string means empty values never win. The strict comparison
			// keeps the earlier key on equal lengths, so "Trip" under one key loses to "Trip to
			// sea" under another.
			string largest = string.Empty;
			var qx = propNames.GetLowerBound(0);
			var qxx = propNames.GetUpperBound(0);
			for (; qx <= qxx; qx++)
			{
				var i = qx;
				var strPropName = propNames[i];
				str = null;
				if (props.TryGetValue(strPropName, out str))
				{
					if (!(str == null) && largest.Length < str.Length)
					{
						largest = str;
					}
				}
			}
			// Null rather than an empty string is returned, so callers can test presence with a
			// null check.
			if (string.IsNullOrEmpty(largest))
				result = null;
			else
				result = largest;
			GC.KeepAlive(this); return result;
		}

		private ValueType getImageDate()
		{
			if (this.m_DateTime != null)
				return this.m_DateTime;
			if (this.m_DateTimeOriginal != null)
				return this.m_DateTimeOriginal;
			if (this.m_DateTimeDigitized != null)
				return this.m_DateTimeDigitized;
			return null;
		}

		#region "IDisposable Support"

		/// <summary>
		///''' This code added by Visual Basic to correctly implement the disposable pattern.
		///''' </summary>
		///''' <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			// Both branches free the native buffer first. base.Dispose runs in finally, so it
			// still runs if freeing throws.
			if (disposing)
			{
				try
				{
					this.freeAndZeroResources();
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
					this.freeAndZeroResources();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		#endregion "IDisposable Support"
	}

	internal partial class DeepMP3 : DeepAbstract
	{
		//
		//---------------------------------------------[public init methods]---
		//
		public DeepMP3(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}

		unsafe private byte* fLocation;
	}

	internal partial class DeepMPG : DeepAbstract
	{
		public static int DeepMPGBlockSize = 14;
		//not really useful in fact since 4096 byte sectors are likely to be used

		private int m_nextchunk;
		unsafe private byte* m_block;
		private int blockCnt;//holds the total mpeg chunks sacrificed, the more, the more

		private void freeResource()
		{
			this.freeAndZeroResources();
		}

		unsafe private void freeAndZeroResources()
		{
			if (m_block != null)
			{
				Module1.delete(m_block, 1);
				m_block = null;
			}
		}

		/// <summary>
		/// m_block must point at no fewer than DeepMPGBlockSize bytes, since exactly that many are
		/// copied into the saved byte array.
		/// </summary>
		public override unsafe NSDictionary encodeToDictionary()
		{
			NSDictionary dic = base.encodeToDictionary();

			dic["m_nextchunk"] = NSObject.Wrap(m_nextchunk);

			dic["blockCnt"] = NSObject.Wrap(blockCnt);

			byte[] buf = new Byte[DeepMPGBlockSize];
			Marshal.Copy((IntPtr)m_block, buf, 0, DeepMPGBlockSize);
			dic["m_block"] = NSObject.Wrap(buf);

			GC.KeepAlive(this); return dic;
		}

		public override unsafe void initWithDictionary(NSDictionary dic)
		{
			NSObject obj = null;

			base.initWithDictionary(dic);

			if (dic != null)
			{
				obj = null;
				if (dic.TryGetValue("m_nextchunk", out obj))
				{
					// The stored number comes back as a long and is narrowed to int.
					m_nextchunk = (int)((NSNumber)obj).ToLong();
				}

				if (dic.TryGetValue("blockCnt", out obj))
				{
					blockCnt = (int)((NSNumber)obj).ToLong();
				}

				if (dic.TryGetValue("m_block", out obj))
				{
					// A missing key leaves the field as it was. The stored array must hold at
					// least DeepMPGBlockSize bytes, and m_block must already be allocated to
					// receive them.
					Marshal.Copy((byte[])obj.ToObject(), 0, (IntPtr)m_block, DeepMPGBlockSize);
				}
			}
			GC.KeepAlive(this);
		}

		#region "IDisposable Support"

		/// <summary>
		///''' This code added by Visual Basic to correctly implement the disposable pattern.
		///''' </summary>
		///''' <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					this.freeAndZeroResources();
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
					this.freeAndZeroResources();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		#endregion "IDisposable Support"
	}

	internal partial class DeepMUS : DeepAbstract
	{
		//
		//---------------------------------------------[public init methods]---
		//
		public DeepMUS(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}

		unsafe private byte* fLocation;
	}

	internal partial class DeepMXF : DeepAbstract
	{
		//
		//---------------------------------------------[public init methods]---
		//

		public DeepMXF(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}

		unsafe private byte* fLocation;

		//For Reference : http://www.sno.phy.queensu.ca/~phil/exiftool/MXF.html#KeyTable
		private ulong m_HeaderByteCount;
		private bool m_RipFound = false;

		private string m_Make;
		private string m_Model;
		private string m_DocumentName;
		private string m_Product;
		private string m_Company;

		private System.ValueType m_DateTime;

		//never seen them for video file
		private uint m_Width;
		private uint m_Height;

		private double m_Rate;

		private ulong m_Duration;

		/// <summary>
		/// Returns how many bytes the BER length field occupies, including its first byte. For
		/// example, 0x83 gives 4 (1 + 3 following bytes), and 0x45 gives 1 (short form).
		/// </summary>
		unsafe public byte ReadBERSize(byte* bf)
		{
			var w = bf[0];

			// high bit set?
			if ((w & 0x80) > 0)
			{
				// mask the high bit and return the length
				byte cnt = (byte)((w & 0x7F) + 1);

				return cnt;
			}

			// if high bit not set, then one byte length
			return 1;
		}

		public unsafe void parseMxfXmlText(byte* data, ulong dataSize)
		{
			// Appears to be XML text based MXF, so just parse and see what we get
			int dataSizeInt = (Int32)dataSize;

			// dataSize is narrowed to int before the buffer is sized, so it must fit in Int32.
			byte[] byteArr = new byte[dataSizeInt];

			Marshal.Copy((IntPtr)data, byteArr, 0, dataSizeInt);

			XmlDocument xDoc = new XmlDocument();
			// With no resolver, external resources referenced by the XML are not fetched while
			// loading.
			xDoc.XmlResolver = null;
			try
			{
				xDoc.Load(new MemoryStream(byteArr));

				XmlElement rootNode = xDoc.DocumentElement;

				// Two root layouts are handled: a namespaced NonRealTimeMeta document, and a
				// Metadata document whose elements are looked up without a namespace.
				if (rootNode.Name == "NonRealTimeMeta")
				{
					XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable);

					string strNameSpace = rootNode.NamespaceURI;

					// The ns prefix is bound to the root's namespace so XPath can reach children
					// that sit in a default namespace.
					nsmgr.AddNamespace("ns", strNameSpace);
					XmlNode childNode = null;

					string xmlText;

					// Each field is read only while still unset, so values gathered earlier from
					// the binary headers take precedence.
					if (m_Duration == 0)
					{
						childNode = rootNode.SelectSingleNode("ns:Duration", nsmgr);
						if (childNode != null)
						{
							xmlText = ((XmlElement)childNode).GetAttribute("value");
							// GetAttribute returns an empty string for a missing attribute, so the
							// length test is what filters it out. Values shorter than 3 characters
							// are ignored.
							if (xmlText != null && xmlText.Length >= 3)
							{
								if (!(UInt64.TryParse(xmlText, out m_Duration)))
								{
									m_Duration = 0;
								}
							}
						}
					}

					if (m_DateTime == null)
					{
						childNode = rootNode.SelectSingleNode("ns:CreationDate", nsmgr);
						if (childNode != null)
						{
							xmlText = ((XmlElement)childNode).GetAttribute("value");

							// At least 19 characters are required, which is enough for a date with
							// time down to seconds.
							if (xmlText != null && xmlText.Length >= 19)
							{
								m_DateTime = Labeling.getDateTimeFromString(xmlText);
							}

						}

					}

					if (m_Width == 0 || m_Height == 0)
					{
						childNode = rootNode.SelectSingleNode("ns:VideoFormat/ns:VideoLayout", nsmgr);
						if (childNode != null)
						{
							xmlText = ((XmlElement)childNode).GetAttribute("pixel");

							// A failed height parse also clears the width, so the two dimensions
							// are either both set or both zero.
							if (!(UInt32.TryParse(xmlText, out m_Width)))
							{
								m_Width = 0;
							}
							else
							{
								xmlText = ((XmlElement)childNode).GetAttribute("numOfVerticalLine");

								if (!(UInt32.TryParse(xmlText, out m_Height)))
								{
									m_Height = 0;
									m_Width = 0;
								}
							}
						}
					}

					if (m_Rate == 0)
					{
						childNode = rootNode.SelectSingleNode("ns:VideoFormat/ns:VideoFrame", nsmgr);

						if (childNode != null)
						{
							xmlText = ((XmlElement)childNode).GetAttribute("formatFps");

							// remove the "p" from progressive scanned video
							if (xmlText.EndsWith("p"))
							{
								// A progressive rate such as "25p" becomes "25". Invariant culture
								// makes "29.97" parse the same on every locale.
								xmlText = xmlText.Substring(0, xmlText.Length - 1);
							}

							if (!(Double.TryParse(xmlText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out m_Rate)))
							{
								m_Rate = 0;
							}
						}
					}

					if (m_Make == null)
					{
						childNode = rootNode.SelectSingleNode("ns:Device", nsmgr);

						if (childNode != null)
						{
							xmlText = ((XmlElement)childNode).GetAttribute("manufacturer");
							if (xmlText != null)
							{
								// Apply Normalization Rule (keep at most 3 spaces)
								m_Make = Labeling.normalizeString(xmlText);
							}
							// The model is read only here, inside the Device element, and only
							// when the make was still unset on entry.
							if (m_Model == null)
							{
								xmlText = ((XmlElement)childNode).GetAttribute("modelName");
								if (xmlText != null)
								{
									// Apply Normalization Rule (keep at most 3 spaces)
									m_Model = Labeling.normalizeString(xmlText);
								}
							}
						}
					}
				}
				else if (rootNode.Name == "Metadata")
				{
					XmlNode childNode = null;
					// These lookups use no namespace manager, so they match only unqualified child
					// elements.
					childNode = rootNode.SelectSingleNode("com.arri.camera.CameraClipName");

					string xmlText;

					if (childNode != null)
					{
						xmlText = ((XmlElement)childNode).GetAttribute("value");
						if (xmlText != null && xmlText.Length >= 3)
						{
							m_DocumentName = Labeling.normalizeString(xmlText);
						}
					}

					// Unlike the other fields, the model is overwritten here even if it was
					// already set.
					childNode = rootNode.SelectSingleNode("com.arri.camera.CameraModel");
					if (childNode != null)
					{
						xmlText = ((XmlElement)childNode).GetAttribute("value");
						if (xmlText != null && xmlText.Length >= 3)
						{
							// Apply Normalization Rule (keep at most 3 spaces)
							m_Model = Labeling.normalizeString(xmlText);
						}
					}

					if (m_Company == null)
					{
						childNode = rootNode.SelectSingleNode("com.arri.camera.ProductionInfoCompany");
						if (childNode != null)
						{
							xmlText = ((XmlElement)childNode).GetAttribute("value");
							if (xmlText != null && xmlText.Length >= 3)
							{
								// Apply Normalization Rule (keep at most 3 spaces)
								m_Company = Labeling.normalizeString(xmlText);
							}
						}
					}
				}
			}
			catch (XmlException)
			{
				// Malformed XML stops parsing. Any fields assigned before the failure keep their
				// values.
				GC.KeepAlive(this);
			}
		}

		private void setFileNameAndDate()
		{
			// Naming runs only when no file name was detected yet.
			if (string.IsNullOrEmpty(this.detectedFileName()))
			{

				string duration;
				Dictionary<ushort, object> dic;
				int cnt;
				ulong seconds;
				ValueType vt;
				string str;
				string product;
				string company;
				string model;
				string make;
				string documentName;
				uint uvar_index;
				ulong tmp;
				ulong hours;

				duration = null;
				if (this.m_Rate > 0)
				{
					if (this.m_Duration > 0)
					{
						// Seconds come from m_Duration divided by m_Rate. For example, 90000 at 25
						// gives 3600 s, shown as 01h00m; 95 at 25 gives 3 s, shown as 00m03s.
						// Below one second, no duration is shown.
						seconds = (ulong)(this.m_Duration / this.m_Rate);
						if (seconds > 0)
						{
							tmp = seconds / 60;
							cnt = (int)(tmp);
							tmp = seconds - tmp * 60;
							int strSeconds = (int)tmp;
							hours = (ulong)(cnt / 60);
							int intHours = (int)hours;
							if (intHours > 0)
							{
								// Removes whole hours from the minute count, so 125 minutes
								// becomes 02h05m.
								cnt = cnt + (int)hours * -60;
								duration = string.Format("{0:D2}h{1:D2}m", intHours, cnt);
							}
							else
							{
								duration = string.Format("{0:D2}m{1:D2}s", cnt, strSeconds);
							}
						}
					}
				}

				dic = new Dictionary<ushort, object>();

				vt = this.m_DateTime;
				if (!(vt == null))
				{
					dic[6] = vt;
					//...........................[normalize the file system date]---
					this.modifiedDate = vt;
				}

				// A document name takes the place of make, model and company in the name.
				documentName = this.m_DocumentName;
				if (!(documentName == null))
				{
					dic[7] = documentName;
				}
				else
				{
					make = this.m_Make;
					if (!(make == null))
						dic[2] = make;
					model = this.m_Model;
					if (!(model == null))
						dic[3] = model;
					company = this.m_Company;
					if (!(company == null))
					{
						product = this.m_Product;
						if (product == null)
							str = company;
						else
						{
							// Avoids doubling a shared prefix. Company "Acme" with product "Acme
							// Films" gives "Acme Films"; an unrelated product gives "Acme Films2".
							if (product.StartsWith(company))
								str = product;
							else if (company.StartsWith(product))
								str = company;
							else
								str = company + " " + product;
						}
						// The company and product string is stored in slot 4, the slot the image
						// naming uses for description.
						dic[4] = str;
					}
				}

				uvar_index = this.m_Width;
				if (uvar_index > 0 && this.m_Height > 0)
				{
					dic[9] = uvar_index;
					dic[10] = this.m_Height;
				}

				str = Labeling.makeFileName(dic);
				if (str != null)
				{
					if (duration != null)
					{
						// One trailing separator is trimmed so the duration suffix does not follow
						// a dangling '_', ' ' or '-'.
						if (str.EndsWith('_') || str.EndsWith(' ') || str.EndsWith('-'))
						{
							str = str.Substring(0, str.Length - 1);
						}
						str = Labeling.addStringWithEllipsis(str, duration);
					}
					str = Labeling.normalizeFileName(str); //sets Found label
					this.setDetectedFileName(str);
				}
			}
		}
		/// <summary>
		/// Only m_DateTime is available here, so this returns it or null.
		/// </summary>
		private ValueType GetImageDate()
		{
			if (this.m_DateTime != null)
				return this.m_DateTime;
			return null;
		}

	}

	internal class DeepMYO : DeepAbstract
	{

		public DeepMYO(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}

}
