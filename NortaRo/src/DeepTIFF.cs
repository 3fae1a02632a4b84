/*
 * Holds the per-scan state for recognising TIFF-based raw images: public search flags the caller
 * switches on, private detection flags, and metadata fields that initScan clears before each scan.
 * processIptcData fills only the metadata fields that are still empty, so a value found earlier
 * wins over IPTC. setFileNameAndDate runs only when no file name has been detected yet. It packs
 * the collected metadata into an integer-keyed dictionary for Labeling.makeFileName and stores the
 * normalized result. GetImageDate supplies its date by trying three date fields in a fixed order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NortaRo
{
    partial class DeepTIFF : DeepAbstract
    {
        /// <summary>
        /// Every search flag starts false, so the caller must switch on the formats it wants after
        /// construction. needdispose becomes false only when the whole body has run, so if an
        /// exception escapes, the finally block calls Dispose(true) before the exception reaches
        /// the caller.
        /// </summary>
        unsafe public DeepTIFF(DeepScanner scanner, UInt64 block)
            : base(scanner, block)
        {
            bool needdispose = true;
            try
            {
                search3FR = false;
                searchARW = false;
                searchCR2 = false;
                searchDCR = false;
                searchDNG = false;
                searchERF = false;
                searchFFF = false;
                searchGPR = false;
                searchIIQ = false;
                searchKDC = false;
                searchMEF = false;
                searchMOS = false;
                searchMRW = false;
                searchNEF = false;
                searchNRW = false;
                searchORF = false;
                searchPEF = false;
                searchRAF = false;
                searchRAW = false;
                searchRW2 = false;
                searchRWL = false;
                searchSR2 = false;
                searchSRF = false;
                searchSRW = false;
                searchTIFF = false;

                // Reached only when no assignment above has thrown, which stops the finally block
                // from disposing a fully built object.
                needdispose = false;
            }
            finally
            {
                if (needdispose) Dispose(true);
            }
        }

        /// <summary>
        /// Each field is set only while it is still null, so calling this after another metadata
        /// source leaves that source's values in place. Values are cast straight to String, so a
        /// non-string value under one of these keys throws InvalidCastException.
        /// </summary>
        private void processIptcData(Dictionary<UInt16, Object> metaIptc)
        {
            if ((m_Title == null) && (metaIptc.ContainsKey(0x0502)))
            {
                m_Title = (String)metaIptc[0x0502];
            }
            if ((m_Head == null) && (metaIptc.ContainsKey(0x6902)))
            {
                m_Head = (String)metaIptc[0x6902];
            }
            if ((m_Description == null) && (metaIptc.ContainsKey(0x7802)))
            {
                m_Description = (String)metaIptc[0x7802];
            }
            if ((m_Creator == null) && (metaIptc.ContainsKey(0x5002)))
            {
                m_Creator = (String)metaIptc[0x5002];
            }
            // A date is taken only when both the date entry and the time entry are present and
            // Labeling turns them into a non-null value. Otherwise m_DateTime stays null and
            // GetImageDate falls back to the other two date fields.
            if ((m_DateTime == null))
            {
                String dateIptc, timeIptc;
                ValueType date = null;
                dateIptc = null;
                timeIptc = null;

                if (metaIptc.ContainsKey(0x3702))
                {
                    dateIptc = (String)metaIptc[0x3702];
                }
                if (metaIptc.ContainsKey(0x3C02))
                {
                    timeIptc = (String)metaIptc[0x3C02];
                }

                if ((dateIptc != null) && (timeIptc != null))
                {
                    date = Labeling.getDateTimeFromIptcDateAndTime(dateIptc, timeIptc);

                    if (date != null)
                    {
                        m_DateTime = date;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing if a file name is already detected. The dictionary keys are fixed slots
        /// that Labeling.makeFileName reads; a slot is left out entirely when its value is null or
        /// zero, rather than being stored as null.
        /// </summary>
        void setFileNameAndDate()
        {
            if (String.IsNullOrEmpty(detectedFileName()))
            {
                Dictionary<UInt16, Object> metaAdobe;

                metaAdobe = new Dictionary<UInt16, Object>();

                String metaTitle = m_Title;
                if (metaTitle != null)
                {
                    metaAdobe[0] = metaTitle;
                }
                String metaHeadline = m_Head;
                if (metaHeadline != null)
                {
                    metaAdobe[1] = metaHeadline;
                }
                String metaMake = m_Make;
                if (metaMake != null)
                {
                    metaAdobe[2] = metaMake;
                }
                String metaModel = m_Model;
                if (metaModel != null)
                {
                    metaAdobe[3] = metaModel;
                }
                String metaDescription = m_Description;
                if (metaDescription != null)
                {
                    metaAdobe[4] = metaDescription;
                }
                String metaCreator = m_Creator;
                if (metaCreator != null)
                {
                    metaAdobe[5] = metaCreator;
                }
                String metaTimeCode= m_TimeCode;
                if (metaTimeCode != null)
                {
                    metaAdobe[8] = metaTimeCode;
                }
                // The same date also becomes modifiedDate, so a file that has no date leaves
                // modifiedDate unchanged.
                ValueType metaDate = GetImageDate();
                if (metaDate != null)
                {
                    metaAdobe[6] = metaDate;
                    modifiedDate = metaDate;
                }
                String metaDocumentName = m_DocumentName;
                if (metaDocumentName != null)
                {
                    metaAdobe[7] = metaDocumentName;
                }
                // Width and height go in only as a pair: 6000 by 4000 fills slots 9 and 10, while
                // 6000 by 0 fills neither.
                UInt32 w = m_xres;
                if ((w > 0) && (m_yres > 0))
                {
                    metaAdobe[9] = w;
                    metaAdobe[10] = m_yres;
                }

                // A null result leaves the detected name unset, so a later call can try again. A
                // non-null name is normalized before it is stored.
                String newFileName = Labeling.makeFileName(metaAdobe);
                if (newFileName != null)
                {
                    newFileName = Labeling.normalizeFileName(newFileName);
                    setDetectedFileName(newFileName);
                }
            }
        }

        /// <summary>
        /// Must run before each new scan, because every field keeps its value from the previous
        /// block. isOldPanasonic is reset to true while every other detection flag is reset to
        /// false.
        /// </summary>
        private void initScan()
        {
            isTypeDetected = false;
            is3FR = false;
            isARW = false;
            isCR2 = false;
            isDCR = false;
            isDNG = false;
            isERF = false;
            isFFF = false;
            isGPR = false;
            isIIQ = false;
            isKDC = false;
            isMEF = false;
            isMOS = false;
            isMRW = false;
            isNEF = false;
            isNRW = false;
            isORF = false;
            isPEF = false;
            isRW2 = false;
            isSR2 = false;
            isSRF = false;
            isSRW = false;
            isPureCR2 = false;
            isPureRaf = false;
            isRW2_RAW = false;
            isRW2_LEICA = false;
            isOldPanasonic = true;
            isPureTiff = false;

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
            m_Format = null;
            m_FileName = null;

            m_TimeCode = null;

            m_level = 0;
            m_xres = 0;
            m_yres = 0;
            m_bits = 0;
            m_val_offset = 0;
            m_val_size = 0;
            m_ifd_offset = 0;
            m_ifd_size = 0;
            m_compression = 0;
            m_be = false;
            m_imageDataPresent = false;

            m_A100DataOffset = 0;
            m_F828DataOffset = 0;

            m_ERFPreviewImageSize = 0;
            m_ERFPreviewImageOffset = 0;

            m_sensorWidth_RW2 = 0;
            m_sensorHeight_RW2 = 0;
            m_compression_RW2 = 0;

            m_ImageDataStripMaxOffset = 0;
            m_ImageDataStripMaxByteCount = 0;
        }

        /// <summary>
        /// A null string or date means "not found yet". That convention is what lets
        /// processIptcData and setFileNameAndDate tell a missing value from one that has been
        /// found.
        /// </summary>
        private String m_Title, m_Head, m_Model, m_Make, m_Description, m_Creator;
        private ValueType m_DateTime, m_DateTimeOriginal, m_DateTimeDigitized;
        private String m_DocumentName, m_TimeCode,m_Format, m_FileName;
        private int    m_level;
        /// <summary>
        /// Zero width or height counts as unknown, and setFileNameAndDate then leaves both out of
        /// the name.
        /// </summary>
        private UInt32 m_xres, m_yres;
        UInt16 m_bits;
        UInt32 m_val_offset, m_val_size;
        UInt32 m_ifd_offset, m_ifd_size;
        UInt32 m_compression;
        bool   m_be;
        bool   m_imageDataPresent;
        UInt32 m_A100DataOffset;
        UInt32 m_F828DataOffset;
        UInt32 m_ERFPreviewImageSize;
        UInt32 m_ERFPreviewImageOffset;
        UInt32 m_sensorWidth_RW2;
        UInt32 m_sensorHeight_RW2;
        UInt32 m_compression_RW2;
        UInt32 m_ImageDataStripMaxOffset;
        UInt32 m_ImageDataStripMaxByteCount;
        //////////////////////////////////////////////////////////////
        //                       SearchSetting                      //
        //////////////////////////////////////////////////////////////
        public bool searchTIFF;      //.dng , .tiff , .tif

        /// <summary>
        /// These public flags choose which formats a scan looks for. The constructor clears them,
        /// so each one stays off until the caller sets it.
        /// </summary>
        public bool search3FR;       // for Hesseblad camera
        public bool searchARW;       // .dsc, . .cs, .arw
        public bool searchCR2;
        public bool searchDCR;
        public bool searchDNG;
        public bool searchERF;
        public bool searchFFF;
        public bool searchGPR;       // GoPro Raw
        public bool searchIIQ;
        public bool searchKDC;
        public bool searchMEF;
        public bool searchMOS;
        public bool searchMRW;
        public bool searchNEF;
        public bool searchNRW;
        public bool searchORF;
        public bool searchPEF;
        public bool searchRAF;
        public bool searchRAW;
        public bool searchRW2;
        public bool searchRWL;
        public bool searchSR2;
        public bool searchSRF;       // Sony APS-C Raw
        public bool searchSRW;

        //////////////////////////////////////////////////////////////
        //                       TYPE Detection                     //
        //////////////////////////////////////////////////////////////
        private bool isTypeDetected;

        /// <summary>
        /// Scan results, cleared by initScan. Unlike the search flags, they are private to the
        /// class.
        /// </summary>
        private bool is3FR;
        private bool isARW;
        private bool isCR2;
        private bool isDCR;
        private bool isDNG;
        private bool isERF;
        private bool isFFF;
        private bool isGPR; // GoPro Raw
        private bool isIIQ;
        private bool isKDC;
        private bool isMEF;
        private bool isMOS;
        private bool isMRW;
        private bool isNEF;
        private bool isNRW;
        private bool isORF;
        private bool isPEF;
        private bool isRW2;
        private bool isSR2;
        private bool isSRF;
        private bool isSRW;
        private bool isPureCR2;
        private bool isPureRaf;
        private bool isRW2_RAW;
        private bool isRW2_LEICA;
        private bool isOldPanasonic;
        private bool isPureTiff;

        /// <summary>
        /// Returns the first non-null of m_DateTime, m_DateTimeOriginal and m_DateTimeDigitized in
        /// that order. For example, with only the original and digitized dates set, it returns the
        /// original date. It returns null only when all three are null.
        /// </summary>
        private ValueType GetImageDate()
        {
            ValueType date;
            date = m_DateTime;
            if (date != null)
            {
                return date;
            }
            date = m_DateTimeOriginal;
            if (date != null)
            {
                return date;
            }
            date = m_DateTimeDigitized;
            if (date != null)
            {
                return date;
            }
            return null;
        }
    }
}
