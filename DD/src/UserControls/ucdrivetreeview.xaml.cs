/*
 * Shows disks and their child items in a tree list, with column sizing, sorting, and the context
 * menu and buttons that act on the selected disk. Assigning RootNode rebuilds the tree model,
 * expands the nodes whose items are marked expanded, and restores the earlier selection by
 * matching its tag. Expand and collapse events write the new state to each node's disk wrapper,
 * except on the first-expand path controlled by isFirstExpand. The view model is taken from the
 * DataContext when the list loads. It is then used for the sort direction, context-menu checks and
 * several actions. When the tree's context menu opens, the view model gets the first chance to set
 * it up; otherwise ValidateContextMenu sets each item's visibility, enabled state and header from
 * the selected disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.ComponentModel;
using DD.classes;
using DD.Views;
using DD.ViewModels;
using DD.Commands;
using AT.MIN;
using NortaRo;
using static NortaRo.Localizer;

namespace DD.UserControls;
/// <summary>
/// Interaction logic for ucDriveTreeView.xaml
/// </summary>
public partial class ucDriveTreeView : BaseView
{
    /// <summary>
    /// Raised after a column header click has changed the sort and saved the new sort index.
    /// </summary>
    public event EventHandler OnSortChanged;

    /// <summary>
    /// While true and the control is visible, expand events take the first-expand path. That path
    /// does not store the expanded state on the wrapper.
    /// </summary>
    public bool isFirstExpand { get; set; }
    /// <summary>
    /// Backing field for RootNode. It keeps its old value when an assignment is skipped because a
    /// scan is busy.
    /// </summary>
    DiskInfoTreeItem _rootNode;
    /// <summary>
    /// Tag of the node that was selected when RootNode was last assigned. It is used to select the
    /// matching node again after the tree is rebuilt.
    /// </summary>
    object selectedObject;

    /// <summary>
    /// Assigned in lvDriveList_Loaded from the DataContext. It stays null until then, and also when
    /// the DataContext is none of the three start view models.
    /// </summary>
    private BaseViewModel ViewModel { get; set; }

    public ucDriveTreeView()
    {
        InitializeComponent();

        //add handler for TreeList column header 
        lvDriveList.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(Thumb_DragDelta), true);

        lvDriveList.OnExpandNode += OnExpandNode;
        lvDriveList.OnCollapseNode += OnCollapseNode;
        lvDriveList.PreviewMouseRightButtonUp += LvDriveList_PreviewMouseRightButtonUp;
    }

    /// <summary>
    /// Marks the right-button release as handled when no row is selected, so an empty selection
    /// stops further processing of the release. The Ctrl branch only repeats that same test.
    /// </summary>
    private void LvDriveList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        TreeList view = (TreeList)sender;

        if (view.SelectedItem == null)
        {
            e.Handled = true;
        }

        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
        {
            if (view.SelectedItem == null) { e.Handled = true; }
        }
    }

    /// <summary>
    /// Stores the collapse on the node's disk wrapper. This keeps the state outside the tree nodes,
    /// which are created again each time RootNode is assigned.
    /// </summary>
    private void OnCollapseNode(object? sender, EventArgs e)
    {
        var node = sender as TreeNode;
        if (node != null)
        {
            ((DiskInfoTreeItem)node.Tag).DIWrapper.IsExpanded = false;
        }
    }

    /// <summary>
    /// On the first-expand path, only the first child that reports canProtected is looked up,
    /// because the loop breaks after it whether or not it is found. isFirstExpand is cleared only
    /// after a container for that child and its btnProtect button are both found. If any step
    /// returns early or throws, the flag stays set and the next expand tries again. Exceptions on
    /// this path are swallowed. On the other path, the expansion is simply stored on the wrapper.
    /// </summary>
    private void OnExpandNode(object? sender, EventArgs e)
    {
        if (isFirstExpand && this.IsVisible)
        {
            try
            {
                var node = sender as TreeNode;
                if (node != null)
                {
                    // The layout is updated first so that the containers for the newly shown child
                    // rows exist before the scroll and the container lookup below.
                    lvDriveList.UpdateLayout();
                    lvDriveList.ScrollIntoView(node);

                    DiskInfoTreeItem root = (DiskInfoTreeItem)node.Tag;
                    TreeNode child = null;

                    foreach (var treeItem in root.Children)
                    {
                        if (treeItem != null && treeItem.DInfo.canProtected)
                        {
                            child = lvDriveList.FindNode(node, treeItem);
                            if (child == null)
                                break;

                            node = child;
                            break;
                        }
                    }

                    if (child == null)
                        return;

                    // Get the UI element to find header element 
                    var indx = lvDriveList.Items.IndexOf(node);
                    // ContainerFromIndex returns null when the row's container has not been
                    // generated, for example when the row is virtualized off screen. In that case
                    // the flag is kept for a later attempt.
                    var rootObject = lvDriveList.ItemContainerGenerator.ContainerFromIndex(indx);
                    if (rootObject == null)
                    {
                        return;
                    }

                    // Get locate button 
                    var btnProtect = ucBreadCrumbs.TryFindChild<Button>(rootObject, "btnProtect");
                    if (btnProtect == null)
                    {
                        return;
                    }

                    isFirstExpand = false;
                }
            }
            catch (Exception)
            {
            }
        }
        else
        {
            var node = sender as TreeNode;
            if (node != null)
            {
                ((DiskInfoTreeItem)node.Tag).DIWrapper.IsExpanded = true;
            }
        }
    }

    /// <summary>
    /// A new value is ignored while Scanner.shared.isBusy is true, so the tree is not rebuilt
    /// during a scan. Otherwise the selected node's tag is saved before the model is replaced,
    /// because the old TreeNode objects go away with the old model. The node that holds the same
    /// tag is then looked up in the new tree and selected again. It is also set as
    /// PendingFocusNode.
    /// </summary>
    public DiskInfoTreeItem RootNode
    {
        get => _rootNode;
        set
        {
            if (Scanner.shared.isBusy)
                return;

            selectedObject = null;
            if (lvDriveList.SelectedIndex != -1)
            {
                if (lvDriveList.SelectedItem != null)
                {
                    var selectedTreeNode = (TreeNode)lvDriveList.SelectedItem;
                    selectedObject = selectedTreeNode.Tag;
                }
            }

            _rootNode = value;
            lvDriveList.Model = new DriveItemModel(RootNode);
            // Expansion is applied before ReloadTree, so the reload shows the nodes that were
            // already expanded.
            ExpandAll(lvDriveList.Root);
            lvDriveList.ReloadTree();

            if (selectedObject != null)
            {
                var recentNode = lvDriveList.FindNode(lvDriveList.Root, selectedObject);
                if (recentNode != null)
                {
                    lvDriveList.SelectedItem = recentNode;
                    lvDriveList.PendingFocusNode = recentNode;
                }
            }
        }
    }

    /// <summary>
    /// Walks the whole subtree depth-first. A node is expanded only when it is expandable and its
    /// DiskInfoTreeItem reports IsExpanded. Nodes are never collapsed here. Every child returned by
    /// Children is visited, whether or not its parent was expanded.
    /// </summary>
    public void ExpandAll(TreeNode node)
    {
        if (node.IsExpandable)
        {
            if (((DiskInfoTreeItem)node.Tag).IsExpanded)
                lvDriveList.SetIsExpanded(node, true);
        }

        foreach (var child in node.Children)
        {
            ExpandAll(child);
        }
    }

    /// <summary>
    /// Toggles the expansion of the selected node. The event is marked handled first, so the double
    /// click goes no further even when nothing is selected or the node cannot expand.
    /// </summary>
    private void lvDriveList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var tree = (TreeList)sender;
        var node = tree.SelectedNode;
        if (node == null || !node.IsExpandable)
            return;

        tree.SetIsExpanded(node, !node.IsExpanded);
    }

    /// <summary>
    /// Gives column 0 the space the other columns leave over. Their widths are rounded to whole
    /// numbers, then summed, and the scroll bar width plus 18 is added. Example: a list 800 wide,
    /// other columns 300 in total and a scroll bar of 17 give 300+17+18 = 335, so column 0 becomes
    /// 465. The absolute value keeps the result positive when the other columns are too wide, and
    /// the result is never less than 120.
    /// </summary>
    private void lvDriveList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        float visuableWidth = 0;
        if (sender is ListView && lvDriveList.ActualWidth > 0)
        {
            for (var i = 0; i < gvFileList.Columns.Count; i++)
            {
                visuableWidth += Convert.ToInt32(gvFileList.Columns[i].ActualWidth);
            }
            visuableWidth -= Convert.ToInt32(gvFileList.Columns[0].ActualWidth);
            visuableWidth += (float)SystemParameters.VerticalScrollBarWidth + 18;

            double newWidth = Math.Abs(lvDriveList.ActualWidth - visuableWidth);
            if (newWidth < 120)
                newWidth = 120;
            gvFileList.Columns[0].Width = newWidth;
        }
    }

    void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
    {
        var header = e.OriginalSource as GridViewColumnHeader;
        if (header == null)
            return;

        // The returned index is saved to the registry before it is applied, so SetCurrentSort()
        // can restore it when the list is next loaded.
        var i = lvDriveList.GridViewColumnHeaderClick(header, 4);
        RegistryHelper.SaveIntValue(i, "LastDiskSort");

        SetCurrentSort(i, lvDriveList.SortDirection);
        OnSortChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Restores the saved sort column, which defaults to 0. The direction is ascending only when
    /// ViewModel.SortDirection is true; false or null gives descending. ViewModel must already be
    /// assigned, which lvDriveList_Loaded does before calling this.
    /// </summary>
    public void SetCurrentSort()
    {
        int sort = RegistryHelper.GetIntValue("LastDiskSort", 0);
        var sortDir = (ViewModel.SortDirection == true) ? ListSortDirection.Ascending : ListSortDirection.Descending;
        SetCurrentSort(sort, sortDir);
    }
    public void SetCurrentSort(int sort, ListSortDirection direct)
    {
        // Saved indexes from 4 to 7 are folded onto columns 0 to 3. Example: a stored 5 sorts by
        // column 1.
        if (sort > 3) sort -= 4;
        lvDriveList.SetSort(gvFileList, sort);
        lvDriveList.SortDirection = direct;
    }

    /// <summary>
    /// Marks a double click on a column header as handled, so it is not processed any further.
    /// </summary>
    void GridViewColumnHeader_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void GridViewColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e)
    {
    }

    /// <summary>
    /// Keeps the columns filling the visible width (the list width minus the scroll bar and 18)
    /// while a header is dragged. The header's Tag holds the column index.
    /// </summary>
    void Thumb_DragDelta(object sender, RoutedEventArgs e)
    {
        var element = e.OriginalSource as Thumb;

        var evt = e as DragDeltaEventArgs;
        if (evt == null)
            return;

        var header = element.TemplatedParent as GridViewColumnHeader;
        if (header == null)
            return;

        int headerIndex = Convert.ToInt32(header.Tag);
        _ = header.MinWidth;
        double maxWidth = header.MaxWidth;

        double visuableWidth = lvDriveList.ActualWidth - SystemParameters.VerticalScrollBarWidth - 18;
        double headersTotalWidth = 0;

        // When shrinking, column 0 is never narrower than 210. Other columns keep at least their
        // MinWidth when one is set, and 70 otherwise. Any width the columns leave free is then
        // added to ColumnSize.
        if (evt.HorizontalChange < 0)
        {
            if (header.Column.ActualWidth < 210 && headerIndex == 0)
                header.Column.Width = 210;

            if (header.MinWidth > 0)
            {
                if (header.Column.ActualWidth < header.MinWidth && headerIndex > 0) header.Column.Width = header.MinWidth;
            }
            else
            {
                if (header.Column.ActualWidth < 70 && headerIndex > 0) header.Column.Width = 70;
            }


            headersTotalWidth = (lvDriveList.View as GridView).Columns.Sum(i => i.ActualWidth);
            if (visuableWidth - headersTotalWidth > 0)
            {
                ColumnSize.Width += visuableWidth - headersTotalWidth;
            }
        }
        else
        {
            // When growing, diff is how far the columns now exceed the visible width. If taking
            // diff from ColumnSize would leave it under 80, the dragged column gives the space
            // back instead. Otherwise a column wider than a finite MaxWidth is clamped, and in the
            // remaining case ColumnSize shrinks by diff. Example: visible 800, columns 850,
            // ColumnSize 200 gives diff 50 and ColumnSize 150.
            headersTotalWidth = (lvDriveList.View as GridView).Columns.Sum(i => i.ActualWidth);
            double diff = headersTotalWidth - visuableWidth;

            if (ColumnSize.ActualWidth - diff < 80)
            {
                header.Column.Width = header.Column.Width - diff;
            }
            else
            {
                if (!Double.IsInfinity(maxWidth) && header.Column.ActualWidth > maxWidth)
                {
                    header.Column.Width = maxWidth;
                    if (!Double.IsInfinity(maxWidth) && header.Column.ActualWidth > maxWidth)
                    {
                        header.Column.Width = maxWidth;
                        headersTotalWidth = (lvDriveList.View as GridView).Columns.Sum(i => i.ActualWidth);

                        var temp = ColumnSize.Width + (visuableWidth - headersTotalWidth);
                        if (temp < 0)
                        {
                            temp = ColumnSize.Width;
                        }
                        ColumnSize.Width += temp;
                    }
                }
                else
                {
                    ColumnSize.Width -= diff;
                }
            }
        }
    }


    /// <summary>
    /// Sets the placement callback on the combo's template popup only when none is set yet, so a
    /// callback that is already there is never replaced.
    /// </summary>
    void CbOptions_Loaded(object sender, RoutedEventArgs e)
    {
        //get the combo
        var thecombo = (ImageComboBox)sender;

        //and get it's template popup
        Popup popup = (Popup)thecombo.Template.FindName("Popup", thecombo);

        //if we have the popup, attach our custom placement method
        if (popup != null)
        {
            if (popup.CustomPopupPlacementCallback == null)
                popup.CustomPopupPlacementCallback = popupFix;
        }
    }
    /// <summary>
    /// Puts the popup just below the target with its right edge lined up with the target's right
    /// edge. Example: a target 100 wide and a popup 250 wide give X = 100 - 250 = -150 and Y = the
    /// target's height.
    /// </summary>
    private CustomPopupPlacement[] popupFix(Size popupSize, Size targetSize, Point p)
    {
        p.Y = targetSize.Height;
        p.X = popupSize.Width * -1;
        p.X += targetSize.Width;

        return new CustomPopupPlacement[] { new CustomPopupPlacement(p, PopupPrimaryAxis.Horizontal) };
    }

    /// <summary>
    /// Returns an empty string when SessionAgo gives null or empty. ValidateContextMenu uses that
    /// empty result to hide the last-session item.
    /// </summary>
    public string LastSessionCaption(DiskInfoWrapper obj)
    {
        var s = obj.SessionAgo();
        return !String.IsNullOrEmpty(s)
            ? Tools.sprintf(LocalizeString.Invoke("msg0659"), s)
            : string.Empty;
    }

    public void RunSpecificScan(ScanType st)
    {
        Global.Instance.MainCommand.Execute(MainCommands.cmdMain, st);
    }

    /// <summary>
    /// Does nothing when Utils.CheckServiceVailtActivity fails. The flag is flipped before write()
    /// because the write saves the current value. If the write fails, the flag is flipped back so
    /// the in-memory state matches what was saved, and an error is shown. The overlay is set before
    /// ShowDialog, which blocks, and cleared after it closes. The items are refreshed in both cases
    /// so the row templates show the current state.
    /// </summary>
    public void ChangeProtectionState(DiskInfoWrapper data)
    {
        if (!Utils.CheckServiceVailtActivity())
            return;

        //try change state 
        data.VC.isActive = !data.VC.isActive;
        //if writing to VOL failed - show error
        if (!data.VC.write())
        {
            data.VC.isActive = !data.VC.isActive;
            var messageBox = new CustomMessageBoxWindow(DD.Resources.Strings.Default_aspx.msg2981, DD.Resources.Strings.Default_aspx.msg2980, MessageBoxButton.OK, MessageBoxImage.Error, true);
            messageBox.OkButtonText = DD.Resources.Strings.Default_aspx.msgok;
            Global.Instance.OverlayVisible = true;
            messageBox.ShowDialog();
            Global.Instance.OverlayVisible = false;
        }

        //rebuild states 
        lvDriveList.Items.Refresh();
    }
    #region [ - Action buttons - ]
    private void btnProtect_Click(object sender, RoutedEventArgs e)
    {
        // The protect button's Tag holds the tree item of its row.
        var node = (sender as Button).Tag as DiskInfoTreeItem;
        ChangeProtectionState(node.DIWrapper);
    }

    public void SetSelectedItem(DiskInfoWrapper item)
    {
        var node = lvDriveList.FindNode(lvDriveList.Root, item);
        if (node != null)
            lvDriveList.SelectedItem = node;
    }
    /// <summary>
    /// The three view-model types are checked in turn. Whichever matches the DataContext becomes
    /// ViewModel, and only then can the sort be restored from it.
    /// </summary>
    private void lvDriveList_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is StorageStartViewModel)
        {
            ViewModel = (StorageStartViewModel)DataContext;
        }
        if (DataContext is GPRStartViewModel)
        {
            ViewModel = (GPRStartViewModel)DataContext;
        }
        if (DataContext is BackupStartViewModel)
        {
            ViewModel = (BackupStartViewModel)DataContext;
        }
        SetCurrentSort();
    }
    /// <summary>
    /// In the GPR view every menu item goes to MainAction, with a HandledEventArgs that starts
    /// unhandled. Otherwise the item's Tag picks the scan type. cmsCorTestScan starts
    /// stCloneEnScan, and a tag with no case does nothing.
    /// </summary>
    private void miSearchLostData_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is GPRStartViewModel)
        {
            ViewModel.MainAction(sender, new HandledEventArgs(false));
            return;
        }

        var mItem = e.Source as MenuItem;
        if (mItem != null)
        {
            switch (Convert.ToInt32(mItem.Tag))
            {
                case (int)cmiScanTypeCommands.cmsQuickScan:
                    RunSpecificScan(ScanType.stQuickScan);
                    break;
                case (int)cmiScanTypeCommands.cmsCorTestScan:
                    RunSpecificScan(ScanType.stCloneEnScan);
                    break;
                case (int)cmiScanTypeCommands.cmsDeepScan:
                    RunSpecificScan(ScanType.stDeepScan);
                    break;
                case (int)cmiScanTypeCommands.cmsFSCheckAndFix:
                    RunSpecificScan(ScanType.stFSCheckFix);
                    break;
                case (int)cmiScanTypeCommands.cmsFSCheck:
                    RunSpecificScan(ScanType.stFSCheck);
                    break;
                case (int)cmiScanTypeCommands.cmsTSKScan:
                    RunSpecificScan(ScanType.stTSKScan);
                    break;
                case (int)cmiScanTypeCommands.cmsGPR:
                    RunSpecificScan(ScanType.stGPR);
                    break;
            }
        }
    }

    /// <summary>
    /// Runs the load-session command without passing a disk.
    /// </summary>
    private void miLoadLastSession_Click(object sender, RoutedEventArgs e)
    {
        Global.Instance.MainCommand.Execute(MainCommands.cmdLoadSession);
    }

    /// <summary>
    /// Backing up a device is only offered by the storage view model; other view models ignore the
    /// click.
    /// </summary>
    private void miBackup_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is StorageStartViewModel)
        {
            ((StorageStartViewModel)ViewModel).BackupDevice();
        }
    }
    #endregion

    #region [ - Context menu - ]
    /// <summary>
    /// The warning text is chosen from the read-only state before the change is attempted, and it
    /// is shown only when SetReadOnlyDisk reports failure. Exceptions are logged, and their message
    /// is logged only in verbose mode.
    /// </summary>
    private void miReadOnly_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var treeItem = SelectedTreeItem;
            if (treeItem == null || treeItem.DIWrapper == null || treeItem.DIWrapper.dInfo == null)
                return;

            string msg = Tools.sprintf((treeItem.DIWrapper.dInfo.isReadOnly) ? LocalizeString.Invoke("msg0733") : LocalizeString.Invoke("msg0732"), treeItem.Label);
            bool success = Utils.SetReadOnlyDisk(treeItem.DIWrapper);
            if (!success)
            {
                new CustomMessageBoxWindow(msg, DD.Resources.Strings.Default_aspx.msg0731, MessageBoxButton.OK, MessageBoxImage.Warning, true) { OkButtonText = DD.Resources.Strings.Default_aspx.msgok }.ShowDialog();
            }
        }
        catch (Exception ex)
        {
            Logger.Info("error while set disk to readonly/writble ");
            if (Logger.IsVerbose)
                Logger.Info(ex.Message);
        }
    }
    /// <summary>
    /// Uses the same toggle-and-write path as the row's protect button.
    /// </summary>
    private void miProtection_Click(object sender, RoutedEventArgs e)
    {
        var treeItem = SelectedTreeItem;
        if (treeItem == null || treeItem.DIWrapper == null || treeItem.DIWrapper.dInfo == null)
            return;

        ChangeProtectionState(treeItem.DIWrapper);
    }

    /// <summary>
    /// Null when nothing is selected or the selected node has no tag. Any other tag is cast to
    /// DiskInfoTreeItem.
    /// </summary>
    DiskInfoTreeItem SelectedTreeItem
    {
        get
        {
            if (lvDriveList.SelectedItem == null)
                return null;

            var node = (TreeNode)lvDriveList.SelectedItem;
            if (node.Tag == null)
                return null;

            return (DiskInfoTreeItem)node.Tag;
        }
    }
    /// <summary>
    /// Only the storage view model can configure protection; the click does nothing for the others.
    /// </summary>
    private void miConfigProtection_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is StorageStartViewModel)
        {
            ((StorageStartViewModel)ViewModel).ConfigureProtect();
        }
    }
    // Master context menu 
    private void miRefresh_Click(object sender, RoutedEventArgs e)
    {
        // The clicked menu item is passed as the sender, so MainAction can tell which command was
        // chosen.
        ViewModel.MainAction(sender, new HandledEventArgs());
    }
    /// <summary>
    /// Passes the clicked item to MainAction in the same way as Refresh.
    /// </summary>
    private void miConnect_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.MainAction(sender, new HandledEventArgs());
    }

    /// <summary>
    /// The selection is cleared before the disk is detached, so no selected node refers to the disk
    /// being removed.
    /// </summary>
    private void miEject_Click(object sender, RoutedEventArgs e)
    {
        var treeItem = SelectedTreeItem;
        if (treeItem == null || treeItem.DInfo == null || treeItem.DIWrapper.dInfo == null)
            return;

        lvDriveList.SelectedItem = null;
        DisksEnumerator.shared.DetachDisk(treeItem.DInfo);
    }
    #endregion

    /// <summary>
    /// With no context menu, the event is marked handled so nothing opens. The view model gets the
    /// first chance to set up the menu. If it marks the event handled, the local
    /// ValidateContextMenu is skipped. Errors are swallowed and logged only in verbose mode.
    /// </summary>
    private void lvDriveList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (lvDriveList.ContextMenu is null)
        {
            e.Handled = true;
            return;
        }

        try
        {
            var treeItem = SelectedTreeItem;
            if (treeItem == null || treeItem.DIWrapper == null || treeItem.DIWrapper.dInfo == null)
                return;

            var di = treeItem.DIWrapper;

            var he = new HandledEventArgs();
            ViewModel.ValidateContextMenu(lvDriveList.ContextMenu, di, he);
            if (he.Handled == true)
                return;

            ValidateContextMenu(lvDriveList.ContextMenu, di);

        }
        catch (Exception ex)
        {
            if (Logger.IsVerbose)
                Logger.Info("ContextMenuOpening: {0}", ex.Message);
        }
    }
    /// <summary>
    /// The item's Tag is offset by 100 from its ScanType value. Example: Tag 102 maps to ScanType
    /// 2. This only ever makes an item visible, so the caller collapses it first.
    /// </summary>
    private void ValidateScanMethod(MenuItem mItem, List<ScanType> st)
    {
        var i = (ScanType)(Convert.ToInt32(mItem.Tag) - 100);
        if (st.Contains(i))
            mItem.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The SSH sub-items start visible unless the disk is an SSH disk. The top-level items are then
    /// set one by one in menu order, and that order matters. Several cases change the same SSH
    /// sub-items and the DSPI item, so the last item processed decides their state. cmsSeparator4
    /// also reads the visibility that the last-session case has already set. Inside the switch,
    /// continue and break both move on to the next item.
    /// </summary>
    private void ValidateContextMenu(ContextMenu menu, DiskInfoWrapper obj)
    {
        bool isGprOpen = (ViewModel is GPRStartViewModel);
        var st = obj.dInfo.availableScanMethods();
        var availableMethods = (st == null) ? null : st.ToList();
        bool isSSHDisk = obj.dInfo.isSSH;
        var sshVis = (isSSHDisk) ? Visibility.Collapsed : Visibility.Visible;

        menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSH).Visibility = sshVis;
        menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSHAdv).Visibility = sshVis;
        menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSHSimple).Visibility = sshVis;
        if (availableMethods == null)
            menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSH).Visibility = Visibility.Collapsed;

        foreach (var it in menu.Items)
        {
            var mItem = it as MenuItem;
            if (mItem != null)
            {
                switch (Convert.ToInt32(mItem.Tag))
                {
                    // These three items are left exactly as they are.
                    case (int)cmiBaseMenuCommands.cmsLostData:
                        continue;
                    case (int)cmiScanTypeCommands.cmsGetRAW:
                        continue;
                    case (int)cmiScanTypeCommands.cmsCloneEnScan:
                        continue;
                    case (int)cmiBaseMenuCommands.cmsSeparator:
                        // Disabled while the disk's BitLocker state is Locked, and enabled again
                        // otherwise.
                        mItem.IsEnabled = true;
                        if (obj.BitLocker == BitLockerState.Locked)
                        {
                            mItem.IsEnabled = false;
                        }
                        break;
                    case (int)cmiBaseMenuCommands.cmsSeparator1:
                        if (isGprOpen)
                        {
                            mItem.Visibility = Visibility.Collapsed;
                            continue;
                        }
                        // The header switches between the two protection captions using
                        // IsProtected, and the item is enabled only when the disk can be
                        // protected.
                        mItem.Visibility = sshVis;
                        mItem.IsEnabled = obj.CanProtected;
                        mItem.Header = (obj.IsProtected) ? DD.Resources.Strings.Default_aspx.msg0850 : DD.Resources.Strings.Default_aspx.msg0849;
                        break;
                    case (int)cmiBaseMenuCommands.cmsSeparator2:
                        mItem.Header = obj.Label;
                        mItem.IsEnabled = false;
                        break;
                    case (int)cmiBaseMenuCommands.cmsSeparator3:
                        if (isGprOpen)
                        {
                            mItem.Visibility = Visibility.Collapsed;
                            continue;
                        }
                        mItem.IsEnabled = obj.CanProtected;
                        mItem.Visibility = sshVis;
                        break;
                    case (int)cmiBaseMenuCommands.cmsLabel:
                        // Enabled for mounted images, or when the disk's extraInfo has a removable
                        // flag set to true. Hidden for SSH disks and volume images. NAS disks get
                        // their own caption and always show the simple SSH sub-item.
                        mItem.IsEnabled = (obj.GroupOrder == DiskTypeGroup.DTGMountedImages
                                          || (obj.dInfo.extraInfo.ContainsKey("ExtraInfoIsRemovableKey") && (bool)obj.dInfo.extraInfo["ExtraInfoIsRemovableKey"]));

                        if (isSSHDisk || obj.dInfo.diskType == DiskType.dtVolumeImage)
                        {
                            mItem.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            mItem.Visibility = Visibility.Visible;
                        }

                        if (obj.dInfo.diskType == DiskType.dtNAS)
                        {
                            mItem.Header = DD.Resources.Strings.Default_aspx.msg3838;
                            mItem.Visibility = (obj.dInfo.diskType == DiskType.dtAPFS) ? Visibility.Collapsed : Visibility.Visible;
                            menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSHSimple).Visibility = Visibility.Visible;
                        }
                        else
                        {
                            mItem.Header = DD.Resources.Strings.Default_aspx.msg0884;
                        }
                        break;

                    case (int)cmiBaseMenuCommands.cmsLastSession:
                        // The item is hidden when there is no last-session text. Otherwise its
                        // header shows the formatted caption.
                        if (isGprOpen)
                        {
                            menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSH).Visibility = Visibility.Collapsed;
                        }
                        var lsStr = LastSessionCaption(obj);
                        if (String.IsNullOrEmpty(lsStr))
                        {
                            mItem.Visibility = Visibility.Collapsed;
                            continue;
                        }
                        mItem.Visibility = Visibility.Visible;
                        mItem.Header = lsStr;
                        mItem.IsEnabled = true;
                        break;
                    case (int)cmiBaseMenuCommands.cmsSeparator4:
                        if (isGprOpen)
                        {
                            mItem.Visibility = Visibility.Collapsed;
                            continue;
                        }
                        // This changes the local sshVis. Any item after this one in the loop that
                        // reads sshVis gets the collapsed value. When SSH is collapsed and the
                        // last-session item is not visible, only the advanced SSH sub-item is
                        // hidden. Otherwise both the SSH item and the advanced SSH item are shown.
                        if (obj.IsMounted)
                            sshVis = Visibility.Collapsed;
                        mItem.IsEnabled = true;
                        mItem.IsEnabled = !(obj.GroupOrder == DiskTypeGroup.DTGIOS);
                        if (BaseDiskListView.diskMask(obj.dInfo) == BaseDiskListView.NAS_MASK || obj.DiskType == DiskType.dtVolumeImage
                            || BaseDiskListView.diskMask(obj.dInfo) == BaseDiskListView.APFS_MASK)
                        {
                            sshVis = Visibility.Collapsed;
                        }
                        if (sshVis == Visibility.Collapsed && menu.MenuItemWithTag((int)cmiBaseMenuCommands.cmsLastSession).Visibility != Visibility.Visible)
                        {
                            menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSHAdv).Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSH).Visibility = Visibility.Visible;
                            menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSHAdv).Visibility = Visibility.Visible;
                        }

                        mItem.Visibility = sshVis;
                        break;
                    case (int)cmiBaseMenuCommands.cmsSetReadOnly:
                        if (isGprOpen)
                        {
                            mItem.Visibility = Visibility.Collapsed;
                            continue;
                        }

                        // Shown only when the disk can be made read-only. The header then offers
                        // the opposite of the current state.
                        if (obj.dInfo.canMakeReadOnly)
                        {
                            mItem.Visibility = Visibility.Visible;
                            if (obj.IsReadOnly)
                                mItem.Header = DD.Resources.Strings.Default_aspx.msg0684;
                            else
                                mItem.Header = DD.Resources.Strings.Default_aspx.msg0683;
                        }
                        else
                        {
                            mItem.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case (int)cmiHexSubCommands.cmsHexView:
                        // Hidden only when hasTSKFS is false. In the GPR view it also hides the
                        // simple SSH sub-item.
                        mItem.Visibility = (obj.dInfo.hasTSKFS == false) ? Visibility.Collapsed : Visibility.Visible;
                        if (isGprOpen)
                        {
                            menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSHSimple).Visibility = Visibility.Collapsed;
                        }
                        break;
                    case (int)cmiBaseMenuCommands.cmsDSPI:
                        // Shown only for NAS disks, which also show the simple SSH sub-item.
                        if (obj.dInfo.diskType == DiskType.dtNAS)
                        {
                            menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSHSimple).Visibility = Visibility.Visible;
                            mItem.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            mItem.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case (int)cmiBaseMenuCommands.cmsAPFSMAin:
                        // Shown for volume images and APFS disks, which also show the simple SSH
                        // sub-item.
                        if (obj.dInfo.diskType == DiskType.dtVolumeImage || obj.dInfo.diskType == DiskType.dtAPFS)
                        {
                            menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSHSimple).Visibility = Visibility.Visible;
                            mItem.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            mItem.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case (int)cmiScanTypeCommands.cmsQuickScan:
                    case (int)cmiScanTypeCommands.cmsDeepScan:
                    case (int)cmiScanTypeCommands.cmsFSCheckAndFix:
                    case (int)cmiScanTypeCommands.cmsFSCheck:
                    case (int)cmiScanTypeCommands.cmsTSKScan:
                    case (int)cmiScanTypeCommands.cmsGPR:
                    case (int)cmiScanTypeCommands.cmsCorTestScan:
                        // In the GPR view only cmsCorTestScan stays visible, with a GPR-specific
                        // caption. Elsewhere each scan item is collapsed and then shown if its
                        // method is available, unless BitLocker is Locked. The DSPI and SSH items
                        // are reset for every scan item, so the last one processed decides them.
                        // The GPR item follows IsGPRAvailable, and when no methods are available
                        // it shows DSPI and SSH again.
                        if (Convert.ToInt32(mItem.Tag) == Convert.ToInt32(cmiScanTypeCommands.cmsCorTestScan))
                        {
                            mItem.Header = (isGprOpen ? DD.Resources.Strings.Default_aspx.msg2706 : DD.Resources.Strings.Default_aspx.msg0660);
                        }
                        if (isGprOpen)
                        {
                            mItem.Visibility = Convert.ToInt32(mItem.Tag) == Convert.ToInt32(cmiScanTypeCommands.cmsCorTestScan) ? Visibility.Visible : Visibility.Collapsed;
                        }
                        else
                        {
                            mItem.Visibility = Visibility.Collapsed;

                            bool willProtected = obj.BitLocker != BitLockerState.Locked;
                            bool typeDiskIsFindable = false;
                            if (availableMethods != null && willProtected)
                            {
                                ValidateScanMethod(mItem, availableMethods);
                                menu.MenuItemWithTag((int)cmiBaseMenuCommands.cmsDSPI).Visibility = Visibility.Visible;
                                menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSH).Visibility = Visibility.Visible;
                                typeDiskIsFindable = true;
                            }
                            else
                            {
                                menu.MenuItemWithTag((int)cmiBaseMenuCommands.cmsDSPI).Visibility = Visibility.Collapsed;
                                menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSH).Visibility = Visibility.Collapsed;
                                typeDiskIsFindable = false;
                            }
                            if (Convert.ToInt32(mItem.Tag) == Convert.ToInt32(cmiScanTypeCommands.cmsGPR))
                            {
                                mItem.Visibility = (obj.IsGPRAvailable) ? Visibility.Visible : Visibility.Collapsed;
                                if (!typeDiskIsFindable && mItem.Visibility == Visibility.Visible)
                                {
                                    menu.MenuItemWithTag((int)cmiBaseMenuCommands.cmsDSPI).Visibility = Visibility.Visible;
                                    menu.MenuItemWithTag((int)cmiSubScanCommands.cmsScanAsSSH).Visibility = Visibility.Visible;
                                }
                            }
                        }
                        break;
                }
            }
        }
    }
    private void Button_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
    }

    /// <summary>
    /// Always selects the first row and builds the menu for it, whatever was selected before. It
    /// then opens the button's menu below the button. Example: a button 40 wide and a menu 200 wide
    /// give X = 40 - 200 + 20 = -140.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        lvDriveList.SelectedIndex = 0;
        var treeItem = SelectedTreeItem;
        if (treeItem == null || treeItem.DIWrapper == null) return;

        var di = treeItem.DIWrapper;
        var b = (Button)sender;

        ValidateContextMenu(b.ContextMenu, di);

        b.ContextMenu.Placement = PlacementMode.Custom;
        b.ContextMenu.PlacementTarget = b;
        b.ContextMenu.CustomPopupPlacementCallback = new CustomPopupPlacementCallback(
            (popupSize, targetSize, offset) =>
            {
                return new[]
                {
            new CustomPopupPlacement()
            {
                Point = new Point(targetSize.Width - popupSize.Width + targetSize.Width / 2,
                    targetSize.Height)
            }
                };
            }
        );
        b.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Attaches the same popup placement as CbOptions_Loaded, and only when the popup has no
    /// callback yet.
    /// </summary>
    private void ComboBox_MouseEnter(object sender, MouseEventArgs e)
    {
        //get the combo
        var thecombo = (ComboBox)sender;

        //and get it's template popup
        Popup popup = (Popup)thecombo.Template.FindName("Popup", thecombo);

        //if we have the popup, attach our custom placement method
        if (popup != null)
        {
            if (popup.CustomPopupPlacementCallback == null)
                popup.CustomPopupPlacementCallback = popupFix;
        }
    }

    /// <summary>
    /// Swallows right-button presses on column headers so they are not processed any further.
    /// </summary>
    private void GridViewColumnHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// The storage view model mounts the image itself, the GPR view runs the attach menu command,
    /// and any other view model does nothing.
    /// </summary>
    private void btnMountImage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is StorageStartViewModel)
        {
            ((StorageStartViewModel)ViewModel).MountImage();
        }
        else if (ViewModel is GPRStartViewModel)
        {
            Global.Instance.MainCommand.Execute(MainMenuCommands.mmAttach);
        }
    }

    /// <summary>
    /// Does nothing unless the selected disk reports a TSK file system. The label is logged before
    /// the hex view opens.
    /// </summary>
    private void miShowHexView_Click(object sender, RoutedEventArgs e)
    {
        var treeItem = SelectedTreeItem;
        if (treeItem == null || treeItem.DIWrapper == null ||
           treeItem.DIWrapper.dInfo.hasTSKFS == false)
        {
            return;
        }
        var di = treeItem.DIWrapper;
        Logger.Info("Show hex view for: {0}", di.Label);
        Utils.ShowHexView(di);
    }
}
