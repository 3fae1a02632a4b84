/*
 * Drives the start screen for a GPR scan: the user picks a disk, a camera type, a cluster size and
 * a cluster start. The resulting selection is handed to a StorageResultViewModel that runs the
 * scan. InitGPRProperties builds the three option lists once in the constructor.
 * UpdateClusterStart rebuilds the start list whenever the cluster size changes, so start offsets
 * stay below the chosen size. UpdateControls re-selects the options stored in the current
 * session's scan parameters. The splash and the notification share the SplashViewVisible flag: the
 * notification is closed while the splash shows and reopened once it is dismissed.
 */
using System.Collections.Generic;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Claunia.PropertyList;
using DD.classes;
using DD.Resources;
using Strings = DD.Resources.Strings;
using DD.StartViews;
using DD.Views;
using NortaRo;

namespace DD.ViewModels
{
    public partial class GPRStartViewModel : StorageStartBaseViewModel
    {
        private BackupParamsWindow backupParamsWindow { get; set; }


        public GPRStartViewModel(HomeViewModel home)
        {
            GPRProprtiesVisible = true;

            BitlockerPanelVisibility = false;
            homeViewModel = home;

            DiskListCmd = new Commands.StorageCommand(this);

            AttachButtonLabel = Strings.Default_aspx.msg2775;
            // Stored sort indexes 0 to 3 mean one direction and 4 and up the other; for example, a
            // stored 5 gives SortDirection false.
            int sortIndex = RegistryHelper.GetIntValue("LastDiskSort", 0);
            SortDirection = sortIndex < 4;

            ShowHiddenStoragesVisible = true;
            ShowHiddenStorages = RegistryHelper.GetIntValue("ShowHiddenDevices", 0) == 1;

            InitGPRProperties();

            // The splash appears until OKAction writes 1 to DontShowSplashACR, so it shows only on
            // runs before the first dismissal.
            SplashViewVisible = RegistryHelper.GetIntValue("DontShowSplashACR", 0) == 0;
        }

        private void InitGPRProperties()
        {
            // Enum values are sorted so the list follows numeric order. Hidden camera types are
            // skipped, and the type named "Auto" gets the same localized label as the -1 entries
            // of the other lists.
            Array values = Enum.GetValues(typeof(GprCameraType));
            Array.Sort(values);
            CameraTypeList = new List<PropertiesItem>();
            foreach (GprCameraType val in values)
            {
                if (NortaRo.GprScanner.isCameraTypeHidden(val))
                {
                    continue;
                }

                var label = GprScanner.cameraType2Name(val);
                if (label == "Auto")
                    label = Strings.Default_aspx.msg2041;
                CameraTypeList.Add(new PropertiesItem
                {
                    Label = label,
                    Value = val
                });
            }

            // The cluster size list ends up as -1 (automatic), 1, 2, 4, 8, 16 and so on through
            // 1024, with twelve entries in all. Sizes above 8 carry a hex suffix, for example "16
            // 0x10".
            ClusterSizeList = new List<PropertiesItem>
            {
                new PropertiesItem
                {
                    Label = Strings.Default_aspx.msg2041,
                    Value = -1
                },
                new PropertiesItem
                {
                    Label = (1).ToString(),
                    Value = 1
                }
            };
            int sectorSize = 0;
            int size = 1;
            for (sectorSize = 1; sectorSize <= 10; sectorSize++)
            {
                size *= 2;
                if (size <= 8)
                {
                    ClusterSizeList.Add(new PropertiesItem
                    {
                        Label = size.ToString(),
                        Value = size
                    });
                    continue;
                }

                ClusterSizeList.Add(new PropertiesItem
                {
                    Label = size + " 0x" + size.ToString("X"),
                    Value = size
                });
            }

            // The first entries become the defaults. The start list is then built with no upper
            // limit, which resets the selected start to automatic.
            SelectedCameraType = CameraTypeList[0];
            SelectedClusterSize = ClusterSizeList[0];
            UpdateClusterStart(-1);
        }

