/*
 * Holds the settings for a GPR scan: the target disk plus the camera type, cluster start and
 * cluster size entries.
 */
using DD.classes;

namespace DD.ViewModels
{
	public class GPRScanProperties
	{
		public DiskInfoWrapper Disk {
			get;
			set;
		}

		public PropertiesItem CameraType {
			get;
			set;
		}

		public PropertiesItem ClusterStart {
			get;
			set;
		}

		public PropertiesItem ClusterSize {
			get;
			set;
		}

		public GPRScanProperties ()
		{
		}
	}
}
