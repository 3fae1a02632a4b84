/*
 * Holds the state of the scan results screen: filter objects, toolbar and panel flags, side menu
 * items and the current root folder that the result views read. Most bindable values are kept in
 * dependency properties via GetValue/SetValue and also raise OnPropertyChanged, so bindings using
 * either route see changes. The constructor runs InitModelWithScanObject, which sets toolbar
 * defaults and attaches this instance's handlers to the shared NortaRo session, and only then
 * reads the current sort. CreateSideMenuCollection rebuilds the side menu and the file group lists
 * from the session's per-group counts. The Selected*Item setters act as one-shot triggers that
 * open the detailed view and select the matching side menu entry.
 */
using DD.classes;
using DD.Converters;
using DD.Resources.Strings;
using DD.UserControls;
using DD.Views;
using DD.Windows;
using DataVirtualization;
using NortaRo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using static DD.classes.Utils;

namespace DD.ViewModels
{
    public partial class StorageResultViewModel : BaseViewModel
    {
        /// <summary>
        /// Scan object kept apart from the active one; nothing in this part reads or writes it.
        /// </summary>
        private ScanObject backupObject;

        /// <summary>
        /// Parameterless events that let views open, close, reset or reload the preview panel and
        /// learn that marks changed.
        /// </summary>
        public event Action ShowPreview;
        public event Action ClosePreview;
        public event Action ResetPreview;
        public event Action ReloadPreview;
        public event Action MarkChanged;
        /// <summary>
        /// ApplySort and ResetFolders are plain delegate fields, not events, so any holder can
        /// replace or invoke them directly, and invoking one while it is null throws.
        /// </summary>
        public Action ApplySort;
        public Action ResetFolders;
        /// <summary>
        /// Raised through the standard EventHandler signature for subscribers waiting on progress
        /// completion.
        /// </summary>
        public event EventHandler OnProgressCompleteEvent;

        /// <summary>
        /// One FilterObject per filter mode (show, file type, size, date, recovery chance), each
        /// created once with its mode and kept for the model's lifetime.
        /// </summary>
        public FilterObject FilterViewProperties { get; set; } = new FilterObject(FilterMode.fmShow);
        public FilterObject FilterTypeProperties { get; set; } = new FilterObject(FilterMode.fmFileType);
        public FilterObject FilterSizeProperties { get; set; } = new FilterObject(FilterMode.fmSize);
        public FilterObject FilterDateProperties { get; set; } = new FilterObject(FilterMode.fmDate);
        public FilterObject FilterChanceProperties { get; set; } = new FilterObject(FilterMode.fmChances);
        public DetailedResultsView DetailedResultsView { get; set; }
        public SimpleResultsView SimpleResultsView { get; set; }
        /// <summary>
        /// Folder the user narrowed the structured view to; RootFolder uses it only while it has
        /// files and clears it otherwise.
        /// </summary>
        public AbstractFolder ShowFolder { get; set; }
        private NortaRo.AbstractFolder rootFolder;
        /// <summary>
        /// Lazily computed and cached tree root for the result views; once built it is returned
        /// unchanged until someone sets it, usually to null, to force a rebuild.
        /// </summary>
        public NortaRo.AbstractFolder RootFolder
        {
            get
            {
                // Rebuild only when the cache is empty; a non-null cached root skips every check
                // below, including the view mode and ShowFolder.
                if (rootFolder == null)
                {
                    // Plain view shows a flat file list from the session, ignoring ShowFolder and
                    // the adaptive structure setting.
                    if (MainToolbar.Instance.PlainViewButtonChecked)
                    {
                        rootFolder = NortaRo.SessionManager.shared.plainFiles();
                    }
                    else
                    {
                        NortaRo.AbstractFolder f = NortaRo.SessionManager.shared.structuredFiles();
                        if (f == null)
                        {
                            rootFolder = null;
                        }

                        // A ShowFolder with allCount above zero replaces the structured tree, even
                        // when structuredFiles returned null; with allCount 0 it is cleared so the
                        // next rebuild falls back to the full tree.
                        if (ShowFolder != null)
                        {
                            if (ShowFolder != null && ShowFolder.allCount > 0)
                                f = ShowFolder;
                            else
                                ShowFolder = null;
                        }
                        
                        if (f != null)
                        {
                            // With the global adaptive ignore setting on, the folder's
                            // adaptiveRoot is used instead of the folder itself, so views see the
                            // adaptive structure of whichever folder was chosen above.
                            rootFolder = Global.Instance.UseAdaptiveIgnoreStructure ? f.adaptiveRoot : f;
                        }
                        else rootFolder = null;
                    }
                }

                return rootFolder;
            }
            set
            {
                // Setting null here is the way to make the next read rebuild the root from the
                // current view mode and ShowFolder.
                rootFolder = value;
            }
        }

