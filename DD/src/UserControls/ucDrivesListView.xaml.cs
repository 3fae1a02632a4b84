/*
 * Shows the available disks in two views, a flat list grouped by GroupNames (lvDrives) and a
 * hierarchical tree (tvDiskList), both fed from the application's DisksList. ReloadData refreshes
 * the list view, rebuilds the tree, hides the tips panel and retrieval progress, and shows an
 * empty placeholder. The tree is rebuilt from parentless disks downward, skipping hidden and
 * unknown-type disks, with each level sorted by the order stored under LastDiskSort. One context
 * menu serves both views: it is set up for the current selection when it opens, and its click
 * handlers pass that selection to the main window, the tree control or DisksEnumerator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using AT.MIN;
using DD.classes;
using NortaRo;
using DD.Resources.Strings;

namespace DD.UserControls
{
    /// <summary>
    /// Lógica de interacción para ucDrivesListView.xaml
    /// </summary>
    public partial class ucDrivesListView : UserControl
    {
        /// <summary>
        /// Invisible root node whose Childrens are the top-level disks; ReloadTreeView replaces it
        /// with a new instance instead of clearing it.
        /// </summary>
        DiskInfoTreeItem RootItem = new DiskInfoTreeItem();

        public ucDrivesListView()
        {
            InitializeComponent();
            // Sort reads the order from the registry only while the tree is built, so a sort
            // change must rebuild the whole tree to take effect.
            tvDiskList.OnSortChanged += Sort_Changed;
        }

        private void Sort_Changed(object sender, EventArgs e)
        {
            ReloadTreeView();
        }

        private void ReloadTreeView()
        {
            // Without an application or disk list the method returns early and the tree keeps its
            // previous RootNode.
            if (Application.Current == null || (Application.Current as App).DisksList == null)
                return;

            RootItem = new DiskInfoTreeItem();
            foreach (DiskInfoWrapper d in (Application.Current as App).DisksList)
            {
                // Runs for every disk in the list, although only parentless ones become top-level
                // nodes; nested nodes get fresh wrappers in AddChildren.
                d.VC = d.dInfo.vaultConf;

                // Only disks without parents start a branch, and their descendants come in through
                // recursion; this keeps a child disk that also appears in DisksList from showing
                // up again at top level.
                if (d.dInfo.allParents.Count() == 0)
                {
                    AddChildren(d, RootItem);
                }
            }
            // Any exception from sorting or assigning the root is swallowed, and the tree control
            // then keeps whatever RootNode it had.
            try
            {
                // Orders only the top level, because AddChildren has already sorted every inner
                // node's children.
                Sort(RootItem);
                tvDiskList.RootNode = RootItem;
                tvDiskList.UpdateLayout();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the tree depth-first by making a node for d, appending it to parent, and then
        /// recursing into each child disk wrapped in a new DiskInfoWrapper; when a child is
        /// skipped, its whole subtree is skipped too.
        /// </summary>
        void AddChildren(DiskInfoWrapper d, DiskInfoTreeItem parent)
        {
            DiskInfoTreeItem di = new DiskInfoTreeItem(d);
            parent.Childrens.Add(di);

            bool showHidden = false;
            // Hidden devices appear only when the registry value is exactly 1, and any other value
            // hides them; the value is read again for every node.
            if (RegistryHelper.GetIntValue("ShowHiddenDevices", 0) == 1)
                showHidden = true;

            if (d.dInfo.allChildren.Count() > 0)
            {
                for ( int i = 0; i< d.dInfo.allChildren.Count(); i++ )
                {
                    DiskInfo chd = d.dInfo.allChildren[i];
                    DiskInfoWrapper w = new DiskInfoWrapper(chd);
                    if (w.IsHidden && !showHidden)
                        continue;
                    // Disks of type Unknow are always left out, whatever the hidden setting is.
                    if (chd.diskType == DiskType.Unknow)
                        continue;
                    AddChildren(w, di);
                }
                // Leaf nodes skip sorting; each parent is sorted once all of its children are
                // added.
                Sort(di);
            }
        }

        /// <summary>
        /// Reads LastDiskSort on every call, so each level uses the stored setting, and a value
        /// that matches no case leaves insertion order; size compares numerically, while the other
        /// keys use string CompareTo, and List.Sort is unstable, so equal keys may swap.
        /// </summary>
        void Sort(DiskInfoTreeItem item)
        {
            int sort = RegistryHelper.GetIntValue("LastDiskSort", 0);
            switch (sort)
            {
                case (int) SortSettings.ByNameAsc:
                    // Descending cases below swap x and y in the same comparison rather than
                    // negating it.
                    item.Childrens.Sort((x, y) => x.SortString.CompareTo(y.SortString));
                    break;

                case (int) SortSettings.ByNameDesc:
                    item.Childrens.Sort((x, y) => y.SortString.CompareTo(x.SortString));
                    break;

                case (int) SortSettings.ByTypeAsc:
                    item.Childrens.Sort((x, y) => x.GroupName.CompareTo(y.GroupName));
                    break;

                case (int) SortSettings.ByTypeDesc:
                    item.Childrens.Sort((x, y) => y.GroupName.CompareTo(x.GroupName));
                    break;

                case (int) SortSettings.ByFilesystemAsc:
                    item.Childrens.Sort((x, y) => x.FileSystemString.CompareTo(y.FileSystemString));
                    break;

                case (int)SortSettings.ByFilesystemDesc:
                    item.Childrens.Sort((x, y) => y.FileSystemString.CompareTo(x.FileSystemString));
                    break;

                case (int) SortSettings.BySizeAsc:
                    item.Childrens.Sort((x, y) => x.DInfo.size.CompareTo(y.DInfo.size));
                    break;

                case (int) SortSettings.BySizeDesc:
                    item.Childrens.Sort((x, y) => y.DInfo.size.CompareTo(x.DInfo.size));
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Runs its steps in a fixed order: refresh the grouped list view, rebuild the tree, update
        /// the tips and progress panels, and finally decide on the placeholder; any exception only
        /// has its message written to the console.
        /// </summary>
        public void ReloadData()
        {
            try
            {
                // Returns early until SetItemsSource has given lvDrives a source.
                if (Application.Current == null || lvDrives == null || lvDrives.ItemsSource == null)
                    return;

                CollectionViewSource.GetDefaultView(lvDrives.ItemsSource).Refresh();

                ReloadTreeView();
                // Tips are only ever hidden here and are never made visible again.
                if ((Application.Current as App).DisksList.Count() > 0)
                    DiskListTips.Visibility = Visibility.Hidden;

                // The progress panel is closed only once it is showing and retrieval has finished;
                // while disks are still being retrieved it stays.
                if ((Application.Current as App).MainWnd.panRetrieveProgress.IsVisible && !(Application.Current as App).IsRetrievingDisks)
                {
                    DiskListTips.Visibility = Visibility.Hidden;

                    (Application.Current as App).MainWnd.VisibilityRetrivingProgress(false);
                }

                // Comes last so it sees the Items count after the refresh.
                ShowEmptyPlaceHolderIfNeed();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Matches by comparing dInfo with ==; when nothing matches, FindIndex returns -1, which
        /// clears the selection, and ItemsSource has to be a List&lt;DiskInfoWrapper&gt; for the
        /// cast to work.
        /// </summary>
        public void SetSelectedItem(DiskInfoWrapper item)
        {
            var index = (lvDrives.ItemsSource as List<DiskInfoWrapper>).FindIndex(x => x.dInfo == item.dInfo);
            lvDrives.SelectedIndex = index;
        }

        /// <summary>
        /// Checks the list view first; returns null when neither view is visible or nothing is
        /// selected.
        /// </summary>
        public DiskInfoWrapper SelectedItem()
        {
            if (lvDrives.IsVisible)
                return (lvDrives.SelectedItem as DiskInfoWrapper);
            else if (tvDiskList.IsVisible)
                return tvDiskList.SelectedItem();

            return null;
        }

        /// <summary>
        /// Each call adds another group description to the default view of the new source.
        /// </summary>
        public void SetItemsSource(List<DiskInfoWrapper> data)
        {
            lvDrives.ItemsSource = data;

            var vw = CollectionViewSource.GetDefaultView(lvDrives.ItemsSource);
            PropertyGroupDescription groupDescription = new PropertyGroupDescription("GroupNames");
            vw.GroupDescriptions.Add(groupDescription);
        }

        private void btnAttach_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current as App).MainWnd.MenuMountImage_Click(sender, e);
        }

        private void lvDrives_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Depth-first search that returns the first descendant whose runtime type is exactly T
        /// (subclasses do not match), or null when none is found.
        /// </summary>
        public T GetChild<T>(DependencyObject obj) where T : DependencyObject
        {
            DependencyObject foundChild = null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                foundChild = VisualTreeHelper.GetChild(obj, i);
                if (foundChild != null)
                    if (foundChild.GetType() == typeof(T))
                        break;
                    else if (foundChild != null)
                    {
                        foundChild = GetChild<T>(foundChild);
                        if (foundChild != null)
                            if (foundChild.GetType() == typeof(T))
                                break;
                    }
            }
            return foundChild as T;
        }

        /// <summary>
        /// Does nothing while the list view is hidden or disks are still being retrieved, leaving
        /// the placeholder as it was.
        /// </summary>
        public void ShowEmptyPlaceHolderIfNeed()
        {
            if (lvDrives.IsVisible && !(Application.Current as App).IsRetrievingDisks)
            {
                int count = lvDrives.Items.Count;

                if (count == 0)
                    ShowEmptyPlaceHolder(true);
                else
                    ShowEmptyPlaceHolder(false);
            }
        }

        public void ShowEmptyPlaceHolder(bool show)
        {
            if (show)
                panEmptyPlaceHolder.Visibility = Visibility.Visible;
            else
                panEmptyPlaceHolder.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Hides the placeholder and selects the first entry of the main window's container combo
        /// box.
        /// </summary>
        private void PanEmptyPlaceHolder_Click(object sender, RoutedEventArgs e)
        {
            panEmptyPlaceHolder.Visibility = Visibility.Hidden;
            (Application.Current as App).MainWnd.cbContainers.SelectedIndex = 0;
        }

        /// <summary>
        /// Marking the event handled cancels the menu when there is no selection, so the click
        /// handlers below run with a selected item; every menu entry must be a MenuItem for the
        /// cast, and tags that match no case are left unchanged.
        /// </summary>
        private void DiskListMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            DiskInfoWrapper item = SelectedItem();

            if (item == null)
            {
                e.Handled = true;
                return;
            }

            ContextMenu menu = null;

            if (sender == tvDiskList)
                menu = tvDiskList.ContextMenu;
            else
                menu = lvDrives.ContextMenu;

            if (menu == null)
                return;

            for (int i = 0; i < menu.Items.Count; i++)
            {
                MenuItem mnuItem = (MenuItem)menu.Items[i];
                int tag = Convert.ToInt32(mnuItem.Tag);

                switch (tag)
                {
                    case 0:
                        // Tag 0 is a disabled caption showing the disk's label.
                        mnuItem.Header = item.Label;
                        mnuItem.IsEnabled = false;
                        break;

                    case 1: //Close container
                        mnuItem.IsEnabled = true;

                        // Disabled while a session is loading or when BitLocker reports the volume
                        // as locked.
                        if (((Application.Current as App).MainWnd.isSessionLoading) || (item.BitLocker == BitLockerState.Locked))
                            mnuItem.IsEnabled = false;
                        break;

                    case 2: //Load last session
                        mnuItem.Visibility = Visibility.Visible;                      
						String ago = item.SessionAgo();
                        // An empty SessionAgo result gives an empty header and collapses the
                        // entry; otherwise the text is fitted into localized message msg0659.
                        if (ago.Length == 0)
                            ago = "";
                        else
                            ago = Tools.sprintf(Localizer.LocalizeString.Invoke("msg0659"), ago);

                        if (ago.Length == 0 )
                            mnuItem.Visibility = Visibility.Collapsed;

                        mnuItem.Header = ago;
                        mnuItem.IsEnabled = true;

                        if ((Application.Current as App).MainWnd.isSessionLoading)
                            mnuItem.IsEnabled = false;
                        break;

                    case 3: //Backup
                        mnuItem.Visibility = Visibility.Visible;
                        mnuItem.IsEnabled = true;
                        if ((Application.Current as App).MainWnd.isSessionLoading)
                            mnuItem.IsEnabled = false;
                        // Backup is hidden for mounted disks, but its enabled state still follows
                        // session loading.
                        if (item.IsMounted)
                            mnuItem.Visibility = Visibility.Collapsed;

                        mnuItem.IsEnabled = true;
                        if ((Application.Current as App).MainWnd.isSessionLoading)
                            mnuItem.IsEnabled = false;
                        break;

                    case 4: //Set *Read only*
                        // Offered only for containers, and the header switches between two
                        // localized texts according to the current read-only state, so the same
                        // entry works as a toggle.
                        if ((int)item.GroupOrder == (int)DiskInfoWrapper.TreeOrder.Container)
                        {
                            mnuItem.Visibility = Visibility.Visible;
                            if (item.IsReadOnly)
                                mnuItem.Header = Tools.sprintf(Localizer.LocalizeString.Invoke("msg3051"));
                            else
                                mnuItem.Header = Tools.sprintf(Localizer.LocalizeString.Invoke("msg3050"));
                        }
                        else
                            mnuItem.Visibility = Visibility.Collapsed;
                        break;

                    case 5: //Set *Protected*
                        mnuItem.IsEnabled = item.CanProtected;
                        if (item.IsProtected)
                            mnuItem.Header = Default_aspx.msg0850;
                        else
                            mnuItem.Header = Default_aspx.msg0849;
                        // A disabled protection entry is also shown unchecked.
                        if (!mnuItem.IsEnabled)
                            mnuItem.IsChecked = false;
                        break;

                    case 6: //Configure *Protected*
                        mnuItem.IsEnabled = item.CanProtected;
                        break;

                    case 8:
                        // Tag 8 is enabled only for disks in the System group.
                        mnuItem.IsEnabled = (int)item.GroupOrder == (int)DiskInfoWrapper.TreeOrder.System;
                        break;

                    default:
                        break;
                }
            }
        }

        private void miSearchLostData_Click(object sender, RoutedEventArgs e)
        {
            DiskInfoWrapper item = SelectedItem();
            tvDiskList.SearchLostData(item);
        }

        private void miLoadLastSession_Click(object sender, RoutedEventArgs e)
        {
            DiskInfoWrapper item = SelectedItem();
            (Application.Current as App).MainWnd.LoadSession(item);
        }

        private void miBackup_Click(object sender, RoutedEventArgs e)
        {
            DiskInfoWrapper item = SelectedItem();
            (Application.Current as App).MainWnd.BackupDisk(item);
        }

        private void miReadOnly_Click(object sender, RoutedEventArgs e)
        {
            DiskInfoWrapper item = SelectedItem();
            (Application.Current as App).MainWnd.SetReadOnlyDisk(item);
        }

        private void miProtection_Click(object sender, RoutedEventArgs e)
        {
            DiskInfoWrapper item = SelectedItem();
            tvDiskList.ChangeProtectionState(item);
        }

        private void miConfigProtection_Click(object sender, RoutedEventArgs e)
        {
            DiskInfoWrapper item = SelectedItem();
            tvDiskList.ShowProtectionConfigure(item);
        }

        private void miEject_Click(object sender, RoutedEventArgs e)
        {
            DiskInfoWrapper item = SelectedItem();
            // Detaches through the shared DisksEnumerator using the disk info of the current
            // selection.
            DisksEnumerator.shared.DetachDisk(item.dInfo);
        }

        private void tvDiskList_Loaded(object sender, RoutedEventArgs e)
        {
            // The tree's inner list gets the very same ContextMenu instance as lvDrives, so for
            // events from this list the else branch in DiskListMenu_ContextMenuOpening still finds
            // the right menu even though the sender is not tvDiskList.
            tvDiskList.lvDriveList.ContextMenu = lvDrives.ContextMenu;
            tvDiskList.lvDriveList.ContextMenuOpening += DiskListMenu_ContextMenuOpening;
        }
    }
}
