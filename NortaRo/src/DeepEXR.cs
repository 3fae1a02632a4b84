/*
 * Holds the state for carving one OpenEXR image. Static tables list the attribute type names, the
 * attributes a header must carry, extra ones for multi-part and tiled files, and the attribute
 * names grouped by the metadata field each one corresponds to. clearData, which the constructor
 * calls, resets every parsed field, the per-part list and the detected name. The compression type
 * sets how many scan lines one block holds. Three readers copy fixed-size block headers at a file
 * offset through readFileData into native structs. setFileNameAndDate puts the found metadata
 * under numbered keys into a label, stores it as the detected file name, and copies the image date
 * to modifiedDate.
 */
using Claunia.PropertyList;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Windows.Controls;

namespace NortaRo
{
    internal partial class DeepEXR : DeepAbstract
    {
        /// <summary>
        /// Shared static buffer, so all instances use the same storage.
        /// </summary>
        static byte[] attrValueReadBuffer = new byte[1024];
        /// <summary>
        /// Attribute type names, which match the predefined types of the OpenEXR format.
        /// </summary>
        static string[] attrs_PredefinedTypes = new string[]
        {
            "box2i",
            "box2f",
            "chlist",
            "chromaticities",
            "compression",
            "double",
            "envmap",
            "float",
            "int",
            "keycode",
            "lineOrder",
            "m33f",
            "m44f",
            "preview",
            "rational",
            "string",
            "stringvector",
            "tiledesc",
            "timecode",
            "v2i",
            "v2f",
            "v3i",
            "v3f"
        };

        /// <summary>
        /// Attribute names that a single-part header is expected to have.
        /// </summary>
        static string[] attrs_Required = new string[]
        {
            "channels",
            "compression",
            "dataWindow",
            "displayWindow",
            "lineOrder",
            "pixelAspectRatio",
            "screenWindowCenter",
            "screenWindowWidth"
        };

        /// <summary>
        /// Additional names expected when the file is multi-part.
        /// </summary>
        static string[] attrs_RequiredForMultiPart = new string[] { "name", "type", "chunkCount" };

        /// <summary>
        /// Additional name expected when the file is tiled.
        /// </summary>
        static string[] attrs_RequiredForTiled = new string[] { "tiles" };

        /// <summary>
        /// Several alternative attribute names can correspond to one field, so each of these tables
        /// lists more than one spelling.
        /// </summary>
        static string[] attrs_Model = new string[]
        {
            "Camera Model",
            "cameraModel",
            "xCRDDeviceModelName"
        };

        static string[] attrs_Make = new string[]
        {
            "xCRDIDTType",
            "cameraIdentifier",
            "cameraMake"
        };

        static string[] attrs_Description = new string[]
        {
            "comments"
        };

        static string[] attrs_Creator = new string[]
        {
            "owner",
            "Camera Operator"
        };

        static string[] attrs_DateTime = new string[]
        {
            "xCRDCreationDateTime",
            "capDate"
        };

        static string[] attrs_DocumentName = new string[]
        {
            "interim.clip.cameraClipName"
        };


        /// <summary>
        /// Zero means the dimension is unknown. The label includes a resolution only when both
        /// values are non-zero.
        /// </summary>
        private uint xres;
        private uint yres;
        private int minY;
        private int maxY;
        private string m_Model;
        private string m_Make;
        private string m_Description;
        private string m_Creator;
        private ValueType m_DateTime;
        private string m_DocumentName;

        /// <summary>
        /// These flags and counters start at false or zero through clearData, which gives each
        /// parse a clean state.
        /// </summary>
        private uint version;
        private bool isSingleTile;
        private bool isAttrLongName;
        private bool isContainsDeepData;
        private bool isMultipart;
        private bool isSingleScanLine;

        private int maxAttrNameLength;
        private int currentAttrFileOffset;

        /// <summary>
        /// Starts as a (0, 0) tuple rather than null, so it can be read before any tile data is
        /// parsed.
        /// </summary>
        private Tuple<uint, uint> tileInfo;
        private int pixelLinesPerBlock;

        //Multipart attributes
        private uint chunkCount;
        /// <summary>
        /// Reset to the enum value 0 by clearData.
        /// </summary>
        private exr_chunktype chunkType;
        private ulong firstScanLineBlockOffset;

