/*
 * Holds the parse state and image metadata of a scanned file whose offsets change width with the
 * format version, and turns that metadata into a file name. processGimpXmp reads named tag
 * elements from an XML blob into a dictionary keyed by numbers. setFileNameAndDate builds a
 * separate dictionary from the m_ fields for Labeling, and GetImageDate chooses which stored date
 * to use. isFileDataCached and incFileSize check ranges against the scanner's buffered window and
 * against overflow. encodeToDictionary saves the native block, parse progress and metadata, and
 * Dispose frees the block.
 */
using Claunia.PropertyList;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace NortaRo
{
    internal partial class DeepXCF : DeepAbstract
    {
        /// <summary>
        /// Returns null when the bytes are not well-formed XML; otherwise it returns a dictionary
        /// holding only the tags that were found. Each tag is looked up as a child element named
        /// tag of the root with a matching name attribute, and only its leading text node is read.
        /// Text values are normalized and stored; date values are normalized, then parsed, and
        /// skipped when parsing fails.
        /// </summary>
        public Dictionary<ushort, object> processGimpXmp(byte[] xmlData)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the document are not
            // fetched during Load.
            xmlDocument.XmlResolver = null;
            try
            {
                xmlDocument.Load(new MemoryStream(xmlData));
            }
            catch (XmlException)
            {
                return null;
            }
            Dictionary<ushort, object> dictionary = new Dictionary<ushort, object>();
            XmlElement documentElement = xmlDocument.DocumentElement;
            string model = this.getXmlElementTextValue(documentElement, "tag[@name='Exif.Image.Model']", null);
            // A missing tag gives null and is not stored; normalization runs only on non-empty
            // text, and whatever it returns is stored unless it is null.
            if (!string.IsNullOrEmpty(model))
            {
                model = Labeling.normalizeString(model, 0, 4, true, true);
            }
            if (model != null)
            {
                dictionary[65281] = model;
            }
            string make = this.getXmlElementTextValue(documentElement, "tag[@name='Exif.Image.Make']", null);
            if (!string.IsNullOrEmpty(make))
            {
                make = Labeling.normalizeString(make, 0, 4, true, true);
            }
            if (make != null)
            {
                dictionary[65282] = make;
            }
            string dateTime = this.getXmlElementTextValue(documentElement, "tag[@name='Exif.Image.DateTime']", null);
            if (!string.IsNullOrEmpty(dateTime))
            {
                dateTime = Labeling.normalizeString(dateTime, 29, 19, true, true);
            }
            // The parsed value is stored, not the text, so a string that getDateTimeFromString
            // cannot read leaves key 65287 absent.
            if (dateTime != null)
            {
                ValueType dateTimeFromString = Labeling.getDateTimeFromString(dateTime);
                if (dateTimeFromString != null)
                {
                    dictionary[65287] = dateTimeFromString;
                }
            }
            string dateDigitized = this.getXmlElementTextValue(documentElement, "tag[@name='Exif.Photo.DateTimeDigitized']", null);
            if (!string.IsNullOrEmpty(dateDigitized))
            {
                dateDigitized = Labeling.normalizeString(dateDigitized, 29, 19, true, true);
            }
            if (dateDigitized != null)
            {
                ValueType digitized = Labeling.getDateTimeFromString(dateDigitized);
                if (digitized != null)
                {
                    dictionary[65288] = digitized;
                }
            }
            string dateOriginal = this.getXmlElementTextValue(documentElement, "tag[@name='Exif.Photo.DateTimeOriginal']", null);
            if (!string.IsNullOrEmpty(dateOriginal))
            {
                dateOriginal = Labeling.normalizeString(dateOriginal, 29, 19, true, true);
            }
            if (dateOriginal != null)
            {
                ValueType original = Labeling.getDateTimeFromString(dateOriginal);
                if (original != null)
                {
                    dictionary[65289] = original;
                }
            }
            string creator = this.getXmlElementTextValue(documentElement, "tag[@name='Xmp.dc.creator']", null);
            if (!string.IsNullOrEmpty(creator))
            {
                creator = Labeling.normalizeString(creator, 0, 4, true, true);
            }
            if (creator != null)
            {
                dictionary[65284] = creator;
            }
            string description = this.getXmlElementTextValue(documentElement, "tag[@name='Xmp.dc.description']", null);
            if (!string.IsNullOrEmpty(description))
            {
                description = Labeling.normalizeString(description, 0, 4, true, true);
            }
            if (description != null)
            {
                dictionary[65283] = description;
            }
            string title = this.getXmlElementTextValue(documentElement, "tag[@name='Xmp.dc.title']", null);
            if (!string.IsNullOrEmpty(title))
            {
                title = Labeling.normalizeString(title, 0, 4, true, true);
            }
            if (title != null)
            {
                dictionary[65285] = title;
            }
            string headline = this.getXmlElementTextValue(documentElement, "tag[@name='Xmp.photoshop.Headline']", null);
            if (!string.IsNullOrEmpty(headline))
            {
                headline = Labeling.normalizeString(headline, 0, 4, true, true);
            }
            if (headline != null)
            {
                dictionary[65286] = headline;
            }
            GC.KeepAlive(this);
            return dictionary;
        }

        /// <summary>
        /// Does nothing when a name was already detected, with both null and empty counting as no
        /// name. Each non-null string field gets a key from 0 to 5, the chosen date gets key 6, and
        /// size gets keys 9 and 10, but only when both dimensions are nonzero. A null result from
        /// Labeling.makeFileName leaves the name unset.
        /// </summary>
        public void setFileNameAndDate()
        {
            if (string.IsNullOrEmpty(base.detectedFileName()))
            {
                Dictionary<ushort, object> dictionary = new Dictionary<ushort, object>();
                string imageTitle = this.m_Title;
                if (imageTitle != null)
                {
                    dictionary[0] = imageTitle;
                }
                string imageHead = this.m_Head;
                if (imageHead != null)
                {
                    dictionary[1] = imageHead;
                }
                string imageMake = this.m_Make;
                if (imageMake != null)
                {
                    dictionary[2] = imageMake;
                }
                string imageModel = this.m_Model;
                if (imageModel != null)
                {
                    dictionary[3] = imageModel;
                }
                string imageDescription = this.m_Description;
                if (imageDescription != null)
                {
                    dictionary[4] = imageDescription;
                }
                string imageCreator = this.m_Creator;
                if (imageCreator != null)
                {
                    dictionary[5] = imageCreator;
                }
                ValueType imageDate = this.GetImageDate();
                if (imageDate != null)
                {
                    dictionary[6] = imageDate;
                    // The date used for naming also becomes the file's modified date.
                    base.modifiedDate = imageDate;
                }
                uint width = this.m_Width;
                if (width > 0u && this.m_Height > 0u)
                {
                    dictionary[9] = width;
                    dictionary[10] = this.m_Height;
                }
                string fileName = Labeling.makeFileName(dictionary);
                if (fileName != null)
                {
                    fileName = Labeling.normalizeFileName(fileName);
                    this.setDetectedFileName(fileName);
                }
            }
        }

        /// <summary>
        /// Returns the first non-null of DateTime, DateTimeOriginal and DateTimeDigitized, in that
        /// order, so an image with only a digitized date still gets one. It returns null when all
        /// three are missing.
        /// </summary>
        public ValueType GetImageDate()
        {
            ValueType dateTime = this.m_DateTime;
            if (dateTime != null)
            {
                return dateTime;
            }
            ValueType original = this.m_DateTimeOriginal;
            if (original != null)
            {
                return original;
            }
            ValueType digitized = this.m_DateTimeDigitized;
            if (digitized != null)
            {
                return digitized;
            }
            return null;
        }

        /// <summary>
        /// Evaluates xpath relative to root, using the namespace manager when one is given. It
        /// returns the first child's value only when the match is an element whose first child is a
        /// text node. For &lt;tag name='x'&gt;abc&lt;/tag&gt; it returns abc; a leading child
        /// element or CDATA section, an empty element, or no match gives null.
        /// </summary>
        public string getXmlElementTextValue(XmlElement root, string xpath, XmlNamespaceManager mngr)
        {
            XmlNode xmlNode;
            if (mngr == null)
            {
                xmlNode = root.SelectSingleNode(xpath);
            }
            else
            {
                xmlNode = root.SelectSingleNode(xpath, mngr);
            }
            if (xmlNode != null && xmlNode.NodeType == XmlNodeType.Element && xmlNode.HasChildNodes)
            {
                XmlNode firstChild = xmlNode.FirstChild;
                string result;
                if (firstChild.NodeType == XmlNodeType.Text)
                {
                    result = firstChild.Value;
                }
                else
                {
                    result = null;
                }
                GC.KeepAlive(this);
                return result;
            }
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Offsets take 4 bytes up to version 10 and 8 bytes from version 11 on.
        /// </summary>
        public int getPointerSize()
        {
            int result;
            if (this.m_Version <= 10)
            {
                result = 4;
            }
            else
            {
                result = 8;
            }
            return result;
        }

        /// <summary>
        /// Computes the absolute start as blocksize times startBlock plus dataOffset, then reports
        /// whether size bytes from there lie wholly inside the scanner's window, which runs from
        /// scanner.dataOffset to scanner.dataOffset plus scanner.dataSize. The first test rejects a
        /// start where adding the size would wrap. For example, blocksize 512, startBlock 10 and
        /// offset 100 give start 5220; 50 bytes end at 5270, which fits a window at 5000 of size
        /// 4096.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool isFileDataCached(ulong dataOffset, uint dataSize)
        {
            DeepScanner scanner = base.scanner;
            ulong start = (ulong)((long)scanner.blocksize) * base.startBlock + dataOffset;
            ulong size = dataSize;
            return ulong.MaxValue - start >= size && start >= scanner.dataOffset && size + start <= scanner.dataSize + scanner.dataOffset;
        }

        /// <summary>
        /// Adds increment to the base fileSize and returns true, or returns false and leaves the
        /// size unchanged when the sum would reach or pass ulong.MaxValue. For fileSize
        /// ulong.MaxValue - 10, an increment of 9 succeeds and an increment of 10 fails.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool incFileSize(ulong increment)
        {
            ulong value = base.fileSize;
            bool result = default;
            if (ulong.MaxValue - value <= increment)
            {
                return false;
            }
            base.fileSize = value + increment;
            result = true;
            return result;
        }

        /// <summary>
        /// Writes the base entries, then DeepXCFBlockSize bytes from the native block, and then the
        /// parse progress, compression and version unconditionally. Width and height are written
        /// only when nonzero, and the strings and dates only when non-null, so a missing key means
        /// zero or unset.
        /// </summary>
        public override unsafe NSDictionary encodeToDictionary()
        {
            NSDictionary dict = base.encodeToDictionary();
            byte[] array = new byte[DeepXCF.DeepXCFBlockSize];
            Marshal.Copy((IntPtr)((void*)this.m_block), array, 0, DeepXCF.DeepXCFBlockSize);
            dict["block"] = NSObject.Wrap(array);
            dict["nextchunk"] = NSObject.Wrap(this.m_nextchunk);
            dict["cachedSize"] = NSObject.Wrap((long)this.m_cachedSize);
            // The parse state enum is stored as its int value.
            dict["parseState"] = NSObject.Wrap((int)this.m_ParseState);
            dict["lastPropId"] = NSObject.Wrap(this.m_lastPropId);
            dict["rleDecodedSizeLeft"] = NSObject.Wrap(this.m_rleDecodedSizeLeft);
            dict["processedHierarchyWidth"] = NSObject.Wrap(this.m_processedHierarchyWidth);
            dict["processedHierarchyHeight"] = NSObject.Wrap(this.m_processedHierarchyHeight);
            dict["processedHierarchyBpp"] = NSObject.Wrap(this.m_processedHierarchyBpp);
            dict["compression"] = NSObject.Wrap(this.m_Compression);
            dict["version"] = NSObject.Wrap(this.m_Version);
            uint width = this.m_Width;
            if (width > 0u)
            {
                // Widened through ulong to long so the unsigned value stays positive.
                dict["width"] = NSObject.Wrap((long)((ulong)width));
            }
            uint height = this.m_Height;
            if (height > 0u)
            {
                dict["height"] = NSObject.Wrap((long)((ulong)height));
            }
            string imageTitle = this.m_Title;
            if (imageTitle != null)
            {
                dict["title"] = NSObject.Wrap(imageTitle);
            }
            string imageHead = this.m_Head;
            if (imageHead != null)
            {
                dict["head"] = NSObject.Wrap(imageHead);
            }
            string imageModel = this.m_Model;
            if (imageModel != null)
            {
                dict["model"] = NSObject.Wrap(imageModel);
            }
            string imageMake = this.m_Make;
            if (imageMake != null)
            {
                dict["make"] = NSObject.Wrap(imageMake);
            }
            string imageDescription = this.m_Description;
            if (imageDescription != null)
            {
                dict["description"] = NSObject.Wrap(imageDescription);
            }
            string imageCreator = this.m_Creator;
            if (imageCreator != null)
            {
                dict["creator"] = NSObject.Wrap(imageCreator);
            }
            ValueType dateTime = this.m_DateTime;
            if (dateTime != null)
            {
                dict["dateTime"] = NSObject.Wrap(dateTime);
            }
            ValueType dateTimeOriginal = this.m_DateTimeOriginal;
            if (dateTimeOriginal != null)
            {
                dict["dateTimeOriginal"] = NSObject.Wrap(dateTimeOriginal);
            }
            ValueType dateTimeDigitized = this.m_DateTimeDigitized;
            if (dateTimeDigitized != null)
            {
                dict["dateTimeDigitized"] = NSObject.Wrap(dateTimeDigitized);
            }
            GC.KeepAlive(this);
            return dict;
        }

        private void delete()
        {
            this.releaseBlock();
        }

        /// <summary>
        /// Nulls m_block after freeing it, so later calls from delete or Dispose skip the free.
        /// </summary>
        private unsafe void releaseBlock()
        {
            byte* block = this.m_block;
            if (block != null)
            {
                Module1.delete(block, 1UL);
                this.m_block = null;
            }
        }

        /// <summary>
        /// The block is released before base cleanup, and the finally block runs the base with the
        /// same disposing flag even if the release throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    this.releaseBlock();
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
                    this.releaseBlock();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Number of native block bytes that encodeToDictionary serializes.
        /// </summary>
        private static int DeepXCFBlockSize = 8;

        private unsafe byte* m_block;

        private long m_nextchunk;

        private ulong m_cachedSize;

        private XcfParseState m_ParseState;

        private uint m_lastPropId;

        private uint m_rleDecodedSizeLeft;

        private uint m_processedHierarchyWidth;

        private uint m_processedHierarchyHeight;

        private uint m_processedHierarchyBpp;

        private int m_Compression;

        private int m_Version;

        private uint m_Width;

        private uint m_Height;

        private string m_Title;

        private string m_Head;

        private string m_Model;

        private string m_Make;

        private string m_Description;

        private string m_Creator;

        private ValueType m_DateTime;

        private ValueType m_DateTimeDigitized;

        private ValueType m_DateTimeOriginal;
    }
}
