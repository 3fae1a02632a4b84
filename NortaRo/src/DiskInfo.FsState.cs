namespace NortaRo
{
    public partial class DiskInfo
    {
        /// <summary>
        /// The volume's file system is a virtual one (found inside a partition, not mounted by
        /// the system); the results screen reads it through this, since the file system itself
        /// (fs) is internal to the library.
        /// </summary>
        public bool isVirtualFS
        {
            get { return fs != null && fs.isVirtual; }
        }
    }
}