        /// <summary>
        /// Name shown for the storage being viewed: the selected disk's label, or the storage side
        /// menu title when no disk is selected.
        /// </summary>
        private string CurrentStorageLabel
        {
            get
            {
                // A null selection is the case for sessions without a selected disk, where
                // MainFolderGroup is expected to be built already.
                if (NortaRo.DisksEnumerator.shared.selected == null)
                {
                    return MainFolderGroup.Title;
                }

                return NortaRo.DisksEnumerator.shared.selected.label;
            }
        }

        /// <summary>
        /// Callback slots set from outside for resetting filters and syncing filter controls;
        /// invoked by code elsewhere in the class.
        /// </summary>
        public Action ResetFiltersAction;
        public EventHandler SetFilterControl;
        private FileTypeItem selectedGroupTypeItem;
        private FileTypeItem selectedFileTypeItem;
        private FileTypeItem selectedLostPartitionItem;
        /// <summary>
        /// Side menu item that was selected before the current one; updated on every assignment to
        /// SelectedSideMenuItem.
        /// </summary>
        private SideMenuItem prevSideMenuItem;
        private SideMenuItem _selectedSideMenuItem;
        private TreeNode _selectedNode;
        private AbstractFSObject _selectedItem;
     
        /// <summary>
        /// Public backing fields of the mount button properties; writing them directly changes the
        /// value without raising OnPropertyChanged.
        /// </summary>
        public string _mountResultsButtonTitle;
        public bool _mountResultsButtonEnable;
        public bool _mountResultsButtonVisible;
        private bool homeActionAlertShowed;
        private FolderObjectSort _sort;
        private bool mustRestart;
        private bool interruptedByError;
        /// <summary>
        /// One-time flags, like homeActionAlertShowed, recording that an alert was already shown so
        /// it is not repeated.
        /// </summary>
        private bool gprCameraTypesSelectionAlertShowed;

        /// <summary>
        /// Notifications listed for the current scan; created once and emptied via
        /// ResetScanNotifications during initialisation.
        /// </summary>
        public ObservableCollection<ScanNotificationInfo> ScanNotificationInfoList { get; set; } = new ObservableCollection<ScanNotificationInfo>();

        /// <summary>
        /// Starts empty and holds the camera list text from the last GPR scan.
        /// </summary>
        private string GPRScanLastFoundCamerasList { get; set; } = string.Empty;

        /// <summary>
        /// Initialisation must come first because it sets up commands, toolbar state and session
        /// callbacks before the sort is applied.
        /// </summary>
        public StorageResultViewModel() : base()
        {
            // Also switches the screen to the simple results view via ShowDetailedView(false).
            InitModelWithScanObject();
            this.Sort = DD.classes.FSObjectBase.CurrentSort;
            // The direction is derived from the sort value itself: any sort whose integer value is
            // not above UserPreferences.SortCount counts as ascending, as the trailing note
            // states, and any higher value as descending.
            SortDirection = (int) this.Sort <= DD.classes.UserPreferences.SortCount; //Sort Asc
        }

        /// <summary>
        /// Resets the model to its start state: no active processes, a new StorageCommand bound to
        /// this model, simple view shown, and default titles and flags for every toolbar button.
        /// </summary>
        private void InitModelWithScanObject()
        {
            // Clearing the global activity first means no earlier process is treated as still
            // running while the screen is set up.
            Global.Instance.AciveProcesses = ProcessActivity.None;
            ResultsCommand = new DD.Commands.StorageCommand(this);
            // false keeps the detailed results hidden, so a fresh screen opens on the dashboard
            // style simple view.
            ShowDetailedView(false);
            
            MountResultsButtonTitle = Default_aspx.msg2960;
            MountResultsButtonEnable = MountResultsButtonVisible = false;

            FiltersButtonChecked = FiltersButtonVisible = false;
            FiltersButtonTitle = Default_aspx.msg2685;

            PreviewButtonVisible = PreviewButtonEnable = true;
            PreviewButtonChecked = true;

            SortButtonVisible = SortButtonEnable = true;

            TableViewButtonVisible = TableViewButtonEnable = true;
            IconsViewButtonVisible = IconsViewButtonEnable = true;
            PlainViewButtonVisible = PlainViewButtonEnable = true;
            StructViewButtonVisible = StructViewButtonEnable = true;

            IsLostPartintionLabelVisible = false;

            MainButtonVisible = MainButtonEnable = false;
            SecondaryButtonEnable = SecondaryButtonVisible = false;
            MainButtonTitle = Default_aspx.msg0019;
            SecondaryButtonTitle = Default_aspx.msg2625;
            HomeButtonTitle = Default_aspx.msg3290;

            HelpButtonEnable = HelpButtonVisible = false;

            MainToolbar.Instance.PreviewVisible = true;

            // Default layout is the table view with the structured tree; plain and icon views
            // start unchecked, and RootFolder reads the plain view flag from MainToolbar when it
            // builds the root.
            TableViewButtonChecked = true;
            IconsViewButtonChecked = false;
            StructViewButtonChecked = true;
            PlainViewButtonChecked = false;

            // Home and start/stop stay visible but disabled until a scan state enables them.
            HomeButtonVisible = StartStopButtonVisible = true;
            HomeButtonEnable = StartStopButtonEnable = false;

            SelectedCountLabel = "";

            // Each session callback is cleared and then pointed at this instance's handler, so
            // file list, selection and autosave events from the shared session reach this model.
            NortaRo.SessionManager.shared.fileListChangedCallback = null;
            NortaRo.SessionManager.shared.fileListChangedCallback = FileListChangedHandler;

            NortaRo.SessionManager.shared.selectionChangedCallback = null;
            NortaRo.SessionManager.shared.selectionChangedCallback = SelectionChangedHandler;

            NortaRo.SessionManager.shared.autosaveRequiredCallback = null;
            NortaRo.SessionManager.shared.autosaveRequiredCallback = AutoSaveHandler;

            // Copied once here; later changes to IsRecoveryChancesVisible do not update
            // ChanceFilterVisible unless it is set again.
            ChanceFilterVisible = IsRecoveryChancesVisible;

            // Notification state is reset before the offline, complete and preview notification
            // objects are dropped below.
            ResetScanNotifications();

            this.OfflineNotification = null;
            this.CompleteNotification = null;
            this.PreviewNotification = null;
        }

