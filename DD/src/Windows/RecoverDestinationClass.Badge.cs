using System.Windows.Media;

namespace DD.Windows
{
    public partial class RecoverDestinationClass
    {
        /// <summary>A small image over the destination's icon (a known folder such as Documents).</summary>
        public ImageSource BadgeIcon { get; set; }
    }
}
