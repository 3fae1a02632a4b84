/*
 * Code-behind for a drive tree list. Assigning RootNode wraps the item tree in a DriveItemModel,
 * re-expands items flagged as expanded, reloads the rows and reselects the previously selected
 * item; expand and collapse events write the state back to each item's DIWrapper. Column drags and
 * resizes keep the first column filling the width and let ColumnSize absorb slack, and header
 * clicks store the sort through RegistryHelper under "LastDiskSort". The context menu is rebuilt
 * per disk by toggling items found by tag, after the view model gets a first pass. ViewModel comes
 * from DataContext when the list loads, and the sort restore and menu handlers read it.
 */
using DD.classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using AT.MIN;
using static NortaRo.Localizer;
using NortaRo;
using DD.Resources;
using NortaRo.Resources;
using DD.Views;
using DD.Commands;
using System.Windows.Input;
using System.IO;
using ShlObj;

namespace DD.UserControls
{
    /// <summary>
    /// Interaction logic for ucDriveTreeView.xaml
    /// </summary>
    public partial class ucDriveTreeView : DD.Views.BaseView
    {
        /// <summary>
        /// Tags of the three separator items in the context menu, looked up with
        /// Utils.MenuItemWithTag and shown or hidden in ValidateContextMenu.
        /// </summary>
        private const int ScanGroupSeparatorTag = 11;
        private const int SessionGroupSeparatorTag = 12;
        private const int HexGroupSeparatorTag = 13;

        private DiskInfoTreeItem _rootNode;
        /// <summary>
        /// Tag of the row selected before a RootNode assignment, kept so the same item can be
        /// reselected after the tree is rebuilt.
        /// </summary>
        private object selectedObject;

		/// <summary>
		/// Raised after a header click has applied and stored a new sort.
		/// </summary>
		public event System.EventHandler OnSortChanged;
		public ucDriveTreeView()
        {
            InitializeComponent();
			// Passing true registers for handled events too, so drags on column header thumbs
			// reach Thumb_DragDelta even after the header has handled them.
			lvDriveList.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(Thumb_DragDelta), true);
            lvDriveList.OnExpandNode += OnExpandNode;
            lvDriveList.OnCollapseNode += OnCollapseNode;
            lvDriveList.PreviewMouseRightButtonUp += LvDriveList_PreviewMouseRightButtonUp;
        }

