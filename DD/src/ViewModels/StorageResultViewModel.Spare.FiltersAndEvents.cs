/*
 * Drives the results screen's alert banner, session loading and saving, file filters and reactions
 * to disk events, with most state kept in the shared session manager. After a session loads,
 * `LoadComplete` asks the session manager to rebuild the file list. Its callback finishes the scan
 * state, clears the Load flag that `ClearFilters` checks, and then shows GPR parameters. Filter
 * methods write values into the session's filter fields and reload the list only when a field
 * actually changed. Bad-block and overheating checks reuse one entry per alert type in the
 * notification list, so repeated checks update it instead of adding copies.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using AT.MIN;
using Claunia.PropertyList;
using DD.classes;
using DD.Commands;
using DD.Resources.Strings;
using DD.UserControls;
using DD.Views;
using DiskDrill.GA;
using NortaRo;
using static NortaRo.Localizer;

namespace DD.ViewModels
{
	/// <summary>
	/// Storage Results View for file list and filters panel and toolbar
	/// </summary>
	public partial class StorageResultViewModel
	{
		/// <summary>
		/// The setters of these three auto-properties do not notify, so `CheckForGPRScan` raises
		/// `OnPropertyChanged` for each one by hand after assigning it.
		/// </summary>
		public string CameraType { get; set; }
		public string ClusterSize { get; set; }
		public string ClusterStart { get; set; }

		/// <summary>
		/// The stored value and the container visibility can differ. For a GPR scan with the
		/// user-selected parameters shown, hiding notifications still keeps the container open.
		/// Example: GPR, `UserSelectedParamsVisible` true, value false gives a zero border,
		/// container true and property false.
		/// </summary>
		public bool ScanNotificationVisible
		{
			get { return (bool)GetValue(ScanNotificationVisibleProperty); }
			set 
			{
				bool val = value;
				if (TypeOfScan == ScanType.GPR)
				{
					// A one-pixel bottom border separates the parameters panel from the
					// notifications only while notifications are shown.
					UserSelectedParamsBorder = value ? new Thickness(0, 0, 0, 1) : new Thickness(0, 0, 0, 0);
					if (UserSelectedParamsVisible && !val)
					{
						val = true;
					}
				}

				// The container is set before the property itself. `ResetScanNotifications` sets
				// the container false again afterwards, which overrides the GPR keep-open rule.
				ScanNotificationContainerVisible = val;
				SetValue(ScanNotificationVisibleProperty, value); 
				OnPropertyChanged("ScanNotificationVisible");
			}
		}

		public bool UserSelectedParamsVisible
		{
			get { return (bool)GetValue(UserSelectedParamsVisibleProperty); }
			set
			{
				SetValue(UserSelectedParamsVisibleProperty, value);
				OnPropertyChanged("UserSelectedParamsVisible");
			}
		}

		public Thickness UserSelectedParamsBorder
		{
			get { return (Thickness)GetValue(UserSelectedParamsBorderProperty); }
			set
			{
				SetValue(UserSelectedParamsBorderProperty, value);
				OnPropertyChanged("UserSelectedParamsBorder");
			}
		}

		public bool ScanNotificationContainerVisible
		{
			get { return (bool)GetValue(ScanNotificationContainerVisibleProperty); }
			set 
			{
				SetValue(ScanNotificationContainerVisibleProperty, value);
				OnPropertyChanged("ScanNotificationContainerVisible");
			}
		}

		public String ScanNotificationLabel
		{
			get { return (String)GetValue(ScanNotificationLabelProperty); }
			set { SetValue(ScanNotificationLabelProperty, value); OnPropertyChanged("ScanNotificationLabel"); }
		}

		public String ScanNotificationDescr
		{
			get { return (String)GetValue(ScanNotificationDescrProperty); }
			set { SetValue(ScanNotificationDescrProperty, value); OnPropertyChanged("ScanNotificationLabel"); }
		}

		public String ScanNotificationMainActionLabel
		{
			get { return (String)GetValue(ScanNotificationMainActionLabelProperty); }
			set { SetValue(ScanNotificationMainActionLabelProperty, value); OnPropertyChanged("ScanNotificationMainActionLabel"); }
		}

		public String ScanNotificationSecondActionLabel
		{
			get { return (String)GetValue(ScanNotificationSecondActionLabelProperty); }
			set { SetValue(ScanNotificationSecondActionLabelProperty, value); OnPropertyChanged("ScanNotificationSecondActionLabel"); }
		}

		public bool ScanNotificationMainBtnVisible
		{
			get { return (bool)GetValue(ScanNotificationMainBtnVisibleProperty); }
			set { SetValue(ScanNotificationMainBtnVisibleProperty, value); OnPropertyChanged("ScanNotificationMainBtnVisible"); }
		}
		public bool ScanNotificationSecondBtnVisible
		{
			get { return (bool)GetValue(ScanNotificationSecondBtnVisibleProperty); }
			set { SetValue(ScanNotificationSecondBtnVisibleProperty, value); OnPropertyChanged("ScanNotificationSecondBtnVisible"); }
		}

		public bool ScanNotificationHeaderVisible
		{
			get { return (bool)GetValue(ScanNotificationHeaderVisibleProperty); }
			set { SetValue(ScanNotificationHeaderVisibleProperty, value); OnPropertyChanged("ScanNotificationHeaderVisible"); }
		}

		/// <summary>
		/// `CheckForBadBlock` and `CheckForOverHeating` set this to the alert they insert or
		/// update, so the banner shows the latest alert.
		/// </summary>
		public ScanNotificationInfo SelectedScanNotification
		{
			get { return (ScanNotificationInfo)GetValue(SelectedScanNotificationProperty); }
			set { SetValue(SelectedScanNotificationProperty, value); OnPropertyChanged("SelectedScanNotification"); }
		}

		// remove all alerts
		void ResetScanNotifications()
		{
			// Clearing the list first and then forcing the container false hides the banner even
			// in the GPR case, where the `ScanNotificationVisible` setter alone would keep it
			// open.
			ScanNotificationInfoList.Clear();
			ScanNotificationVisible = false;
			ScanNotificationContainerVisible = false;
		}


		// check for specific notification
		ScanNotificationInfo FindNotification(NotificationActionType t)
		{
			// Linear search that returns the first entry of the given type, or null if there is
			// none. The alert checks rely on it to keep one entry per type.
			foreach (ScanNotificationInfo notify in ScanNotificationInfoList)
			{
				if (notify.NotificationType == t)
				{ 
					return notify;
				}
			}
			return null;
		}


		/// <summary>
		/// Complete the loading of the session
		/// </summary>
		/// <param name="error"></param>
		void LoadComplete(String error)
		{

			// Null and empty errors both log as "no error".
			Logger.Info("Load session complete with error: {0}", string.IsNullOrEmpty(error)?"no error":error);
			
			// if we press the close button during the loading session we need to close the application
			if (Global.Instance.FinalizationCommand == MainCommands.cmdQuit)
			{
				Global.Instance.CompleteProcess(ProcessActivity.Load);
				return;
			}
			
			Global.Instance.CloseProgressWindow();

			if (error != null)
			{
                Logger.Info(error);
                // error, can't load file
				CustomMessageBoxWindow m = new CustomMessageBoxWindow(Strings.Default_aspx.msg0576,Strings.Default_aspx.msg0575, MessageBoxButton.OK, MessageBoxImage.Error, true);
				m.OkButtonText = Strings.Default_aspx.msgok;
				// The overlay stays on only while the modal error box is open. The app then
				// navigates home and skips all further loading.
				Global.Instance.OverlayVisible = true;
				m.ShowDialog();
				Global.Instance.OverlayVisible = false;
				Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
				return;
			}

            // A partition found for the session means online mode: select it, mount the preview
            // and take the title and caption from the live disk. Otherwise the caption comes from
            // the stored session disk name, or is left empty.
            var disk = SessionManager.shared.partitionForLoadedSession();

			if (disk != null)
			{
				// mount on drum
				DisksEnumerator.shared.selected = disk;
				
				Mounter.shared.mountPreview();

						// check is disk connect
				if (DisksEnumerator.shared.selected != null)
				{
					ScanItem = DiskInfoWrapper.Get(DisksEnumerator.shared.selected);
				}

				if (ScanItem != null && !String.IsNullOrEmpty(ScanItem.Label))
				{
					MainFolderGroup.Title = ScanItem.Label;
				}
				
				ToolbarInfoLabel = CaptionLabel = Tools.sprintf(LocalizeString.Invoke("msg2942"), CurrentStorageLabel);
                UpdateSummaryLabels();
				UpdateCounters();
			}
			else
			{
                Logger.Info("offline session");
				// offline mode
				if (sessionInfo != null)
				{
					ToolbarInfoLabel = CaptionLabel = Tools.sprintf(LocalizeString.Invoke("msg2942"), sessionInfo.DiskName);
				}
				else
				{
					ToolbarInfoLabel = CaptionLabel = "";
				}
			}
			
			Telemetry.resetRecoveryChancesFiltersAndSortUsed();
            Telemetry.setSessionLoaded();

			// Read-only and offline flags are set before the file list update starts, so the view
			// is already in the right mode while loading runs.
			ChanceFilterVisible = IsRecoveryChancesVisible;
			ReadOnlyMode = IsOffline;
			DetailedResultsView.IsOffline = IsOffline;
			Global.Instance.ProgressCaption = Strings.Default_aspx.msg0464;

			Logger.Info("Load session start update file list");
			// Runs asynchronously with `LoadProgress` reporting progress. The callback order
			// matters: `UpdateFilesComplete`, then `ScanComplete(err, true)`, then the offline
			// alert, then removal of the Load flag, type update and GPR check. Until the Load flag
			// is removed, `ClearFilters` does nothing.
			SessionManager.shared.updateFiles(LoadProgress, (err) =>
			{
				UpdateFilesComplete(err);
				ScanComplete(err, true);
                Logger.Info("Load session update file list complete with error: {0}", string.IsNullOrEmpty(err) ? "no error" : err);

                if (IsOffline)
                {
                    OfflineNotification = Global.Instance.ShowNotification(
                        Strings.Default_aspx.msg3233,
                        Strings.Default_aspx.msg3232,
                        Strings.Default_aspx.msg3231,
                        Utils.FindImageByName("YellowAlert"),
                        NotificationActionType.ntOfflineMode);
                }

				Global.Instance.RemoveAciveProcess(ProcessActivity.Load);

                UpdateFileListTypes();

				CheckForGPRScan();

				// The preview tip is shown only when the product is not activated, the tip has not
				// been shown yet and the detailed results view is hidden.
				if (!ActivationHelper.IsActivated && PreviewTipDashboardShowed == false && DetailedResultsVisible == false)
				{
					ShowPreviewTipIfNeed();
				}
			});
		}


		/// <summary>
		/// Reads three numbers from the session's property-list scan parameters, with -1 marking a
		/// missing key. The casts assume each present value is an `NSNumber`.
		/// </summary>
		private GPRScanProperties GetGPRProprties()
		{
			var prop = new GPRScanProperties();

			int clusterSize = -1, clusterStart = -1;
			GprCameraType cameraType = GprCameraType.None;

            if (SessionManager.shared.scanParameters != null)
            {
                NSObject val;
                if (SessionManager.shared.scanParameters.TryGetValue("ClusterSize", out val))
                    clusterSize = ((NSNumber)val).ToInt();
                if (SessionManager.shared.scanParameters.TryGetValue("ClusterStart", out val))
                    clusterStart = ((NSNumber)val).ToInt();
				if (SessionManager.shared.scanParameters.TryGetValue("CameraType", out val))
					cameraType = (GprCameraType)((NSNumber)val).ToInt();
            }

            // A missing value gets the localized placeholder label and keeps -1 as its value.
            // Example: ClusterSize 4096 gives label "4096" and value 4096.
            prop.ClusterStart = new PropertiesItem { Label = clusterStart == -1 ? Strings.Default_aspx.msg2041 : clusterStart.ToString(), Value = Convert.ToInt32(clusterStart) };
            prop.ClusterSize = new PropertiesItem { Label = clusterSize == -1 ? Strings.Default_aspx.msg2041 : clusterSize.ToString(), Value = Convert.ToInt32(clusterSize) };
			// The camera value is stored as a boxed enum, so `CheckForGPRScan` must cast it back
			// to `GprCameraType`, not to int.
			prop.CameraType = new PropertiesItem { Label = GprScanner.cameraType2Name(cameraType), Value = cameraType };

			return prop;
		}


		/// <summary>
		/// Acts only on GPR sessions that have scan parameters, and attaches the selected disk when
		/// there is one.
		/// </summary>
		private void CheckForGPRScan()
		{
			if (SessionManager.shared.scanType == ScanType.GPR)
            {
				if (SessionManager.shared.scanParameters != null)
                {
					GPRProperties = GetGPRProprties();

					if (DisksEnumerator.shared.selected != null)
						GPRProperties.Disk = DiskInfoWrapper.Get(DisksEnumerator.shared.selected);

					// Any one non-negative value is enough to show the parameters panel. Example:
					// cluster size 4096 with the other two keys missing still shows it.
					if ((GprCameraType)GPRProperties.CameraType.Value >= 0 
						|| (int)GPRProperties.ClusterSize.Value >= 0 
						|| (int)GPRProperties.ClusterStart.Value >= 0)
					{
						CameraType = GPRProperties.CameraType.ToString();
						OnPropertyChanged("CameraType");

						ClusterSize = GPRProperties.ClusterSize.ToString();
						OnPropertyChanged("ClusterSize");

						ClusterStart = GPRProperties.ClusterStart.ToString();
						OnPropertyChanged("ClusterStart");

						// With `UserSelectedParamsVisible` true, the `ScanNotificationVisible`
						// setter keeps this container open for GPR even when notifications are
						// later hidden.
						ScanNotificationContainerVisible = true;
						UserSelectedParamsVisible = true;
					}
				}
			}
		}

		/// <summary>
		/// Saved session when the process is completed, we received a message about it should reset the current state
		/// <see cref="ResetSession"/>
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void SaveSessionComplete(object sender, EventArgs e)
		{
			// Event handler that only delegates to `ResetSession`.
			ResetSession();
		}
		
		
		private void SaveSessionAndComplite(MainCommands cmd)
		{
			// While a save is in progress, a second request is ignored.
			if (Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Save))
			{
				// it's mean, wee saving the current session when we get home command so now we can't press close again
				return;
			}
			
			
			// Start time used to log how long the save took.
			var SaveSessionBegin = DateTime.Now;
			
			Global.Instance.ProgressCaption = Strings.Default_aspx.msg0452;

			if (!Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Save))
			{
				Global.Instance.AciveProcesses |= ProcessActivity.Save;
			}


            // the numbers are the result of performance testing
            if (SessionManager.shared.totalFiles > 10000)
            {
                ProgressCaption = Strings.Default_aspx.msg0453;
                OverlayVisible = true;
                WindowProgressVisible = true;
                WindowProgressIsIndeterminate = true;
            }


				Logger.Info("Save session begin: {0}", SaveSessionPath);
				// The range callback always returns true. The completion callback receives null on
				// success or a message on failure.
				SessionManager.shared.saveSession(
					SaveSessionPath, 
					( range) => { return true; }, 
					( complete) => {
					// Only on success is the elapsed time logged and the current session recorded
					// through `SessionHelper`. A failure is just logged, and the progress window
					// is closed either way.
					if (complete == null)
					{
						Utils.WriteToLogCompleteTime(SaveSessionBegin, "Save session complete", SaveSessionPath);
						SessionHelper.SaveCurrentSession();
					}
					else
						Logger.Info("Save session: {0}", complete);
					
					Global.Instance.CloseProgressWindow();
					
					// With a backup object pending, the finalization command is cleared and home
					// is opened with that object. Otherwise the command passed in is kept. In both
					// branches `FinalizationCommand` is set before `CompleteProcess(Save)` runs.
					if (backupObject != null)
					{
						Global.Instance.FinalizationCommand = MainCommands.cmdNone;
						Global.Instance.CompleteProcess(ProcessActivity.Save);
						Global.Instance.MainCommand.Execute(MainCommands.cmdHome, backupObject);
					}
					else
					{
						Global.Instance.FinalizationCommand = cmd;
						Global.Instance.CompleteProcess(ProcessActivity.Save);
					}
				});
		}
		
		/// <summary>
		/// Clear the current filter, reset file list to the main folder group
		/// <see cref="StorageResultViewModel.ResetFiltersAction"/>
		/// </summary>
		private void ClearFilters()
		{
			// Non-dashboard reset: the side menu returns to the main group afterwards.
			ClearFilters(false);
		}


		private void ClearFilters(bool dashboard)
		{
			// Does nothing while a session is loading, because the Load flag is cleared only in
			// `LoadComplete`'s callback.
			if (Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Load))
			{
				return;
			}

            // reset control filter events
			ResetFiltersAction?.Invoke();

			// When only a folder is being shown and no filter changed, the folder is cleared and
			// the data reloaded locally, without touching the session filters.
			if (ShowFolder != null && filterChanged == false)
			{
				// reset folder
				ShowFolder = null;
				
				ReloadData();
                UpdateCounters();
            }
			
			// The search text is cleared only for a dashboard reset.
			if (dashboard == true && SessionManager.shared.filterSearch != null)
			{
				SessionManager.shared.filterSearch = null;
			}

			// reset all filters in session
			if (filterChanged || dashboard)
			{
				// Each session field is written only when it differs from its default, so
				// unchanged fields are not reassigned.
				if (SessionManager.shared.filterGroup != (FileGroupType)0)
					SessionManager.shared.filterGroup = 0;
				
				if (SessionManager.shared.filterExts != null)
					SessionManager.shared.filterExts = null;
				
				if (SessionManager.shared.filterExtsExclude != false)
					SessionManager.shared.filterExtsExclude = false;
				
				if (SessionManager.shared.filterDateMin != null)
					SessionManager.shared.filterDateMin = null;
				
				if (SessionManager.shared.filterDateMax != null)
					SessionManager.shared.filterDateMax = null;
				
				if (SessionManager.shared.filterLostPartition != null)
					SessionManager.shared.filterLostPartition = null;
				
				if (SessionManager.shared.filterSizeMin != null)
					SessionManager.shared.filterSizeMin = null;
				
				if (SessionManager.shared.filterSizeMax != null)
					SessionManager.shared.filterSizeMax = null;
				
				if (SessionManager.shared.filterSystem != false)
					SessionManager.shared.filterSystem = false;
				
				if (SessionManager.shared.filterPossibleDuplicates != false)
					SessionManager.shared.filterPossibleDuplicates = false;

				if (SessionManager.shared.filterFolder != null)
					SessionManager.shared.filterFolder = null;
				
				if (SessionManager.shared.filterRecoveryChance != RecoveryChanceFilter.None)
				{
					SessionManager.shared.filterRecoveryChance = RecoveryChanceFilter.None;
				}

				if (ShowFolder != null)
				{
					ShowFolder = null;
				}

                // just flag to prevent reload before the complete re-set filters
				IgnoreSideMenuSelection = true;

				// A dashboard reset reloads the list but leaves the side-menu selection as it is.
				UpdateFileListWithProgress(true);

                if (dashboard == false)
                {
					SelectedSideMenuItem = this.MainFolderGroup;
					MainFolderGroup.IsSelected = true;
				}

				IgnoreSideMenuSelection = false;
			}
			
			// Reads `filterChanged` after all the resets, so the reset button reflects the state
			// after clearing.
			ResetFiltersVisible = filterChanged;
		}
		
		// user press cancel on percent filter
		public void CancelFilter(FilterObject properties)
		{
		}

		FilterObject CurrentTypeFilterProperties { get; set; }


		/// <summary>
		/// Clears one filter kind in the session and reloads only if a value was set. Modes other
		/// than the four cases leave everything unchanged.
		/// </summary>
		public void ResetFilter(FilterObject properties)
		{
			bool needReload = false;
			CurrentTypeFilterProperties = null;

			switch (properties.mode)
			{
				case FilterMode.fmChances:
				{
					if (SessionManager.shared.filterRecoveryChance != RecoveryChanceFilter.None)
					{
						SessionManager.shared.filterRecoveryChance = RecoveryChanceFilter.None;
						needReload = true;
					}
					break;
				}
				case FilterMode.fmDate:
				{
					if (SessionManager.shared.filterDateMax != null || SessionManager.shared.filterDateMin != null)
					{
						SessionManager.shared.filterDateMax = null;
						SessionManager.shared.filterDateMin = null;
						needReload = true;
					}
					break;
				}
				case FilterMode.fmSize:
				{
					if (SessionManager.shared.filterSizeMax != null || SessionManager.shared.filterSizeMin != null)
					{
						SessionManager.shared.filterSizeMax = null;
						SessionManager.shared.filterSizeMin = null;
						needReload = true;
					}
					break;
				}
				case FilterMode.fmFileType:
				{
					CurrentTypeFilterProperties = null;
					// A type reset also clears the exclusion flag and the lost-partition filter,
					// but only when a group or extension list was set. The main group is
					// reselected in every case, even without a reload.
					if (SessionManager.shared.filterGroup != (FileGroupType)0 || SessionManager.shared.filterExts != null)
					{
						SessionManager.shared.filterGroup = (FileGroupType)0;
						SessionManager.shared.filterExts = null;
						SessionManager.shared.filterExtsExclude = false;
						SessionManager.shared.filterLostPartition = null;
						needReload = true;
					}
					IgnoreSideMenuSelection = true;
					

					MainFolderGroup.IsSelected = true;
					SelectedSideMenuItem = MainFolderGroup;
				
					IgnoreSideMenuSelection = false;

					break;
				}
			}

			if (needReload == true)
			{
				UpdateFileListWithProgress(true);
			}
		}

		/// <summary>
		/// Copies the filter values into the session and reloads through
		/// `UpdateFileListWithProgress` when needed. With `setFilterContol` true, the properties
		/// are pushed back to the filter control, and the file-type case skips selecting a
		/// side-menu item.
		/// </summary>
		public void ApplyFilter(FilterObject properties, bool setFilterContol = false)
		{
			bool needReload = false;

			DetailedResultsView.ResetScroll = true;

			switch (properties.mode)
			{
				case FilterMode.fmShow:
				{
					// `filterSystem` holds the inverse of `isHideSystem`, so equal values mean a
					// mismatch. Example: hide true with `filterSystem` true sets it to false and
					// reloads.
					if (SessionManager.shared.filterSystem == properties.isHideSystem)
					{
						needReload = true;
						SessionManager.shared.filterSystem = !properties.isHideSystem;
					}

					if (SessionManager.shared.filterPossibleDuplicates != properties.isHideDuplicates)
					{
						needReload = true;
						SessionManager.shared.filterPossibleDuplicates = properties.isHideDuplicates;
					}

					// folder
					if (properties.ObjectValue != null)
					{
						ShowItem item = (ShowItem)properties.ObjectValue;
						if (item.ObjectValue != null)
						{
							AbstractFolder folder = (AbstractFolder)item.ObjectValue;
							ShowFolder = folder;
							CurrentPath = ShowFolder.fileName;
						}
						else
						{
							ShowFolder = null;
							CurrentPath = "\\"; // root
						}
					}
					else
					{
						ShowFolder = null;
						CurrentPath = "\\"; // Root
					}

					// In plain view the folder goes into the session filter, with a reload only on
					// change. In the other view the session folder and `RootFolders` are cleared,
					// with a reload if a folder had been set.
					if (PlainViewButtonChecked)
					{
						if (properties.RootFolders == null)
						{
							DetailedResultsView.ViewFilter.Filter.SaveRootFolders();
						}
						if (ShowFolder != SessionManager.shared.filterFolder)
						{
							SessionManager.shared.filterFolder = ShowFolder;
							needReload = true;
						}
					}
					else
					{
						if (SessionManager.shared.filterFolder != null)
						{ 
							needReload = true;
						}

						properties.RootFolders = null;
						SessionManager.shared.filterFolder = null;
					}

					// Without a session change, the list is refreshed locally by `ReloadData`.
					// Counters are updated in both cases.
					if (needReload == false)
					{
						ReloadData();
					}
					
					UpdateCounters();
					ResetFiltersVisible = filterChanged;
					break;
				}

				case FilterMode.fmChances:
				{
					Telemetry.SendRecoveryChancesFiltersUsed();

					// The chance filter always triggers a reload, even when the same value is
					// chosen again.
					SessionManager.shared.filterRecoveryChance = properties.ChanceFilter;
					needReload = true;
					break;
				}

				case FilterMode.fmDate:
				{
					// get date from filter
					SessionManager.shared.filterDateMin = properties.FromDate;
					SessionManager.shared.filterDateMax = properties.ToDate;
					needReload = true;

					ShowDateFilterNotification();
					break;
				}

				case FilterMode.fmSize:
				{
					// get size from filter
					SessionManager.shared.filterSizeMin = properties.FromSize;
					SessionManager.shared.filterSizeMax = properties.ToSize;
					needReload = true;
					break;
				}
				case FilterMode.fmFileType:
				{
					// The exclusion list is applied first, and a single extension then replaces it
					// as a lowercase include list. Example: exclude {"tmp"} plus extension "JPG"
					// gives filterExts {"jpg"} with exclude false.
					CurrentTypeFilterProperties = properties;
					if (properties.ExcludeExt != null)
					{
						SessionManager.shared.filterExts = properties.ExcludeExt;
						SessionManager.shared.filterExtsExclude = true;
					}
					else
					{
						SessionManager.shared.filterExts = null;
						SessionManager.shared.filterExtsExclude = false;
					}

					SessionManager.shared.filterGroup = properties.FileType;
					if (properties.Extension != null)
					{
						String[] ext = new string[] { properties.Extension.ToLower() };
						SessionManager.shared.filterExts = ext;
						SessionManager.shared.filterExtsExclude = false;
					}

					needReload = true;

					
					if (setFilterContol == false)
					{
						SelectSideMenuItem(properties);
					}

					break;
				}
			}
			if (setFilterContol == true)
			{
				SetFilterControl?.Invoke(properties, null);
			}

			if (needReload == true)
			{
				UpdateFileListWithProgress(true);
			}
		}

		/// <summary>
		/// Recursive search. For a group filter, the first item whose `Type` matches is returned.
		/// For an extension, the matching group's children are searched and the group itself is
		/// returned if no child matches, while a child match expands the group. Extension items
		/// match their titles case-insensitively. Returns null when nothing matches.
		/// </summary>
		private SideMenuItem FindSideMenuItem(ObservableCollection<SideMenuItem> items, FilterObject properties)
		{
			SideMenuItem selectedItem = null;
			foreach (SideMenuItem item in items)
			{
				if (properties.IsExtension == false)
				{
					if ((FileGroupType)item.Type != properties.FileType)
						continue;

					selectedItem = item;
					break;
				}

				// extension
				if (item.ActionType == SideMenuActionType.smFileGroupType
					&& (FileGroupType)item.Type == properties.FileType)
				{
					selectedItem = FindSideMenuItem(item.Children, properties);

					// if we expand item and not find selection we need select own item
					if (selectedItem == null)
					{
						selectedItem = item;
						break;
					}
					else
					{ 
						// when selected child item we need expand own group
						item.IsExpanded = true;
					}
					break;
				}
				else if (item.ActionType == SideMenuActionType.smExtension
					&& properties.Extension != null
					&& item.Title.ToUpper() == properties.Extension.ToUpper())
				{
					selectedItem = item;
					break;
				}
			}
			return selectedItem;
		}

		private void SelectSideMenuItem(FilterObject properties)
		{
			// Both ignore flags are raised so that setting `IsSelected` does not start another
			// selection reload. They are lowered in reverse order.
			SideBarTree.IgnoreSelection = true;
			IgnoreSideMenuSelection = true;

			var selectedItem = FindSideMenuItem(SideMenuCollection, properties);
			selectedItem.IsSelected = true;

			IgnoreSideMenuSelection = false;
			SideBarTree.IgnoreSelection = false;
		}


		// When session loaded, scanning is finished or new disk inserted we need update the control state
		private void RecoveryChancesEnabled(bool enabled)
		{
			// reload from session if we do not know what scan was
			if (TypeOfScan == ScanType.NotSet)
			{
				TypeOfScan = SessionManager.shared.scanType;
			}

			// A missing registry value counts as 1, and any nonzero value is true. Example:
			// registry 0 hides and disables the chance filter whatever the scan type.
			Scanner.shared.isCalculateRecoveryChances = Convert.ToBoolean(RegistryHelper.GetIntValue("CalculateRecoveryChances", 1)) && SessionManager.shared.isScanTypeRequireRecoveryChances(TypeOfScan);
			//enabled on when session loaded
			ChanceFilterVisible = Scanner.shared.isCalculateRecoveryChances;
			// The filter is enabled only when it is both requested and visible.
			ChanceFilterEnabled = enabled && ChanceFilterVisible;
		}

		public bool IsRecoveryChancesVisible
		{
			get
			{ 
				// Reads the session's flag, not the scanner's one that `RecoveryChancesEnabled`
				// sets.
				return SessionManager.shared.isCalculateRecoveryChances; 
			}
		}


		public override void DiskAdded(DiskInfoWrapper diw)
		{
			// Closes the offline alert once the session is no longer offline.
			ReadOnlyMode = IsOffline;
			if (!IsOffline && OfflineNotification != null)
			{
				Global.Instance.CloseNotification(OfflineNotification);
				OfflineNotification = null;
			}

			// A null wrapper or disk returns without calling the base handler.
			if (diw == null || diw.dInfo == null)
				return;
			
			// The selected disk was reconnected: the bad-block counter is reset and scanning
			// resumes if possible. Start/stop is enabled when the scan is incomplete or a restart
			// is pending.
			if (!IsOffline && DisksEnumerator.shared.selected == diw.dInfo)
			{
				UpdateMainActionButton();
				BadBlocksCount = 0;
				ContinueScanIfPossible();

				StartStopButtonEnable = !SessionManager.shared.scanComplete;
				if (mustRestart && !StartStopButtonEnable)
					StartStopButtonEnable = true;

				ReloadPreview?.Invoke();
			}

			DetailedResultsView.IsOffline = IsOffline;

            if (RecoveryPathSelector != null)
            {
                RecoveryPathSelector.LoadDestinations();
            }

			base.DiskAdded(diw);
		}

		public override void DiskRemoved(DiskInfoWrapper diw)
		{
			// A null wrapper or disk returns without calling the base handler.
			if (diw == null || diw.dInfo == null)
				return;

			ReadOnlyMode = IsOffline;

			DetailedResultsView.IsOffline = IsOffline;

			// Removing a disk other than the selected one, while online, only refreshes the
			// recovery destinations.
			if (!IsOffline && DisksEnumerator.shared.selected != diw.dInfo)
			{
                if (RecoveryPathSelector != null)
                {
                    RecoveryPathSelector.LoadDestinations();
                }

				base.DiskRemoved(diw);
				return;
			}

			// Example: with 0 files, or when the scan can be restarted or resumed, start/stop is
			// disabled.
			StartStopButtonEnable = SessionManager.shared.totalFiles > 0 && !CanRestartOrResume && !IsOffline;
			// Going offline clears thumbnails, shows the offline alert, closes the destination
			// picker and all windows, and marks the scan to be continued later.
			if (IsOffline)
			{
				AbstractFSObjectExtension.ClearThumbCache();

				UpdateMainActionButton();
				OfflineNotification = Global.Instance.ShowNotification(
					Strings.Default_aspx.msg3233,
					Strings.Default_aspx.msg3232,
					Strings.Default_aspx.msg3231,
					Utils.FindImageByName("YellowAlert"),
					NotificationActionType.ntOfflineMode);
				
				if (RecoveryPathSelector != null)
				{
					RecoveryPathSelector.Close();
					RecoveryPathSelector = null;
				}

				isNeedContinueScan = true;
				CloseAllWindowsIfNeed();
				Utils.CloseAllMessageBoxes();
				Utils.CloseAllPopups();

				ReloadPreview?.Invoke();
			}
			// The picker is set to null in the offline branch, so destinations are reloaded here
			// only when still online.
			if (RecoveryPathSelector != null)
			{
				RecoveryPathSelector.LoadDestinations();
			}
			base.DiskRemoved(diw);
		}

		public override void DiskChanged(DiskInfoWrapper diw)
		{
			try
			{
				// The base handler runs first. The bad-block check follows only for the selected
				// disk.
				base.DiskChanged(diw);
				//if changed current device
				if (diw != null && diw.dInfo != null)
				{
					if (DisksEnumerator.shared.selected != null && DisksEnumerator.shared.selected == diw.dInfo)
					{
						CheckForBadBlock();
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions are swallowed and are logged only in verbose mode.
				if (Logger.IsVerbose)
				{
					Logger.Info("StorageResultViewModel.DiskChanged exception: {0}", ex.Message);
				}
			}
		}

		/// <summary>
		/// Keeps the highest bad-block count seen so far. `DiskAdded` resets it to 0 when the
		/// selected disk reconnects.
		/// </summary>
		public ulong BadBlocksCount { get; set; }
		public bool IgnoredBadBlocks { get; set; }
		public bool IgnoredOverheating { get; set; }
// check for badblocks in SmartInfo
		public void CheckForBadBlock()
		{
			// Runs only while the scanner is busy and the user has not dismissed bad-block alerts.
			if (IgnoredBadBlocks || !Scanner.shared.isBusy)
				return;
			if (DisksEnumerator.shared.selected != null 
				&& (DisksEnumerator.shared.selected.badBlocks > 0 || BadBlocksCount > 0))
			{
                var find = true;
                // An existing backup alert is reused, and only its label is updated.
                var result = FindNotification(NotificationActionType.ntBackup);
                if (result == null)
                {
                    find = false;

                    result = new ScanNotificationInfo();
                    result.Title = Strings.Default_aspx.msg3221;

                    result.ScanNotificationDescr = Strings.Default_aspx.msg0601;

                    result.ScanNotificationMainActionLabel = Strings.Default_aspx.msg3224;
                    result.ScanNotificationSecondActionLabel = Strings.Default_aspx.msg3225;

                    result.ScanNotificationMainBtnVisible = true;
                    result.ScanNotificationSecondBtnVisible = true;
                    result.NotificationType = NotificationActionType.ntBackup;
                }

                // Takes the larger count. Example: the disk reports 3 while 5 are stored, so the
                // label shows 5.
                BadBlocksCount = DisksEnumerator.shared.selected.badBlocks > BadBlocksCount ? DisksEnumerator.shared.selected.badBlocks : BadBlocksCount;
                result.ScanNotificationLabel = Tools.sprintf(LocalizeString.Invoke("msg0513"), BadBlocksCount.ToString());
                
                if (!find)
                {
                    // New alerts go to the front of the list.
                    ScanNotificationInfoList.Insert(0, result);
                }

                SelectedScanNotification = result;
                // Setting this to true also makes the container visible, through its setter.
                ScanNotificationVisible = true;
                // The header is shown only when more than one alert is listed.
                ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
			}
		}
		
		// check disk temperature
		public void CheckForOverHeating()
		{
            if (Logger.IsVerbose)
            {
                Logger.Info("CheckForOverHeating");
            }

			// Same gating as the bad-block check, using the overheating dismissal flag.
			if (IgnoredOverheating || !Scanner.shared.isBusy)
				return;
			if (DisksEnumerator.shared.selected != null)
			{
				DiskInfoWrapper info = DiskInfoWrapper.Get(DisksEnumerator.shared.selected);
				if (info == null)
					return;

				// An alert is needed only when SMART data exists and the wrapper reports
				// overheating.
				bool needsToShowOverHeating = info.dInfo.smartInfo != null && info.IsOverHeating;

                if (Logger.IsVerbose)
                {
                    Logger.Info("CheckForOverHeating: needs to show overheating alert: {0}", needsToShowOverHeating.ToString());
                }

				if (needsToShowOverHeating)
				{
					var find = true;
					var result = FindNotification(NotificationActionType.ntSmartProblem);
					// An existing alert is selected again unchanged. Its texts are set only when
					// it is first created.
					if (result == null)
					{
						find = false;
						result = new ScanNotificationInfo();
						result.Title = Strings.Default_aspx.msg3438;
						result.ScanNotificationLabel = Strings.Default_aspx.msg2761;
						result.ScanNotificationDescr = Strings.Default_aspx.msg3451;
						result.ScanNotificationMainBtnVisible = true;
						result.ScanNotificationSecondBtnVisible = true;
						result.ScanNotificationMainActionLabel = Strings.Default_aspx.msg0238;
						result.ScanNotificationSecondActionLabel = Strings.Default_aspx.msg3225;
						result.NotificationType = NotificationActionType.ntSmartProblem;
					}
					if (!find)
					{
						ScanNotificationInfoList.Insert(0, result);
					}

					SelectedScanNotification = result;
					ScanNotificationVisible = true;
					ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
				}
			}
		}
	}
}
