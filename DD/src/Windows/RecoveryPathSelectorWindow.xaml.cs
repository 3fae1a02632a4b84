/*
 * Shows a modal WPF dialog for choosing where recovered files go. The constructor lists writable
 * volumes from the shared disk enumerator, then ReloadLastPath adds recent folders kept in the
 * registry and reselects the last used one. Selecting an item enables OK only when
 * CheckSaveDestination accepts it. OK confirms free space and destination warnings, records the
 * path in the registry history, and for volume entries swaps in a "Disk Drill" subfolder before
 * returning through DialogResult and SelectedPathForRestore. The IgnoreStructure checkbox state is
 * kept in the registry under the control's own name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DD.classes;
using Microsoft.Win32;
using NortaRo;
using strings = DD.Resources.Strings;

namespace DD.Windows
{
    public partial class RecoveryPathSelectorWindow : Window
    {
        /// <summary>
        /// The caller reads this after ShowDialog returns true; the browse button also sets it, but
        /// OK overwrites it from the selected item.
        /// </summary>
        public string SelectedPathForRestore { set; get; }
        /// <summary>
        /// LoadDestinations rebuilds this with volumes, and ReloadLastPath appends recent folders
        /// to the same list.
        /// </summary>
        public List<RecoverDestinationClass> RecoverDestinationlist { set; get; }

        public RecoveryPathSelectorWindow()
        {
            InitializeComponent();
            // The header is filled with the session's selected file count and its total size
            // formatted for display.
            TopLabel.Text = AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg3524"), SessionManager.shared.selectedFiles, StringExtension.StringFromSize(SessionManager.shared.selectedSize, true));
            // OK stays disabled until DestinationListBox_SelectionChanged accepts a selected item.
            btnOk.IsEnabled = false;
            LoadDestinations();
        }

        /// <summary>
        /// Returns true when CheckSaveDestination accepts the path, or when the user answers Yes to
        /// the warning; any other result returns false. The second button is made default and
        /// focused, so pressing Enter picks No.
        /// </summary>
        private bool CheckDestinationWithAlert(string path)
        {
            if (!Utils.CheckSaveDestination(path))
            {
                CustomMessageBoxWindow dlg = new CustomMessageBoxWindow(strings.Default_aspx.msg0867, strings.Default_aspx.msg0868, MessageBoxButton.YesNo, MessageBoxImage.Warning, false);
                dlg.YesButtonText = strings.Default_aspx.msgyes;
                dlg.NoButtonText = strings.Default_aspx.msgno;
                dlg.SetDefaultSecondButton();
                dlg.Button_No.Focus();
                Global.Instance.OverlayVisible = true;
                dlg.ShowDialog();
                Global.Instance.OverlayVisible = false;
                if (dlg.Result != MessageBoxResult.Yes)
                {
                    return false;
                }
            }
            return true;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            String path = null;
            // The cast relies on an item being selected, which SelectionChanged ensures before
            // enabling OK.
            RecoverDestinationClass drive = (RecoverDestinationClass)this.DestinationListBox.SelectedItem;
            if (drive.Folder != null)
            {
                path = drive.Folder;
            }

            // Too little free space only warns; answering Yes continues with the same destination.
            if (drive.FreeSize < SessionManager.shared.selectedSize)
            {
                CustomMessageBoxWindow dlg = new CustomMessageBoxWindow(strings.Default_aspx.msg0152,
                    strings.Default_aspx.msg0150, MessageBoxButton.YesNo, MessageBoxImage.Warning, true);
                dlg.YesButtonText = strings.Default_aspx.msgyes;
                dlg.NoButtonText = strings.Default_aspx.msgno;
                Global.Instance.OverlayVisible = true;
                dlg.ShowDialog();
                Global.Instance.OverlayVisible = false;
                if (dlg.Result != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            if (!CheckDestinationWithAlert(path))
            {
                return;
            }

            // The checkbox is stored as 0 or 1 under its control name, the same key
            // IgnoreStructure_Loaded reads back.
            RegistryHelper.SaveIntValue(Convert.ToInt32(IgnoreStructure.IsChecked), IgnoreStructure.Name);
            // History is saved before any subfolder substitution, so it records the chosen volume
            // or folder rather than its "Disk Drill" subfolder.
            SaveLastRecoverPath(path);
            // Volume entries carry a device, and a three-character path such as "E:\" is a drive
            // root; both get a subfolder instead of receiving files directly.
            if (drive.device != null || path.Length == 3)
            {
                string current_path = path;
                // GetPathRoot of the system folder yields its drive root, for example "C:\" from
                // "C:\Windows\system32".
                string windows_path = System.IO.Path.GetPathRoot(System.Environment.GetFolderPath(Environment.SpecialFolder.System));
                // The comparison ignores case, so "c:\" and "C:\" both redirect recovery into the
                // user's Documents folder.
                if (drive.Folder.Equals(windows_path, StringComparison.OrdinalIgnoreCase))
                {
                    path = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                }
                // The parent is checked before the subfolder is made; a failure shows the
                // read-only message and leaves the dialog open.
                if (!DD.classes.Utils.IsDirectoryWritable(path))
                {
                    Logger.Info("folder is ReadOnly {0}", path);
                    ShowROMessage(path);
                    return;
                }
                // For example "E:\" becomes "E:\Disk Drill", and the Documents redirect becomes
                // "...\Documents\Disk Drill".
                path = System.IO.Path.Combine(path, "Disk Drill");
                Logger.Info("replace recovery path {0} -> {1}", current_path, path);

                try
                {
                    // A new folder is created; an existing one is instead checked for writability.
                    if (!Directory.Exists(path))
                    {
                        Logger.Info("try create folder");
                        Directory.CreateDirectory(path);
                    }
                    else if (!DD.classes.Utils.IsDirectoryWritable(path))
                    {
                        Logger.Info("folder is ReadOnly {0}", path);
                        ShowROMessage(path);
                        return;
                    }
                }
                catch (Exception e2)
                {
                    // A creation failure is only logged, and the dialog stays open with no message
                    // shown.
                    Logger.Info("can't create folder {0}", path);
                    Logger.Info(e2.Message);
                    return;
                }
            }
            SelectedPathForRestore = path;

            // Setting DialogResult makes ShowDialog return true to the caller.
            DialogResult = true;
            Close();
        }
        /// <summary>
        /// Shows a warning with the given path inserted into the localized read-only message.
        /// </summary>
        private void ShowROMessage(string path)
        {
            CustomMessageBoxWindow dlg = new CustomMessageBoxWindow(AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg0347"), path),
                strings.Default_aspx.msgerror, MessageBoxButton.OK, MessageBoxImage.Warning, true);
            dlg.OkButtonText = strings.Default_aspx.msgok;
            Global.Instance.OverlayVisible = true;
            dlg.ShowDialog();
            Global.Instance.OverlayVisible = false;
        }
       



        /// <summary>
        /// Lets the user browse for a folder. openFolder already rejects unwritable folders, and
        /// this method only adds the free-space warning. The accepted folder is pushed into history
        /// and the list is reloaded, so it shows up as a recent entry and becomes selected.
        /// </summary>
        private void btnChooseLocation_Click(object sender, RoutedEventArgs e)
        {
            string path = openFolder(this, null);
            UInt64 freeBytes = 0;
            if (path == null)
            {
                return;
            }
            // Free space is read for the parent directory; for a root such as "D:\"
            // GetDirectoryName returns null, so the path itself is used.
            FSObjectBase.DriveFreeBytes(System.IO.Path.GetDirectoryName(path) ?? path, out freeBytes);
            if (SessionManager.shared.selectedSize > freeBytes)
            {
                CustomMessageBoxWindow dlg = new CustomMessageBoxWindow(strings.Default_aspx.msg0152,
                    strings.Default_aspx.msg0150, MessageBoxButton.YesNo, MessageBoxImage.Warning, true);
                dlg.YesButtonText = strings.Default_aspx.msgyes;
                dlg.NoButtonText = strings.Default_aspx.msgno;
                Global.Instance.OverlayVisible = true;
                dlg.ShowDialog();
                Global.Instance.OverlayVisible = false;
                if (dlg.Result != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            // The dialog does not close here; the user still has to press OK, which works from the
            // selected list item.
            SelectedPathForRestore = path;
            SaveLastRecoverPath(SelectedPathForRestore);
            ReloadLastPath();

        }


        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Fills RecoverDestinationlist from the child volumes of every enumerated disk. A volume
        /// is skipped when it has no DOS path, is read-only, or has no DiskInfoWrapper. Entries are
        /// deduplicated by folder and sorted, then ReloadLastPath binds the list and adds history
        /// items.
        /// </summary>
        public void LoadDestinations()
        {
            RecoverDestinationClass drive;
            RecoverDestinationlist = new List<RecoverDestinationClass>();
            int ready_drives_count = 0;

            try
            {
                foreach (DiskInfo disklist in NortaRo.DisksEnumerator.shared.disks())
                {
                    foreach (DiskInfo child in disklist.children)
                    {
                        if (child.VolumeDosPath != null && !child.isReadOnly)
                        {
                           
                                drive = new RecoverDestinationClass();
                                drive.device = disklist;
                                drive.Title = child.label;
                                drive.DiskSize = child.size;
                                drive.FreeSize = child.freeSize;
                                drive.Folder = child.VolumeDosPath;
                                drive.StateIcon = DD.classes.Utils.FindImageByName("ScanDoneIcon");
                                drive.StateToolTip = strings.Default_aspx.msg3114;

                           
                                // A volume is labelled with the real-device text when either its
                                // parent entry or that entry's disk is of type real.
                                string deviceType = (disklist.diskType == NortaRo.DiskType.real || disklist.disk.diskType == NortaRo.DiskType.real) ?
                                    strings.Default_aspx.msg3528 : strings.Default_aspx.msg3529;
                                drive.SubTitle = AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg3530"), deviceType,  StringExtension.StringFromSize(drive.DiskSize, true),
                                    StringExtension.StringFromSize(drive.FreeSize, true));
                                DiskInfoWrapper dw = DiskInfoWrapper.Get(child, false);
                                if (dw == null)
                                {
                                    continue;
                                }
                                drive.Icon = dw.ImageExtraLarge;
                                if (child.isBoot())
                                {
                                    // The boot volume gets the Documents folder icon as a badge,
                                    // matching OK's redirect into Documents for the system volume.
                                    System.Drawing.Icon bagde = IconReader.GetJumboFolderIcon(System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), true);
                                    drive.BadgeIcon = ImageExtension.Icon2ImageSource(bagde);
                                }
                                else
                                {
                                    drive.BadgeIcon = null;

                                }
                                ready_drives_count++;


                                // Free space must be strictly larger than the selection. With 10
                                // GB selected and exactly 10 GB free, the entry is marked not good
                                // and its subtitle is replaced by the warning.
                                if (NortaRo.SessionManager.shared.selectedSize < drive.FreeSize)
                                {
                                    drive.IsGoodState = true;
                                }
                                else
                                {
                                    drive.IsGoodState = false;
                                    drive.SubTitle = strings.Default_aspx.msg0150;
                                }
                                // The disk or volume currently selected in the enumerator is
                                // flagged with the yellow alert state.
                                if (Object.ReferenceEquals(NortaRo.DisksEnumerator.shared.selected, disklist) == true || Object.ReferenceEquals(NortaRo.DisksEnumerator.shared.selected, child) == true)
                                {

                                    drive.StateIcon = DD.classes.Utils.FindImageByName("YellowAlert");
                                    drive.StateToolTip = strings.Default_aspx.msg3112;


                                }


                            // Duplicates are detected by case-insensitive folder match, so a
                            // volume reported by two disks is listed once.
                            if (RecoverDestinationlist.FindIndex(x => x.Folder.ToUpper() == drive.Folder.ToUpper()) < 0)
                                {
                                    RecoverDestinationlist.Add(drive);
                                }

                        }
                    }
                    // Sorting by Folder runs after each disk, so the final list is ordered by
                    // folder path.
                    RecoverDestinationlist.Sort((x, y) => x.Folder.CompareTo(y.Folder));
                }
                AvailableDiskCountLabel.Text = AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg3527"), ready_drives_count);
                ReloadLastPath();
            }
            catch (Exception)
            {
                // Any enumeration failure ends the dialog with a false result. During construction
                // the dialog is not shown yet, so the close waits until it is loaded.
                if (IsLoaded)
                {
                    DialogResult = false;
                    Close();
                }
                else
                {
                    Loaded += (s, e) =>
                    {
                        DialogResult = false;
                        Close();
                    };
                }
            }



        }

        /// <summary>
        /// Rebinds the list box, clearing selection and ItemsSource first so the plain List shows
        /// any items added since the last bind. With no history, only volumes are shown and nothing
        /// is selected. Otherwise history is walked from the newest entry, the last one, adding
        /// each folder that is not yet listed and that exists and is writable.
        /// </summary>
        private void ReloadLastPath()
        {
            
            DestinationListBox.SelectedIndex = -1;
            DestinationListBox.ItemsSource = null;
            List<string> stories = RegistryHelper.GetMultyStringValue("RecoveryPathHistory");
            if (stories.Count == 0)
            {
                DestinationListBox.ItemsSource = RecoverDestinationlist;
                return;
            }


            String last = RegistryHelper.GetStringValue("LastRecoverPath", "");
            // The last path is matched case-insensitively against volumes here; a history folder
            // can replace this match further down.
            RecoverDestinationClass item_foud = RecoverDestinationlist.Find(x => x.Folder.ToUpper() == last.ToUpper());

            for (int i = stories.Count - 1; i >= 0; i--)
            {
                string path = stories[i];
                if (RecoverDestinationlist.Find(x => x.Folder.ToUpper() == path.ToUpper()) == null && DiskInfoWrapper.DirectoryExists(path) && DD.classes.Utils.IsDirectoryWritable(path))
                {

                    RecoverDestinationClass rc_item = new RecoverDestinationClass();
                    rc_item.Title = path;
                    UInt64 freeBytes = 0;
                    // As in btnChooseLocation_Click, free space is measured on the parent
                    // directory, or on the path itself for a root.
                    FSObjectBase.DriveFreeBytes(System.IO.Path.GetDirectoryName(path) ?? path, out freeBytes);
                    rc_item.FreeSize = freeBytes;
                    rc_item.SubTitle = "Available " + StringExtension.StringFromSize(rc_item.FreeSize, true);
                    System.Drawing.Icon ico = DD.classes.IconReader.GetJumboFolderIcon(path, true);
                    if (ico == null)
                    {
                        rc_item.Icon = Utils.FindImageByName("FolderIcon");
                    }
                    else
                    {
                        rc_item.Icon = DD.classes.ImageExtension.Icon2ImageSource(ico);
                    }
                    rc_item.StateIcon = DD.classes.Utils.FindImageByName("ScanDoneIcon");
                    rc_item.StateToolTip = strings.Default_aspx.msg3114;
                    rc_item.IsRecent = true;
                    rc_item.Folder = path;
                    if (NortaRo.SessionManager.shared.selectedSize < rc_item.FreeSize)
                    {
                        rc_item.IsGoodState = true;
                    }
                    else
                    {
                        rc_item.IsGoodState = false;
                        rc_item.SubTitle = strings.Default_aspx.msg0150;
                    }
                    // A folder that CheckSaveDestination rejects is still listed, but with the
                    // alert icon; SelectionChanged then keeps OK disabled for it.
                    if (!Utils.CheckSaveDestination(path))
                    {
                        rc_item.StateIcon = DD.classes.Utils.FindImageByName("YellowAlert");
                        rc_item.StateToolTip = strings.Default_aspx.msg3112;
                    }


                    // Unlike the volume lookup above, this match is case-sensitive.
                    if (last.Length > 0 && rc_item.Folder == last)
                    {
                        item_foud = rc_item;
                    }
                    RecoverDestinationlist.Add(rc_item);
                }

            }
            DestinationListBox.ItemsSource = RecoverDestinationlist;
            // Setting SelectedItem raises SelectionChanged, which decides whether OK becomes
            // enabled.
            if (item_foud != null)
            {
                DestinationListBox.SelectedItem = item_foud;
                DestinationListBox.ScrollIntoView(item_foud);
            }

        }

        private void DestinationListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DestinationListBox.SelectedItem == null)
            {
                btnOk.IsEnabled = false;
                return;
            }
            // The item's string form is what gets validated as the destination.
            if (!Utils.CheckSaveDestination(DestinationListBox.SelectedItem.ToString()))
            {
                btnOk.IsEnabled = false;
                return;
            }

            btnOk.IsEnabled = true;

        }

        /* Open a folder using a folder browser dialog.
                   This function returns null if an error occurs or if the user cancels the dialog. */
        public string openFolder(Window w, String last)
        {
            try
            {
                if (last == null)
                {
                    // With no start folder given, browsing opens at the last recovery path, or at
                    // an empty path when none is saved.
                    last = RegistryHelper.GetStringValue("LastRecoverPath", "");
                }

                string FolderBrowser = DD.classes.FolderBrowser.Show(w, Localizer.LocalizeString("msg2839"), last, null);
                // A cancelled browse returns null and passes straight through; only an actual
                // choice is checked for writability.
                if (FolderBrowser != null && !Utils.IsDirectoryWritable(FolderBrowser))
                {
                    ShowROMessage(FolderBrowser);
                    return null;
                }

                return FolderBrowser;
            }
            catch (System.Runtime.CompilerServices.RuntimeWrappedException ex)
            {
                // RuntimeWrappedException carries objects thrown that are not Exception types;
                // only a string payload is logged.
                String err = ex.WrappedException as String;
                if (err != null)
                {
                    Logger.Info(err);
                }
                return null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Keeps at most five history entries with the newest last, stored as a registry
        /// multi-string. For example, saving C into [A,B,C,D,E] gives [A,B,D,E,C], and saving F
        /// gives [A,B,C,D,E,F], from which A is then dropped.
        /// </summary>
        private void SaveLastRecoverPath(String path)
        {
            if (path == null)
            {
                return;
            }

            RegistryHelper.SaveStringValue(path, "LastRecoverPath");


            List<String> stories = RegistryHelper.GetMultyStringValue("RecoveryPathHistory");
            // Only the first exact, case-sensitive match is removed; the break also stops the loop
            // right after the list changes during the foreach.
            foreach (string s in stories)
            {
                if (s == path)
                {
                    stories.Remove(s);
                    break;
                }
            }
            stories.Add(path);
            if (stories.Count > 5)
            {
                stories.RemoveAt(0);
            }
            RegistryHelper.SaveMultyStringValue(stories, "RecoveryPathHistory");

        }


        /// <summary>
        /// Restores the checkbox from its stored 0 or 1 value and attaches the click handler that
        /// saves changes. Above one million selected files the option is forced off and disabled;
        /// that forced value is not saved, because setting IsChecked in code raises no Click.
        /// </summary>
        private void IgnoreStructure_Loaded(object sender, RoutedEventArgs e)
        {
            var checkbox = (System.Windows.Controls.CheckBox)sender;
            checkbox.IsChecked = false;
            int ival = RegistryHelper.GetIntValue(IgnoreStructure.Name, 0);

            checkbox.IsChecked = Convert.ToBoolean(ival);
            checkbox.Click += checkBox_Click;
            if (NortaRo.SessionManager.shared.selectedFiles > 1000000UL)
            {
                IgnoreStructure.ToolTip = strings.Default_aspx.msg3839;
                IgnoreStructure.IsChecked = false;
                IgnoreStructure.IsEnabled = false;
            }

        }
        /// <summary>
        /// Every user click writes the new state at once, under the same key that OK writes.
        /// </summary>
        private void checkBox_Click(object sender, RoutedEventArgs e)
        {
            var checkbox = (CheckBox)sender;
            RegistryHelper.SaveIntValue(Convert.ToInt32(checkbox.IsChecked), checkbox.Name);
        }
    }

}