        /// <summary>
        /// When no row is selected the right-button release is marked handled, so a right click on
        /// empty space goes no further. The Ctrl branch checks the same condition and sets the same
        /// flag.
        /// </summary>
        private void LvDriveList_PreviewMouseRightButtonUp(
            object sender,
            MouseButtonEventArgs e)
        {
            TreeList _list = (TreeList)sender;
            if (_list.SelectedItem == null)
            {
                e.Handled = true;
            }

            if (Keyboard.IsKeyDown(Key.LeftCtrl) ||
                Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (_list.SelectedItem == null)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Records the collapse on the item's DIWrapper so the wrapper keeps the node's expanded
        /// state.
        /// </summary>
        private void OnCollapseNode(object sender, EventArgs e)
        {
            TreeNode node = (TreeNode)sender;
            if (node != null)
            {
                DiskInfoTreeItem dnode = (DiskInfoTreeItem)node.Tag;
                dnode.DIWrapper.IsExpanded = false;
            }
        }

        /// <summary>
        /// While true and the view is visible, expand events take the scroll-and-find branch in
        /// OnExpandNode instead of recording IsExpanded.
        /// </summary>
        public bool isFirstExpand { get; set; }

        DD.ViewModels.BaseViewModel ViewModel { get; set; }

        /// <summary>
        /// On a first expand, scrolls the node into view and looks for the row of its first child
        /// whose DInfo.canProtected is set, then for that row's btnProtect button. isFirstExpand is
        /// cleared only once the button is found, so later expands retry until it is. This branch
        /// does not set DIWrapper.IsExpanded, and any exception in it is ignored.
        /// </summary>
        private void OnExpandNode(object sender, EventArgs e)
        {
            if (isFirstExpand && IsVisible)
            {
                try
                {
                    TreeNode node = (TreeNode)sender;
                    if (node != null)
                    {
                        // Lays out the list before the container lookup below, so rows for the
                        // newly expanded children can exist when ContainerFromIndex is asked for
                        // them.
                        lvDriveList.UpdateLayout();
                        lvDriveList.ScrollIntoView(node);
                        DiskInfoTreeItem parentNode = (DiskInfoTreeItem)node.Tag;
                        TreeNode findNode = null;
                        // Only the first child with canProtected is tried; the loop breaks after
                        // it whether or not its node was found.
                        foreach (DiskInfoTreeItem node1 in parentNode.Children)
                        {
                            if (node1 != null && node1.DInfo.canProtected)
                            {
                                findNode = lvDriveList.FindNode(node, node1);
                                if (findNode != null)
                                {
                                    node = findNode;
                                }
                                break;
                            }
                        }
                        if (findNode == null)
                        {
                            return;
                        }
                        // Position of the found child in the flat row list; a null container (row
                        // not generated) leaves isFirstExpand set for the next expand.
                        int index = lvDriveList.Items.IndexOf(node);
                        UIElement element = (UIElement)lvDriveList.ItemContainerGenerator.ContainerFromIndex(index);
                        if (element == null)
                        {
                            return;
                        }
                        Button btn = ucBreadCrumbs.TryFindChild<Button>(element, "btnProtect");
                        if (btn == null)
                        {
                            return;
                        }
                        isFirstExpand = false;
                    }
                }
                catch (Exception) { }
            }
            else
            {
                // Ordinary expand: record the expanded state on the item's DIWrapper.
                TreeNode node = (TreeNode)sender;
                if (node != null)
                {
                    DiskInfoTreeItem dnode = (DiskInfoTreeItem)node.Tag;
                    dnode.DIWrapper.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Replacing the root rebuilds the whole list. While Scanner.shared.isBusy the assignment
        /// is ignored and the old tree stays. The selected row's Tag is captured first, then the
        /// new model is installed, expansion is restored, rows are reloaded, and the same Tag is
        /// looked up in the new tree; if FindNode does not find it, nothing is selected.
        /// </summary>
        public DiskInfoTreeItem RootNode
		{
			get { return _rootNode; }
			set
			{
				if (Scanner.shared.isBusy)
				{
					return;
				}

				// Cleared so a Tag left from an earlier assignment cannot be restored when nothing
				// is selected now.
				selectedObject = null;

				if (lvDriveList.SelectedIndex != -1)
				{
					if (lvDriveList.SelectedItem != null)
					{
						TreeNode selected = (TreeNode)lvDriveList.SelectedItem;
						selectedObject = selected.Tag;
					}
				}
				
				_rootNode = value;
				// The getter reads back the value just stored in _rootNode, so the model wraps the
				// new tree.
				lvDriveList.Model = new DriveItemModel(RootNode);
				ExpandAll(lvDriveList.Root);

				if (NortaRo.Logger.IsVerbose)
				{
					NortaRo.Logger.Info("DriveTreeList - ReloadTree");
				}

				lvDriveList.ReloadTree();

				if (selectedObject != null)
				{
					TreeNode nodeSelected = lvDriveList.FindNode(lvDriveList.Root, selectedObject);
					if (nodeSelected != null)
					{
						// Both the selection and PendingFocusNode are set to the restored node.
						lvDriveList.SelectedItem = nodeSelected;
						lvDriveList.PendingFocusNode = nodeSelected;
					}
				}
            }
		}

		/// <summary>
		/// Depth-first walk from the given node that expands each expandable node whose
		/// DiskInfoTreeItem.IsExpanded is true. It only ever expands: nodes whose item is not
		/// flagged keep their current state.
		/// </summary>
		public void ExpandAll(TreeNode node)
		{
			if (node.IsExpandable && ((DiskInfoTreeItem)node.Tag).IsExpanded)
			{
				lvDriveList.SetIsExpanded(node, true);
			}
			foreach (TreeNode child in node.Children)
			{
				ExpandAll(child);
			}
		}

		void lvDriveList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Marked handled before the checks, so the double-click goes no further even when
			// nothing is toggled.
			e.Handled = true;
			TreeList _list = (TreeList)sender;
			TreeNode node = _list.SelectedNode;

			if (node == null)
			{
				return;
			}

			if (node.IsExpandable == false)
			{
				return;
			}

			// Flips the selected node between expanded and collapsed; leaf nodes and an empty
			// selection were filtered above.
			_list.SetIsExpanded(node, !node.IsExpanded);
		}

		void lvDriveList_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (sender is ListView && lvDriveList.ActualWidth > 0)
			{
				// Gives the first column all width not used by the others. Each column width is
				// rounded to an integer before summing, and the first column is subtracted back
				// out so only the other columns count.
				float GridViewSize = 0;
				//lock the size of these columns because only the first one should autosize.
				for (int i = 0; i < gvFileList.Columns.Count; i++)
				{
					GridViewSize += Convert.ToInt32(gvFileList.Columns[i].ActualWidth);
				}
				//I know it seems unintuitive that we are subtracting from GridViewSize, 
				//but we want to allow the Description column to be autosize.
				//so just remove the size of the first column from the column total.  
				GridViewSize -= Convert.ToInt32(gvFileList.Columns[0].ActualWidth);
				//Add a little width for the ScrollBar that appears occasionally.
				GridViewSize += (float)System.Windows.SystemParameters.VerticalScrollBarWidth + 18;
				// Example: list 800 wide, columns 300, 150, 100, 100 and a 17-pixel scrollbar give
				// 650 - 300 + 17 + 18 = 385, so column 0 becomes 415. The absolute value is taken
				// and anything under 120 is raised to 120.
				double remainingSpace = Math.Abs(lvDriveList.ActualWidth - GridViewSize);
				if (remainingSpace < 120)
				{
					remainingSpace = 120;
				}
				gvFileList.Columns[0].Width = remainingSpace;
			}
		}

		void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
		{
			GridViewColumnHeader clickedHeader = e.OriginalSource as GridViewColumnHeader;
			if (clickedHeader == null)
			{
				return;
			}

			// TreeList returns the sort tag for the clicked header; the stored value can exceed 3,
			// and SetCurrentSort folds it back into the column range.
			int tag = lvDriveList.GridViewColumnHeaderClick(clickedHeader, 4);
			RegistryHelper.SaveIntValue(tag, "LastDiskSort");
			SetCurrentSort(tag, lvDriveList.SortDirection);
			OnSortChanged?.Invoke(this, EventArgs.Empty);
		}

		public void SetCurrentSort()
		{
			// Restores the stored sort, defaulting to 0 when none is saved. It reads
			// ViewModel.SortDirection (true means ascending), so ViewModel has to be assigned
			// first, as lvDriveList_Loaded does before calling this.
			int _tag = RegistryHelper.GetIntValue("LastDiskSort", 0);
			var direction = ViewModel.SortDirection == true ? ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending;
			SetCurrentSort(_tag, direction);
		}

		public void SetCurrentSort(int sort, ListSortDirection direct)
		{
			// Folds a stored tag back into column indexes 0 to 3 by one subtraction: 5 becomes 1,
			// 3 stays 3.
			if (sort > 3)
			{
				sort = sort - 4;
			}
			lvDriveList.SetSort(gvFileList, sort);
			lvDriveList.SortDirection = direct;
		}

		void GridViewColumnHeader_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Keeps a double-click on a column header from being handled any further.
			e.Handled = true;
		}

		void GridViewColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}

		/// <summary>
		/// Enforces column width limits while a header thumb is dragged. Shrinking applies a floor
		/// (210 for the column tagged 0; otherwise the header MinWidth if set, else 70) and hands
		/// any unused width to ColumnSize. Growing takes the overflow out of ColumnSize, or out of
		/// the dragged column when ColumnSize would drop below 80, and clamps the dragged column to
		/// a finite MaxWidth.
		/// </summary>
		private void Thumb_DragDelta(object sender, RoutedEventArgs e)
		{
			Thumb thumb = e.OriginalSource as Thumb;
			DragDeltaEventArgs dragDelta = e as DragDeltaEventArgs;

			if (dragDelta == null)
			{
				return;
			}

			GridViewColumnHeader columnHeader = thumb.TemplatedParent as GridViewColumnHeader;

			if (columnHeader == null)
			{
				return;
			}

			// The header Tag is the column's sort number; 0 identifies the first column, which
			// gets the larger floor.
			int sortNumber = System.Convert.ToInt32(columnHeader.Tag);
			var maxWidth = columnHeader.MaxWidth;
			// Usable width uses the same scrollbar width plus 18 margin as
			// lvDriveList_SizeChanged.
			double maxSpaceAvailable = lvDriveList.ActualWidth - SystemParameters.VerticalScrollBarWidth - 18;
			double occupiedSpace = 0;

			if (dragDelta.HorizontalChange < 0)
			{
				//Shrinking
				if (columnHeader.Column.ActualWidth < 210 && sortNumber == 0)
				{
					columnHeader.Column.Width = 210;
				}

				bool isMinWidth = columnHeader.MinWidth > 0;
				if (isMinWidth)
				{
					if (columnHeader.Column.ActualWidth < columnHeader.MinWidth && sortNumber > 0)
					{
						columnHeader.Column.Width = columnHeader.MinWidth;
					}
				}
                else if (columnHeader.Column.ActualWidth < 70 && sortNumber > 0)
				{
					columnHeader.Column.Width = 70;
				}

				occupiedSpace = (lvDriveList.View as GridView).Columns.Sum(i => i.ActualWidth);
                // Example: usable 700, columns summing to 650 after the shrink leave 50, which is
                // added to ColumnSize.
                double diffSpace = maxSpaceAvailable - occupiedSpace;

                //Check if column has space to grow
                if (diffSpace > 0)
                {
                    ColumnSize.Width += diffSpace;
                }

                return;
			}

			//Growing. Column width should be increased but we need to be within the limits. Otherwise we attempt to expand the size column.
			occupiedSpace = (lvDriveList.View as GridView).Columns.Sum(i => i.ActualWidth);
			// Positive when the columns overflow the usable width; negative when space is left, in
			// which case subtracting it below grows ColumnSize.
			double diffWidth = occupiedSpace - maxSpaceAvailable;
			// Example: usable 700, columns 760 gives 60 of overflow. With ColumnSize at 120, 120 -
			// 60 < 80, so the dragged column gives up the 60 itself; with ColumnSize at 200 the
			// else branch shrinks ColumnSize to 140.
			if (ColumnSize.ActualWidth - diffWidth < 80)
			{
				//Reducing the other column's size is not enough! We need to shrink this column too
				columnHeader.Column.Width = columnHeader.Column.Width - diffWidth;
                return;
			}
			//allow size column grows unless it reaches its maximum width limit
			if (!double.IsInfinity(maxWidth) && columnHeader.Column.ActualWidth > maxWidth)   //set as an absolute value
			{
				columnHeader.Column.Width = maxWidth;
				//check if it needs to grow to occupy entire space
				if (!double.IsInfinity(maxWidth) && columnHeader.Column.ActualWidth > maxWidth)   //set as an absolute value
				{
					columnHeader.Column.Width = maxWidth;
					occupiedSpace = (lvDriveList.View as GridView).Columns.Sum(i => i.ActualWidth);
					// Example: ColumnSize.Width 100 with 50 unused gives freeSpace 150, and
					// ColumnSize becomes 250; when more than 100 is overused, freeSpace falls back
					// to 100.
					double freeSpace = ColumnSize.Width + (maxSpaceAvailable - occupiedSpace);
					if (freeSpace < 0)
					{
						freeSpace = ColumnSize.Width;
					}

					ColumnSize.Width += freeSpace;
				}
			}
			else
			{
				ColumnSize.Width -= diffWidth;
			}
		}

		private void CbOptions_Loaded(object sender, RoutedEventArgs e)
		{
			ImageComboBox _cb = (ImageComboBox)sender;
			// "Popup" is the part name looked up in the combobox template; a template without that
			// part leaves placement unchanged.
			var _popup = (Popup)_cb.Template.FindName("Popup", _cb);   // pings the combobox's popup's name
			if (_popup == null)
			{
				return;
			}

			// The callback is attached only once, so repeated Loaded events do not replace a
			// placement already set.
			if (_popup.CustomPopupPlacementCallback == null)
			{
				// sets the PopUpPlacementCallBack
				_popup.CustomPopupPlacementCallback = popupFix;
			}
		}

		/// <summary>
		/// Placement callback for combobox popups. Example: combobox 150 by 24, popup 300 wide
		/// gives offset (-150, 24), so the popup's right edge lines up with the combobox's right
		/// edge just below it.
		/// </summary>
		CustomPopupPlacement[] popupFix(Size popupSize, Size targetSize, Point p)
		{
			p.Y = targetSize.Height;   // drop popup below combobox
			p.X = popupSize.Width * -1; //move to left by popup width..
			p.X += targetSize.Width;    // move to right by combobox width..so 
										// popup's right same line with combobox's right
			return (new[] { new CustomPopupPlacement(p, PopupPrimaryAxis.Horizontal) });
		}

		/// <summary>
		/// Returns an empty string when SessionAgo has nothing to report; ValidateContextMenu hides
		/// the CONFIGURE_RESTORE item on that empty result. Otherwise the text is inserted into the
		/// localized template msg0659.
		/// </summary>
		public string LastSessionCaption(DiskInfoWrapper obj)
		{
			string _sessionText = obj.SessionAgo();
			if (_sessionText.Length == 0)
			{
				return "";
			}
			return AT.MIN.Tools.sprintf(LocalizeString.Invoke("msg0659"), _sessionText);
		}

		public void RunSpecificScan(NortaRo.ScanType st)
		{
			// The scan type goes as the parameter of cmdMain to the application's main command.
			Global.Instance.MainCommand.Execute(MainCommands.cmdMain, st);
		}

		/// <summary>
		/// The flag is flipped before write(). If the write fails, the flag is flipped back and an
		/// error dialog is shown.
		/// </summary>
		public void ChangeProtectionState(DiskInfoWrapper data)
		{
			// When this check fails, nothing is changed and no message is shown.
			if (!Utils.CheckServiceVailtActivity())
			{
				return;
			}

			data.VC.isActive = !data.VC.isActive;
			if (!data.VC.write())
			{
				data.VC.isActive = !data.VC.isActive;
				CustomMessageBoxWindow messageBox = new CustomMessageBoxWindow(DD.Resources.Strings.Default_aspx.msg2981, DD.Resources.Strings.Default_aspx.msg2980, MessageBoxButton.OK, MessageBoxImage.Error);
				messageBox.OkButtonText = DD.Resources.Strings.Default_aspx.msgok;
				Global.Instance.OverlayVisible = true;
				messageBox.ShowDialog();
				Global.Instance.OverlayVisible = false;
			}
			// Refreshes the rows on both success and rollback, so they show the current isActive
			// value.
			lvDriveList.Items.Refresh();
		}

		private void btnProtect_Click(object sender, RoutedEventArgs e)
		{
			// The button's Tag is expected to carry the row's DiskInfoTreeItem, whose DIWrapper is
			// toggled.
			DiskInfoTreeItem item = ((Button)sender).Tag as DiskInfoTreeItem;
			ChangeProtectionState(item.DIWrapper);
		}

		public void SetSelectedItem(DiskInfoWrapper item)
		{
			// Leaves the current selection untouched when the item is not in the tree.
			TreeNode node = lvDriveList.FindNode(lvDriveList.Root, item);
			if (node == null)
			{
				return;
			}
			lvDriveList.SelectedItem = node;
		}

		private void lvDriveList_Loaded(object sender, RoutedEventArgs e)
		{
			// Each matching view-model type overwrites ViewModel; SetCurrentSort then reads its
			// SortDirection.
			if (DataContext is DD.ViewModels.StorageStartViewModel)
			{
				ViewModel = (DD.ViewModels.StorageStartViewModel)DataContext;
			}
			if (DataContext is DD.ViewModels.GPRStartViewModel)
			{
				ViewModel = (DD.ViewModels.GPRStartViewModel)DataContext;
			}
			if (DataContext is DD.ViewModels.BackupStartViewModel)
			{
				ViewModel = (DD.ViewModels.BackupStartViewModel)DataContext;
			}
			SetCurrentSort();
		}

        #region Context Menu Handlers
        private void miSearchLostData_Click(object sender, RoutedEventArgs e)
        {
            // In the GPR view every search item runs the view model's MainAction, whatever its
            // tag.
            if (ViewModel is DD.ViewModels.GPRStartViewModel)
            {
                ViewModel.MainAction(sender, new System.ComponentModel.HandledEventArgs());
                return;
            }

            MenuItem _item = e.Source as MenuItem;
            if (_item == null)
            {
                return;
            }

			// Menu tags 101 to 109 select the scan type; other tags do nothing.
			switch (System.Convert.ToInt32(_item.Tag))
			{
				case 101: RunSpecificScan(NortaRo.ScanType.ST_Quick); break;
				case 102: RunSpecificScan(NortaRo.ScanType.ST_FormatingScan); break;
				case 103: RunSpecificScan(NortaRo.ScanType.ST_DeepScan); break;
				case 105: RunSpecificScan(NortaRo.ScanType.ST_QuickLost); break;
				case 107: RunSpecificScan(NortaRo.ScanType.ST_FormattedPartitionRecovery); break;
				case 108: RunSpecificScan(NortaRo.ScanType.ST_NTFSMFTScan); break;
				case 109: RunSpecificScan(NortaRo.ScanType.ST_GPRecovery); break;
			}
		}

		private void miLoadLastSession_Click(object sender, RoutedEventArgs e)
		{
			Global.Instance.MainCommand.Execute(MainCommands.cmdLoadSession);
		}

		private void miBackup_Click(object sender, RoutedEventArgs e)
		{
			// Only the storage view model offers backup; in other views the item does nothing.
			if (ViewModel is DD.ViewModels.StorageStartViewModel) ((DD.ViewModels.StorageStartViewModel)ViewModel).BackupDevice();
		}

		private void miReadOnly_Click(object sender, RoutedEventArgs e)
		{
			var item = SelectedTreeItem;
			if (item is null)
			{
				return;
			}
			
            if (item.DIWrapper is null)
			{
				return;
			}

            var diskName = item.Label;
            // The message is chosen from the read-only flag as it was before the change, and is
            // shown only if SetReadOnlyDisk returns false.
            string message = AT.MIN.Tools.sprintf(item.DIWrapper.dInfo.isReadOnly ? LocalizeString.Invoke("msg0733") : LocalizeString.Invoke("msg0732"), diskName);
            
            if (Utils.SetReadOnlyDisk(item.DIWrapper) == false)
            {
				new CustomMessageBoxWindow(message, DD.Resources.Strings.Default_aspx.msg0731, MessageBoxButton.OK, MessageBoxImage.Warning) { OkButtonText = DD.Resources.Strings.Default_aspx.msgok }.ShowDialog();
            }
        }

		private void miProtection_Click(object sender, RoutedEventArgs e)
		{
			var item = SelectedTreeItem;
			if (item is null)
			{
				return;
			}

			if (item.DIWrapper is null)
			{
				return;
			}

			ChangeProtectionState(item.DIWrapper);
        }

        /// <summary>
        /// Null when no row is selected or the selected node carries no Tag.
        /// </summary>
        private DiskInfoTreeItem SelectedTreeItem
        {
            get
            {
                if (lvDriveList.SelectedItem is null)
                {
                    return null;
                }

                TreeNode node = (TreeNode)lvDriveList.SelectedItem;
                if (node.Tag is null)
                {
                    return null;
                }
                return (DiskInfoTreeItem)node.Tag;
            }
        }

        private void miConfigProtection_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel is DD.ViewModels.StorageStartViewModel)
			{
				((DD.ViewModels.StorageStartViewModel)ViewModel).ConfigureProtect();
			}
		}

		private void miEject_Click(object sender, RoutedEventArgs e)
		{
            DiskInfoTreeItem item = SelectedTreeItem; 
            if (item == null || item.DInfo == null)
			{
				return;
			}

            // Detaches the disk behind the selected row; a row without DInfo is ignored.
            DisksEnumerator.shared.DetachDisk(item.DInfo);
        }
		#endregion

		private void lvDriveList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
			// No menu attached: the opening is cancelled by marking it handled.
			if (lvDriveList.ContextMenu == null)
			{
				e.Handled = true;
				return;
			}
		    
			try
			{
                DiskInfoTreeItem item = SelectedTreeItem;
                if (item == null || item.DIWrapper == null)
				{
					return;
				}

                DiskInfoWrapper dInfoData = item.DIWrapper;
                HandledEventArgs args = new HandledEventArgs(false);
				// The view model gets the first pass; if it sets Handled, the local
				// ValidateContextMenu is skipped.
				ViewModel.ValidateContextMenu(lvDriveList.ContextMenu, dInfoData, args);

                if (args.Handled)
                {
                    return;
                }

				ValidateContextMenu(lvDriveList.ContextMenu, dInfoData);
            }
            catch (Exception ex)
            {
                // Errors are logged only in verbose mode and otherwise dropped, so the menu still
                // opens with whatever state it has.
                if (NortaRo.Logger.IsVerbose)
				{
					NortaRo.Logger.Info("ContextMenuOpening: {0}", ex.Message);
				}

                //Do not abort execution because of errors opening ContextMenu. Let the user work
            }
        }

        private void ValidateScanMethod(MenuItem mItem, List<NortaRo.ScanType> st)
        {
            // Menu tags are 100 plus the ScanType value, so tag 103 maps to (ScanType)3. This only
            // ever shows an item; the caller collapses it first.
            NortaRo.ScanType stTag = (NortaRo.ScanType)(Convert.ToInt32(mItem.Tag) - 100);
            if (st.Contains(stTag))
            {
                mItem.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Sets visibility, enabled state and headers of the menu items for one disk by walking
        /// menu.Items in order. Several cases overwrite separator visibility set by earlier ones,
        /// so the final state depends on item order. vis starts as Collapsed for SSH disks and
        /// Visible otherwise, and the PARTITION_RECOVERY case can set it to Collapsed, which then
        /// also applies to RESTORE or BACKUP items that come after it.
        /// </summary>
        private void ValidateContextMenu(ContextMenu menu, DiskInfoWrapper obj)
		{
			bool IsDisplayGpr = ViewModel is DD.ViewModels.GPRStartViewModel;
			var st = obj.dInfo.availableScanMethods();
			List<NortaRo.ScanType> availableScanMethods = (st == null ? null : st.ToList());
			Visibility vis = Visibility.Visible;
			if (obj.dInfo.isSSH)
			{
				vis = Visibility.Collapsed;
			}

			Utils.MenuItemWithTag(menu, ScanGroupSeparatorTag).Visibility = vis;
			Utils.MenuItemWithTag(menu, SessionGroupSeparatorTag).Visibility = vis;
			Utils.MenuItemWithTag(menu, HexGroupSeparatorTag).Visibility = vis;

			// A disk with no scan methods hides the scan separator, though later cases may show it
			// again.
			if (availableScanMethods == null)
			{
				Utils.MenuItemWithTag(menu, ScanGroupSeparatorTag).Visibility = Visibility.Collapsed;
			}

			foreach (Object b in menu.Items)
			{
				MenuItem mItem = b as MenuItem;
				if (mItem != null)
				{
					int tag = System.Convert.ToInt32(mItem.Tag);
					switch (tag)
					{
						case ((int)DiskContextMenu.DUPLIMAGE):
							break;
						case (int)MainMenuCommands.mmEjectDiskDupli:
							break;
						case (int)MainMenuCommands.mmEjectDiskRestore:
							break;
						case ((int)DiskContextMenu.ADD_IMAGE):
							mItem.IsEnabled = true;
							// Adding an image is disabled while the disk's BitLocker state is
							// Locked.
							if (obj.BitLocker == BitLockerState.Locked)
							{
								mItem.IsEnabled = false;
							}
							break;
						case ((int)DiskContextMenu.RESTORE):
							if (IsDisplayGpr)
							{
								mItem.Visibility = Visibility.Collapsed;
								break;
							}

							mItem.Visibility = vis;
							// RESTORE is enabled only for disks that can be protected, and its
							// header switches with the current protection state.
							mItem.IsEnabled = obj.CanProtected;
							if (obj.IsProtected)
							{
								mItem.Header = DD.Resources.Strings.Default_aspx.msg0850;
							}
							else
							{
								mItem.Header = DD.Resources.Strings.Default_aspx.msg0849;
							}

							break;
						case ((int)DiskContextMenu.LABEL):
							mItem.Header = obj.Label;
							mItem.IsEnabled = false;
							break;
						case ((int)DiskContextMenu.BACKUP):
							if (IsDisplayGpr)
							{
								mItem.Visibility = Visibility.Collapsed;
								break;
							}
							mItem.IsEnabled = obj.CanProtected;
							mItem.Visibility = vis;
							break;
						case (int)DiskContextMenu.SAVEIMG:
							// Saving an image is enabled for mounted images, or when extraInfo
							// holds the removable key set to true.
							mItem.IsEnabled = obj.GroupOrder == DiskTypeGroup.DTGMountedImages || (obj.dInfo.extraInfo.ContainsKey("ExtraInfoIsRemovableKey") == true && (bool)obj.dInfo.extraInfo["ExtraInfoIsRemovableKey"] == true);
							break;
						case ((int)DiskContextMenu.CONFIGURE_RESTORE):
							if (IsDisplayGpr)
							{
								Utils.MenuItemWithTag(menu, ScanGroupSeparatorTag).Visibility = Visibility.Collapsed;
							}

							// The item is visible only when there is a last-session caption, which
							// becomes its header.
							string _lastSessionString = LastSessionCaption(obj);
							if (_lastSessionString.Length == 0)
							{
								mItem.Visibility = Visibility.Collapsed;
							}
							else
							{
								mItem.Visibility = Visibility.Visible;
							}

							mItem.Header = _lastSessionString;
							mItem.IsEnabled = true;
							break;
						case ((int)DiskContextMenu.PARTITION_RECOVERY):
							if (IsDisplayGpr)
							{
								mItem.Visibility = Visibility.Collapsed;
								break;
							}
							if (obj.IsMounted == true)
							{
								vis = Visibility.Collapsed;
							}
							mItem.IsEnabled = true;
							mItem.IsEnabled = !(obj.GroupOrder == DiskTypeGroup.DTGIOS);

							// 1024 * 1024 * 256 is 268,435,456 bytes, so disks smaller than that,
							// NAS disks by mask and HFS disks get no partition recovery.
							if ((BaseDiskListView.diskMask(obj.dInfo) == BaseDiskListView.NAS_MASK) ||
								obj.DiskType == NortaRo.DiskType.DT_HFS ||
								obj.dInfo.size < 1024 * 1024 * 256)
							{
								vis = Visibility.Collapsed;
							}
							//We always want Partition Recovery available as last menu item.
							//If none of the others apear then we have to move it up
							if (vis == Visibility.Collapsed && Utils.MenuItemWithTag(menu, (int)DiskContextMenu.CONFIGURE_RESTORE).Visibility != Visibility.Visible)
							{
								Utils.MenuItemWithTag(menu, SessionGroupSeparatorTag).Visibility = Visibility.Collapsed;
							}
							else
							{
								Utils.MenuItemWithTag(menu, ScanGroupSeparatorTag).Visibility = Visibility.Visible;
								Utils.MenuItemWithTag(menu, SessionGroupSeparatorTag).Visibility = Visibility.Visible;
							}

							mItem.Visibility = vis;
							break;
						case ((int)DiskContextMenu.TOGGLEREADONLY):
							if (IsDisplayGpr)
							{
								mItem.Visibility = Visibility.Collapsed;
								break;
							}
							if (obj.dInfo.canMakeReadOnly)
							{
								mItem.Visibility = Visibility.Visible;
								if (obj.IsReadOnly)
								{
									mItem.Header = DD.Resources.Strings.Default_aspx.msg0684;
								}
								else
								{
									mItem.Header = DD.Resources.Strings.Default_aspx.msg0683;
								}
							}
							else
							{
								mItem.Visibility = Visibility.Collapsed;
							}

							break;
						case ((int)DiskContextMenu.HEX):
							if (obj.dInfo.canHexView)
                            {
                                mItem.Visibility = Visibility.Visible;
                            } 
							else
                            {
                                mItem.Visibility = Visibility.Collapsed;
                            }

							if (IsDisplayGpr)
							{
								Utils.MenuItemWithTag(menu, HexGroupSeparatorTag).Visibility = Visibility.Collapsed;
							}
							break;
						case ((int)DiskContextMenu.QUICK):
						case ((int)DiskContextMenu.FORMATTED):
						case ((int)DiskContextMenu.GENUS):
						case ((int)DiskContextMenu.QUICKLOST):
						case ((int)DiskContextMenu.FORMATTEDRECOVERY):
						case ((int)DiskContextMenu.NTFSMFTSCAN):
						case ((int)DiskContextMenu.GENERALPURPOSERECOVERY):
							if (IsDisplayGpr)
							{
								// In the GPR view only QUICKLOST stays among the scan items.
								mItem.Visibility = tag == ((int)DiskContextMenu.QUICKLOST) ? Visibility.Visible : Visibility.Collapsed;
							}
							else
							{
								mItem.Visibility = Visibility.Collapsed;
								// isIOS is true when BitLocker is not Locked; scans are offered
								// only then and only when scan methods exist.
								bool isIOS = !(obj.BitLocker == BitLockerState.Locked);
								bool apendScan = false;
								if (availableScanMethods != null && isIOS)
								{
									ValidateScanMethod(mItem, availableScanMethods);
									// APPENDSCAN and the scan separator are set again for every
									// scan item, so the last scan item processed decides them
									// unless the GPR item turns them on.
									Utils.MenuItemWithTag(menu, (int)DiskContextMenu.APPENDSCAN).Visibility = Visibility.Visible;
									Utils.MenuItemWithTag(menu, ScanGroupSeparatorTag).Visibility = Visibility.Visible;
									apendScan = true;
								}
								else
								{
									Utils.MenuItemWithTag(menu, (int)DiskContextMenu.APPENDSCAN).Visibility = Visibility.Collapsed;
									Utils.MenuItemWithTag(menu, ScanGroupSeparatorTag).Visibility = Visibility.Collapsed;
									apendScan = false;
								}

								if (tag == ((int)DiskContextMenu.GENERALPURPOSERECOVERY))
								{
									// The GPR item ignores ValidateScanMethod's result and depends
									// only on IsGPRAvailable and the lock state.
									mItem.Visibility = (obj.IsGPRAvailable && isIOS) ? Visibility.Visible : Visibility.Collapsed;

									if (!apendScan && mItem.Visibility == Visibility.Visible)
									{
										Utils.MenuItemWithTag(menu, (int)DiskContextMenu.APPENDSCAN).Visibility = Visibility.Visible;
										Utils.MenuItemWithTag(menu, ScanGroupSeparatorTag).Visibility = Visibility.Visible;
									}
								}
							}
							break;
						default:
							break;
					}
				}
			}
		}

		private void Button_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Selects the first row and builds the menu for it, using only the local validation
			// without the view model's pass.
			lvDriveList.SelectedIndex = 0;
            DiskInfoTreeItem item = SelectedTreeItem; 
            if (item == null || item.DIWrapper == null)
			{
				return;
			}

            DiskInfoWrapper dInfoData = item.DIWrapper;
            var btn = (Button)sender;
            ValidateContextMenu(btn.ContextMenu, dInfoData);
			btn.ContextMenu.Placement = PlacementMode.Custom;
			btn.ContextMenu.PlacementTarget = btn;
			// Example: button 40 by 30, menu 200 wide gives x = 40 - 200 + 20 = -140 and y = 30,
			// so the menu opens below with its right edge half a button past the button's right
			// edge.
			btn.ContextMenu.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => new CustomPopupPlacement[] { new CustomPopupPlacement { Point = new Point(targetSize.Width - popupSize.Width + (targetSize.Width / 2), targetSize.Height) } };
			btn.ContextMenu.IsOpen = true;
		}

		private void ComboBox_MouseEnter(object sender, MouseEventArgs e)
		{
			ComboBox cb = (ComboBox)sender;
			var _popup = (Popup)cb.Template.FindName("Popup", cb);	// pings the combobox's popup's name
			if (_popup == null)
			{
				return;
			}

			// Attached only once, so entering the combobox again keeps the placement already set.
			if (_popup.CustomPopupPlacementCallback == null)
			{
				// sets the PopUpPlacementCallBack
				_popup.CustomPopupPlacementCallback = popupFix;
			}
		}

		private void GridViewColumnHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Right-button presses on headers are marked handled and go no further.
			e.Handled = true;
		}

		private void btnMountImage_Click(object sender, RoutedEventArgs e)
		{
			// Storage views mount an image through their view model; GPR views send mmAttach to
			// the main command.
			if (ViewModel is DD.ViewModels.StorageStartViewModel)
			{
				((DD.ViewModels.StorageStartViewModel)ViewModel).MountImage();
			}
			if (ViewModel is DD.ViewModels.GPRStartViewModel)
			{
				Global.Instance.MainCommand.Execute(MainMenuCommands.mmAttach);
			}
		}

		private void miShowHexView_Click(object sender, RoutedEventArgs e)
		{
			var item = SelectedTreeItem;
			if (item is null)
			{
				return;
			}
			
            if (item.DIWrapper is null)
			{
				return;
			}

			DiskInfoWrapper dInfoData = item.DIWrapper;
			NortaRo.Logger.Info("Show hex view for: {0}", dInfoData.Label);

			// Disks without canHexView get only the log line.
			if (dInfoData.dInfo.canHexView)
			{
				try
				{
					DDIOStream stream = new DDIOStream(dInfoData.dInfo);

					// The window holds the disk through a WeakReference and opens read-only;
					// built-in copy and the context menu are allowed only when
					// ActivationHelper.IsActivated.
					HexViewerWindow window = new HexViewerWindow()
					{
						Owner = Global.Instance.MainWindow,
						disk = new WeakReference<NortaRo.DiskInfo>(dInfoData.dInfo),
						HexEdit =
								{
									ReadOnlyMode = true,
									AllowBuildinCtrlc = DD.classes.ActivationHelper.IsActivated,
									AllowContextMenu = DD.classes.ActivationHelper.IsActivated,
								},
						Title = DD.Resources.Strings.Default_aspx.msg0903 + " - " + dInfoData.Label,
					};

					window.Show();
					// The disk stream is read through a 65,536-byte buffer.
					window.HexEdit.Stream = new System.IO.BufferedStream(stream, 65536);
				}
				catch (System.Runtime.CompilerServices.RuntimeWrappedException rwe)
				{
					if (rwe.WrappedException is string errorSource)
					{
						NortaRo.Logger.Info(errorSource);
					}
				}
				catch (Exception exc)
				{
					NortaRo.Logger.Info("miShowHexView_Click: {0}", exc.Message);
				}
			}
		}
	}
}
