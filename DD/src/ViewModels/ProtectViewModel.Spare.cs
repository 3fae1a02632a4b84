/*
 * Edits the per-volume protection settings: whether protection is active, the protected folders
 * and the exclusion patterns. Each change is written through the selected disk's VC object.
 * UpdateAvailDrives fills ItemsSource with protectable disks, and setting SelectedItem copies that
 * disk's active state and lists into the bound properties. Edits that change the configuration
 * first check Utils.CheckServiceVailtActivity and return when it fails. After a change they assign
 * an empty list and then the disk's real list to VaultFolders or VaultPatterns, which raises two
 * change notifications. The getters of those two properties read the selected disk directly, so
 * bindings always see its current lists.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using DD.classes;
using DD.Commands;
using NortaRo;
using DD.Properties;
using DD.Resources;

namespace DD.ViewModels
{
    public class ProtectViewModel : BaseViewModel
    {

        /// <summary>
        /// The list properties are stored as dependency properties, and their wrappers also raise
        /// PropertyChanged.
        /// </summary>
        public static DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(List<DiskInfoWrapper>), typeof(ProtectViewModel));

        public static DependencyProperty VaultFoldersProperty = DependencyProperty.Register("VaultFolders",
            typeof(List<string>), typeof(ProtectViewModel));

        public static DependencyProperty VaultPatternsProperty =
            DependencyProperty.Register("VaultPatterns", typeof(List<VaultPattern>), typeof(ProtectViewModel));
        
        public static DependencyProperty TutorialLinkVisibleProperty =
           DependencyProperty.Register("TutorialLinkVisible", typeof(bool), typeof(ProtectViewModel), new PropertyMetadata(true));
        

        private bool protectInfoLabelVisible;

        public bool ProtectInfoLabelVisible
        {
            get { return protectInfoLabelVisible; }
            set
            {
                protectInfoLabelVisible = value;
                OnPropertyChanged("ProtectInfoLabelVisible");
            }
        }

        private bool protectInfoSecondLabelVisible;
        public bool ProtectInfoSecondLabelVisible
        {
            get
            {
                return protectInfoSecondLabelVisible;
            }
            set
            {
                protectInfoSecondLabelVisible = value;
                OnPropertyChanged("ProtectInfoSecondLabelVisible");
            }
        }

        private bool sourceSelectorVisible;
        public bool SourceSelectorVisible
        {
            get
            {
                return sourceSelectorVisible;
            }
            set
            {
                sourceSelectorVisible = value;
                OnPropertyChanged("SourceSelectorVisible");
                // The unsupported notice is kept as the inverse of the source selector, so exactly
                // one of the two is visible.
                UnsupportedVisible = !sourceSelectorVisible;
            }
        }

        private bool unsupportedVisible;
        public bool UnsupportedVisible
        {
            get
            {
                return unsupportedVisible;
            }
            set
            {
                unsupportedVisible = value;
                OnPropertyChanged("UnsupportedVisible");
            }
        }

        private string protectStateLabel;
        public string ProtectStateLabel
        {
            get { return protectStateLabel; }
            set
            {
                protectStateLabel = value;
                OnPropertyChanged("ProtectStateLabel");
            }
        }

        private ImageSource protectStateImage;
        public ImageSource ProtectStateImage
        {
            get { return protectStateImage; }
            set
            {
                protectStateImage = value;
                OnPropertyChanged("ProtectStateImage");
            }
        }

        /// <summary>
        /// Only disks with CanProtected set are listed. Each one gets its VC refreshed from
        /// dInfo.vaultConf, and the list is sorted by VolumePath.
        /// </summary>
        public void UpdateAvailDrives()
        {
            var items = new List<DiskInfoWrapper>();
            for (var i = 0; i < Global.Instance.DisksList.Count; i++)
            {
                var disk = Global.Instance.DisksList[i];
                if (!disk.CanProtected)
                {
                    continue;
                }
                disk.VC = disk.dInfo.vaultConf;
                items.Add(disk);
            }
            items.Sort((x, y) => x.VolumePath.CompareTo(y.VolumePath));
            ItemsSource = items;
            // The first disk is selected when any exist. With none, the selector is hidden, which
            // shows the unsupported notice, and the off icon is shown.
            if (ItemsSource.Count > 0)
            {
                SelectedItem = ItemsSource[0];
               
                SourceSelectorVisible = true;
            }
            else
            {
                SelectedItem = null;
               
                SourceSelectorVisible = false;
                ProtectStateImage = Properties.Resources.protectGuaranteeOffIcon_200pct.ImageSourceFromBitmap();
            }
        }

        private DiskInfoWrapper selectedItem;

        public DiskInfoWrapper SelectedItem
        {
            get { return selectedItem; }
            // Assigning IsActiveVC the value the disk already has runs ActivateVC without writing,
            // which just refreshes the state label, the icon and the info labels.
            set
            {
                selectedItem = value;
                if (SelectedItem != null)
                {
                    IsActiveVC = SelectedItem.IsActiveVC;
                    VaultFolders = SelectedItem.vaultFolders;
                    VaultPatterns = SelectedItem.vaultPatterns;
                    // PatternStateChanged is attached to the disk's PropertyChanged only when
                    // isEventNull() returns true.
                    if (selectedItem.isEventNull())
                    {
                        selectedItem.PropertyChanged += PatternStateChanged;
                    }
                }
                OnPropertyChanged("SelectedItem");
            }
        }
        
        private bool isActiveVC;

        public bool IsActiveVC
        {
            get
            {
                return isActiveVC;
            }
            // The stored value is whatever ActivateVC returns, so a failed activation leaves the
            // flag false even though true was assigned.
            set
            {
                isActiveVC = ActivateVC(value);
                OnPropertyChanged("IsActiveVC");
            }
        }
        
        /// <summary>
        /// A write happens only when the requested state differs from the disk's current one. Only
        /// a failed write while activating is rolled back: the error dialog is shown under the
        /// overlay, the failure is logged, and the result is forced to false. Afterwards the label,
        /// the icon and the two mutually exclusive info labels are set to match the returned state.
        /// </summary>
        private bool ActivateVC(bool active)
        {
            if (SelectedItem.IsActiveVC != active)
            {
                SelectedItem.VC.isActive = active;
                if (!SelectedItem.VC.write() && active)
                {
                    var m = new CustomMessageBoxWindow(Strings.Default_aspx.msg2981, Strings.Default_aspx.msg2980,MessageBoxButton.OK, MessageBoxImage.Error){OkButtonText = Strings.Default_aspx.msgok};
                    Global.Instance.OverlayVisible = true;
                    m.ShowDialog();
                    Global.Instance.OverlayVisible = false;

                    Logger.Info("can't write VaultConfig");
                    active = false;
                    SelectedItem.VC.isActive = active;
                }
            }

            if (active)
            {
                ProtectStateLabel = Strings.Default_aspx.msg0546;
                ProtectStateImage = Properties.Resources.protectGuaranteeOnIconNew_200pct.ImageSourceFromBitmap();
                ProtectInfoLabelVisible = true;
                ProtectInfoSecondLabelVisible = !ProtectInfoLabelVisible;
            }
            else
            {
                ProtectStateLabel = Strings.Default_aspx.msg0547;
                ProtectStateImage = Properties.Resources.protectGuaranteeOffIconNew_200pct.ImageSourceFromBitmap();
                ProtectInfoLabelVisible = false;
                ProtectInfoSecondLabelVisible = !ProtectInfoLabelVisible;
            }

            return active;
        }

        public List<DiskInfoWrapper> ItemsSource
        {
            get { return (List<DiskInfoWrapper>)GetValue(ItemsSourceProperty); }
            set
            {
                SetValue(ItemsSourceProperty, value);
                OnPropertyChanged("ItemsSource");
            }
        }

        /// <summary>
        /// The getter reads the selected disk's list, not the stored dependency value. The setter
        /// only stores a value and announces the change, and the same holds for VaultPatterns.
        /// </summary>
        public List<string> VaultFolders
        {
            get { return SelectedItem.vaultFolders; }
            set
            {
                SetValue(VaultFoldersProperty, value);
                OnPropertyChanged("VaultFolders");
            }
        }

        public List<VaultPattern> VaultPatterns
        {
            get { return SelectedItem.vaultPatterns; }
            set
            {
                SetValue(VaultPatternsProperty, value);
                OnPropertyChanged("VaultPatterns");
            }
        }

        public bool TutorialLinkVisible
        {
            get { return (bool)GetValue(TutorialLinkVisibleProperty); }
            set
            {
                SetValue(TutorialLinkVisibleProperty, value);
                OnPropertyChanged("TutorialLinkVisible");
            }
        }

        /// <summary>
        /// di is expected to be a DiskInfoWrapper. It is matched by diskUID against the freshly
        /// built list, and when no entry matches, Find returns null and nothing is selected.
        /// </summary>
        public ProtectViewModel(object di)
        {
            TutorialLinkVisible = false;
            // The splash shows until OKAction stores a nonzero DontShowSplashProtect.
            if (RegistryHelper.GetIntValue("DontShowSplashProtect", 0) == 0)
            {
                SplashViewVisible = true;
            }
            else
            {
                SplashViewVisible = false;
            }

            UpdateAvailDrives();
            if (di != null)
            {
                var volume = (DiskInfoWrapper)di;
                var findItem = ItemsSource.Find(x => x.dInfo.diskUID == volume.dInfo.diskUID);
                SelectedItem = findItem;
            }
        }

        public ProtectViewModel()
        {
            TutorialLinkVisible = false;
            if (RegistryHelper.GetIntValue("DontShowSplashProtect", 0) == 0)
            {
                SplashViewVisible = true;
            }
            else
            {
                SplashViewVisible = false;
            }

            UpdateAvailDrives();
        }

        /// <summary>
        /// The pattern's check boxes are packed into bit flags: Files 1, Subfolders 2, Path 4. For
        /// example, Files plus Path gives 5. The sender is expected to be a VaultPattern whose
        /// index points into VC.patterns.
        /// </summary>
        private void PatternStateChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!DD.classes.Utils.CheckServiceVailtActivity()) 
                return;

            VaultPattern pattern = (VaultPattern) sender;
            uint state = 0;
            if (pattern.Files)
            {
                state = 1;
            }

            if (pattern.Subfolders)
            {
                state |= 2;
            }

            if (pattern.Path)
            {
                state |= 4;
            }

            // Clearing the title of a pattern that had text removes the pattern and its flags at
            // that index, writes the configuration and reloads the list, instead of storing an
            // empty pattern.
            if (SelectedItem.VC.patterns[pattern.index].Length != 0 && pattern.Title.Length == 0)
            {
                VaultPatterns = new List<VaultPattern>();
                SelectedItem.VC.patterns.RemoveAt(pattern.index);
                SelectedItem.VC.patternFlags.RemoveAt(pattern.index);
                SelectedItem.VC.write();
                VaultPatterns = SelectedItem.vaultPatterns;
                return;
            }

            if (SelectedItem.VC.patterns[pattern.index] != pattern.Title)
            {
                SelectedItem.VC.patterns[pattern.index] = pattern.Title;
            }

            // Otherwise the title, if it changed, and the flags are stored at the same index and
            // written.
            SelectedItem.VC.patternFlags[pattern.index] = state;
            SelectedItem.VC.write();
        }

        public override void ReloadSmartInfoAction(object sender, HandledEventArgs args)
        {
        }

        public override void WillClosingView()
        {
            base.WillClosingView();

            HomeButtonVisible = HomeButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = false;
            MainButtonVisible = MainButtonEnable = false;
        }

        public override void UpdateNaviControls()
        {
            // The notification is closed before the base refresh runs.
            if (AppstatNotification != null)
                Global.Instance.CloseNotification(AppstatNotification);
            base.UpdateNaviControls();

            Title = "Disk Drill";

            BackButtonEnable = false;
            HomeButtonVisible = HomeButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = true;
            SecondaryButtonVisible = SecondaryButtonEnable = false;
        }

        public override void OKAction(object sender, HandledEventArgs args)
        {
            base.OKAction(sender, args);
            // DontShowSplashProtect is saved only when the splash was actually showing at
            // confirmation.
            if (SplashViewVisible)
            {
                RegistryHelper.SaveIntValue(1, "DontShowSplashProtect");
            }

            SplashViewVisible = false;
        }

        public void ResetAction()
        {
            if (!DD.classes.Utils.CheckServiceVailtActivity()) 
                return;
            
            // After the reset the configuration is reloaded from dInfo.vaultConf. Reassigning
            // SelectedItem to itself re-runs its setter, which refreshes the active state and both
            // lists from the reloaded data.
            SelectedItem.VC.resetRV();
            SelectedItem.VC = SelectedItem.dInfo.vaultConf;
            VaultFolders = new List<string>();
            VaultPatterns = new List<VaultPattern>();
            SelectedItem = SelectedItem;
        }

        /// <summary>
        /// Flag 0 restores the default folders, and any other value restores the default patterns.
        /// </summary>
        public void DefaultsAction(int flag)
        {
            if (!DD.classes.Utils.CheckServiceVailtActivity()) return;
            
            if (flag == 0)
            {
                VaultFolders = new List<string>();
                SelectedItem.VC.restoreDefaultFolders();
                VaultFolders = SelectedItem.vaultFolders;
            }
            else
            {
                VaultPatterns = new List<VaultPattern>();
                SelectedItem.VC.restoreDefaultExt();
                VaultPatterns = SelectedItem.vaultPatterns;
            }
        }

        public void AddAction(int flag, object o)
        {
            if (!DD.classes.Utils.CheckServiceVailtActivity()) return;
            
            if (flag == 0)
            {
                // The folder browser opens at the selected volume's root path.
                var newv = DD.classes.FolderBrowser.Show(((Application.Current as App).MainWindow), null, null,
                    SelectedItem.dInfo.VolumeDosPath);
                if (newv != null)
                {
                    if (newv.StartsWith(SelectedItem.dInfo.VolumeDosPath))
                    {
                        // The volume prefix is stripped except for its last character, so the
                        // stored path keeps a leading separator. For example, "D:\" plus
                        // "D:\Photos" becomes "\Photos".
                        newv = newv.Remove(0, SelectedItem.dInfo.VolumeDosPath.Length - 1);
                        var find = false;
                        // A folder already in the list is not added or written again.
                        for (var j = 0; j < SelectedItem.VC.folders.Count; j++)
                        {
                            if (newv == SelectedItem.VC.folders[j])
                            {
                                find = true;
                            }
                        }

                        if (!find)
                        {
                            VaultFolders = new List<string>();
                            SelectedItem.VC.folders.Add(newv);
                            SelectedItem.VC.write();
                            VaultFolders = SelectedItem.vaultFolders;

                        }
                    }
                    else
                    {
                        var volumeInfo = SelectedItem.dInfo.label + " (" + SelectedItem.dInfo.VolumeDosPath + ")";
                        // The localized message uses "%@" placeholders, which are turned into
                        // "{0}" before formatting in the volume label and path.
                        var m =
                            new CustomMessageBoxWindow(string.Format(Strings.Default_aspx.msg0598.Replace("%@", "{0}"),volumeInfo),
                                Strings.Default_aspx.msg0589, MessageBoxButton.OK, MessageBoxImage.Warning)
                            {
                                OkButtonText = Strings.Default_aspx.msgok
                            };

                        Global.Instance.OverlayVisible = true;
                        m.ShowDialog();
                        Global.Instance.OverlayVisible = false;
                    }
                }
            }
            else
            {
                VaultPatterns = new List<VaultPattern>();
                // A new pattern starts as "new exclusion" with no flags set. Nothing is written
                // here; the next write of the configuration, such as EditEnding, stores it.
                SelectedItem.VC.patterns.Add("new exclusion");
                SelectedItem.VC.patternFlags.Add(0);
                VaultPatterns = SelectedItem.vaultPatterns;
            }
        }

        public void RemoveAction(int flag, object o)
        {
            if (!DD.classes.Utils.CheckServiceVailtActivity()) 
                return;

            // o may be a single index or a List<int>. Any other value leaves the list empty, so
            // nothing is removed, but the configuration is still written.
            List<int> indexes = new List<int>();
            if (o is int)
            {
                int i = (int) o;
                indexes.Add(i);
            }

            if (o is List<int>)
            {
                indexes = (List<int>) o;
            }

            if (flag == 0)
            {
                VaultFolders = new List<string>();
                // Indexes are removed in the order given. Each RemoveAt shifts the later entries
                // down, so each index refers to positions after the previous removals.
                for (var i = 0; i < indexes.Count; i++)
                {
                    SelectedItem.VC.folders.RemoveAt(indexes[i]);
                }

                
                SelectedItem.VC.write();
                VaultFolders = SelectedItem.vaultFolders;
            }
            else
            {
                VaultPatterns = new List<VaultPattern>();
                for (var i = 0; i < indexes.Count; i++)
                {
                    // Patterns and flags are bounds-checked separately, so an index that is valid
                    // for only one of the two lists removes only from that list.
                    if (indexes[i] < SelectedItem.VC.patterns.Count)
                    {
                        SelectedItem.VC.patterns.RemoveAt(indexes[i]);
                    }
                    if (indexes[i] < SelectedItem.VC.patternFlags.Count)
                    {
                        SelectedItem.VC.patternFlags.RemoveAt(indexes[i]);
                    }
                }

                SelectedItem.VC.write();
                VaultPatterns = SelectedItem.vaultPatterns;
            }
        }

        public void EditEnding()
        {
            // Writes the selected disk's configuration as it stands, including any patterns added
            // by AddAction.
            SelectedItem.VC.write();
        }
    }
}