        /// <summary>
        /// A max of -1 means no size limit, which is mapped to a cap of 192. Offsets 0 to 40 are
        /// listed first, then 48, 64, 80, 96, 112, 128 and 192, each kept only while below the cap.
        /// With max -1 the list runs 0 to 40 and then 48 to 128, because 192 is not below 192. With
        /// max 8 it is just 0 to 7, and with max 64 it is 0 to 40 and then 48.
        /// </summary>
        private void UpdateClusterStart(int max)
        {
            // The previous selection is captured before the list is replaced, so it can be carried
            // over to the new list.
            PropertiesItem lastItem = SelectedClusterStart;
            PropertiesItem clusterSize = SelectedClusterSize;
            List<PropertiesItem> clusters = new List<PropertiesItem>
            {
                new PropertiesItem
                {
                    Label = Strings.Default_aspx.msg2041,
                    Value = -1
                }
            };
            int sectorSize = 0;
            int trimmax = ((max == -1) ? 192 : max);
            for (sectorSize = 0; sectorSize <= 47; sectorSize++)
            {
                if (sectorSize <= 40)
                {
                    if (sectorSize >= trimmax)
                    {
                        break;
                    }

                    if (sectorSize == 16 || sectorSize == 32)
                    {
                        clusters.Add(new PropertiesItem
                        {
                            Label = sectorSize.ToString() + " 0x" + sectorSize.ToString("X"),
                            Value = sectorSize
                        });
                        continue;
                    }

                    clusters.Add(new PropertiesItem
                    {
                        Label = sectorSize.ToString(),
                        Value = sectorSize
                    });
                    continue;
                }

                // Iterations 41 to 46 give (n - 40 + 2) * 16, that is 48 to 128, and iteration 47
                // gives 16 * 12 = 192.
                int size = sectorSize - 40;
                size = 16 * ((size < 7) ? (size + 2) : 12);
                if (size >= trimmax)
                {
                    break;
                }

                clusters.Add(new PropertiesItem
                {
                    Label = size + " 0x" + size.ToString("X"),
                    Value = size
                });
            }

            // ClusterStartList is set directly, so the change is announced by hand.
            ClusterStartList = clusters;
            OnPropertyChanged("ClusterStartList");

            // The previous start is kept only when it was a concrete offset below the new cluster
            // size, and it is looked up by value in the rebuilt list. Any other case falls back to
            // the automatic entry at index 0.
            if (lastItem != null && clusterSize != null && Convert.ToInt32(lastItem.Value) != -1 &&
                Convert.ToInt32(lastItem.Value) < Convert.ToInt32(SelectedClusterSize.Value))
            {
                int currentValue = Convert.ToInt32(lastItem.Value);
                lastItem = ClusterStartList.Find((PropertiesItem x) => Convert.ToInt32(x.Value) == currentValue);
                SelectedClusterStart = lastItem;
            }
            else
            {
                SelectedClusterStart = ClusterStartList[0];
            }

            OnPropertyChanged("SelectedClusterStart");
        }

        public void ClusterSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The chosen cluster size is the cap for start offsets, so picking 16 limits the
            // starts to 0 to 15. Picking automatic (-1) gives the full list.
            UpdateClusterStart(Convert.ToInt32(SelectedClusterSize.Value));
        }

        private void miSearchLostData_Click(object sender, RoutedEventArgs e)
        {
            // Routes the menu click to the same path as the main button, with fresh unhandled
            // args.
            MainAction(sender, new HandledEventArgs(false));
        }

        public override void OKAction(object sender, HandledEventArgs args)
        {
            base.OKAction(sender, args);
            // Remembers that the splash was dismissed so the constructor hides it on later runs.
            RegistryHelper.SaveIntValue(1, "DontShowSplashACR");
            SplashViewVisible = false;
            if (AppstatNotification != null) Global.Instance.ShowNotification(AppstatNotification);
        }
        

