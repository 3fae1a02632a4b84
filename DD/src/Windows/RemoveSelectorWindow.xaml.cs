/*
 * Lets the user choose how the items collected in the cleanup scanner's Caddy list are removed: to
 * the Recycle Bin, permanently, or moved to a folder. Three toggle buttons carry an RmType in
 * their Tag, and ToggleButton_Click unchecks all of them, checks the clicked one and stores its
 * type in removeType; for the move option it runs SelectFolder, which asks for a writable folder
 * and checks that its drive has room for SizeForRemove. UpdateRemoveMethods works out whether the
 * Recycle Bin can take SizeForRemove and disables that option if it cannot. The OK button is
 * enabled only while Caddy has items, and the caller reads DialogResult, removeType and movePath
 * after the window closes.
 */
#pragma warning disable CS0169, CS1591
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AT.MIN;
using DD.classes;
using static DD.classes.Cleanup.CleanupRemover;
using static NortaRo.Localizer;
using DD.classes.Cleanup;

namespace DD.Windows
{
	/// <summary>
	/// Interaction logic for RemoveSelectorWindow.xaml
	/// </summary>
	public partial class RemoveSelectorWindow : Window
	{
		public EventHandler CompleteEvent;
        private string _movePath;
        /// <summary>
        /// The chosen removal method; it stays rmNone until a toggle button is checked and goes
        /// back to rmNone when the selection is cleared.
        /// </summary>
        public RmType removeType;
        public RemoveSelectorWindow()
		{
			InitializeComponent();
			DataContext = this;

			// ToggleButton_Click casts Tag back to RmType, so every removal button needs its type
			// here.
			tbtnTrash.Tag = RmType.rmToBin;
			tbtnPermanent.Tag = RmType.rmPermanently;
			tbtnMove.Tag = RmType.rmToFolder;

			// The movePath setter relabels the last entry, so tbtnMove must stay last in this
			// list.
			RemoveVariants = new List<ImageTButton>() { tbtnTrash, tbtnPermanent, tbtnMove };
			removeType = RmType.rmNone;
			panInfoString.Visibility = Visibility.Collapsed;
			btnOk.IsEnabled = false;
			// The list view is bound to Caddy itself, so items removed from Caddy only disappear
			// after Items.Refresh.
			lvItemsForRemove.ItemsSource = scanner.Caddy;
            // false refreshes the bin check and the size label without picking a method, so the
            // dialog opens with nothing selected.
            UpdateRemoveMethods(false);
            UpdateTitleRemoveButton();
        }
        private bool IsBinAvailable { get; set; } = true;

		/// <summary>
		/// Setting a folder puts its name on the move button and saves it under LastMovedPath,
		/// which openFolder later uses as the starting folder; null restores the default label. For
		/// a drive root such as "D:\", GetFileName returns an empty string, so the full path is
		/// shown instead.
		/// </summary>
		public string movePath
		{
			get { return _movePath; }
			set
			{
				_movePath = value;

				var l = RemoveVariants.Last();

				if (_movePath != null)
				{
					var folderName = Path.GetFileName(_movePath);

					l.Content = Tools.sprintf(LocalizeString("msg3632"),
						((folderName.Length != 0) && (folderName != null)) ? folderName : value);
					RegistryHelper.SaveStringValue(_movePath, "LastMovedPath");
				}
				else
					l.Content = string.Format(DD.Resources.Strings.Default_aspx.msg2350);
			}
		}

		private CleanupScanner scanner => Global.Instance.CleanupScanner;

        public EventHandler RemoveItemEvent { get; set; }
		public EventHandler ResetAllEvent { get; set; }
		private List<ImageTButton> RemoveVariants { get; set; }
        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnRemove_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Each row's remove button holds its item in Tag; the owner is told through
            // RemoveItemEvent before the item leaves Caddy.
            var cThing = (sender as Button).Tag as NortaRo.AbstractFSObject;
            RemoveItemEvent?.Invoke(cThing, EventArgs.Empty);

			scanner.Caddy.Remove(cThing);
			lvItemsForRemove.Items.Refresh();
			btnReset.IsEnabled = scanner.Caddy.Count > 0;
            btnOk.IsEnabled = scanner.Caddy.Count > 0 && removeType != RmType.rmNone;
			// Re-checks the bin against the current SizeForRemove and, if the bin was chosen,
			// selects it again or falls back to permanent removal.
			UpdateRemoveMethods();
        }

