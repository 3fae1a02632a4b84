/*
 * Holds the display, size and state data for one recovery destination entry.
 */
using System.Windows.Media;
using NortaRo;

namespace DD.Windows
{
    public partial class RecoverDestinationClass
    {
        /// <summary>
        /// The class only stores these values; apart from ToString it has no behaviour of its own.
        /// </summary>
        public DiskInfo device { get; set; }
        public ulong DiskSize { get; set; }
        public ulong FreeSize { get; set; }
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string Folder { get; set; }
        public ImageSource Icon { get; set; }
        public ImageSource StateIcon { get; set; }
        public string StateToolTip { get; set; }
        public bool IsGoodState { get; set; }
        public bool IsCustomLocation { get; set; }
        public bool IsRecent { get; set; }

        /// <summary>The destination's folder: the path the destination list checks.</summary>
        public override string ToString() => Folder;
    }
}
