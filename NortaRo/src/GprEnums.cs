/*
 * Declares plain enums for camera kinds, with negative values kept for automatic or unset choices,
 * for scan steps, and for whether an MP4 file stores moov or mdat first.
 */
namespace NortaRo
{
    public enum GprCameraType
    {
        /// <summary>
        /// Auto is -1, so counting restarts after it: Unknown is 0, which is the value of any
        /// default or zero-filled field of this type.
        /// </summary>
        Auto = -1,
        Unknown,
        Common,
        Hero,
        Hero2_3,
        Hero3,
        Hero3Black,
        Hero3Silver,
        Hero3PlusBlack,
        Hero4,
        Hero4Black,
        Hero4Silver,
        Hero4_13,
        Hero5,
        Hero6,
        Hero7,
        Hero8,
        Hero9,
        Hero10,
        Hero11,
        Hero12,
        Hero13,
        GoProMax,
        DJI,
        CanonEOS,
        Boblov,
        Panasonic,
        PanasonicMdatFirst,
        Sony,
        Insta360,
        Uniden,
        CommonMoovFirst,
        CommonMdatFirst,
        Nikon,
        Fujifilm,
        Leica,
        Olympus,
        Ricoh,
        iPhone,
        /// <summary>
        /// Hero7Silver follows iPhone, so it is 38; inserting members above it would change that
        /// number.
        /// </summary>
        Hero7Silver,
        // Values the app's screens use: None is "not set", Auto4K and ShowAll are the other
        // automatic choices; none of them is a camera.
        None = -2,
        Auto4K = -3,
        ShowAll = -4
    }

    /// <summary>
    /// Members count up from 0, so BaseFiles is the default and extractingHEVC is 17.
    /// </summary>
    public enum GprScanSubStage
    {
        BaseFiles,
        FixingMoov,
        RetryBaseFiles,
        LowRes,
        HighRes,
        BothRes,
        // Sub-stages the app's progress text names.
        SearchingFiles,
        AnalyzingChangesInFiles,
        ValidatingFiles,
        ReconstructFile,
        ReconstructFileFrameRGB,
        ReconstructFilePPM,
        firstComparing,
        secondComparing,
        searching,
        extractingH264,
        extractingH265,
        extractingHEVC
    }

    /// <summary>
    /// Backed by uint, so MoovFirst (0) is the default and Unknown is 3.
    /// </summary>
    public enum MP4BoxLayout : uint
    {
        MoovFirst,
        MdatFirst,
        MoovOrMdatFirst,
        Unknown
    }
}
