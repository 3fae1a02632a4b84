/// <summary>
/// Both enums store each name as a ushort, so every tag value fits in 16 bits, for example
/// storedWidth as 12803. Members are listed out of numeric order.
/// </summary>
public enum MxfTag : ushort
{
    storedWidth = 12803,
    storedHeight = 12802,
    sampleRate = 12289,
    containerDuration = 12290,
    modificationDate = 15366,
    productName = 15362,
    companyName = 15361,
}

public enum RedTag : ushort
{
    StartTimecode = 4097,
    DateTimeOriginal = 4101,
    DateCreated = 4131,
    TimeCreated = 4132,
    OriginalFileName = 4182,
    CameraModel = 4209,
    Author = 4220,
    VideoFormat = 4230,
    OriginalFrameRate = 8294,
}
