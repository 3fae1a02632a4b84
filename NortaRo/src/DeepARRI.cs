/*
 * Keeps metadata read from a camera raw frame (resolution, make, model, description, creator,
 * date, timecode, document name) together with two search flags. It extends the base property-list
 * persistence with those two flags only. It turns the metadata into a detected file name through
 * Labeling. It also derives the size of the raw pixel data from the resolution at 12 bits per
 * pixel.
 */
using Claunia.PropertyList;
using System;
using System.Collections.Generic;

namespace NortaRo
{
    /// <summary>
    /// DeepARI refers to Alexa's version of Arriflex cameras (ARRI)
    /// The format of this type of file is defined in the following articles
    /// http://www.arri.com/digital_cameras/product/arri_raw.html
    /// </summary>
    internal partial class DeepARRI : DeepAbstract
    {
        /// <summary>
        /// Persisted under the key "searchARI" by encodeToDictionary and restored by
        /// initWithDictionary.
        /// </summary>
        public bool searchARI;
        /// <summary>
        /// Persisted under the key "searchARX" the same way as searchARI.
        /// </summary>
        public bool searchARX;
        private uint xres;
        private uint yres;
        private bool isARX;
        private string m_Model;
        private string m_Make;
        private string m_Description;
        private string m_Creator;
        private ValueType m_DateTime;
        private string m_TimeCode;
        private string m_DocumentName;

        public DeepARRI(DeepScanner scanner, ulong block) : base(scanner, block)
        {

        }

        /// <summary>
        /// Starts from the base dictionary so the block, size, integrity, name and date keys stay
        /// present, then adds the two flags as booleans.
        /// </summary>
        public override NSDictionary encodeToDictionary()
        {
            NSDictionary dic = base.encodeToDictionary();

            NSNumber searchAri = NSObject.Wrap(this.searchARI);
            dic["searchARI"] = searchAri;

            NSNumber searchArx = NSObject.Wrap(this.searchARX);
            dic["searchARX"] = searchArx;

            GC.KeepAlive(this);
            return dic;
        }

        /// <summary>
        /// Base fields are restored first. A missing key leaves the current flag unchanged, and a
        /// value that is not an NSNumber throws InvalidCastException on the cast.
        /// </summary>
        public override void initWithDictionary(NSDictionary dic)
        {
            NSObject aux;
            base.initWithDictionary(dic);

            if (dic != null)
            {
                aux = null;
                if (dic.TryGetValue("searchARI", out aux))
                {
                    this.searchARI = ((NSNumber)aux).ToBool();
                }

                if (dic.TryGetValue("searchARX", out aux))
                {
                    this.searchARX = ((NSNumber)aux).ToBool();
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Does nothing once a name has been detected. Otherwise it fills numbered entries (2 to
        /// 10) with whatever metadata is present and hands them to Labeling.makeFileName.
        /// </summary>
        private void setFileNameAndDate()
        {
            if (this.detectedFileName() == null)
            {
                Dictionary<ushort, object> dic = new Dictionary<ushort, object>();

                // A document name takes the place of make, model, description and creator, so none
                // of those four entries is added when it is set.
                if (this.m_DocumentName != null)
                {
                    dic[7] = this.m_DocumentName;
                }
                else
                {
                    if (this.m_Make != null)
                    {
                        dic[2] = this.m_Make;
                    }

                    if (this.m_Model != null)
                    {
                        // Skips the model when the make text already begins with it. For example,
                        // make "Alexa Studio" with model "Alexa" adds only the make.
                        if (this.m_Make == null || !this.m_Make.StartsWith(this.m_Model))
                        {
                            dic[3] = this.m_Model;
                        }
                    }

                    if (this.m_Description != null)
                    {
                        dic[4] = this.m_Description;
                    }

                    if (this.m_Creator != null)
                    {
                        dic[5] = this.m_Creator;
                    }
                }
                

                // The date is also copied to modifiedDate, so encodeToDictionary persists it when
                // it is a DateTime.
                ValueType modDate = this.GetImageDate();
                if (modDate != null)
                {
                    dic[6] = modDate;
                    this.modifiedDate = modDate;
                }


                string fileName = null;
                // With both document name and timecode, the name is built directly and the
                // dictionary is ignored. For example, "A001" and "0042" give "A001__0042".
                if (this.m_DocumentName != null && this.m_TimeCode != null)
                {
                    fileName = string.Format("{0}__{1}", this.m_DocumentName, this.m_TimeCode);
                }
                else
                {
                    uint width = this.xres;
                    // Resolution is added only when both dimensions are non-zero.
                    if (width > 0 && this.yres > 0)
                    {
                        dic[9] = width;
                        dic[10] = this.yres;
                    }

                    if (this.m_TimeCode != null)
                    {
                        dic[8] = this.m_TimeCode;
                    }

                    fileName = Labeling.makeFileName(dic);
                }
            
                if (fileName != null)
                {
                    // normalizeFileName returns null for names under 3 characters, so no detected
                    // name is set in that case.
                    fileName = Labeling.normalizeFileName(fileName);
                    this.setDetectedFileName(fileName);
                }
            }
        }

        private ValueType GetImageDate()
        {
            if (this.m_DateTime is ValueType modDate)
            {
                return modDate;
            }

            return null;
        }

        private ulong calculateRawDataSize()
        {
            // At 12 bits per pixel a row takes xres*12/8 bytes, rounded down. For example, 2880
            // pixels give 34560 bits, which is 4320 bytes per row, times 1620 rows is 6,998,400
            // bytes.
            return (this.xres * 12 >> 3) * this.yres;
        }
    }
}