        public override void WillClosingView()
        {
            base.WillClosingView();
        }

        public override void UpdateNaviControls()
        {
            base.UpdateNaviControls();
            // Re-reads the registry flag each time the view is shown, so a change made elsewhere
            // takes effect.
            ShowHiddenStorages = RegistryHelper.GetIntValue("ShowHiddenDevices", 0) == 1;

            if (AppstatNotification != null)
            {
                // The notification is kept closed while the splash is visible and shown otherwise.
                if (SplashViewVisible) Global.Instance.CloseNotification(AppstatNotification); else Global.Instance.ShowNotification(AppstatNotification);
            }
        }

        /// <summary>
        /// The empty override means nothing is refreshed for this action on this screen.
        /// </summary>
        public override void ReloadSmartInfoAction(object sender, HandledEventArgs args)
        {
            
        }

        public override void UpdateControls()
        {
            base.UpdateControls();
            if (SelectedItem == null)
            {
                return;
            }
           
            UpdateLastSessionLabel();
            
            // Any key missing from the session parameters, or no parameters at all, leaves the
            // value at -1, which matches the automatic entry in each list.
            NSDictionary p = SessionManager.shared.scanParameters;
            int clusterSize = -1, clusterStart = -1, cameraType = -1;
            if (p != null)
            {
                NSObject nsObject;
                if ( p.TryGetValue("ClusterSize", out nsObject))
                {
                    clusterSize = ((NSNumber)nsObject).ToInt();
                }
                if (p.TryGetValue("ClusterStart", out nsObject))
                {
                    clusterStart = ((NSNumber)nsObject).ToInt();
                }
                if (p.TryGetValue("CameraType", out nsObject))
                {
                    cameraType = ((NSNumber)nsObject).ToInt();
                }
            }
            
            // Single expects exactly one entry whose value equals the stored number in each list.
            // The start list searched is whichever one UpdateClusterStart built last.
            SelectedClusterSize = ClusterSizeList.Single(v => (int) v.Value == clusterSize);
            OnPropertyChanged("SelectedClusterSize");
            SelectedClusterStart = ClusterStartList.Single(v => (int) v.Value == clusterStart);
            OnPropertyChanged("SelectedClusterStart");
            SelectedCameraType = CameraTypeList.Single(v => (int) v.Value == cameraType);
            OnPropertyChanged("SelectedCameraType");
        }

        public override void SelectionChanged()
        {
            base.SelectionChanged();

            UpdateControls();
        }

        public override void MainAction(object sender, HandledEventArgs args)
        {
            // The scan is started here, so the args are marked handled for the caller.
            args.Handled = true;
            GPRScanProperties sParam = new GPRScanProperties
            {
                Disk = SelectedItem, CameraType = SelectedCameraType, ClusterStart = SelectedClusterStart,
                ClusterSize = SelectedClusterSize
            };

            if (AppstatNotification != null) Global.Instance.CloseNotification(AppstatNotification);

            // Records the scanned disk in CurrentItem before the results view takes over.
            CurrentItem = SelectedItem;

            var nextVM = new StorageResultViewModel();
            // The results view is shown first, and then the scan is started on that same view
            // model with the collected parameters.
            Global.Instance.MainCommand.ShowResultsWithView(nextVM);
            nextVM.StartAction(sParam, args);
            
        }

        public override void LoadSessionAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;

            // The last session is loaded before the base action runs, so the base works with the
            // restored state.
            LoadLastSession();

            base.LoadSessionAction(sender, args);
        }

        public override void SideMenuSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            base.SideMenuSelectedItemChanged(sender, e);
            if (sender is SideMenuItem)
            {
                SelectedSideMenuItem = (SideMenuItem) sender;
            }
        }


        public override void ReloadDiskListAction()
        {
            // The data is reloaded before the base refresh, and the disk count label is updated
            // afterwards.
            ReloadData();
            base.ReloadDiskListAction();
            OnPropertyChanged("StorageCountString");
        }
    }
}