        /// <summary>
        /// Rebuilds the side menu and the file group lists from scratch, reading each group's file
        /// count from the shared session at call time, so it must run again to pick up new counts.
        /// </summary>
        private void CreateSideMenuCollection()
        {
            // Existing lists are cleared in place rather than replaced, so bindings holding these
            // instances keep working.
            if (FileTypesListSimpleView != null) FileTypesListSimpleView.Clear();
            else FileTypesListSimpleView = new ObservableCollection<FileTypeItem>();

            if(AllTypesList != null) AllTypesList.Clear();
            else AllTypesList = new List<FileTypeItem>();


            FileTypeItem fileTypeItem;

            // Built in a local collection and assigned at the end, so bindings see one finished
            // menu instead of each addition; index 0 is the dashboard, which SelectedSideMenuItem
            // relies on.
            ObservableCollection<SideMenuItem> sideMenuCollection = new ObservableCollection<SideMenuItem>();

            //dashboard
            sideMenuCollection.Add(new SideMenuItem()
            {
                Title = Default_aspx.msg3515,
                Type = MainViewMode.None,
                ActionType = SideMenuActionType.smDefault,
                IsEnabled = true,
                IsShowCount = false,
                IsSelected = true,
                IsShowProgress = false,
                IsBoldItem=false,
                IconKey = "SideBarDashboardIcon",
                Icon = FindImageByName("SideBarDashboardIcon")
            });

            //file groups
            sideMenuCollection.Add(new SideMenuItem()
            {
                Title = Default_aspx.msg2633,
                Type = MainViewMode.None,
                ActionType = SideMenuActionType.smDefault,
                IsEnabled = false,
                IsGroupItem = true,
                IsExpandable = false,
                IsBoldItem=true
            });

            // Dropped before being rebuilt so the storage entry always reflects the current
            // ScanItem and scan type.
            if (MainFolderGroup != null)
                MainFolderGroup = null;

            // Title falls back to the display name of the Unknown group when there is no ScanItem;
            // ProLab scans with session info use the session's disk name instead.
            string title = ScanItem == null ? FileGroupTypeToString(FileGroupType.Unknown) : ScanItem.Label;

            if(TypeOfScan == ScanType.ProLabScan && sessionInfo != null)
            {
                title = sessionInfo.DiskName;
            }

            //FileGroupType.Unknown - data storage
            MainFolderGroup = new SideMenuItem()
            {
                Title = title,
                Type = FileGroupType.Unknown,
                IsEnabled = false,
                IsShowCount = true,
                IsSelected = false,
                IsExpandable = false,
                IsExpanded = false,
                IsBoldItem=false,
                ActionType = SideMenuActionType.smFileGroupType,
                IconKey = "SideBarStorageIcon",
                Icon = TypeOfScan == ScanType.ProLabScan ? FindImageByName("SideBarGoProIcon") : FindImageByName("SideBarStorageIcon")
            };

            // The storage entry sits under the file groups header, before the per-type entries.
            sideMenuCollection.Add(MainFolderGroup);
            
            // Pictures, Video and Audio are added for every scan type, each as a FileTypeItem
            // carrying its session count and as a side menu entry with the same group type.
            fileTypeItem = new FileTypeItem(FileGroupType.Pictures, (int)NortaRo.SessionManager.shared.countForFileGroup(FileGroupType.Pictures));
            FileTypesListSimpleView.Add(fileTypeItem);

            sideMenuCollection.Add(new SideMenuItem()
            {
                Title = FileGroupTypeToString(FileGroupType.Pictures),
                Type = FileGroupType.Pictures,
                IsEnabled = false,
                IsShowCount = false,
                ActionType = SideMenuActionType.smFileGroupType,
                IconKey = "FileIconPictures",
                Icon = FindImageByName("FileIconPictures")
            });

            fileTypeItem = new FileTypeItem(FileGroupType.Video, (int)NortaRo.SessionManager.shared.countForFileGroup(FileGroupType.Video));
            FileTypesListSimpleView.Add(fileTypeItem);

            sideMenuCollection.Add(new SideMenuItem()
            {
                Title = FileGroupTypeToString(FileGroupType.Video),
                Type = FileGroupType.Video,
                IsEnabled = false,
                IsShowCount = false,
                ActionType = SideMenuActionType.smFileGroupType,
                IconKey = "FileIconVideo",
                Icon = FindImageByName("FileIconVideo")
            });

            fileTypeItem = new FileTypeItem(FileGroupType.Audio, (int)NortaRo.SessionManager.shared.countForFileGroup(FileGroupType.Audio));
            FileTypesListSimpleView.Add(fileTypeItem);

            sideMenuCollection.Add(new SideMenuItem()
            {
                Title = FileGroupTypeToString(FileGroupType.Audio),
                Type = FileGroupType.Audio,
                IsEnabled = false,
                IsShowCount = false,
                ActionType = SideMenuActionType.smFileGroupType,
                IconKey = "FileIconAudio",
                Icon = FindImageByName("FileIconAudio")
            });

            // Document, Archive, Encrypted and Other are added only for scans that are not ProLab,
            // so a ProLab menu ends with the Audio entry.
            if (TypeOfScan != ScanType.ProLabScan)
            {
                fileTypeItem = new FileTypeItem(FileGroupType.Document, (int)NortaRo.SessionManager.shared.countForFileGroup(FileGroupType.Document));
                FileTypesListSimpleView.Add(fileTypeItem);

                sideMenuCollection.Add(new SideMenuItem()
                {
                    Title = FileGroupTypeToString(FileGroupType.Document),
                    Type = FileGroupType.Document,
                    IsEnabled = false,
                    IsShowCount = false,
                    ActionType = SideMenuActionType.smFileGroupType,
                    IconKey = "FileIconDocument",
                    Icon = FindImageByName("FileIconDocument")
                });

                fileTypeItem = new FileTypeItem(FileGroupType.Archive, (int)NortaRo.SessionManager.shared.countForFileGroup(FileGroupType.Archive));
                FileTypesListSimpleView.Add(fileTypeItem);

                sideMenuCollection.Add(new SideMenuItem()
                {
                    Title = FileGroupTypeToString(FileGroupType.Archive),
                    Type = FileGroupType.Archive,
                    IsEnabled = false,
                    IsShowCount = false,
                    ActionType = SideMenuActionType.smFileGroupType,
                    IconKey = "FileIconArchive",
                    Icon = FindImageByName("FileIconArchive")
                });

                // The Encrypted entry goes only into the side menu; the FileTypeItem built here is
                // not added to FileTypesListSimpleView and is replaced by the Other item below.
                fileTypeItem = new FileTypeItem(FileGroupType.Encrypted, (int)NortaRo.SessionManager.shared.countForFileGroup(FileGroupType.Other));
                sideMenuCollection.Add(new SideMenuItem()
                {
                    Title = FileGroupTypeToString(FileGroupType.Encrypted),
                    Type = FileGroupType.Encrypted,
                    IsEnabled = false,
                    IsShowCount = false,
                    ActionType = SideMenuActionType.smFileGroupType,
                    IconKey = "FileIconEncrypted",
                    Icon = FindImageByName("FileIconEncrypted")
                });

                fileTypeItem = new FileTypeItem(FileGroupType.Other, (int)NortaRo.SessionManager.shared.countForFileGroup(FileGroupType.Other));
                FileTypesListSimpleView.Add(fileTypeItem);

                sideMenuCollection.Add(new SideMenuItem()
                {
                    Title = FileGroupTypeToString(FileGroupType.Other),
                    Type = FileGroupType.Other,
                    IsEnabled = false,
                    IsShowCount = false,
                    ActionType = SideMenuActionType.smFileGroupType,
                    IconKey = "FileIconOther",
                    Icon = FindImageByName("FileIconOther")
                });
            }

            // AllTypesList gets the same items as the simple view list at this point, so both
            // share one set of FileTypeItem objects.
            AllTypesList.AddRange(FileTypesListSimpleView);
            // Navigation restarts at the root path whenever the menu is rebuilt.
            this.CurrentPath = "\\";

            // The old menu is emptied and released before the new one is assigned.
            if (this.SideMenuCollection != null)
            {
                this.SideMenuCollection.Clear();
                this.SideMenuCollection = null;
            }

            this.SideMenuCollection = sideMenuCollection;
        }

