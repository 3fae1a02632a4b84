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
        /// Reads XMP metadata into a dictionary of labeling keys (65281 and up). With XmlResolver
        /// set to null, external resources are never fetched. Malformed XML returns null rather
        /// than an empty dictionary.
        /// </summary>
        public Dictionary<ushort, object> processGimpXmp(byte[] xmlData)
        {
            XmlDocument xmlDocument = new XmlDocument();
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
            string text = this.getXmlElementTextValue(documentElement, "tag[@name='Exif.Image.Model']", null);
            // Only non-empty values are normalized. An empty string is still stored, while a
            // missing tag stores nothing.
            if (!string.IsNullOrEmpty(text))
            {
                text = Labeling.normalizeString(text, 0, 4, true, true);
            }
            if (text != null)
            {
                dictionary[65281] = text;
            }
            string text2 = this.getXmlElementTextValue(documentElement, "tag[@name='Exif.Image.Make']", null);
            if (!string.IsNullOrEmpty(text2))
            {
                text2 = Labeling.normalizeString(text2, 0, 4, true, true);
            }
            if (text2 != null)
            {
                dictionary[65282] = text2;
            }
            string text3 = this.getXmlElementTextValue(documentElement, "tag[@name='Exif.Image.DateTime']", null);
            if (!string.IsNullOrEmpty(text3))
            {
                // Date strings go through different normalize arguments than text fields before
                // parsing.
                text3 = Labeling.normalizeString(text3, 29, 19, true, true);
            }
            if (text3 != null)
            {
                // A date is stored only when it parses; unparseable text is dropped.
                ValueType dateTimeFromString = Labeling.getDateTimeFromString(text3);
                if (dateTimeFromString != null)
                {
                    dictionary[65287] = dateTimeFromString;
                }
            }
            string text4 = this.getXmlElementTextValue(documentElement, "tag[@name='Exif.Photo.DateTimeDigitized']", null);
            if (!string.IsNullOrEmpty(text4))
            {
                text4 = Labeling.normalizeString(text4, 29, 19, true, true);
            }
            if (text4 != null)
            {
                ValueType dateTimeFromString2 = Labeling.getDateTimeFromString(text4);
                if (dateTimeFromString2 != null)
                {
                    dictionary[65288] = dateTimeFromString2;
                }
            }
            string text5 = this.getXmlElementTextValue(documentElement, "tag[@name='Exif.Photo.DateTimeOriginal']", null);
            if (!string.IsNullOrEmpty(text5))
            {
                text5 = Labeling.normalizeString(text5, 29, 19, true, true);
            }
            if (text5 != null)
            {
                ValueType dateTimeFromString3 = Labeling.getDateTimeFromString(text5);
                if (dateTimeFromString3 != null)
                {
                    dictionary[65289] = dateTimeFromString3;
                }
            }
            string text6 = this.getXmlElementTextValue(documentElement, "tag[@name='Xmp.dc.creator']", null);
            if (!string.IsNullOrEmpty(text6))
            {
                text6 = Labeling.normalizeString(text6, 0, 4, true, true);
            }
            if (text6 != null)
            {
                dictionary[65284] = text6;
            }
            string text7 = this.getXmlElementTextValue(documentElement, "tag[@name='Xmp.dc.description']", null);
            if (!string.IsNullOrEmpty(text7))
            {
                text7 = Labeling.normalizeString(text7, 0, 4, true, true);
            }
            if (text7 != null)
            {
                dictionary[65283] = text7;
            }
            string text8 = this.getXmlElementTextValue(documentElement, "tag[@name='Xmp.dc.title']", null);
            if (!string.IsNullOrEmpty(text8))
            {
                text8 = Labeling.normalizeString(text8, 0, 4, true, true);
            }
            if (text8 != null)
            {
                dictionary[65285] = text8;
            }
            string text9 = this.getXmlElementTextValue(documentElement, "tag[@name='Xmp.photoshop.Headline']", null);
            if (!string.IsNullOrEmpty(text9))
            {
                text9 = Labeling.normalizeString(text9, 0, 4, true, true);
            }
            if (text9 != null)
            {
                dictionary[65286] = text9;
            }
            GC.KeepAlive(this);
            return dictionary;
        }

        /// <summary>
        /// Builds a name only while none is detected. Keys 0 to 5 hold title, headline, make,
        /// model, description and creator, and key 6 holds the date, which also sets modifiedDate.
        /// Width and height go into 9 and 10 only when both are nonzero.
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
                    base.modifiedDate = imageDate;
                }
                uint num = this.m_Width;
                if (num > 0u && this.m_Height > 0u)
                {
                    dictionary[9] = num;
                    dictionary[10] = this.m_Height;
                }
                string text = Labeling.makeFileName(dictionary);
                if (text != null)
                {
                    text = Labeling.normalizeFileName(text);
                    this.setDetectedFileName(text);
                }
            }
        }

        /// <summary>
        /// The order of preference is DateTime, then DateTimeOriginal, then DateTimeDigitized; null
        /// when none is set.
        /// </summary>
        public ValueType GetImageDate()
        {
            ValueType valueType = this.m_DateTime;
            if (valueType != null)
            {
                return valueType;
            }
            ValueType valueType2 = this.m_DateTimeOriginal;
            if (valueType2 != null)
            {
                return valueType2;
            }
            ValueType valueType3 = this.m_DateTimeDigitized;
            if (valueType3 != null)
            {
                return valueType3;
            }
            return null;
        }

        /// <summary>
        /// Returns the text only when the match is an element whose first child is a text node. A
        /// missing node, an empty element, or a non-text first child (such as CDATA or a nested
        /// element) gives null.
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
        /// Versions up to 10 use 4-byte offsets; later versions use 8-byte offsets.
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
        /// Checks whether a range of the file lies inside the scanner's cached window. The absolute
        /// start is blocksize * startBlock + dataOffset; for example, 512 * 10 + 100 = 5220. The
        /// range must start at or after the window start and end at or before its end. The first
        /// test rejects ranges whose end would overflow.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool isFileDataCached(ulong dataOffset, uint dataSize)
        {
            DeepScanner scanner = base.scanner;
            ulong num = (ulong)((long)scanner.blocksize) * base.startBlock + dataOffset;
            ulong num2 = dataSize;
            return ulong.MaxValue - num >= num2 && num >= scanner.dataOffset && num2 + num <= scanner.dataSize + scanner.dataOffset;
        }

        /// <summary>
        /// Refuses any increment that would bring the size to ulong.MaxValue or beyond. fileSize is
        /// left unchanged when false is returned.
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
        /// Saves the resumable parse state. The block copy reads DeepXCFBlockSize (8) bytes, so
        /// m_block must be non-null and at least that large.
        /// </summary>
        public override unsafe NSDictionary encodeToDictionary()
        {
            NSDictionary nSDictionary = base.encodeToDictionary();
            byte[] array = new byte[DeepXCF.DeepXCFBlockSize];
            Marshal.Copy((IntPtr)((void*)this.m_block), array, 0, DeepXCF.DeepXCFBlockSize);
            NSData value = NSObject.Wrap(array);
            nSDictionary["block"] = value;
            NSNumber value2 = NSObject.Wrap(this.m_nextchunk);
            nSDictionary["nextchunk"] = value2;
            NSNumber value3 = NSObject.Wrap((long)this.m_cachedSize);
            nSDictionary["cachedSize"] = value3;
            // The parse state enum is stored as its int value.
            NSNumber value4 = NSObject.Wrap((int)this.m_ParseState);
            nSDictionary["parseState"] = value4;
            NSNumber value5 = NSObject.Wrap(this.m_lastPropId);
            nSDictionary["lastPropId"] = value5;
            NSNumber value6 = NSObject.Wrap(this.m_rleDecodedSizeLeft);
            nSDictionary["rleDecodedSizeLeft"] = value6;
            NSNumber value7 = NSObject.Wrap(this.m_processedHierarchyWidth);
            nSDictionary["processedHierarchyWidth"] = value7;
            NSNumber value8 = NSObject.Wrap(this.m_processedHierarchyHeight);
            nSDictionary["processedHierarchyHeight"] = value8;
            NSNumber value9 = NSObject.Wrap(this.m_processedHierarchyBpp);
            nSDictionary["processedHierarchyBpp"] = value9;
            NSNumber value10 = NSObject.Wrap(this.m_Compression);
            nSDictionary["compression"] = value10;
            NSNumber value11 = NSObject.Wrap(this.m_Version);
            nSDictionary["version"] = value11;
            // Zero width or height is left out, matching the nonzero check used when naming.
            uint num = this.m_Width;
            if (num > 0u)
            {
                NSNumber value12 = NSObject.Wrap((long)((ulong)num));
                nSDictionary["width"] = value12;
            }
            uint num2 = this.m_Height;
            if (num2 > 0u)
            {
                NSNumber value13 = NSObject.Wrap((long)((ulong)num2));
                nSDictionary["height"] = value13;
            }
            string imageTitle = this.m_Title;
            if (imageTitle != null)
            {
                NSObject value14 = NSObject.Wrap(imageTitle);
                nSDictionary["title"] = value14;
            }
            string imageHead = this.m_Head;
            if (imageHead != null)
            {
                NSObject value15 = NSObject.Wrap(imageHead);
                nSDictionary["head"] = value15;
            }
            string imageModel = this.m_Model;
            if (imageModel != null)
            {
                NSObject value16 = NSObject.Wrap(imageModel);
                nSDictionary["model"] = value16;
            }
            string imageMake = this.m_Make;
            if (imageMake != null)
            {
                NSObject value17 = NSObject.Wrap(imageMake);
                nSDictionary["make"] = value17;
            }
            string imageDescription = this.m_Description;
            if (imageDescription != null)
            {
                NSObject value18 = NSObject.Wrap(imageDescription);
                nSDictionary["description"] = value18;
            }
            string imageCreator = this.m_Creator;
            if (imageCreator != null)
            {
                NSObject value19 = NSObject.Wrap(imageCreator);
                nSDictionary["creator"] = value19;
            }
            ValueType dateTime = this.m_DateTime;
            if (dateTime != null)
            {
                NSObject value20 = NSObject.Wrap(dateTime);
                nSDictionary["dateTime"] = value20;
            }
            ValueType dateTimeOriginal = this.m_DateTimeOriginal;
            if (dateTimeOriginal != null)
            {
                NSObject value21 = NSObject.Wrap(dateTimeOriginal);
                nSDictionary["dateTimeOriginal"] = value21;
            }
            ValueType dateTimeDigitized = this.m_DateTimeDigitized;
            if (dateTimeDigitized != null)
            {
                NSObject value22 = NSObject.Wrap(dateTimeDigitized);
                nSDictionary["dateTimeDigitized"] = value22;
            }
            GC.KeepAlive(this);
            return nSDictionary;
        }

        private void delete()
        {
            this.releaseBlock();
        }

        /// <summary>
        /// The pointer is cleared after deletion, so a second release does nothing.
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
        /// The native block is freed before base disposal; the finally block makes the base run
        /// even if the release throws.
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