        private void btnReset_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The owner does the actual reset; the dialog then closes with a false DialogResult.
            ResetAllEvent?.Invoke(sender, EventArgs.Empty);
            lvItemsForRemove.Items.Refresh();
            btnReset.IsEnabled = scanner.Caddy.Count > 0;
            btnOk.IsEnabled = scanner.Caddy.Count > 0 && removeType != RmType.rmNone;
			UpdateRemoveMethods();
            DialogResult = false;
			Close();
        }

        private void btnOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Returns true only when a writable folder was picked and its drive has enough free space;
        /// on cancel an earlier folder is kept, otherwise the selection is cleared.
        /// </summary>
        private bool SelectFolder()
        {
            var folder = openFolder(this, null);
            // For a drive root GetDirectoryName returns null, so the folder itself is used to
            // query free space.
            var root = Path.GetDirectoryName(folder) ?? folder;
            
            if (folder == null)
            {
                /* if user cancels choosing a path and no folder was chosen before - reset the selection */
                if (movePath != null)
                    return false;

                // A null sender makes ToggleButton_Click uncheck everything and set removeType to
                // rmNone.
                ToggleButton_Click(null, null);
                movePath = null;
                return false;
            }

            ulong freeBytes;
            FSObjectBase.DriveFreeBytes(root, out freeBytes);
            // When space is short the user is asked: Yes reopens the picker through recursion, No
            // clears movePath and switches to the bin, or to permanent removal if the bin is
            // unavailable.
            if (Global.Instance.CleanupScanner.SizeForRemove > freeBytes)
            {
                var confirmationBox = new CustomMessageBoxWindow(
                    DD.Resources.Strings.Default_aspx.msg0369,
                    DD.Resources.Strings.Default_aspx.msg0150,
                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation) {
                        YesButtonText = DD.Resources.Strings.Default_aspx.msgyes,
                        NoButtonText = DD.Resources.Strings.Default_aspx.msgno
                    };

                // The overlay is shown only while the modal box is open.
                Global.Instance.OverlayVisible = true;
                confirmationBox.ShowDialog();
                Global.Instance.OverlayVisible = false;
                if (confirmationBox.Result == MessageBoxResult.Yes)                  
                    return SelectFolder();  
                
                movePath = null;
                if (IsBinAvailable)
                    ToggleButton_Click(tbtnTrash, null); // Recycle Bin available
                else
                    ToggleButton_Click(tbtnPermanent, null); // Recycle Bin not available
                    
                return false;
            }
            
            movePath = folder;
            return true; /* ok to move to `folder` */
        }

        /// <summary>
        /// Returns the picked folder only if it is writable; otherwise an error box is shown and
        /// null is returned, as it is after any exception.
        /// </summary>
        public string openFolder(Window w, string last)
        {
            try
            {
                if (last == null)
                    last = RegistryHelper.GetStringValue("LastMovedPath", "");
                string folder = FolderBrowser.Show(w, LocalizeString("msg2839"), last, null);
                if (folder != null)
                {
                    if (Utils.IsDirectoryWritable(folder))
                        return folder;
                    CustomMessageBoxWindow window = new CustomMessageBoxWindow(
                        Tools.sprintf(LocalizeString("msg0347"), folder),
                        DD.Resources.Strings.Default_aspx.msgerror, MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                    window.OkButtonText = DD.Resources.Strings.Default_aspx.msgok;
                    Global.Instance.OverlayVisible = true;
                    window.ShowDialog();
                    Global.Instance.OverlayVisible = false;
                }
            }
            catch (System.Runtime.CompilerServices.RuntimeWrappedException ex)
            {
                // Non-Exception throws arrive wrapped; only wrapped strings are logged.
                if (ex.WrappedException is string wex)
                    NortaRo.Logger.Info(wex);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            return null;
        }
        /// <summary>
        /// Also called directly with a null sender to clear the selection, or with a button to
        /// select it in code.
        /// </summary>
        private void ToggleButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
            var button = sender as ImageTButton;
            
			foreach (var btn in this.RemoveVariants)
				btn.IsChecked = false;

			if (button == null) {
				removeType = RmType.rmNone;
                btnOk.IsEnabled = false;
				return;                
            }
            
			button.IsChecked = true;
			btnOk.IsEnabled = scanner.Caddy.Count > 0;
			panInfoString.Visibility = Visibility.Collapsed;

            // Switching to the move option when a folder is already known reuses it without
            // asking; clicking move while it is already selected opens the picker again.
            if ((RmType) button.Tag == RmType.rmToFolder && movePath != null && removeType != RmType.rmToFolder)
            {
                removeType = (RmType) button.Tag;
                IsSameDrive();
				UpdateTitleRemoveButton();
				return;
            }

            removeType = (RmType) button.Tag;
            if (removeType == RmType.rmToFolder)
            {
                SelectFolder();
                IsSameDrive();
            }

            if (removeType == RmType.rmToBin)
            {
	            panInfoString.Visibility = Visibility.Visible;
	            lblInfoString.Html = DD.Resources.Strings.Default_aspx.msg3658;
            }

            UpdateTitleRemoveButton();
        }

        private void UpdateTitleRemoveButton()
        {
            string msg = DD.Resources.Strings.Default_aspx.msg2040;
            switch (removeType)
            {
                case RmType.rmToBin:
                case RmType.rmToFolder:
                    msg = DD.Resources.Strings.Default_aspx.msg3673;
                    break;
                case RmType.rmPermanently:
                    msg = DD.Resources.Strings.Default_aspx.msg0076;
                    break;
            }
            
            btnOk.Content = msg;
        }

        /// <summary>
        /// Shows the same-drive notice when movePath lies on the drive of the scanned disk or,
        /// failing that, of the scanned folder's root.
        /// </summary>
        private void IsSameDrive()
        {
            if (movePath == null)
            {
                panInfoString.Visibility = Visibility.Collapsed;
                return;
            }
        
			var drive = Global.Instance.CleanupScanner.scannedDisk?.dInfo != null
                ? Global.Instance.CleanupScanner.scannedDisk.dInfo.VolumeDosPath
                : Path.GetPathRoot(Global.Instance.CleanupScanner.scannedFolder.FullPath);

            // StartsWith is case-sensitive; the second test only covers an exact match that
            // ignores case.
            if (movePath.StartsWith(drive) || movePath.ToLower() == drive.ToLower())
            {
                panInfoString.Visibility = Visibility.Visible;
	            lblInfoString.Html = DD.Resources.Strings.Default_aspx.msg3659;
            }
            else
                panInfoString.Visibility = Visibility.Collapsed;
        }

		private void UpdateRemoveMethods()
		{
			UpdateRemoveMethods(true);
		}

		/// <summary>
		/// A negative bin size marks the bin as missing; a positive size no larger than
		/// SizeForRemove marks it as too small. Zero leaves it available.
		/// </summary>
		private void UpdateRemoveMethods(bool makeSelection)
		{
            IsBinAvailable = true;
			var recycleBinMBytes = GetRecycleBinFreeSizeForNodeDrive();
            tbtnTrash.ToolTip = null;

			if (recycleBinMBytes < 0)
            {
				IsBinAvailable = false;
                tbtnTrash.ToolTip = DD.Resources.Strings.Default_aspx.msg3640;
            }
			if (recycleBinMBytes > 0 && (ulong)recycleBinMBytes <= Global.Instance.CleanupScanner.SizeForRemove) // Recycle Bin is too small
            {
                IsBinAvailable = false;
                tbtnTrash.ToolTip = DD.Resources.Strings.Default_aspx.msg3653;
            }
            
            tbtnTrash.IsEnabled = IsBinAvailable;
            // The total size is added to the label only when it is above zero.
            TopLabel.Text = Global.Instance.CleanupScanner.SizeForRemove > 0
                                ? DD.Resources.Strings.Default_aspx.msg3628 + " • " +
                                  StringExtension.StringFromSize(Global.Instance.CleanupScanner.SizeForRemove, true)
                                : DD.Resources.Strings.Default_aspx.msg3628;

            // The method is picked again only when the bin is the current choice and makeSelection
            // is true.
            if (removeType != RmType.rmToBin)
				return;
			if (!makeSelection)
				return;
			if (IsBinAvailable)
				ToggleButton_Click(tbtnTrash, null); // Recycle Bin available
			else
				ToggleButton_Click(tbtnPermanent, null); // Recycle Bin not available
		}

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        }
        private class RemoveMethods
		{
			public string Name { get; set; }
			public object Image { get; set; }
            public RmType RemType { get; set; }
            public bool IsEnabled { get; set; }
            public string Tooltip { get; set; }
		}
    }
}