        #region Preview tips

        /// <summary>
        /// Track whether each preview tip was already shown or closed, for the dashboard and the
        /// detailed view separately.
        /// </summary>
        private bool PreviewTipDashboardShowed { get; set; }
        private bool PreviewTipDashboardClosed { get; set; }
        private bool PreviewTipDetailedShowed { get; set; }
        private bool PreviewTipDetailedClosed { get; set; }

        #endregion

        ///folder or file createdTime filter visible notification object
        virtual public ucFloatingNotification DateFilterNotification { get; set; }
        
        ///General command for storage view model
        public DD.Commands.StorageCommand ResultsCommand { get; set; }

        /// Current type of scan process
        public NortaRo.ScanType TypeOfScan { get; set; }

        /// <summary>
        /// Dependency property wrapper; the setter stores the value and also raises
        /// OnPropertyChanged, the pattern used by the bindable properties that follow.
        /// </summary>
        public ObservableCollection<FileTypeItem> FileTypesListSimpleView
        {
            get { return (ObservableCollection<FileTypeItem>)GetValue(FileTypesListSimpleViewProperty); }
            set
            {
                SetValue(FileTypesListSimpleViewProperty, value);
                OnPropertyChanged("FileTypesListSimpleView");
            }
        }
        /// <summary>
        /// Plain list with no change notification; refilled by CreateSideMenuCollection with the
        /// same items as FileTypesListSimpleView.
        /// </summary>
        public List<FileTypeItem> AllTypesList { get; set; }

