/*
 * Runs the screen where the user picks a disk and starts a backup image of it. MainAction builds a
 * default file name from the disk label, shows a parameters dialog and passes the chosen disk,
 * path and range to StartBackup. StartBackup deals with an existing file (overwrite or append),
 * stops on a FAT target for large images, checks free space and then builds the process view
 * model. Registry flags remember whether the splash view and the two floating notifications were
 * dismissed. backupParamsWindow holds the open dialog so DiskRemoved can close it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using AT.MIN;
using DD.UserControls;
using NortaRo;
using DD.classes;
using DD.Resources.Strings;

namespace DD.ViewModels
{
	public partial class BackupStartViewModel : StorageStartBaseViewModel
	{
		#region Constructors
		/// <summary>
		/// di may be a DiskInfoWrapper or a raw disk info object; in the second case the global
		/// list is searched by reference, and the last match wins.
		/// </summary>
		public BackupStartViewModel(HomeViewModel home, object di)
		{
			homeViewModel = home;
			var sortCode = RegistryHelper.GetIntValue("LastBackupDiskSort", 0);
			// Stored codes 0 to 3 give true and codes of 4 or more give false; for example, 5
			// gives false.
			SortDirection = sortCode < 4;

			MainButtonVisible = MainButtonEnable = false;
			SecondaryButtonVisible = SecondaryButtonEnable = false;
			// The splash is shown until OKAction writes a nonzero flag.
			if (RegistryHelper.GetIntValue("DontShowSplashBackup", 0) == 0)
			{
				SplashViewVisible = true;
			}
			else
			{
				SplashViewVisible = false;
			}
			DiskInfoWrapper diw;
			if ((diw = di as DiskInfoWrapper) != null)
			{
				SelectedItem = diw;
			}
			else
			{
				foreach (DiskInfoWrapper diw2 in Global.Instance.DisksList)
				{
					if (diw2.dInfo == di)
					{
						SelectedItem = diw2;
					}
				}
			}
			CurrentItem = SelectedItem;
			BitlockerPanelVisibility = false;
		}

		/// <summary>
		/// Leaves homeViewModel, the selection and the secondary buttons untouched.
		/// </summary>
		public BackupStartViewModel()
		{
			MainButtonVisible = MainButtonEnable = false;
			if (RegistryHelper.GetIntValue("DontShowSplashBackup", 0) == 0)
			{
				SplashViewVisible = true;
			}
			else
			{
				SplashViewVisible = false;
			}
			BitlockerPanelVisibility = false;
		}

		/// <summary>
		/// Strips backslash, slash, colon, star, question mark, quote, angle brackets and pipe, so
		/// "My:Disk?" becomes "MyDisk".
		/// </summary>
		private string RemoveIllegalChars(string fName)
		{
			Regex rgx = new Regex("[\\\\/:*?\"<>|]");
			return rgx.Replace(fName, "");
		}

		private void StartBackup(DiskInfoWrapper diskItem, string backupPath, RangeBackup partialRange)
		{
			// A partial range replaces the full disk size in the existing-file, FAT and free-space
			// checks.
			ulong backupLength = diskItem.dInfo.size;
			if (partialRange != null)
			{
				backupLength = partialRange.length;
			}
			bool doAppend = false;
			ulong doAppendSize = 0;
			ulong freeSpace = 0;

			if (File.Exists(backupPath))
			{
				ulong fileSize = (ulong)(new FileInfo(backupPath)).Length; // up to 16 exabyte
				CustomMessageBoxWindow cmb;
				// If the existing file is at least as large as the planned image (say 10 GB
				// against 8 GB), only overwrite or cancel are offered. Otherwise the dialog offers
				// overwrite, append or cancel.
				bool showOnlyAppendSaving = (fileSize >= backupLength);
				if (showOnlyAppendSaving)
				{
					cmb = new CustomMessageBoxWindow(Tools.sprintf(NortaRo.Localizer.LocalizeString("msg3468"), Path.GetDirectoryName(backupPath)),
													 Tools.sprintf(NortaRo.Localizer.LocalizeString("msg3467"), Path.GetFileName(backupPath)), MessageBoxButton.YesNo, MessageBoxImage.Warning);
					cmb.YesButtonText = Default_aspx.msg2348;
					cmb.NoButtonText = Default_aspx.msgcancel;
				}
				else// more complex dialog
				{
					cmb = new CustomMessageBoxWindow(Tools.sprintf(NortaRo.Localizer.LocalizeString("msg2346"), Path.GetDirectoryName(backupPath)),
													 Tools.sprintf(NortaRo.Localizer.LocalizeString("msg2345"), Path.GetFileName(backupPath)), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

					cmb.YesButtonText = Default_aspx.msg2348;
					cmb.NoButtonText = Default_aspx.msg2347;
					cmb.CancelButtonText = Default_aspx.msgcancel;
				}

				// The overlay is raised only while the modal dialog is open.
				Global.Instance.OverlayVisible = true;
				cmb.ShowDialog();
				Global.Instance.OverlayVisible = false;
				// Yes deletes the file, and the backup is abandoned if the delete throws. No in
				// the two-button dialog falls through to return, the same as Cancel.
				if (cmb.Result == MessageBoxResult.Yes)
				{ // Delete
					try
					{
						File.Delete(backupPath);
						doAppend = false;
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
						return;
					}
				}
				else if (cmb.Result == MessageBoxResult.No && !showOnlyAppendSaving)
				{ // Append
					// Appending resumes at the current file length, which is later passed as
					// StartingPosition.
					doAppend = true;
					doAppendSize = fileSize;
				}
				else
					return; // cancel
			}

			// A FAT volume cannot hold a file of 0x100000000 bytes (4 GiB) or more, so such a
			// backup stops before the space check.
			if ((FSObjectBase.isFAT(Path.GetPathRoot(backupPath)) && backupLength >= 0x100000000))
			{
				CustomMessageBoxWindow cmb2 = new CustomMessageBoxWindow(Default_aspx.msg0832, Default_aspx.msg0831, MessageBoxButton.OK, MessageBoxImage.Warning);
				cmb2.OkButtonText = Default_aspx.msgok;
				Global.Instance.OverlayVisible = true;
				cmb2.ShowDialog();
				Global.Instance.OverlayVisible = false;
				return;
			}

			// Check space
			FSObjectBase.DriveFreeBytes(Path.GetDirectoryName(backupPath), out freeSpace);
			// Free space is not checked when appending. Yes reopens the parameters dialog through
			// a nested MainAction; either way this call returns.
			if ((doAppend == false && backupLength > freeSpace))
			{
				CustomMessageBoxWindow cmb2 = new CustomMessageBoxWindow(Default_aspx.msg0369, Default_aspx.msg0150, MessageBoxButton.YesNo, MessageBoxImage.Warning);
				cmb2.YesButtonText = Default_aspx.msgyes;
				cmb2.NoButtonText = Default_aspx.msgno;
				Global.Instance.OverlayVisible = true;
				cmb2.ShowDialog();
				Global.Instance.OverlayVisible = false;
				if (cmb2.Result == MessageBoxResult.Yes)
				{
					MainAction(this, new HandledEventArgs(false));
				}
				return;
			}
			// StartingPosition is 0 for a new or overwritten file and the old file length when
			// appending.
			CurrentItem = diskItem;
			BackupProcessViewModel bp_vm = new BackupProcessViewModel(new BackupParameters
			{
				DiskItem = diskItem,
				BackupPath = backupPath,
				PartialRange = partialRange,
				StartingPosition = doAppendSize,
				Location = partialRange.location,
				Length = partialRange.length
			});
		}
		#endregion

		#region Methods
		/// <summary>
		/// The BitLocker panel shows only for a locked selected disk. The return value lets
		/// SelectionChanged hide the disk info.
		/// </summary>
		private bool CheckBitLocker()
		{
			BitlockerPanelVisibility = (SelectedItem != null && SelectedItem.BitLocker == BitLockerState.Locked) ? true : false;
			if (SelectedItem != null)
			{
				LastSessionLabelVisible = false;
				ScanButtonVisible = true;
			}
			return BitlockerPanelVisibility;
		}

		/// <summary>
		/// Each notification appears unless its flag is set. NotificationCloseAction sets the
		/// flags, and the second notification shows without a title.
		/// </summary>
		void ShowBackupNotifications()
		{
			if (RegistryHelper.GetIntValue("DontShowBackupRiskNotif", 0) == 0)
			{
				ucFloatingNotification notification = Global.Instance.CreateNotification(Default_aspx.msg3211, Default_aspx.msg3698, null, Utils.FindImageByName("YellowAlert"), NotificationActionType.ntBackupRisk);
				Global.Instance.ShowNotification(notification);
			}
			if (RegistryHelper.GetIntValue("DontShowBackupBestResultsNotif", 0) == 0)
			{
				ucFloatingNotification notification = Global.Instance.CreateNotification("", Default_aspx.msg2714, null, Utils.FindImageByName("YellowAlert"), NotificationActionType.ntBackupBestResults);
				notification.NotificationTitleVisible = false;
				Global.Instance.ShowNotification(notification);
			}
		}
		#endregion
		#region Properties
		/// <summary>
		/// Set while MainAction shows the parameters dialog and cleared afterwards, so DiskRemoved
		/// can tell whether a dialog is open.
		/// </summary>
		BackupParamsWindow backupParamsWindow { get; set; }

		TreeNode _selectedNode;

		public TreeNode SelectedNode
		{
			get { return _selectedNode; }
			set
			{
				_selectedNode = value;
				if (_selectedNode == null)
				{
					SelectedItem = null;
				}
				else
				{
					// A tree selection becomes SelectedItem through the wrapper stored on the
					// node's tag.
					SelectedItem = (_selectedNode.Tag as DiskInfoTreeItem).DIWrapper;
				}
				OnPropertyChanged("SelectedNode");
			}
		}
		#endregion

		#region InterFace
		/// <summary>
		/// UpdateNaviControls skips notifications while the splash is visible, so they are shown
		/// here once the splash closes.
		/// </summary>
		public override void OnCloseSplashView(Object sender)
		{
			ShowBackupNotifications();
		}

		public override void MainAction(object sender, HandledEventArgs args)
		{
			base.MainAction(sender, args);

			if (SelectedItem == null)
			{
				Logger.Info("Can't start backup: SelectedItem is null");
				return;
			}
			if (SelectedItem.dInfo == null)
			{
				Logger.Info("Can't start backup: SelectedItem.dInfo is null");
				return;
			}
			// A null label is replaced by a random file name. Colons and the other illegal
			// characters are then removed.
			string fileName = (SelectedItem.dInfo.label != null) ? SelectedItem.dInfo.label : Path.GetRandomFileName();
			fileName = fileName.Replace(":", "");
			fileName = RemoveIllegalChars(fileName);

			backupParamsWindow = new BackupParamsWindow();
			backupParamsWindow.FileName = fileName;
			backupParamsWindow.SelectedDisk = SelectedItem;
			backupParamsWindow.Owner = Global.Instance.MainWindow;

			OverlayVisible = true;
			var res = backupParamsWindow.ShowDialog();
			OverlayVisible = false;
			// The event is marked handled whatever the dialog returned.
			args.Handled = true;

			if (res == true)
			{
				StartBackup(backupParamsWindow.SelectedDisk, backupParamsWindow.FilePath, backupParamsWindow.PartialRange);
			}
			backupParamsWindow = null;
		}

		public override void DiskRemoved(DiskInfoWrapper diw)
		{
			base.DiskRemoved(diw);
			// The match is by the dInfo reference. Any open message boxes are closed along with
			// the dialog.
			if (backupParamsWindow != null && backupParamsWindow.SelectedDisk.dInfo == diw.dInfo)
			{
				backupParamsWindow.Close();
				backupParamsWindow = null;
				Utils.CloseAllMessageBoxes();
			}
		}

		public override void ReloadDiskListAction()
		{
			base.ReloadDiskListAction();
			// Reloads the data before raising the change for the count string, so the string
			// reflects the new list.
			ReloadData();
			OnPropertyChanged("StorageCountString");
		}

		public override void UpdateNaviControls()
		{
			base.UpdateNaviControls();

			if (AppstatNotification != null)
			{
				Global.Instance.CloseNotification(AppstatNotification);
			}

			BackButtonEnable = false;

			Title = "Disk Drill";
			HomeButtonVisible = HomeButtonEnable = false;
			HelpButtonEnable = HelpButtonVisible = true;

			ScanButtonLabel = Default_aspx.msg3101;
			ScanButtonVisible = true;

			TutorialLinkVisible = true;
			EmptyLabel = Default_aspx.msg3100;
			EmptySubLabel = Default_aspx.msg2714;

			// Notifications wait until the splash view is dismissed.
			if (SplashViewVisible)
			{
				return;
			}
			ShowBackupNotifications();
		}

		public override void WillClosingView()
		{
			base.WillClosingView();
			HomeButtonVisible = HomeButtonEnable = false;
			HelpButtonEnable = HelpButtonVisible = false;

			// Leaving the view closes both notifications but does not set their don't-show flags.
			ucFloatingNotification notification = Global.Instance.FindNoification(NotificationActionType.ntBackupRisk);
			if (notification != null)
			{
				Global.Instance.CloseNotification(notification);
			}
			notification = Global.Instance.FindNoification(NotificationActionType.ntBackupBestResults);
			if (notification != null)
			{
				Global.Instance.CloseNotification(notification);
			}
		}

		public override void OKAction(object sender, HandledEventArgs args)
		{
			base.OKAction(sender, args);
			// Saves the flag only if the splash was visible, so later constructions start without
			// it.
			if (SplashViewVisible)
			{
				RegistryHelper.SaveIntValue(1, "DontShowSplashBackup");
			}
			SplashViewVisible = false;
			UpdateControls();
		}

		public override void UpdateControls()
		{
			base.UpdateControls();
			DiskInfoVisibility = false;
		}

		public override void SelectionChanged()
		{
			base.SelectionChanged();
			// Disk info is visible only for a non-null selection that is not BitLocker-locked.
			DiskInfoVisibility = !CheckBitLocker();

			if (SelectedItem == null)
			{
				DiskInfoVisibility = false;
			}

			EmptyPanelVisible = EmptyLabelVisible = (SelectedItem == null);

			if (SelectedItem != null && SelectedItem.dInfo != null)
			{
				// The scan button is enabled only when the disk reports scan methods. With no
				// selection it keeps its previous state.
				ScanButtonEnable = (SelectedItem.dInfo.availableScanMethods() != null);
			}
		}

		public override void NotificationCloseAction(object sender, HandledEventArgs args)
		{
			ucFloatingNotification notification = sender as ucFloatingNotification;

			if (notification != null)
			{
				// Closing either backup notification saves its flag permanently. Other
				// notification types are ignored.
				if (notification.NotificationType == NotificationActionType.ntBackupRisk)
				{
					RegistryHelper.SaveIntValue(1, "DontShowBackupRiskNotif");
				}

				if (notification.NotificationType == NotificationActionType.ntBackupBestResults)
				{
					RegistryHelper.SaveIntValue(1, "DontShowBackupBestResultsNotif");
				}
			}
		}
		#endregion
	}
}
