/*
 * Holds probe state, made up of format flags, image dimensions and metadata strings and dates, all
 * cleared in the constructor. encodeToDictionary adds the flags and any set dimensions, strings
 * and dates to the base class's dictionary. setFileNameAndDate turns the same metadata into a
 * detected file name through the Labeling helpers, but only when no name has been detected yet.
 * GetImageDate decides which of the three dates is used for both that name and modifiedDate.
 */
using System;
using System.Collections.Generic;
using Claunia.PropertyList;

namespace NortaRo
{
	partial class DeepX3F: DeepAbstract
	{
		unsafe byte* fLocation;

		/// <summary>
		/// Zero means unknown. encodeToDictionary omits a zero value, and setFileNameAndDate uses
		/// the pair only when both are positive.
		/// </summary>
		uint xres, yres;

		bool be;
		bool isX3I;
		/// <summary>
		/// Starts true, unlike the other flags, and is persisted under its own field name.
		/// </summary>
		bool isLookingForEndFirstX3F;

        public bool searchX3F, searchX3I;


		string m_Title, m_Head, m_Model, m_Make, m_Description, m_Creator, m_DocumentName;
        /// <summary>
        /// Typed as System.ValueType so a date can be null when absent. Each is written or used
        /// only when non-null.
        /// </summary>
        System.ValueType m_DateTime, m_DateTimeOriginal, m_DateTimeDigitized;


		/// <summary>
		/// f0 is set only after every field has its initial value. If an assignment throws first,
		/// Dispose(true) runs in finally before the exception propagates.
		/// </summary>
		public unsafe DeepX3F (DeepScanner scanner, ulong block) : base (scanner, block)
		{

			bool f0 = false;
			try {

                fLocation = null;
                be = false;
                xres = 0;
                yres = 0;

                isX3I = false;
                isLookingForEndFirstX3F = true;


                searchX3F = false;
                searchX3I = false;

                m_Title = null;
                m_Head = null;
                m_Model = null;
                m_Make = null;
                m_Description = null;
                m_Creator = null;
                m_DateTime = null;
                m_DateTimeOriginal = null;
                m_DateTimeDigitized = null;
                m_DocumentName = null;


				f0 = true;
			}
			finally {
				if (!f0) {
					Dispose (true);
				}
			}
		}


        /// <summary>
        /// Builds on the base class's dictionary. The four flags are always written. xres and yres
        /// are written only when above zero, and strings and dates only when non-null, so a missing
        /// key means unset. The keys for the string and date fields are lower-case names such as
        /// "title" and "dateTime", not the field names.
        /// </summary>
        public override NSDictionary encodeToDictionary ()
        {
            NSDictionary dict = base.encodeToDictionary ();


            {
                NSNumber b = NSNumber.Wrap(isX3I);
                dict ["isX3I"] = b;
            }

            {
                NSNumber b = NSObject.Wrap (isLookingForEndFirstX3F);
                dict ["isLookingForEndFirstX3F"] = b;
            }

            {
                NSNumber b = NSObject.Wrap (searchX3F);
                dict ["searchX3F"] = b;
            }

            {
                NSNumber b = NSObject.Wrap (searchX3I);
                dict ["searchX3I"] = b;
            }


            {
                uint u = xres;
                if (u > 0) {
                    NSNumber b = NSObject.Wrap(u);
                    dict["xres"] = b;
                }
            }

            {
                uint u = yres;
                if (u > 0) {
                    NSNumber b = NSObject.Wrap(u);
                    dict["yres"] = b;
                }
            }

            {
                string value = m_Title;
                if (value != null) {
                    NSObject n = NSObject.Wrap (value);
                    dict ["title"] = n;
                }
            }

            {
                string value = m_Head;
                if (value != null) {
                    NSObject n = NSObject.Wrap (value);
                    dict ["head"] = n;
                }
            }

            {
                string value = m_Model;
                if (value != null) {
                    NSObject n = NSObject.Wrap (value);
                    dict ["model"] = n;
                }
            }

            {
                string value = m_Make;
                if (value != null) {
                    NSObject n = NSObject.Wrap (value);
                    dict ["make"] = n;
                }
            }

            {
                string value = m_Description;
                if (value != null) {
                    NSObject n = NSObject.Wrap (value);
                    dict ["description"] = n;
                }
            }

            {
                string value = m_Creator;
                if (value != null) {
                    NSObject n = NSObject.Wrap (value);
                    dict ["creator"] = n;
                }
            }

            {
                System.ValueType value = m_DateTime;
                if (value != null) {
                    NSObject n = NSObject.Wrap (value);
                    dict ["dateTime"] = n;
                }
            }

            {
                System.ValueType value = m_DateTimeOriginal;
                if (value != null) {
                    NSObject n = NSObject.Wrap (value);
                    dict ["dateTimeOriginal"] = n;
                }
            }

            {
                System.ValueType value = m_DateTimeDigitized;
                if (value != null) {
                    NSObject n = NSObject.Wrap (value);
                    dict ["dateTimeDigitized"] = n;
                }
            }

            {
                string value = m_DocumentName;
                if (value != null) {
                    NSObject n = NSObject.Wrap (value);
                    dict ["documentName"] = n;
                }
            }


            GC.KeepAlive(this);
            return dict;
        }