        /// <summary>
        /// Works as a one-shot command: a non-null value opens the detailed view, selects the
        /// matching side menu entry, then resets itself to null so the same item can be chosen
        /// again.
        /// </summary>
        public FileTypeItem SelectedGroupTypeItem
        {
            get => selectedGroupTypeItem;
            set
            {
                selectedGroupTypeItem = value;
                OnPropertyChanged("SelectedGroupTypeItem");
                // The reset at the end re-enters this setter with null, which raises the change
                // and stops here, so the recursion ends after one level.
                if (selectedGroupTypeItem == null)
                    return;
                ShowDetailedView(true);
                // Items with a FolderPath are matched against the children of the storage entry;
                // others are matched by file group type in the top level menu. Only the first
                // match is selected.
                if (SelectedGroupTypeItem.FolderPath != null)
                {
                    foreach (SideMenuItem item in MainFolderGroup.Children)
                    {
                        if (item.FolderPath == SelectedGroupTypeItem.FolderPath)
                        {
                            item.IsSelected = true;
                            break;
                        }
                    }
                }
                else
                {
                    // item.Type holds different enum types (MainViewMode or FileGroupType), so the
                    // type test comes before the cast.
                    foreach (SideMenuItem item in SideMenuCollection)
                    {
                        if (item.Type is FileGroupType && (FileGroupType)item.Type == SelectedGroupTypeItem.FileType)
                        {
                            item.IsSelected = true;
                            break;
                        }
                    }
                }
                // Clearing the selection lets the bound list fire again when the user picks the
                // same item twice.
                SelectedGroupTypeItem = null;
            }
        }

        /// <summary>
        /// Same one-shot pattern as SelectedGroupTypeItem, but always matches by file group type in
        /// the top level menu.
        /// </summary>
        public FileTypeItem SelectedFileTypeItem
        {
            get => selectedFileTypeItem;
            set
            {
                selectedFileTypeItem = value;
                OnPropertyChanged("SelectedFileTypeItem");
                if (value == null) 
                    return;

                    ShowDetailedView(true);
                    foreach (SideMenuItem item in SideMenuCollection)
                    {
                        if (item.Type is FileGroupType && (FileGroupType)item.Type == SelectedFileTypeItem.FileType)
                        {
                            item.IsSelected = true;
                            break;
                        }
                    }
                // Re-enters the setter with null, which returns early after raising the change.
                SelectedFileTypeItem = null;
            }
        }

        /// <summary>
        /// Side menu entries and simple view items for lost partitions, kept in dependency
        /// properties like the file type lists.
        /// </summary>
        public ObservableCollection<SideMenuItem> LostPartitionList
        {
            get { return (ObservableCollection<SideMenuItem>)GetValue(LostPartitionListProperty); }
            set
            {
                SetValue(LostPartitionListProperty, value);
                OnPropertyChanged("LostPartitionList");
            }
        }
        public ObservableCollection<FileTypeItem> LostPartitionsListSimpleView
        {
            get { return (ObservableCollection<FileTypeItem>)GetValue(LostPartitionsListSimpleViewProperty); }
            set
            {
                SetValue(LostPartitionsListSimpleViewProperty, value);
                OnPropertyChanged("LostPartitionsListSimpleView");
            }
        }
        /// <summary>
        /// One-shot selector for lost partitions: the side menu entry marked IsLostPartition whose
        /// title equals the item's Label, ignoring case, is selected and the property resets to
        /// null.
        /// </summary>
        public FileTypeItem SelectedLostPartitionItem
        {
            get => selectedLostPartitionItem;
            set
            {
                selectedLostPartitionItem = value;
                OnPropertyChanged("SelectedLostPartitionItem");
                if (value == null) 
                    return;
                    ShowDetailedView(true);
                    foreach (SideMenuItem item in SideMenuCollection)
                    {
                        // Matching by title means two lost partitions with names differing only in
                        // case would both match, and the first one in menu order wins.
                        if (item.IsLostPartition && string.Equals(item.Title, SelectedLostPartitionItem.Label, System.StringComparison.OrdinalIgnoreCase))
                        {
                            item.IsSelected = true;
                            break;
                        }
                    }
                // Resetting re-enters the setter with null and returns early after the change
                // notification.
                SelectedLostPartitionItem = null;
            }
        }

