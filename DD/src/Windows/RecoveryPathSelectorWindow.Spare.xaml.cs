/*
 * Lets the user pick where recovered files go. It builds a list of writable volumes from the
 * enumerated disks, appends recent folders from a registry history and preselects the last used
 * path. The constructor runs LoadDestinations, which ends in ReloadLastPath. ReloadLastPath
 * rebinds the list and runs again after a folder is picked by browsing. Both ways of choosing
 * compare free space with the session's selected size and ask for confirmation when it falls
 * short. OK also warns when the destination is on the currently selected disk, then stores the
 * choice, records it in the registry and closes with DialogResult true.
 */
using AT.MIN;
using DD.classes;
using DD.Resources.Strings;
using DD.winrt;
using NortaRo;
using static NortaRo.Localizer;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static DD.Resources.Strings.Default_aspx;

namespace DD.Windows
{
    /// <summary>
    /// Interação lógica para RecoveryPathSelectorWindow.xaml
    /// </summary>
    public partial class RecoveryPathSelectorWindow : Window
    {
        /// <summary>
        /// Set by OK or by browsing. Browsing sets it without closing, so the caller can rely on it
        /// only when the dialog returns true.
        /// </summary>
        public string SelectedPathForRestore { get; set; }

        /// <summary>
        /// Rebuilt by LoadDestinations and extended with recent folders by ReloadLastPath. It is
        /// bound as the list box source, and entries are matched by Folder ignoring case.
        /// </summary>
        public List<RecoverDestinationClass> RecoverDestinationlist { get; set; }

        public RecoveryPathSelectorWindow()
        {
            InitializeComponent();

           

            TopLabel.Text = Tools.sprintf(LocalizeString.Invoke("msg3524"), SessionManager.shared.selectedFiles, SessionManager.shared.selectedSize.StringFromSize(true));           
            // OK stays disabled until SelectionChanged sees a valid selection.
            btnOk.IsEnabled = false;

            LoadDestinations();
        }

