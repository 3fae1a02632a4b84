namespace NortaRo
{
    /// <summary>OpenEXR "compression" attribute values, as stored in the header.</summary>
    public enum exr_compression : byte
    {
        EXRC_NO_COMPRESSION = 0,
        EXRC_RLE_COMPRESSION = 1,
        EXRC_ZIPS_COMPRESSION = 2,
        EXRC_ZIP_COMPRESSION = 3,
        EXRC_PIZ_COMPRESSION = 4,
        EXRC_PXR24_COMPRESSION = 5,
        EXRC_B44_COMPRESSION = 6,
        EXRC_B44A_COMPRESSION = 7
    }

    /// <summary>OpenEXR part "type" attribute: how the pixel data is cut into chunks.</summary>
    public enum exr_chunktype
    {
        EXR_SCANLINE = 0,
        EXR_TILED = 1,
        EXR_DEEP_SCANLINE = 2,
        EXR_DEEP_TILED = 3
    }

    /// <summary>H.264 nal_unit_type (ITU-T H.264 table 7-1); 0 is unspecified.</summary>
    public enum H264_NAL_UNIT_TYPE : byte
    {
        UNSPECIFIED = 0,
        CODED_SLICE_NON_IDR = 1,
        CODED_SLICE_DATA_PARTITION_A = 2,
        CODED_SLICE_DATA_PARTITION_B = 3,
        CODED_SLICE_DATA_PARTITION_C = 4,
        CODED_SLICE_IDR = 5,
        SEI = 6,
        SPS = 7,
        PPS = 8,
        AUD = 9,
        END_OF_SEQUENCE = 10,
        END_OF_STREAM = 11,
        FILLER = 12,
        SPS_EXT = 13,
        CODED_SLICE_AUX = 19
    }

    /// <summary>H.265 nal_unit_type (ITU-T H.265 table 7-1); INVALID marks a header that cannot be one.</summary>
    public enum H265_NAL_UNIT_TYPE : ushort
    {
        TRAIL_N = 0,
        TRAIL_R = 1,
        TSA_N = 2,
        TSA_R = 3,
        STSA_N = 4,
        STSA_R = 5,
        RADL_N = 6,
        RADL_R = 7,
        RASL_N = 8,
        RASL_R = 9,
        BLA_W_LP = 16,
        BLA_W_RADL = 17,
        BLA_N_LP = 18,
        IDR_W_RADL = 19,
        IDR_N_LP = 20,
        CRA_NUT = 21,
        VPS = 32,
        SPS = 33,
        PPS = 34,
        AUD = 35,
        EOS = 36,
        EOB = 37,
        FD = 38,
        PREFIX_SEI = 39,
        SUFFIX_SEI = 40,
        INVALID = 64
    }

    /// <summary>H.264 slice_type; 5 to 9 repeat 0 to 4 for pictures whose slices all share the type.</summary>
    public enum H264_SLICE_TYPE : uint
    {
        P = 0,
        B = 1,
        I = 2,
        SP = 3,
        SI = 4,
        P_ALL = 5,
        B_ALL = 6,
        I_ALL = 7,
        SP_ALL = 8,
        SI_ALL = 9
    }

    /// <summary>Where DeepPNG stands in the PNG stream.</summary>
    public enum ParseState
    {
        PNG_HEADER = 0,
        PNG_CHUNK = 1,
        PNG_END = 2
    }

    /// <summary>Where DeepXCF stands in the GIMP XCF stream.</summary>
    public enum XcfParseState
    {
        XCF_HEADER = 0,
        XCF_PROPERTIES = 1,
        XCF_LAYERS = 2,
        XCF_END = 3
    }

    /// <summary>Where DeepZPR stands in the ZPR stream.</summary>
    public enum ZprParseState
    {
        ZPR_HEADER = 0,
        ZPR_BODY = 1,
        ZPR_END = 2
    }

    /// <summary>MPEG audio frame header, version bits (19-20).</summary>
    public enum MPAVersion
    {
        MPEG25 = 0,
        MPEGReserved = 1,
        MPEG2 = 2,
        MPEG1 = 3
    }

    /// <summary>MPEG audio frame header, layer bits (17-18).</summary>
    public enum MPALayer
    {
        LayerReserved = 0,
        Layer3 = 1,
        Layer2 = 2,
        Layer1 = 3
    }

    /// <summary>How CsvAssembler writes its fields.</summary>
    public enum CsvBehaviour
    {
        Default = 0
    }

    /// <summary>
    /// Categories of the files the camera scan recovers; they are stored in AbstractFile.fileCategory,
    /// whose codes RecoveryChance reads (these all count as media).
    /// </summary>
    public enum FILE_CATEGORY : byte
    {
        FCVIDEO = 7,
        FCJPG = 8,
        FCGPR = 9,
        FC360 = 11,
        FCMPO = 12,
        FCTHM = 19,
        FCWAV = 20,
        FCRAW = 21,
        FCGPRVIDEO = 22
    }
}