        /// <summary>
        /// Does nothing once detectedFileName() returns non-null. Otherwise it gathers each set
        /// metadata value into a dictionary keyed by Labeling.META_* codes, with m_Description
        /// stored under META_BLURB. It builds a name with Labeling.makeFileName, normalizes it and
        /// stores it through setDetectedFileName. A null name leaves the detected name unset.
        /// </summary>
        private void setFileNameAndDate()
        {
            if (detectedFileName () == null) {

                var d = new Dictionary<ushort, object>();

                {
                    string value = m_Title;
                    if (value != null) {
                        d[Labeling.META_TITLE] = value;
                    }
                }
                {
                    string value = m_Head;
                    if (value != null) {
                        d[Labeling.META_HEAD] = value;
                    }
                }
                {
                    string value = m_Make;
                    if (value != null) {
                        d[Labeling.META_MAKE] = value;
                    }
                }
                {
                    string value = m_Model;
                    if (value != null) {
                        d[Labeling.META_MODEL] = value;
                    }
                }
                {
                    string value = m_Description;
                    if (value != null) {
                        d[Labeling.META_BLURB] = value;
                    }
                }
                {
                    string value = m_Creator;
                    if (value != null) {
                        d[Labeling.META_CREATOR] = value;
                    }
                }
                {
                    // The chosen date also becomes modifiedDate, so modifiedDate is only updated
                    // here while no file name has been detected.
                    System.ValueType value = GetImageDate();
                    if (value != null) {
                        d[Labeling.META_DATE] = value;
                        modifiedDate = value;
                    }
                }
                {
                    string value = m_DocumentName;
                    if (value != null) {
                        d[Labeling.META_DOCUMENTNAME] = value;
                    }
                }
                {
                    // Width and height are added together or not at all, so xres 4000 with yres 0
                    // adds neither.
                    uint s = xres;
                    if (s > 0 && yres > 0) {
                        d [Labeling.META_WIDTH] = s;
                        d [Labeling.META_HEIGHT] = yres;
                    }
                }

                string name = Labeling.makeFileName (d);
                if (name != null) {
                    name = Labeling.normalizeFileName (name);
                    setDetectedFileName (name);
                }
            }

        }


        /// <summary>
        /// Returns the first non-null value of m_DateTime, m_DateTimeOriginal and
        /// m_DateTimeDigitized, in that order, or null when all three are null. With only the
        /// digitized date set, that date is returned.
        /// </summary>
        System.ValueType GetImageDate()
        {
            {
                System.ValueType v = m_DateTime;
                if (v != null) {
                    return v;
                }
            }
            {
                System.ValueType v = m_DateTimeOriginal;
                if (v != null) {
                    return v;
                }
            }
            {
                System.ValueType v = m_DateTimeDigitized;
                if (v != null) {
                    return v;
                }
            }
            return null;
        }


	}
}
