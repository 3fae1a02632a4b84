using System.Collections.Generic;

namespace DD.ViewModels
{
    /// <summary>The camera recovery parameters the GPR start screen offers (camera type, cluster size and start).</summary>
    public partial class GPRStartViewModel
    {
        private bool gprProprtiesVisible;
        private PropertiesItem selectedCameraType;
        private PropertiesItem selectedClusterSize;
        private PropertiesItem selectedClusterStart;

        /// <summary>The parameters panel is shown.</summary>
        public bool GPRProprtiesVisible
        {
            get => gprProprtiesVisible;
            set { gprProprtiesVisible = value; OnPropertyChanged(nameof(GPRProprtiesVisible)); }
        }

        public List<PropertiesItem> CameraTypeList { get; set; }
        public List<PropertiesItem> ClusterSizeList { get; set; }
        public List<PropertiesItem> ClusterStartList { get; set; }

        public PropertiesItem SelectedCameraType
        {
            get => selectedCameraType;
            set { selectedCameraType = value; OnPropertyChanged(nameof(SelectedCameraType)); }
        }

        public PropertiesItem SelectedClusterSize
        {
            get => selectedClusterSize;
            set { selectedClusterSize = value; OnPropertyChanged(nameof(SelectedClusterSize)); }
        }

        public PropertiesItem SelectedClusterStart
        {
            get => selectedClusterStart;
            set { selectedClusterStart = value; OnPropertyChanged(nameof(SelectedClusterStart)); }
        }
    }
}