        public DeepEXR(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            bool flag = false;
            try
            {
                // Every field is set through clearData, so the constructor and a later reset leave
                // an object in the same state.
                this.clearData();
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
        /// Resets all parsed state, including the detected name. It is called from the constructor.
        /// </summary>
        public void clearData()
        {
            // A null argument takes the else branch of setDetectedFileName, which clears the
            // stored name.
            this.setDetectedFileName(null);
            this.fileSize = 0;
            this.badFileDataIntegrity = false;
            this.xres = 0;
            this.yres = 0;
            this.minY = 0;
            this.maxY = 0;
            this.m_Model = null;
            this.m_Make = null;
            this.m_Description = null;
            this.m_Creator = null;
            this.m_DateTime = null;
            this.m_DocumentName = null;
            this.version = 0;
            this.isSingleTile = false;
            this.isAttrLongName = false;
            this.isContainsDeepData = false;
            this.isMultipart = false;
            this.isSingleScanLine = false;
            this.maxAttrNameLength = 0;
            this.currentAttrFileOffset = 0;
            this.tileInfo = new Tuple<uint, uint>(0, 0);
            this.pixelLinesPerBlock = 0;
            this.chunkCount = 0;
            this.chunkType = 0;
            // Each reset makes a new list, so per-part entries from an earlier parse are dropped
            // rather than appended to.
            this.chunkCountAndTypeAndCompressionForPart = new List<Tuple<ulong, uint, uint>>();
            this.firstScanLineBlockOffset = 0;
        }

        /// <summary>
        /// Scan lines per block for each compression type. Returns -1 for an unknown type, which
        /// callers must check before using it as a count.
        /// </summary>
        public int getPixelLineCountPerBlockByCompression(exr_compression compression)
        {
            // For example, ZIP returns 16 and PIZ returns 32, while RLE, ZIPS and uncompressed
            // data give one line per block.
            switch (compression)
            {
                case exr_compression.EXRC_NO_COMPRESSION:
                case exr_compression.EXRC_RLE_COMPRESSION:
                case exr_compression.EXRC_ZIPS_COMPRESSION:
                    return 1;
                case exr_compression.EXRC_ZIP_COMPRESSION:
                case exr_compression.EXRC_PXR24_COMPRESSION:
                    return 16;
                case exr_compression.EXRC_PIZ_COMPRESSION:
                case exr_compression.EXRC_B44_COMPRESSION:
                case exr_compression.EXRC_B44A_COMPRESSION:
                    return 32;
                // Any compression value not listed here, including future enum members, falls into
                // this case.
                default:
                    return -1;
            }
        }

        public unsafe string getAttrStringValue(sbyte* attrValueLocalBufferPtr, int attrValueOffset, int attrLocalBufferSize, int valueSize)
        {
            // getAttrValuePtr returns null when it cannot give a value pointer, and in that case
            // this method returns null rather than reading.
            byte* charBuffer = this.getAttrValuePtr(attrValueLocalBufferPtr, attrValueOffset, attrLocalBufferSize, valueSize);
            string result;
            if (charBuffer == null)
            {
                result = null;
            }
            else
            {
                // The read is limited to valueSize bytes.
                result = Labeling.getStringSafe(charBuffer, (uint)valueSize);
            }

            GC.KeepAlive(this);
            return result;
        }

        public unsafe bool getSingleLineScanBlock(ulong blockOffset, scan_line_block_t* blockData)
        {
            // Reads the first 9 bytes of the block header into blockData.
            return this.readFileData(blockOffset, (byte*)blockData, 9U);
        }

        public unsafe bool getSingleTileBlock(ulong blockOffset, tile_block_t* blockData)
        {
            // Reads 21 bytes, which is the scan-line header size plus three 4-byte fields.
            return this.readFileData(blockOffset, (byte*)blockData, 9u + 4u + 4u + 4u);
        }

        /// <summary>
        /// Copies 28 bytes into the deep scan-line struct. As with the other readers, the result is
        /// whatever readFileData reports.
        /// </summary>
        public unsafe bool getDeepScanLineBlock(ulong blockOffset, deep_scan_line_t* blockData)
        {
            return this.readFileData(blockOffset, (byte*)blockData, 28u);
        }

        private void setFileNameAndDate()
        {
            // Skips the whole method when a name is already stored, so an earlier name is kept.
            if (this.detectedFileName() == null)
            {
                Dictionary<ushort, object> dic = new Dictionary<ushort, object>();

                // A document name takes precedence, and when it is present, make, model,
                // description and creator are left out of the label.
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

                    // Model is left out only when it is a prefix of make.
                    bool modelRepeatsMake = this.m_Make != null && this.m_Model != null && this.m_Make.StartsWith(this.m_Model);
                    // For example, with make "ARRI ALEXA" the model "ARRI" is dropped, while the
                    // model "ALEXA" is kept, because the make does not start with it.
                    if (this.m_Model != null && !modelRepeatsMake)
                    {
                        dic[3] = this.m_Model;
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

                // The date is added in both branches, so even a label built from the document name
                // carries it.
                ValueType imageDate = this.GetImageDate();
                if (imageDate != null)
                {
                    dic[6] = imageDate;
                    this.modifiedDate = imageDate;
                }

                // Resolution is added only when both dimensions are known, so the label never
                // shows a half-known size.
                if (this.xres > 0 && this.yres > 0)
                {
                    dic[9] = this.xres;
                    dic[10] = this.yres;
                }

                // When makeFileName returns null, no name is stored, and a later call can try
                // again.
                string fileName = Labeling.makeFileName(dic);
                if (fileName != null)
                {
                    this.setDetectedFileName(Labeling.normalizeFileName(fileName));
                }
            }
        }

        /// <summary>
        /// m_DateTime is declared as ValueType, so the pattern matches any non-null value and
        /// returns the field itself or null.
        /// </summary>
        private ValueType GetImageDate()
        {
            if (this.m_DateTime is ValueType imageDate)
            {
                return imageDate;
            }

            return null;
        }
    }
}
