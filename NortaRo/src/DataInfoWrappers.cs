using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// The NTFS data-location record of a found file (the native NtfsFileDataInfoV1), kept as plist
    /// data in the file's attributes under AbstractFile.NTFSFileDataInfoKey.
    /// </summary>
    public class NtfsDataInfoWrapper : NSData
    {
        public NtfsDataInfoWrapper(byte[] record) : base(record)
        {
        }
    }

    /// <summary>
    /// The ext4 data-location record of a found file, kept as plist data in the file's attributes
    /// under AbstractFile.EXT4FileDataInfoKey.
    /// </summary>
    public class Ext4DataInfoWrapper : NSData
    {
        public Ext4DataInfoWrapper(byte[] record) : base(record)
        {
        }
    }
}