        /// <summary>
        /// Plain auto properties with no change notification; bindings will not see later updates
        /// to these flags.
        /// </summary>
        public bool IgnoreSideMenuSelection { get; set; }
        public bool IgnoreRefilter { get; set; }
        public bool ExpandDeleted { get; set; }
        public bool ExpandReconstructed { get; set; }
        public bool CanRestartOrResume { get; set; }
        public bool IsBuisy { get => (Scanner.shared.isBusy) == false; }

        /// <summary>
        /// Like the other dependency property wrappers below, storing the value and raising
        /// OnPropertyChanged with the property name as a string, so a rename must update both.
        /// </summary>
        public bool ShowDuplicateEnabled
        {
            get { return (bool)GetValue(ShowDuplicateEnabledProperty); }
            set
            {
                SetValue(ShowDuplicateEnabledProperty, value);
                OnPropertyChanged("ShowDuplicateEnabled");
            }
        }
        
        public bool SideBarEnabled
        {
            get { return (bool)GetValue(SideBarEnabledProperty); }
            set
            {
                SetValue(SideBarEnabledProperty, value);
                OnPropertyChanged("SideBarEnabled");
            }
        }
        public bool IconViewVisible
        {
            get { return (bool)GetValue(IconViewVisibleProperty); }
            set
            {
                SetValue(IconViewVisibleProperty, value);
                OnPropertyChanged("IconViewVisible");
            }
        }
        public bool TableViewVisible
        {
            get { return (bool)GetValue(TableViewVisibleProperty); }
            set
            {
                SetValue(TableViewVisibleProperty, value);
                OnPropertyChanged("TableViewVisible");
            }
        }
        /// <summary>
        /// Supplies the items for the result list views.
        /// </summary>
        public FSObjectProvider ItemProvider
        {
            get { return (FSObjectProvider)GetValue(ItemProviderProperty); }
            set
            {
                SetValue(ItemProviderProperty, value);
                OnPropertyChanged("ItemProvider");
            }
        }
        public string BottomProgressLabel
        {
            get { return (string)GetValue(BottomProgressLabelProperty); }
            set
            {
                SetValue(BottomProgressLabelProperty, value);
                OnPropertyChanged("BottomProgressLabel");
            }
        }

