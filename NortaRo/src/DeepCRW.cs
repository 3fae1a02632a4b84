/*
 * Holds the metadata of one carved CRW image (resolution, make, model, description, creator, date
 * and document name) and adds it to the base plist fields. The constructor leaves every field
 * empty, and zero or null fields are skipped both when encoding and when labelling.
 * setFileNameAndDate puts the set fields under numbered keys into a dictionary, which
 * Labeling.makeFileName turns into a name. That name is normalized and stored as the detected file
 * name, and the date is also copied to modifiedDate.
 */
using Claunia.PropertyList;
using System;
using System.Collections.Generic;

namespace NortaRo
{
    internal partial class DeepCRW : DeepAbstract
    {
        /// <summary>
        /// Lists the tag values that are allowed at the root.
        /// </summary>
        static ushort[] allowedRootTags = { 0, 1, 0x2005, 0x2007, 0x2008, 0x300a };

        /// <summary>
        /// Raw native pointer that the constructor sets to null; this class never frees it in its
        /// own disposal.
        /// </summary>
        private unsafe byte* fLocation;
        /// <summary>
        /// Zero means the width is unknown. Both encodeToDictionary and the label treat zero as
        /// absent.
        /// </summary>
        private uint xres;
        private uint yres;
        private string m_Model;
        private string m_Make;
        private string m_Description;
        private string m_Creator;
        /// <summary>
        /// A boxed value or null. setFileNameAndDate copies it unchanged into the base
        /// modifiedDate, and the base encoder writes that only when it is a DateTime.
        /// </summary>
        private ValueType m_DateTime;
        private string m_DocumentName;

        /// <summary>
        /// If initialization throws, base disposal runs so a partly built object still releases its
        /// resources.
        /// </summary>
        public unsafe DeepCRW(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            // Becomes true only once every assignment has finished, so the finally block can tell
            // a completed constructor from one that threw part way.
            bool flag = false;
            try
            {
                this.fLocation = null;
                this.xres = 0;
                this.yres = 0;
                this.m_Model = null;
                this.m_Make = null;
                this.m_Description = null;
                this.m_Creator = null;
                this.m_DateTime = null;
                this.m_DocumentName = null;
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
        /// Values that are zero or null are left out of the plist.
        /// </summary>
        public override NSDictionary encodeToDictionary()
        {
            // The base entries come first, so this method adds its keys to the same dictionary
            // that subclasses in turn receive.
            NSDictionary dic = base.encodeToDictionary();

            // Copying to a local before the test keeps one read of the field for both the check
            // and the wrap.
            uint xres = this.xres;
            if (xres > 0)
            {
                NSNumber val = NSObject.Wrap(xres);
                dic["xres"] = val;
            }

            uint yres = this.yres;
            if (yres > 0)
            {
                NSNumber val = NSObject.Wrap(yres);
                dic["yres"] = val;
            }

            string model = this.m_Model;
            if (model != null)
            {
                var val = NSObject.Wrap(model);
                dic["model"] = val;
            }

            string make = this.m_Make;
            if (make != null)
            {
                var val = NSObject.Wrap(make);
                dic["make"] = val;
            }

            string description = this.m_Description;
            if (description != null)
            {
                var val = NSObject.Wrap(description);
                dic["description"] = val;
            }

            string creator = this.m_Creator;
            if (creator != null)
            {
                var val = NSObject.Wrap(creator);
                dic["creator"] = val;
            }

            ValueType oDate = this.m_DateTime;
            if (oDate != null)
            {
                // Wraps the boxed value of m_DateTime as it is.
                var val = NSObject.Wrap(oDate);
                dic["dateTime"] = val;
            }

            string documentName = this.m_DocumentName;
            if (documentName != null)
            {
                var val = NSObject.Wrap(documentName);
                dic["documentName"] = val;
            }

            GC.KeepAlive(this);
            return dic;
        }

        /// <summary>
        /// Unlike the ARI and EXR carvers, this one adds every field, including a document name,
        /// and keeps model even when make repeats it.
        /// </summary>
        private void setFileNameAndDate()
        {
            // Runs only when no name is stored yet, so a name set earlier is never overwritten by
            // one built from metadata.
            if (this.detectedFileName() == null)
            {
                // The numbered keys stand for fields: 2 make, 3 model, 4 description, 5 creator, 6
                // date, 7 document name, 9 width and 10 height.
                Dictionary<ushort, object> dic = new Dictionary<ushort, object>();

                string make = this.m_Make;
                if (make != null)
                {
                    dic[2] = make;
                }

                string model = this.m_Model;
                if (model != null)
                {
                    dic[3] = model;
                }

                string description = this.m_Description;
                if (description != null)
                {
                    dic[4] = description;
                }

                string creator = this.m_Creator;
                if (creator != null)
                {
                    dic[5] = creator;
                }

                ValueType oDate = this.m_DateTime;
                if (oDate != null)
                {
                    dic[6] = oDate;
                    // The metadata date also becomes the recovered file's modified date.
                    this.modifiedDate = oDate;
                }

                string documentName = this.m_DocumentName;
                if (documentName != null)
                {
                    dic[7] = documentName;
                }

                uint width = this.xres;
                // Width and height go in as a pair or not at all, so a 0 x 480 result adds
                // neither.
                if (width > 0 && this.yres > 0)
                {
                    dic[9] = width;
                    dic[10] = this.yres;
                }

                // makeFileName may return null, and then the detected name stays unset.
                string fileName = Labeling.makeFileName(dic);
                if (fileName != null)
                {
                    // normalizeFileName rejects names shorter than three characters and ends the
                    // rest with "_", so "Canon EOS" becomes "Canon EOS_". setDetectedFileName then
                    // adds no "-" as long as the name still ends in "_".
                    fileName = Labeling.normalizeFileName(fileName);
                    this.setDetectedFileName(fileName);
                }
            }
        }

        /// <summary>
        /// Because m_DateTime is declared as ValueType, the pattern matches any non-null value, so
        /// this returns the field itself or null.
        /// </summary>
        private ValueType GetImageDate()
        {
            if (this.m_DateTime is ValueType modDate)
            {
                return modDate;
            }

            return null;
        }
    }
}
