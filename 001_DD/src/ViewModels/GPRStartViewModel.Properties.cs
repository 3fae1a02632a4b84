using System.Collections.Generic;
using DD.classes;

namespace DD.ViewModels
{
    /// <summary>
    /// The camera-recovery choices that the disk info panel (StorageInfoView's GPR options) shows
    /// and MainAction hands to the scan as GPRScanProperties.
    /// </summary>
    public partial class GPRStartViewModel
    {
        private bool gprPropertiesVisible;
        private List<PropertiesItem> cameraTypeList;
        private List<PropertiesItem> clusterSizeList;
        private List<PropertiesItem> clusterStartList;
        private PropertiesItem selectedCameraType;
        private PropertiesItem selectedClusterSize;
        private PropertiesItem selectedClusterStart;

        /// <summary>The camera type, cluster size and cluster start choices are shown.</summary>
        public bool GPRProprtiesVisible
        {
            get { return gprPropertiesVisible; }
            set { gprPropertiesVisible = value; OnPropertyChanged("GPRProprtiesVisible"); }
        }

        public List<PropertiesItem> CameraTypeList
        {
            get { return cameraTypeList; }
            set { cameraTypeList = value; OnPropertyChanged("CameraTypeList"); }
        }

        public List<PropertiesItem> ClusterSizeList
        {
            get { return clusterSizeList; }
            set { clusterSizeList = value; OnPropertyChanged("ClusterSizeList"); }
        }

        /// <summary>Rebuilt by UpdateClusterStart whenever the cluster size changes.</summary>
        public List<PropertiesItem> ClusterStartList
        {
            get { return clusterStartList; }
            set { clusterStartList = value; }
        }

        public PropertiesItem SelectedCameraType
        {
            get { return selectedCameraType; }
            set { selectedCameraType = value; OnPropertyChanged("SelectedCameraType"); }
        }

        public PropertiesItem SelectedClusterSize
        {
            get { return selectedClusterSize; }
            set { selectedClusterSize = value; OnPropertyChanged("SelectedClusterSize"); }
        }

        public PropertiesItem SelectedClusterStart
        {
            get { return selectedClusterStart; }
            set { selectedClusterStart = value; }
        }
    }
}