        /// <summary>
        /// Returns false when path lies on the currently selected disk. The test uses the disk's
        /// own VolumeDosPath when it has one, otherwise each child volume's path. Matching is a
        /// substring test, so with a selected volume at D:\ the path D:\Recovered gives false. With
        /// no selected disk, no children or any exception, the result is true.
        /// </summary>
        private bool CheckDestination(String path)
        {
            string Vpath = null;
            try
            {
                if (DisksEnumerator.shared.selected == null || DisksEnumerator.shared.selected.allChildren == null)
                {
                    return true;
                }

                Vpath = DisksEnumerator.shared.selected.VolumeDosPath;

                // A disk without its own DOS path is checked through its volumes one by one.
                if (Vpath == null || Vpath.Length == 0)
                {
                    // Get all child disks in allchildren and check if path
                    // is inside that system disk
                    var children = DisksEnumerator.shared.selected?.allChildren;
                    if (children == null)
                    {
                        return true;
                    }

                    foreach (var child in children)
                    {
                        // A child with no DOS path cannot contain the destination, so it is
                        // skipped.
                        if (child.VolumeDosPath == null)
                        {
                            continue;
                        }

                        if (path.Contains(child.VolumeDosPath))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    if (path.Contains(Vpath))
                    {
                        return false;
                    }
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Returns true when the destination is acceptable or the user answers Yes to the warning.
        /// Any other answer returns false.
        /// </summary>
        private bool CheckDestinationWithAlert(String path)
        {
            if (!CheckDestination(path))
            {
                var w = new DD.classes.CustomMessageBoxWindow(
                    msg0867, msg0868,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);

                w.YesButtonText = msgyes;
                w.NoButtonText = msgno;

                // The global overlay is shown only while the modal box is open, because ShowDialog
                // blocks until it closes.
                Global.Instance.OverlayVisible = true;
                w.ShowDialog();
                Global.Instance.OverlayVisible = false;

                if (w.Result != MessageBoxResult.Yes)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Validates the selected item in two steps, free space and then overlap with the source
        /// disk, and the user may override either one. Only after both pass does it save the
        /// checkbox, path and history and close with true.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            String path = null;
            var c = (RecoverDestinationClass)DestinationListBox.SelectedItem;

            if (c.Folder != null)
                path = c.Folder;

            // Both values are compared in the same unit. For example, 10 GB free against 12 GB
            // selected asks for confirmation.
            if (c.FreeSize < SessionManager.shared.selectedSize)
            {
                var w = new DD.classes.CustomMessageBoxWindow(
                    msg0152, msg0150,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);

                w.YesButtonText = msgyes;
                w.NoButtonText = msgno;

                Global.Instance.OverlayVisible = true;
                w.ShowDialog();
                Global.Instance.OverlayVisible = false;

                if (w.Result != MessageBoxResult.Yes)
                    return;
            }

            if (!CheckDestinationWithAlert(path))
                return;

            // The checkbox value is stored under the control's Name, the same key that
            // IgnoreStructure_Loaded reads.
            RegistryHelper.SaveIntValue(Convert.ToInt32(IgnoreStructure.IsChecked), IgnoreStructure.Name);
            this.SelectedPathForRestore = path;

            SaveLastRecoverPath(this.SelectedPathForRestore);
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Browses for a folder and checks its free space. If there is enough or the user accepts
        /// the warning, it records the folder in the history and rebuilds the list so the folder
        /// appears selected. The dialog stays open.
        /// </summary>
        private void btnChooseLocation_Click(object sender, RoutedEventArgs e)
        {
            String path = openFolder(this, null);
            UInt64 freeSpace = 0;
            // Free space is read for the parent directory. For a drive root such as D:\,
            // GetDirectoryName returns null, so the root itself is used. A null path also yields
            // null here and then returns below.
            var pathToCheck = System.IO.Path.GetDirectoryName(path);
            if (pathToCheck == null)
            {
                pathToCheck = path;
            }

            if (path == null)
                return;

            FSObjectBase.DriveFreeBytes(pathToCheck, out freeSpace);
            if (SessionManager.shared.selectedSize > freeSpace)
            {
                var w = new DD.classes.CustomMessageBoxWindow(
                    msg0152, msg0150,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);

                w.YesButtonText = msgyes;
                w.NoButtonText = msgno;

                Global.Instance.OverlayVisible = true;
                w.ShowDialog();
                Global.Instance.OverlayVisible = false;

                if (w.Result != MessageBoxResult.Yes)
                    return;
            }
                       
            this.SelectedPathForRestore = path;
            SaveLastRecoverPath(this.SelectedPathForRestore);
            ReloadLastPath();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Creates one entry for each non-read-only child volume that has a DOS path, across all
        /// enumerated disks. It counts them for the label and then hands off to ReloadLastPath to
        /// bind the list and preselect an entry.
        /// </summary>
        public void LoadDestinations()
        {
            try
            {
                RecoverDestinationlist = new List<RecoverDestinationClass>();
                int DisksCount = 0;
                foreach (var allDisk in DisksEnumerator.shared.disks())
                {
                    foreach (var disk in allDisk.children)
                    {
                        if (disk.VolumeDosPath != null && !disk.isReadOnly)
                        {
                            RecoverDestinationClass obj = new RecoverDestinationClass();
                            obj.device = allDisk;
                            obj.Title = disk.label;
                            obj.DiskSize = disk.size;
                            obj.FreeSize = disk.freeSize;
                            obj.Folder = disk.VolumeDosPath;
                            obj.StateIcon = Utils.FindImageByName("ScanDoneIcon");
                            obj.StateToolTip = msg3114;
                            // Physical and logical disks get the same subtitle format with a
                            // different type label. A disk of any other type has no subtitle
                            // unless the space check below sets one.
                            if (allDisk.diskType == NortaRo.DiskType.Physical || allDisk.disk.diskType == NortaRo.DiskType.Physical)
                            {
                                obj.SubTitle = Tools.sprintf(LocalizeString.Invoke("msg3530"), msg3529, obj.DiskSize.StringFromSize(true), obj.FreeSize.StringFromSize(true));
                            }
                            if (allDisk.diskType == DiskType.Logic || allDisk.disk.diskType == DiskType.Logic)
                            {
                                obj.SubTitle = Tools.sprintf(LocalizeString.Invoke("msg3530"), msg3528, obj.DiskSize.StringFromSize(true), obj.FreeSize.StringFromSize(true));
                            }
                            var pair = DiskInfoWrapper.Get(disk);
                            obj.Icon = pair.ImageExtraLarge;
                            DisksCount++;
                            // An entry is good only when free space strictly exceeds the selected
                            // size. Otherwise its subtitle is replaced with the shortage message.
                            if (SessionManager.shared.selectedSize < obj.FreeSize)
                            {
                                obj.IsGoodState = true;
                            }
                            else
                            {
                                obj.IsGoodState = false;
                                obj.SubTitle = msg0150;
                            }
                            // The currently selected disk, whether matched as the whole device or
                            // as this volume, gets the alert icon and tooltip instead of the done
                            // ones.
                            if (DisksEnumerator.shared.selected == allDisk || DisksEnumerator.shared.selected == disk)
                            {
                                obj.StateIcon = Utils.FindImageByName("YellowAlert");
                                obj.StateToolTip = msg3112;
                            }
                            // Entries are deduplicated by folder, ignoring case. DisksCount is
                            // incremented before this test, so it counts every qualifying volume,
                            // duplicates included.
                            if (RecoverDestinationlist.FindIndex(x => x.Folder.ToUpper() == obj.Folder.ToUpper()) < 0)
                            {
                                RecoverDestinationlist.Add(obj);
                            }
                        }
                    }
                    RecoverDestinationlist.Sort((x, y) => x.Folder.CompareTo(y.Folder));
                }
                AvailableDiskCountLabel.Text = Tools.sprintf(LocalizeString.Invoke("msg3527"), DisksCount);
                ReloadLastPath();
            }
            catch (Exception)
            {
                // On failure the dialog ends with false. If the window is not loaded yet,
                // DialogResult is set from the Loaded event instead, which closes a window shown
                // with ShowDialog.
                if (this.IsLoaded)
                {
                    this.DialogResult = false;
                    this.Close();
                }
                else
                {
                    this.Loaded += (s, args) => { this.DialogResult = false; };
                }
            }
        }

        /// <summary>
        /// Clears the selection and binding first, so rebinding the same list instance refreshes
        /// the list box. Recent folders from the history are appended when they are not already
        /// listed, exist and are writable. The entry matching the last saved path is then selected
        /// and scrolled into view.
        /// </summary>
        private void ReloadLastPath()
        {
            this.DestinationListBox.SelectedIndex = -1;
            this.DestinationListBox.ItemsSource = null;

            var jsonHistory = RegistryHelper.GetMultyStringValue("RecoveryPathHistory");

            // With no history, nothing is appended and nothing is preselected, even if a last path
            // is saved.
            if (jsonHistory.Count == 0)
            {
                DestinationListBox.ItemsSource = RecoverDestinationlist;
                return;
            }
            string last = RegistryHelper.GetStringValue("LastRecoverPath", "");
            RecoverDestinationClass record = RecoverDestinationlist.Find(x => x.Folder.ToUpper() == last.ToUpper());

            // The history is stored oldest first, so walking it backwards appends the most recent
            // folders first.
            for (int i = jsonHistory.Count - 1; i >= 0; i--)
            {
                var folder = jsonHistory[i];

                if (RecoverDestinationlist.Find(x => x.Folder.ToUpper() == folder.ToUpper()) == null)
                {
                    if (DiskInfoWrapper.DirectoryExists(folder) && Utils.IsDirectoryWritable(folder))
                    {
                        RecoverDestinationClass obj1 = new RecoverDestinationClass();
                        obj1.Title = folder;
                        var pathToCheck = System.IO.Path.GetDirectoryName(folder);
                        if (pathToCheck == null)
                        {
                            pathToCheck = folder;
                        }
                       
                        UInt64 freeSpace = 0;
                        FSObjectBase.DriveFreeBytes(pathToCheck, out freeSpace);
                        obj1.FreeSize = freeSpace;
                        obj1.SubTitle = "Available " + obj1.FreeSize.StringFromSize(true);                      

                        obj1.Icon = Utils.FindImageByName("FolderIcon");
                        obj1.StateIcon = Utils.FindImageByName("ScanDoneIcon");
                        obj1.StateToolTip = msg3114;
                        obj1.IsRecent = true;
                        obj1.Folder = folder;

                        // Uses the same strict free-space rule as the volume entries.
                        if (SessionManager.shared.selectedSize < obj1.FreeSize)
                        {
                            obj1.IsGoodState = true;
                        }
                        else
                        {
                            obj1.IsGoodState = false;
                            obj1.SubTitle = msg0150;
                        }
                        // A recent folder on the selected disk is only flagged here. The OK
                        // handler is where the user is asked about it.
                        if (!CheckDestination(folder))
                        {
                            obj1.StateIcon = Utils.FindImageByName("YellowAlert");
                            obj1.StateToolTip = msg3112;
                        }

                        // This comparison is exact, while the lookup of record above ignores case.
                        if (last.Length > 0 && obj1.Folder == last)
                        {
                            record = obj1;
                        }

                        RecoverDestinationlist.Add(obj1);
                    }
                }
            }

            DestinationListBox.ItemsSource = RecoverDestinationlist;
            if (record != null)
            {
                DestinationListBox.SelectedItem = record;
                DestinationListBox.ScrollIntoView(record);
            }
        }

        /// <summary>
        /// OK is enabled only when an item is selected and passes CheckDestination.
        /// </summary>
        private void DestinationListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DestinationListBox.SelectedItem == null)
            {
                btnOk.IsEnabled = false;
                return;
            }
            if (!CheckDestination(DestinationListBox.SelectedItem.ToString()))
            {
                btnOk.IsEnabled = false;
                return;
            }
            btnOk.IsEnabled = true;
        }

        /// <summary>
        /// Shows the folder browser starting at last, or at the saved last path when last is null.
        /// Returns null when the browser returns null, when the chosen folder is not writable
        /// (after a warning), or when an exception occurs.
        /// </summary>
        public string openFolder(Window w, string last)
        {
            try
            {
                if (last == null)
                {
                    last = RegistryHelper.GetStringValue("LastRecoverPath", "");
                }

                var res = FolderBrowser.Show(w, LocalizeString.Invoke("msg2839"), last, null);
                if (res != null)
                { //Doesnt have permition  
                    bool IsDirectoryWritable = Utils.IsDirectoryWritable(res);
                    if (!IsDirectoryWritable)
                    {
                        CustomMessageBoxWindow w1 = new CustomMessageBoxWindow(Tools.sprintf(LocalizeString.Invoke("msg0347"), res), msgerror, MessageBoxButton.OK, MessageBoxImage.Warning);
                        w1.OkButtonText = msgok;
                        Global.Instance.OverlayVisible = true;
                        w1.ShowDialog();
                        Global.Instance.OverlayVisible = false;
                        return null;
                    }
                }

                return res;
            }
            catch (System.Runtime.CompilerServices.RuntimeWrappedException exn)
            {
                // RuntimeWrappedException carries a thrown object that is not an Exception. Only a
                // string payload is logged.
                var s = exn.WrappedException as String;
                if (s != null)
                    Logger.Info(s);
            }
            catch (Exception exn)
            {
                MessageBox.Show(exn.Message);
            }
            return null;
        }

        /// <summary>
        /// Saves the last path and moves it to the end of a history capped at five entries, oldest
        /// first. For example, saving B into [A,B,C,D,E] gives [A,C,D,E,B]. Saving a new F gives
        /// six entries, and then A is dropped.
        /// </summary>
        private void SaveLastRecoverPath(string path)
        {
            if (path == null)
            {
                return;
            }
            RegistryHelper.SaveStringValue(path, "LastRecoverPath");
            List<string> paths = RegistryHelper.GetMultyStringValue("RecoveryPathHistory");
            foreach (string item in paths)
            {
                // This is an exact, case-sensitive match. The loop breaks right after Remove, so
                // only the first occurrence goes and the list is not enumerated after being
                // modified.
                if (item == path)
                {
                    paths.Remove(item);
                    break;
                }
            }
            paths.Add(path);
            if (paths.Count > 5)
            {
                paths.RemoveAt(0);
            }
            RegistryHelper.SaveMultyStringValue(paths, "RecoveryPathHistory");
        }

        /// <summary>
        /// Restores the saved state from the registry, with unchecked as the default. It then
        /// subscribes Click so that later toggles are saved immediately.
        /// </summary>
        private void IgnoreStructure_Loaded(object sender, RoutedEventArgs e)
        {
            var chkBox = (CheckBox)sender;
            chkBox.IsChecked = false;
            int val = RegistryHelper.GetIntValue(IgnoreStructure.Name, 0);
            chkBox.IsChecked = Convert.ToBoolean(val);
            chkBox.Click += this.chkBox_Click;
        }

        /// <summary>
        /// Saves under the checkbox's Name, the key read on load and written again on OK.
        /// </summary>
        private void chkBox_Click(object sender, RoutedEventArgs e)
        {
            var chkBox = (CheckBox)sender;
            RegistryHelper.SaveIntValue(Convert.ToInt32(chkBox.IsChecked), chkBox.Name);
        }
    }
}