        /// <summary>
        /// Path string for the current location; CreateSideMenuCollection resets it to a single
        /// backslash.
        /// </summary>
        public string CurrentPath
        {
            get { return (string)GetValue(CurrentPathProperty); }
            set
            {
                SetValue(CurrentPathProperty, value);
                OnPropertyChanged("CurrentPath");
            }
        }
        public string SelectedCountLabel
        {
            get { return (string)GetValue(SelectedCountLabelProperty); }
            set
            {
                SetValue(SelectedCountLabelProperty, value);
                OnPropertyChanged("SelectedCountLabel");
            }
        }
        public string SelectedSizeLabel
        {
            get { return (string)GetValue(SelectedSizeLabelProperty); }
            set
            {
                SetValue(SelectedSizeLabelProperty, value);
                OnPropertyChanged("SelectedSizeLabel");
            }
        }
        public string CaptionLabel
        {
            get { return (string)GetValue(CaptionLabelProperty); }
            set
            {
                SetValue(CaptionLabelProperty, value);
                OnPropertyChanged("CaptionLabel");
            }
        }
        public string FilteredCountLabel
        {
            get { return (string)GetValue(FilteredCountLabelProperty); }
            set
            {
                SetValue(FilteredCountLabelProperty, value);
                OnPropertyChanged("FilteredCountLabel");
            }
        }
        public string GenerateThumbsLabel
        {
            get { return (string)GetValue(GenerateThumbsLabelProperty); }
            set
            {
                SetValue(GenerateThumbsLabelProperty, value);
                OnPropertyChanged("GenerateThumbsLabel");
            }
        }
        public string FilterTypeLabel
        {
            get { return (string)GetValue(FilterTypeLabelProperty); }
            set
            {
                SetValue(FilterTypeLabelProperty, value);
                OnPropertyChanged("FilterTypeLabel");
            }
        }
        public string OtherFilesLabel
        {
            get { return (string)GetValue(OtherFilesLabelProperty); }
            set
            {
                SetValue(OtherFilesLabelProperty, value);
                OnPropertyChanged("OtherFilesLabel");
            }
        }
        public string CurrentStateLabel
        {
            get { return (string)GetValue(CurrentStateLabelProperty); }
            set
            {
                SetValue(CurrentStateLabelProperty, value);
                OnPropertyChanged("CurrentStateLabel");
            }
        }
        /// <summary>
        /// Visibility flags for the simple and detailed result panels, the path selector and the
        /// preview panel.
        /// </summary>
        public bool SimpleResultsVisible
        {
            get { return (bool)GetValue(SimpleResultsVisibleProperty); }
            set
            {
                SetValue(SimpleResultsVisibleProperty, value);
                OnPropertyChanged("SimpleResultsVisible");
            }
        }
        public bool PathSelectorVisible
        {
            get { return (bool)GetValue(PathSelectorVisibleProperty); }
            set
            {
                SetValue(PathSelectorVisibleProperty, value);
                OnPropertyChanged("PathSelectorVisible");
            }
        }
        public bool PreviewPanelVisible
        {
            get { return (bool)GetValue(PreviewPanelVisibleProperty); }
            set
            {
                SetValue(PreviewPanelVisibleProperty, value);
                OnPropertyChanged("PreviewPanelVisible");
            }
        }
        public bool DetailedResultsVisible
        {
            get { return (bool)GetValue(DetailedResultsVisibleProperty); }
            set
            {
                SetValue(DetailedResultsVisibleProperty, value);
                OnPropertyChanged("DetailedResultsVisible");
            }
        }
        public bool ResetFiltersVisible
        {
            get { return (bool)GetValue(ResetFiltersVisibleProperty); }
            set
            {
                SetValue(ResetFiltersVisibleProperty, value);
                OnPropertyChanged("ResetFiltersVisible");
            }
        }
        public bool ChanceFilterVisible
        {
            get { return (bool)GetValue(ChanceFilterVisibleProperty); }
            set
            {
                SetValue(ChanceFilterVisibleProperty, value);
                OnPropertyChanged("ChanceFilterVisible");
            }
        }
        public bool ChanceFilterEnabled
        {
            get { return (bool)GetValue(ChanceFilterEnabledProperty); }
            set
            {
                SetValue(ChanceFilterEnabledProperty, value);
                OnPropertyChanged("ChanceFilterEnabled");
            }
        }

        /// <summary>
        /// Nullable so the header checkbox can also hold a null, mixed state besides checked and
        /// unchecked.
        /// </summary>
        public bool? HeaderCheck
        {
            get { return (bool?)GetValue(HeaderCheckroperty); }
            set
            {
                SetValue(HeaderCheckroperty, value);
                OnPropertyChanged("HeaderCheck");
            }
        }
        public bool BreadCrumbsVisible
        {
            get { return (bool)GetValue(BreadCrumbsVisibleProperty); }
            set
            {
                SetValue(BreadCrumbsVisibleProperty, value);
                OnPropertyChanged("BreadCrumbsVisible");
            }
        }

        /// <summary>
        /// Storage entry of the side menu; CreateSideMenuCollection replaces it and
        /// CurrentStorageLabel reads its title when no disk is selected.
        /// </summary>
        public SideMenuItem MainFolderGroup
        {
            get { return (SideMenuItem)GetValue(MainFolderGroupProperty); }
            set
            {
                SetValue(MainFolderGroupProperty, value);
                OnPropertyChanged("MainFolderGroup");
            }
        }

        /// <summary>
        /// Value must not be null, since its ActionType is read at once.
        /// </summary>
        public SideMenuItem SelectedSideMenuItem
        {
            get => _selectedSideMenuItem;
            set
            {
                // The previous selection is saved before the new one replaces it.
                prevSideMenuItem = _selectedSideMenuItem;
                _selectedSideMenuItem = value;
                bool resetDetailed = false;
                // Default actions reselect the dashboard entry at index 0 and keep the detailed
                // view closed; any other action opens it via ShowDetailedView(true).
                if (_selectedSideMenuItem.ActionType == SideMenuActionType.smDefault)
                {
                    SideMenuCollection[0].IsSelected = true;
                }
                else
                {
                    resetDetailed = true;
                }

                // The view switch happens before the change notification, so listeners see the new
                // selection with the view already switched.
                ShowDetailedView(resetDetailed);
                OnPropertyChanged("SelectedSideMenuItem");
            }
        }

        /// <summary>
        /// Tree selection drives SelectedItem: a null node clears it, otherwise the node's Tag is
        /// used.
        /// </summary>
        public TreeNode SelectedNode
        {
            get => _selectedNode;
            set
            {
                _selectedNode = value;
                if (_selectedNode == null)
                {
                    SelectedItem = null;
                }
                else
                {
                    // A Tag that is not an AbstractFSObject gives null through the as cast instead
                    // of throwing.
                    SelectedItem = _selectedNode.Tag as AbstractFSObject;
                }
                OnPropertyChanged("SelectedNode");
            }
        }

