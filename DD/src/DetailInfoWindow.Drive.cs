using DD.classes;

namespace DD
{
    public partial class DetailInfoWindow
    {
        /// <summary>The disk shown (the older main window's name for CurrentItem).</summary>
        public DiskInfoWrapper driveInfo
        {
            get => CurrentItem;
            set => CurrentItem = value;
        }
    }
}