        /// <summary>
        /// Plain backing field with change notification; also set through SelectedNode.
        /// </summary>
        public AbstractFSObject SelectedItem
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        /// <summary>
        /// These three properties use the public fields above rather than dependency properties and
        /// raise OnPropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public string MountResultsButtonTitle
        {
            get => _mountResultsButtonTitle;
            set
            {
                _mountResultsButtonTitle = value;
                OnPropertyChanged("MountResultsButtonTitle");
            }
        }

        public bool MountResultsButtonEnable
        {
            get => _mountResultsButtonEnable;
            set
            {
                _mountResultsButtonEnable = value;
                OnPropertyChanged("MountResultsButtonEnable");
            }
        }

        public bool MountResultsButtonVisible
        {
            get => _mountResultsButtonVisible;
            set
            {
                _mountResultsButtonVisible = value;
                OnPropertyChanged("MountResultsButtonVisible");
            }
        }

        /// <summary>
        /// Shows or hides the lost partition label; initialisation starts it hidden.
        /// </summary>
        public bool IsLostPartintionLabelVisible
        {
            get { return (bool)GetValue(IsLostPartintionLabelVisibleProperty); }
            set
            {
                SetValue(IsLostPartintionLabelVisibleProperty, value);
                OnPropertyChanged("IsLostPartintionLabelVisible");
            }
        }

        /// <summary>
        /// general storage and its files
        /// </summary>
        public DiskInfoWrapper ScanItem { get; set; }

        /// <summary>
        /// Session details; when set for a ProLab scan its DiskName becomes the storage entry
        /// title.
        /// </summary>
        private SessionInfo sessionInfo { get; set; }

        private GPRScanProperties GPRProperties { get; set; }

        private DateTime SaveSessionBegin { get; set; }

        /// <summary>
        /// True when any filter narrows the results. ShowFolder and the show filter count only in
        /// structured view; the session checks cover group, dates, lost partition, sizes, folder,
        /// system files, possible duplicates and recovery chance.
        /// </summary>
        private bool filterChanged
        {
            get
            {
                // In plain view a ShowFolder or active show filter is ignored here, matching
                // RootFolder, which ignores ShowFolder in plain view.
                if (PlainViewButtonChecked == false && (ShowFolder != null || FilterViewProperties.isActive == true))
                {
                    return true;
                }

                // Unknown is the no-filter value for the group, as for the recovery chance check
                // below; nullable bounds count as set when not null.
                if (NortaRo.SessionManager.shared.filterGroup != NortaRo.FileGroupType.Unknown)
                {
                    return true;
                }

                if (NortaRo.SessionManager.shared.filterDateMin != null)
                {
                    return true;
                }

                if (NortaRo.SessionManager.shared.filterDateMax != null)
                {
                    return true;
                }

                if (NortaRo.SessionManager.shared.filterLostPartition != null)
                {
                    return true;
                }

                if (NortaRo.SessionManager.shared.filterSizeMin != null)
                {
                    return true;
                }

                if (NortaRo.SessionManager.shared.filterSizeMax != null)
                {
                    return true;
                }

                if (NortaRo.SessionManager.shared.filterFolder != null)
                {
                    return true;
                }

                if (NortaRo.SessionManager.shared.filterSystem == true)
                {
                    return true;
                }

                if (NortaRo.SessionManager.shared.filterPossibleDuplicates == true)
                {
                    return true;
                }

                // Returns at the first active filter, so the order of checks does not change the
                // result.
                if (NortaRo.SessionManager.shared.filterRecoveryChance != RecoveryChanceFilter.Unknown)
                {
                    return true;
                }

                // Reached only when no check above matched, meaning the full unfiltered result set
                // is shown.
                return false;
            }
        }

        private RecoveryPathSelectorWindow RecoveryPathSelector{get; set; }

        /// <summary>
        /// Besides storing the mode in the base class, read-only mode disables the main button of
        /// the selected scan notification and raises its change by hand.
        /// </summary>
        public override bool ReadOnlyMode
        {
            get { return base.ReadOnlyMode; }
            set
            {
                base.ReadOnlyMode = value;

                // No notification selected means only the base value changes.
                if (SelectedScanNotification != null)
                {
                    SelectedScanNotification.ScanNotificationMainBtnEnabled = !value;
                    SelectedScanNotification.OnPropertyChanged("ScanNotificationMainBtnEnabled");
                }
            }
        }

        /// <summary>
        /// Starts true.
        /// </summary>
        private bool canPaused = true;

        /// <summary>
        /// Marks the open request as handled and does nothing else, so on this screen the event
        /// goes no further.
        /// </summary>
        public override void OpenFileAction(object sender, System.ComponentModel.HandledEventArgs args)
        {
            args.Handled = true;
        }
    }
}
