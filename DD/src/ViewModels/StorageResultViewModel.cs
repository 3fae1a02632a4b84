/*
 * Drives the scan results screen: it starts, resumes and stops scans on Scanner.shared, turns the
 * scanner's progress and completion callbacks into bindable labels, button states and side menu
 * counts, and writes filter choices into the SessionManager.shared filter fields before asking the
 * session to rebuild its list. Rebuilds end in UpdateFilesComplete; a finished scan or loaded
 * session ends in ScanComplete, which refreshes the views, raises scan notices and saves. Notices
 * live in ScanNotificationInfoList, one per NotificationActionType as added here. The Scan, Load
 * and Save flags in Global.Instance.AciveProcesses and FinalizationCommand order quitting, going
 * home and saving.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Collections.Generic;
using DD.classes;
using DD.Views;
using NortaRo;
using System.Windows.Threading;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using DD.Commands;
using System.Linq;
using DD.UserControls;
using DD.Resources.Strings;
using System.Text.RegularExpressions;
using Claunia.PropertyList;
using DiskDrill.GA;
using AT.MIN;
using DD.Windows;
using Range = NortaRo.Range;
using Strings = DD.Resources.Strings.Default_aspx;

namespace DD.ViewModels
{
    public partial class StorageResultViewModel : BaseViewModel
    {
        
        /// <summary>
        /// Scan object for a pending backup hand-off. StartBackupAfterScanComplete fills it. While
        /// it is non-null, the completion of SaveSessionAndComplite navigates home with it instead
        /// of storing the requested finalization command.
        /// </summary>
        ScanObject backupObject;
        /// <summary>
        /// Cache behind RootFolder. It is built on first read and reused until something assigns
        /// RootFolder. ResetSession assigns null, so the next read rebuilds it from the new
        /// session.
        /// </summary>
        AbstractFolder rootFolder;

        /// <summary>
        /// Registered with a default of true. StartScan, ResumeScan and the busy branch of
        /// ValidateScannerStage clear it. The idle branch sets it again, unless the scan can still
        /// be resumed.
        /// </summary>
        public static DependencyProperty ShowDuplicateEnabledProperty =
            DependencyProperty.Register(
                "ShowDuplicateEnabled",
                typeof(Boolean),
                typeof(StorageResultViewModel),
                new PropertyMetadata(true)
            );

        /// <summary>
        /// Defaults to true. UpdateFileListWithProgress turns it off and UpdateFilesComplete turns
        /// it back on, so the side bar is disabled for the length of a session rebuild.
        /// </summary>
        public static DependencyProperty SideBarEnabledProperty =
           DependencyProperty.Register(
               "SideBarEnabled",
               typeof(Boolean),
               typeof(StorageResultViewModel),
               new PropertyMetadata(true)
           );

        /// <summary>
        /// Icon and table visibility are set as opposites by ResultsViewModeChange. The defaults
        /// here, icon false and table true, match the table toggle that InitModelWithScanObject
        /// checks.
        /// </summary>
        public static DependencyProperty IconViewVisibleProperty =
           DependencyProperty.Register(
               "IconViewVisible",    // property name to add
               typeof(Boolean),   // property type
               typeof(StorageResultViewModel),   // this class adds new property
               new PropertyMetadata(false)   // default value
           );

        public static DependencyProperty TableViewVisibleProperty =
           DependencyProperty.Register(
               "TableViewVisible",    // property name to add
               typeof(Boolean),   // property type
               typeof(StorageResultViewModel),   // this class adds new property
               new PropertyMetadata(true)   // default value
           );

        /// <summary>
        /// Registered without metadata, so the value is null until a caller assigns a provider.
        /// </summary>
        public static DependencyProperty ItemProviderProperty =
           DependencyProperty.Register(
               "ItemProvider",    // property name to add
               typeof(FSObjectProvider),   // property type
               typeof(StorageResultViewModel)   // this class adds new property
           );
        
        // bottom progress label
        public static DependencyProperty BottomProgressLabelProperty =
           DependencyProperty.Register(
               "BottomProgressLabel",    // property name to add
               typeof(String),   // property type
               typeof(StorageResultViewModel)   // this class adds new property
           );

        // bread crumb
        public static DependencyProperty CurrentPathProperty =
           DependencyProperty.Register(
               "CurrentPath",    // property name to add
               typeof(String),   // property type
               typeof(StorageResultViewModel)   // this class adds new property
           );

        /// <summary>
        /// The label properties registered without metadata start as null. InitModelWithScanObject
        /// sets SelectedCountLabel to an empty string. UpdateCounters keeps both selection labels
        /// empty whenever nothing is selected.
        /// </summary>
        public static DependencyProperty SelectedCountLabelProperty =
           DependencyProperty.Register(
               "SelectedCountLabel",    // property name to add
               typeof(String),   // property type
               typeof(StorageResultViewModel)   // this class adds new property
           );

        public static DependencyProperty SelectedSizeLabelProperty =
           DependencyProperty.Register(
               "SelectedSizeLabel",    // property name to add
               typeof(String),   // property type
               typeof(StorageResultViewModel)   // this class adds new property
           );
        public static DependencyProperty CaptionLabelProperty =
           DependencyProperty.Register(
               "CaptionLabel",    // property name to add
               typeof(String),   // property type
               typeof(StorageResultViewModel)   // this class adds new property
           );
        public static DependencyProperty FilteredCountLabelProperty =
           DependencyProperty.Register(
               "FilteredCountLabel",    // property name to add
               typeof(String),   // property type
               typeof(StorageResultViewModel)   // this class adds new property
           );
        public static DependencyProperty GenerateThumbsLabelProperty =
           DependencyProperty.Register(
               "GenerateThumbsLabel",    // property name to add
               typeof(String),   // property type
               typeof(StorageResultViewModel)   // this class adds new property
           );
        public static DependencyProperty FilterTypeLabelProperty =
                        DependencyProperty.Register(
                            "FilterTypeLabel",    // property name to add
                            typeof(String),   // property type
                            typeof(StorageResultViewModel)   // this class adds new property
                        );
        public static DependencyProperty OtherFilesLabelProperty =
                        DependencyProperty.Register(
                            "OtherFilesLabel",    // property name to add
                            typeof(String),   // property type
                            typeof(StorageResultViewModel)   // this class adds new property
                        );
        public static DependencyProperty CurrentStateLabelProperty =
                        DependencyProperty.Register(
                            "CurrentStateLabel",    // property name to add
                            typeof(String),   // property type
                            typeof(StorageResultViewModel)   // this class adds new property
                        );
        // islostpartittion label
        public static DependencyProperty IsLostPartintionLabelVisibleProperty =
           DependencyProperty.Register(
               "IsLostPartintionLabelVisible",    // property name to add
               typeof(Boolean),   // property type
               typeof(StorageResultViewModel)   // this class adds new property
           );
        /// <summary>
        /// ShowDetailedView keeps SimpleResultsVisible and DetailedResultsVisible opposite. Both
        /// start false here; InitModelWithScanObject then calls ShowDetailedView(false), which
        /// turns the simple view on.
        /// </summary>
        public static DependencyProperty SimpleResultsVisibleProperty =
                        DependencyProperty.Register(
                            "SimpleResultsVisible",    // property name to add
                            typeof(Boolean),   // property type
                            typeof(StorageResultViewModel),   // this class adds new property
                            new PropertyMetadata(false)   // default value
                        );
        public static DependencyProperty PathSelectorVisibleProperty =
                        DependencyProperty.Register(
                            "PathSelectorVisible",    // property name to add
                            typeof(Boolean),   // property type
                            typeof(StorageResultViewModel),   // this class adds new property
                            new PropertyMetadata(false)   // default value
                        );
        public static DependencyProperty PreviewPanelVisibleProperty =
                        DependencyProperty.Register(
                            "PreviewPanel",    // property name to add
                            typeof(Boolean),   // property type
                            typeof(StorageResultViewModel),   // this class adds new property
                            new PropertyMetadata(false)   // default value
                        );
        public static DependencyProperty DetailedResultsVisibleProperty =
                        DependencyProperty.Register(
                            "DetailedResultsVisible",    // property name to add
                            typeof(Boolean),   // property type
                            typeof(StorageResultViewModel),   // this class adds new property
                            new PropertyMetadata(false)   // default value
                        );
        /// <summary>
        /// Recomputed from filterChanged after filter changes, view mode switches and rebuilds. It
        /// therefore reflects whether any session filter differs from its neutral value.
        /// </summary>
        public static DependencyProperty ResetFiltersVisibleProperty =
                        DependencyProperty.Register(
                            "ResetFiltersVisible",    // property name to add
                            typeof(Boolean),   // property type
                            typeof(StorageResultViewModel),   // this class adds new property
                            new PropertyMetadata(false)   // default value
                        ); 
        /// <summary>
        /// ChanceFilterVisible follows whether recovery chances are calculated for the scan type.
        /// ChanceFilterEnabled also needs the enabled argument of RecoveryChancesEnabled, which
        /// ScanComplete passes as true for finished scans.
        /// </summary>
        public static DependencyProperty ChanceFilterVisibleProperty =
                       DependencyProperty.Register(
                           "ChanceFilterVisible",    // property name to add
                           typeof(Boolean),   // property type
                           typeof(StorageResultViewModel),   // this class adds new property
                           new PropertyMetadata(false)   // default value
                       );
        public static DependencyProperty ChanceFilterEnabledProperty =
                      DependencyProperty.Register(
                          "ChanceFilterEnabled",    // property name to add
                          typeof(Boolean),   // property type
                          typeof(StorageResultViewModel),   // this class adds new property
                          new PropertyMetadata(false)   // default value
                      );
        /// <summary>
        /// Typed as a nullable Boolean, so besides true and false the value can be null. It has no
        /// default metadata and therefore starts as null.
        /// </summary>
        public static DependencyProperty HeaderCheckroperty =
                        DependencyProperty.Register(
                            "HeaderCheck",    // property name to add
                            typeof(Boolean?),   // property type
                            typeof(StorageResultViewModel)   // this class adds new property
                        );
        public static DependencyProperty BreadCrumbsVisibleProperty =
                       DependencyProperty.Register(
                           "BreadCrumbsVisible",    // property name to add
                           typeof(Boolean),   // property type
                           typeof(StorageResultViewModel),   // this class adds new property
                           new PropertyMetadata(false)   // default value
                       );
        /// <summary>
        /// Holds the all-files side menu item that CreateSideMenuCollection builds at index 2.
        /// Filter resets and SecondaryAction select it to return to the unfiltered list.
        /// </summary>
        public static DependencyProperty MainFolderGroupProperty =
                        DependencyProperty.Register(
                            "MainFolderGroup",    // property name to add
                            typeof(SideMenuItem),   // property type
                            typeof(StorageResultViewModel)   // this class adds new property
                        );
        /// <summary>
        /// One FileTypeItem per file group with the group's current count, rebuilt by
        /// CreateSideMenuCollection. AllTypesList receives the same items, and
        /// UpdateSimpleViewResults refreshes their counts.
        /// </summary>
        public static DependencyProperty FileTypesListSimpleViewProperty =
                       DependencyProperty.Register(
                           "FileTypesListSimpleView",    // property name to add
                           typeof(ObservableCollection<FileTypeItem>),   // property type
                           typeof(StorageResultViewModel)   // this class adds new property
                       );
        public static DependencyProperty LostPartitionListProperty =
                        DependencyProperty.Register(
                            "LostPartitionList",    // property name to add
                            typeof(ObservableCollection<SideMenuItem>),   // property type
                            typeof(StorageResultViewModel)   // this class adds new property
                        );
        /// <summary>
        /// Stays null until UpdateLostPartitions first finds a lost partition. That first time also
        /// adds the lost partitions header to the side menu, so the null check works as a once-only
        /// guard for the header.
        /// </summary>
        public static DependencyProperty LostPartitionsListSimpleViewProperty =
                       DependencyProperty.Register(
                           "LostPartitionsListSimpleView",    // property name to add
                           typeof(ObservableCollection<FileTypeItem>),   // property type
                           typeof(StorageResultViewModel)   // this class adds new property
                       );

        /// <summary>
        /// Setting the sort also picks the localized caption shown for it. Each criterion comes as
        /// a cs and cc pair, and both members of a pair give the same caption.
        /// </summary>
        public NortaRo.FolderObjectSort Sort
        {
            get { return _sort; }
            set
            {
                _sort = value;
                // Values outside the listed pairs, such as None, match no case and leave SortName
                // as it was.
                switch (_sort)
                {
                    case FolderObjectSort.csName:
                    case FolderObjectSort.ccName:
                        SortName = Strings.msg0079;
                        break;
                    case FolderObjectSort.csPath:
                    case FolderObjectSort.ccPath:
                        SortName = Strings.msg2753;
                        break;
                    case FolderObjectSort.csExt:
                    case FolderObjectSort.ccExt:
                        SortName = Strings.msg0089;
                        break;
                    case FolderObjectSort.csSize:
                    case FolderObjectSort.ccSize:
                        SortName = Strings.msg0081;
                        break;
                    case FolderObjectSort.csDate:
                    case FolderObjectSort.ccDate:
                        SortName = Strings.msg3364;
                        break;
                    case FolderObjectSort.csChance:
                    case FolderObjectSort.ccChance:
                        SortName = Strings.msg2779;
                        break;
                }
            }
        }

        /// <summary>
        /// Created by ShowDateFilterNotification and shown only while the detailed view is visible
        /// (see ShowDetailedView). It is set back to null once the user closes it in
        /// NotificationCloseAction.
        /// </summary>
        public virtual ucFloatingNotification DateFilterNotification { get; set; }

        #region Public Properties

        /// <summary>
        /// ShowPreview is raised by ShowPreviewAction. ClosePreview is raised by ClosePreviewAction
        /// and by ShowDetailedView when it hides the detailed view.
        /// </summary>
        public event Action ShowPreview;
        public event Action ClosePreview;
        /// <summary>
        /// UpdateFilesComplete raises ResetPreview when a rebuild leaves the root folder with no
        /// items. MarkChanged is raised on the UI thread after the session reports a selection
        /// change.
        /// </summary>
        public event Action ResetPreview;
        public event Action MarkChanged;

        /// <summary>
        /// Raised near the end of ScanComplete for online scans, with the selected DiskInfo as
        /// sender. StartScan and ResumeScan clear it, and both handlers attached here clear it
        /// again when they run, so a handler added for one scan fires at most once.
        /// </summary>
        public event EventHandler OnProgressCompleteEvent;

        /// <summary>
        /// A plain delegate field rather than an event. The SelectedItem setter invokes it after
        /// raising the property change.
        /// </summary>
        public Action SelectedItemChanged;

        public StorageCommand ResultsCommand { get; set; }
        /// <summary>
        /// While true, SideMenuSelectedItemChanged ignores selection changes. Code that selects
        /// side menu items itself sets it around the change, so its own selection does not start
        /// another filter pass. This includes filter resets, SelectSideMenuItem and
        /// UpdateFilesComplete.
        /// </summary>
        public bool IgnoreSideMenuSelection { get; set; }
        public bool IgnoreRefilter { get; set; }
        public DetailedResultsView DetailedResultsView {  get; set; }
        public SimpleResultsView SimpleResultsView { get; set; }
        public bool ExpandDeleted { get; set; }
        public bool ExpandReconstructed { get; set; }

        /// <summary>
        /// True while a scan runs or can be restarted or resumed. ScanComplete's error path,
        /// ScanStoppedWithError and the idle default of ValidateScannerStage clear it. DiskRemoved
        /// enables Start/Stop only when it is false. The memory limit notice's main button marks
        /// the scan stopped only when it is true.
        /// </summary>
        public bool CanRestartOrResume { get; set; }
       
        /// <summary>
        /// Folder chosen through the show filter, and ApplyFilter sets it together with
        /// CurrentPath. RootFolder uses it as the root only when it has items. filterChanged counts
        /// it as a filter in the structured view.
        /// </summary>
        public AbstractFolder ShowFolder { get; set; }

        /// <summary>
        /// Number of alternative camera types last reported in the camera notice; -1 until the
        /// first report. CheckForGprCameraTypes skips a refresh in stage 1 when the count is
        /// unchanged. It closes the notice when nothing is found after a positive count.
        /// </summary>
        private int GPRScanLastFoundCamerasCount { get; set; } = -1;

        /// <summary>
        /// Parameters of the current GPR scan. Once set, StartAction puts them in place of its
        /// sender, so every later start is a GPR scan with these values until RescanAs clears them.
        /// </summary>
        GPRScanProperties GPRProperties { get; set; }

        // This variable indicates that the currently running disk scan can be paused.
        private bool canPaused = true;

        /// <summary>
        /// Set by ValidateScannerStage when the finished scan was cancelled and can only be
        /// restarted. DiskAdded then keeps Start/Stop enabled even though the scan is marked
        /// complete.
        /// </summary>
        bool mustRestart;

        /// <summary>
        /// Guard read at the start of GprCameraTypesSelectionChanged, which returns without asking
        /// when it is true. The same method clears it at its end.
        /// </summary>
        bool gprCameraTypesSelectionAlertShowed;

        /**
         * wrapper for home view staff
         */
        public bool IsBuisy
        {
            get
            {
                // Negates Scanner.shared.isBusy, so the property is true while no scan is running.
                return !NortaRo.Scanner.shared.isBusy;
            }
        }

        /// <summary>
        /// Each wrapper below writes the dependency property and then raises PropertyChanged by
        /// hand. WPF bindings write dependency properties through SetValue directly, so logic
        /// placed in a wrapper's setter runs only for assignments made from code.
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
                OnPropertyChanged("IconViewVisible");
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

        FileTypeItem selectedGroupTypeItem;
        /// <summary>
        /// Selecting a group tile in the simple view works like a command. The setter opens the
        /// detailed view and selects the matching side menu item. It then sets the property back to
        /// null so the same tile can be chosen again; that nested assignment raises the change and
        /// returns at the null check.
        /// </summary>
        public FileTypeItem SelectedGroupTypeItem
        {
            get
            {
                return selectedGroupTypeItem;
            }
            set
            {
                selectedGroupTypeItem = value;
                OnPropertyChanged("SelectedGroupTypeItem");
                if (selectedGroupTypeItem == null)
                    return;
                ShowDetailedView(true);
                // Tiles that carry a folder path are matched by path against the children of the
                // all-files item. Other tiles are matched by file group among the top-level side
                // menu items.
                if (SelectedGroupTypeItem.FolderPath != null)
                {
                    foreach (SideMenuItem m in MainFolderGroup.Children)
                    {
                        if (m.FolderPath == SelectedGroupTypeItem.FolderPath)
                        {
                            m.IsSelected = true;
                            break;
                        }
                    }

                }
                else
                {
                    foreach (SideMenuItem m in SideMenuCollection)
                    {
                        // Side menu types mix FileGroupType and MainViewMode values, so the type
                        // test comes before the cast. The first match is selected and the search
                        // stops.
                        if (m.Type is FileGroupType)
                            if ((FileGroupType)m.Type == SelectedGroupTypeItem.FileType)
                            {
                                m.IsSelected = true;
                                break;
                            }
                    }

                }
                SelectedGroupTypeItem = null;
            }


        }

        FileTypeItem selectedFileTypeItem;
        /// <summary>
        /// Same one-shot pattern as SelectedGroupTypeItem, but the match is always by file group
        /// among the top-level side menu items.
        /// </summary>
        public FileTypeItem SelectedFileTypeItem
        {
            get
            {
                return selectedFileTypeItem;
            }
            set
            {
                selectedFileTypeItem = value;
                OnPropertyChanged("SelectedFileTypeItem");
                if (value == null)
                    return;
                ShowDetailedView(true);
                foreach (SideMenuItem m in SideMenuCollection)
                {
                    if (m.Type is FileGroupType)
                        if ((FileGroupType)m.Type == SelectedFileTypeItem.FileType)
                        {
                            m.IsSelected = true;
                            break;
                        }
                }
                SelectedFileTypeItem = null;
            }


        }

        FileTypeItem selectedLostPartitionItem;
        /// <summary>
        /// Lost partition tiles are matched to side menu items by comparing the item title with the
        /// tile label. Only items flagged as lost partitions are compared, and the property then
        /// resets to null.
        /// </summary>
        public FileTypeItem SelectedLostPartitionItem
        {
            get
            {
                return selectedLostPartitionItem;
            }
            set
            {
                selectedLostPartitionItem = value;
                OnPropertyChanged("SelectedLostPartitionItem");
                if (value == null)
                    return;
                ShowDetailedView(true);

                foreach (SideMenuItem m in SideMenuCollection)
                {
                    if (m.IsLostPartition)
                    {
                        if (m.Title == SelectedLostPartitionItem.Label)
                        {
                            m.IsSelected = true;
                            break;
                        }
                    }
                }
                SelectedLostPartitionItem = null;
            }


        }

        /// <summary>
        /// Remembers the item that was selected before the latest assignment to
        /// SelectedSideMenuItem.
        /// </summary>
        SideMenuItem prevSideMenuItem;
        SideMenuItem _selectedSideMenuItem;
        public SideMenuItem SelectedSideMenuItem
        {
            get
            {
                return _selectedSideMenuItem;
            }
            // The value must be non-null, because its ActionType is read without a check. The
            // default (dashboard) item selects the first side menu entry and keeps the simple
            // view. Every other action type shows the detailed view.
            set
            {
                prevSideMenuItem = _selectedSideMenuItem;
                _selectedSideMenuItem = value;
                bool visible = false;
                if (_selectedSideMenuItem.ActionType == SideMenuActionType.smDefault)
                    SideMenuCollection[0].IsSelected = true;
                else
                    visible = true;
                ShowDetailedView(visible);
                OnPropertyChanged("SelectedSideMenuItem");
            }
        }

        private TreeNode _selectedNode;
        public TreeNode SelectedNode
        {
            get { return _selectedNode; }
            // SelectedItem is derived from the node's Tag. A null node, or a tag that is not an
            // AbstractFSObject, gives a null item.
            set
            {
                _selectedNode = value;
                if (_selectedNode == null)
                    SelectedItem = null;
                else
                    SelectedItem = _selectedNode.Tag as AbstractFSObject;
                OnPropertyChanged("SelectedNode");
            }
        }

        AbstractFSObject _selectedItem;
        public AbstractFSObject SelectedItem
        {
            get { return _selectedItem; }
            // The hex button is enabled only for a non-null item that is not a folder, matching
            // ShowHexAction, which opens only files. Listeners attached through
            // SelectedItemChanged are called last.
            set
            {
                _selectedItem = value;
                if (_selectedItem != null && !SelectedItem.IsFolder)
                    HexButtonEnable = true;
                else
                    HexButtonEnable = false;
                OnPropertyChanged("SelectedItem");
                SelectedItemChanged?.Invoke();
            }
        }

        public string _mountResultsButtonTitle;
        public string MountResultsButtonTitle
        {
            get
            {
                return _mountResultsButtonTitle;
            }
            set
            {
                _mountResultsButtonTitle = value;
                OnPropertyChanged("MountResultsButtonTitle");
            }
        }

        /// <summary>
        /// Besides direct assignments, the MainButtonEnable override copies its final value here.
        /// UpdateFileListTypes also sets it from the file count, the mount driver check and the
        /// offline state.
        /// </summary>
        public bool _mountResultsButtonEnable;
        public bool MountResultsButtonEnable
        {
            get
            {
                return _mountResultsButtonEnable;
            }
            set
            {
                _mountResultsButtonEnable = value;
                OnPropertyChanged("MountResultsButtonEnable");
            }
        }

        public bool _mountResultsButtonVisible;
        public bool MountResultsButtonVisible
        {
            get
            {
                return _mountResultsButtonVisible;
            }
            set
            {
                _mountResultsButtonVisible = value;
                OnPropertyChanged("MountResultsButtonVisible");
            }
        }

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
        /// Receives the simple view items in CreateSideMenuCollection. UpdateSimpleViewResults
        /// walks this list to refresh the group counts.
        /// </summary>
        public List<FileTypeItem> AllTypesList { get; set; }

        public ObservableCollection<FileTypeItem> FileTypesListSimpleView
        {
            get { return (ObservableCollection<FileTypeItem>)GetValue(FileTypesListSimpleViewProperty); }
            set
            {
                SetValue(FileTypesListSimpleViewProperty, value);
                OnPropertyChanged("FileTypesListSimpleView");
            }
        }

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
        /// Turned on by UpdateLostPartitions as soon as the session reports any lost partition, and
        /// turned off again by InitModelWithScanObject.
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

        #endregion

        #region Scan relative properties

        /// <summary>
        /// Disk being scanned. StartAction assigns it, and StartScan returns to the home screen
        /// when it or its dInfo is null. After a session load, LoadComplete rebuilds it from the
        /// partition the session belongs to.
        /// </summary>
        public DiskInfoWrapper ScanItem { get; set; }
        /// <summary>
        /// Set only by ContinueSession(SessionInfo). It supplies the disk name for titles and
        /// labels when no disk is selected, for example when a stored session is opened offline.
        /// </summary>
        SessionInfo sessionInfo { get; set; }
        /// <summary>
        /// Chooses the begin-scan branch in StartScan and shapes the side menu: GPR scans get three
        /// groups and their own icon. RecoveryChancesEnabled fills it from the session while it is
        /// still stScanUnknown.
        /// </summary>
        public ScanType TypeOfScan { get; set; }

        /// <summary>
        /// Running maximum of the bad block count reported for the selected disk. ResumeScan and
        /// CheckForBadBlock only ever raise it, while StartScan and DiskAdded reset it to zero.
        /// </summary>
        public ulong BadBlocksCount {  get; set; }

        /// <summary>
        /// Set by the second button of the bad block and overheating notices. Once set,
        /// CheckForBadBlock and CheckForOverHeating return at once from then on.
        /// </summary>
        public bool IgnoredBadBlocks { get; set; }
        public bool IgnoredOverheating { get; set; }

        /// <summary>
        /// Text forms of the GPR parameters shown in the user parameters panel. Being plain
        /// auto-properties, they notify bindings only through the OnPropertyChanged calls that
        /// follow each assignment.
        /// </summary>
        public String CameraType { get; set; }
        public String ClusterSize { get; set; }
        public String ClusterStart { get; set; }

        public bool ScanNotificationVisible
        {
            get { return (bool)GetValue(ScanNotificationVisibleProperty); }
            // For GPR scans, the user parameters panel gets a one-pixel bottom border while a
            // notice is shown, and the notice container stays visible whenever that panel is
            // visible. Example: a GPR scan with the panel visible and value false gives border 0,
            // but the container stays shown. For other scan types the container simply follows the
            // value.
            set {
                bool v = value;
                if (TypeOfScan == ScanType.stGPRScan)
                {
                    UserSelectedParamsBorder = value ? new Thickness(0, 0, 0, 1) : new Thickness(0, 0, 0, 0);
                    if (UserSelectedParamsVisible && !v)
                    {
                        v = true;
                    }
                }
                ScanNotificationContainerVisible = v;

                SetValue(ScanNotificationVisibleProperty, value);
                OnPropertyChanged("ScanNotificationVisible");
            }
        }

        /// <summary>
        /// Turned on by StartGPRScan and CheckForGPRScan when at least one GPR parameter is zero or
        /// more. The ScanNotificationVisible setter reads it to keep the container open.
        /// </summary>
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

        public string ScanNotificationLabel
        {
            get { return (string)GetValue(ScanNotificationLabelProperty); }
            set
            {
                SetValue(ScanNotificationLabelProperty, value);
                OnPropertyChanged("ScanNotificationLabel");
            }
        }

        public string ScanNotificationDescr
        {
            get { return (string)GetValue(ScanNotificationDescrProperty); }
            set
            {
                SetValue(ScanNotificationDescrProperty, value);
                OnPropertyChanged("ScanNotificationLabel");
            }
        }

        public string ScanNotificationMainActionLabel
        {
            get { return (string)GetValue(ScanNotificationMainActionLabelProperty); }
            set
            {
                SetValue(ScanNotificationMainActionLabelProperty, value);
                OnPropertyChanged("ScanNotificationMainActionLabel");
            }
        }

        public string ScanNotificationSecondActionLabel
        {
            get { return (string)GetValue(ScanNotificationSecondActionLabelProperty); }
            set
            {
                SetValue(ScanNotificationSecondActionLabelProperty, value);
                OnPropertyChanged("ScanNotificationSecondActionLabel");
            }
        }

        public bool ScanNotificationMainBtnVisible
        {
            get { return (bool)GetValue(ScanNotificationMainBtnVisibleProperty); }
            set
            {
                SetValue(ScanNotificationMainBtnVisibleProperty, value);
                OnPropertyChanged("ScanNotificationMainBtnVisible");
            }
        }

        public bool ScanNotificationSecondBtnVisible
        {
            get { return (bool)GetValue(ScanNotificationSecondBtnVisibleProperty); }
            set
            {
                SetValue(ScanNotificationSecondBtnVisibleProperty, value);
                OnPropertyChanged("ScanNotificationSecondBtnVisible");
            }
        }

        public bool ScanNotificationHeaderVisible
        {
            get { return (bool)GetValue(ScanNotificationHeaderVisibleProperty); }
            set
            {
                SetValue(ScanNotificationHeaderVisibleProperty, value);
                OnPropertyChanged("ScanNotificationHeaderVisible");
            }
        }

        public ScanNotificationInfo SelectedScanNotification
        {
            get { return (ScanNotificationInfo)GetValue(SelectedScanNotificationProperty); }
            set
            {
                SetValue(SelectedScanNotificationProperty, value);
                OnPropertyChanged("SelectedScanNotification");
            }
        }

        /// <summary>
        /// Only the notice container has an explicit false default. The other boolean notice
        /// properties below have no metadata and therefore also start as false.
        /// </summary>
        public static DependencyProperty ScanNotificationVisibleProperty =
            DependencyProperty.Register(
                "ScanNotificationVisible",
                typeof(bool),
                typeof(StorageResultViewModel),
                new PropertyMetadata(false)
            );

        public static DependencyProperty UserSelectedParamsVisibleProperty =
            DependencyProperty.Register(
                "UserSelectedParamsVisible",
                typeof(bool),
                typeof(StorageResultViewModel),
                new PropertyMetadata(false)
            );

        /// <summary>
        /// Registered without metadata, so the value starts as the default Thickness with all four
        /// sides zero.
        /// </summary>
        public static DependencyProperty UserSelectedParamsBorderProperty =
            DependencyProperty.Register(
                "UserSelectedParamsBorder",
                typeof(Thickness),
                typeof(StorageResultViewModel)
            );

        public static DependencyProperty ScanNotificationContainerVisibleProperty =
            DependencyProperty.Register(
                "ScanNotificationContainerVisible",
                typeof(bool),
                typeof(StorageResultViewModel),
                new PropertyMetadata(false)
            );

        public static DependencyProperty ScanNotificationLabelProperty =
            DependencyProperty.Register(
                "ScanNotificationLabel",
                typeof(string),
                typeof(StorageResultViewModel)
            );

        public static DependencyProperty ScanNotificationDescrProperty =
            DependencyProperty.Register(
                "ScanNotificationDescr",
                typeof(string),
                typeof(StorageResultViewModel)
            );

        public static DependencyProperty ScanNotificationMainActionLabelProperty =
            DependencyProperty.Register(
                "ScanNotificationMainActionLabel",
                typeof(string),
                typeof(StorageResultViewModel)
            );

        public static DependencyProperty ScanNotificationSecondActionLabelProperty =
            DependencyProperty.Register(
                "ScanNotificationSecondActionLabel",
                typeof(string),
                typeof(StorageResultViewModel)
            );

        public static DependencyProperty ScanNotificationMainBtnVisibleProperty =
            DependencyProperty.Register(
                "ScanNotificationMainBtnVisible",
                typeof(bool),
                typeof(StorageResultViewModel)
            );

        public static DependencyProperty ScanNotificationSecondBtnVisibleProperty =
            DependencyProperty.Register(
                "ScanNotificationSecondBtnVisible",
                typeof(bool),
                typeof(StorageResultViewModel)
            );

        public static DependencyProperty ScanNotificationHeaderVisibleProperty =
            DependencyProperty.Register(
                "ScanNotificationHeaderVisible",
                typeof(bool),
                typeof(StorageResultViewModel)
            );

        /// <summary>
        /// This collection is used to display notifications when scanning.
        /// Usually, this collection has one item, but there may be several.
        /// </summary>
        public ObservableCollection<ScanNotificationInfo> ScanNotificationInfoList { get; set; } = new ObservableCollection<ScanNotificationInfo>();

        /// <summary>
        /// The notice currently displayed. The CheckFor methods point it at the notice they just
        /// added or refreshed, and CloseScanInformer moves it to the first remaining entry.
        /// </summary>
        public static DependencyProperty SelectedScanNotificationProperty =
            DependencyProperty.Register(
                "SelectedScanNotification",
                typeof(ScanNotificationInfo),
                typeof(StorageResultViewModel)
            );

        /// <summary>
        /// Find the scanner notification by notification type
        /// </summary>
        /// <param name="t">Notification type</param>
        /// <returns></returns>
        private ScanNotificationInfo FindNotification(NotificationActionType t)
        {
            // Linear search that returns the first notice of the given type, or null. The CheckFor
            // methods here call it before creating a notice, so they add each type at most once
            // and later calls refresh the existing entry.
            foreach (var b in ScanNotificationInfoList)
            {
                if (b.NotificationType == t)
                {
                    return b;
                }
            }
            return null;
        }

        #endregion

        public StorageResultViewModel()
        {
            // Sort is assigned after the init, and through its setter, so SortName follows the
            // current sort.
            InitModelWithScanObject();
            Sort = FSObjectBase.CurrentSort;
            // SortDirection comes from comparing the numeric enum value of the sort with
            // UserPreferences.SortCount, so the position of the value within FolderObjectSort
            // decides it.
            SortDirection = ((int)Sort <= UserPreferences.SortCount);
        }

        void InitModelWithScanObject()
        {
            // Clears every activity flag, including Scan, Load and Save. ScanEntireDisk calls this
            // method before each restart, so flags from the previous run do not carry over.
            Global.Instance.AciveProcesses = ProcessActivity.None;
            ResultsCommand = new StorageCommand(this);
            // Starts in the simple view. ShowDetailedView(false) also hides the view toolbar
            // buttons, which the assignments below then set again.
            ShowDetailedView(false);
            MountResultsButtonTitle = Strings.msg2960;
            MountResultsButtonEnable = MountResultsButtonVisible = false;
            FiltersButtonChecked = FiltersButtonVisible = false;
            FiltersButtonTitle = Strings.msg2685;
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
            MainButtonTitle = Strings.msg2624;// no
            SecondaryButtonTitle = Strings.msg2625;// modified
            HomeButtonTitle = Strings.msg3290;
            HelpButtonEnable = HelpButtonVisible = false;
            HexButtonVisible = true;
            HexButtonEnable = false;

            /**
             * main toolbat init staff
             */
            MainToolbar.Instance.PreviewVisible = true;
            // result state
            TableViewButtonChecked = true;
            // The initial toggles are structured plus table; ResultsViewModeChange maps this
            // combination to rmStructTableView.
            IconsViewButtonChecked = false;
            StructViewButtonChecked = true;
            PlainViewButtonChecked = false;
            HomeButtonVisible = StartStopButtonVisible = true;
            HomeButtonEnable = StartStopButtonEnable = false;

            SelectedCountLabel = "";

            // The three session callbacks are replaced on every init, start and resume, so they
            // point at this instance. Each handler only posts its work to the UI dispatcher.
            SessionManager.shared.fileListChangedCallback = null;
            SessionManager.shared.fileListChangedCallback = new RawCallback(FileListChangedHandler);

            SessionManager.shared.selectionChangedCallback = null;
            SessionManager.shared.selectionChangedCallback = new RawCallback(SelectionChangedHandler);

            SessionManager.shared.autosaveRequiredCallback = null;
            SessionManager.shared.autosaveRequiredCallback = new RawCallback(AutoSaveHandler);

            // Until a scan starts or finishes, the chance filter's visibility follows the
            // session's recovery chance setting. RecoveryChancesEnabled refines it at both points.
            ChanceFilterVisible = IsRecoveryChancesVisible;

            // Goes through the setter, so the container visibility and border are recomputed as
            // well.
            ScanNotificationVisible = false;
        }

        /// <summary>
        /// Rebuilds the side menu and the simple view tiles for the current TypeOfScan. The first
        /// three entries have fixed positions that other code relies on: 0 is the dashboard item,
        /// selected; 1 is a disabled group header; 2 is the all-files item that becomes
        /// MainFolderGroup. File group items follow and start disabled until UpdateFileListTypes
        /// enables those with files. Each group also gets a tile holding its current session count.
        /// </summary>
        void CreateSideMenuCollection()
        {
            if (FileTypesListSimpleView != null)
                FileTypesListSimpleView.Clear();
            else
                FileTypesListSimpleView = new ObservableCollection<FileTypeItem>();
            if (AllTypesList != null)
                AllTypesList.Clear();
            else
                AllTypesList = new List<FileTypeItem>();
            FileTypeItem fti;
            var itemGroup = new ObservableCollection<SideMenuItem>()
            {
                new SideMenuItem{
                    Title = DD.Resources.Strings.Default_aspx.msg3515,
                    Type = MainViewMode.None,
                    ActionType = SideMenuActionType.smDefault,
                    IsEnabled = true,
                    IsShowCount = false,
                    IsSelected = true,
                    IsShowProgress = false,
                    IsBoldItem = false,
                    IconKey = "SideBarDashboardIcon",
                    Icon = Utils.FindImageByName("SideBarDashboardIcon") },
                new SideMenuItem{
                    Title = Strings.msg2633,
                    Type = MainViewMode.None,
                    ActionType = SideMenuActionType.smDefault,
                    IsEnabled = false,
                    IsGroupItem = true,
                    IsExpandable = false,
                    IsBoldItem = true,
                },

                new SideMenuItem{
                    Title = (ScanItem != null) ? ScanItem.Label : Utils.FileGroupTypeToString(FileGroupType.ftAll),
                    Type = FileGroupType.ftAll,
                    IsEnabled = false,
                    IsShowCount = true,
                    IsSelected = false,
                    IsExpandable = false,
                    IsExpanded = false,
                    IsBoldItem = false,
                    ActionType = SideMenuActionType.smFileGroupType,
                    IconKey = "SideBarStorageIcon",
                    Icon = TypeOfScan == ScanType.stGPRScan
                        ? Utils.FindImageByName("SideBarGoProIcon")
                        : Utils.FindImageByName("SideBarStorageIcon")
                }
            };
            // For a GPR session opened from a SessionInfo, the all-files item takes the stored
            // disk name as its title instead of the scan item label.
            if (TypeOfScan == ScanType.stGPRScan)
            {
                if (sessionInfo != null)
                {
                    itemGroup[2].Title = sessionInfo.DiskName;
                }
            }
            if (MainFolderGroup != null)
                MainFolderGroup = null;

            // MainFolderGroup points into the same collection that becomes SideMenuCollection, so
            // selecting it later selects an item actually shown in the side menu.
            MainFolderGroup = itemGroup[2];
            fti = new FileTypeItem(FileGroupType.pictures, (int)SessionManager.shared.countForFileGroup(FileGroupType.pictures));
            FileTypesListSimpleView.Add(fti);
            itemGroup.Add(new SideMenuItem
            {
                Title = Utils.FileGroupTypeToString(FileGroupType.pictures),
                Type = FileGroupType.pictures,
                IsEnabled = false,
                IsShowCount = false,
                ActionType = SideMenuActionType.smFileGroupType,
                IconKey = "FileIconPictures",
                Icon = Utils.FindImageByName("FileIconPictures")
            });
            
            fti = new FileTypeItem(FileGroupType.movies, (int)SessionManager.shared.countForFileGroup(FileGroupType.movies));
            FileTypesListSimpleView.Add(fti);
            itemGroup.Add(new SideMenuItem
            {
                Title = Utils.FileGroupTypeToString(FileGroupType.movies),
                Type = FileGroupType.movies,
                IsEnabled = false,
                IsShowCount = false,
                ActionType = SideMenuActionType.smFileGroupType,
                IconKey = "FileIconVideo",
                Icon = Utils.FindImageByName("FileIconVideo")
            });
            fti = new FileTypeItem(FileGroupType.music, (int)SessionManager.shared.countForFileGroup(FileGroupType.music));
            FileTypesListSimpleView.Add(fti);
            itemGroup.Add(new SideMenuItem
            {
                Title = Utils.FileGroupTypeToString(FileGroupType.music),
                Type = FileGroupType.music,
                IsEnabled = false,
                IsShowCount = false,
                ActionType = SideMenuActionType.smFileGroupType,
                IconKey = "FileIconAudio",
                Icon = Utils.FindImageByName("FileIconAudio")
            });
            // GPR scans get only pictures, movies and music. The other, archives and bad groups
            // are added for every other scan type.
            if (TypeOfScan != ScanType.stGPRScan)
            {
                fti = new FileTypeItem(FileGroupType.other, (int)SessionManager.shared.countForFileGroup(FileGroupType.other));
                FileTypesListSimpleView.Add(fti);
                itemGroup.Add(new SideMenuItem
                {
                    Title = Utils.FileGroupTypeToString(FileGroupType.other),
                    Type = FileGroupType.other,
                    IsEnabled = false,
                    IsShowCount = false,
                    ActionType = SideMenuActionType.smFileGroupType,
                    IconKey = "FileIconDocument",
                    Icon = Utils.FindImageByName("FileIconDocument")
                });
                fti = new FileTypeItem(FileGroupType.archives, (int)SessionManager.shared.countForFileGroup(FileGroupType.archives));
                FileTypesListSimpleView.Add(fti);
                itemGroup.Add(new SideMenuItem
                {
                    Title = Utils.FileGroupTypeToString(FileGroupType.archives),
                    Type = FileGroupType.archives,
                    IsEnabled = false,
                    IsShowCount = false,
                    ActionType = SideMenuActionType.smFileGroupType,
                    IconKey = "FileIconArchive",
                    Icon = Utils.FindImageByName("FileIconArchive")
                });
                fti = new FileTypeItem(FileGroupType.bad, (int)SessionManager.shared.countForFileGroup(FileGroupType.bad));
                FileTypesListSimpleView.Add(fti);
                itemGroup.Add(new SideMenuItem
                {
                    Title = Utils.FileGroupTypeToString(FileGroupType.bad),
                    Type = FileGroupType.bad,
                    IsEnabled = false,
                    IsShowCount = false,
                    ActionType = SideMenuActionType.smFileGroupType,
                    IconKey = "FileIconOther",
                    Icon = Utils.FindImageByName("FileIconOther")
                });
            }
            
            
            // Copies the tiles into AllTypesList after all groups are added, so both lists hold
            // the same items in the same order.
            AllTypesList.AddRange(FileTypesListSimpleView);
        
            CurrentPath = "\\";

            // The old collection is emptied before the new one is assigned.
            if (SideMenuCollection != null)
            {
                SideMenuCollection.Clear();
                SideMenuCollection = null;
            }
            SideMenuCollection = itemGroup;
        }

        #region Results Mode Change
       

        /// <summary>
        /// None until the constructor assigns FSObjectBase.CurrentSort through Sort.
        /// </summary>
        NortaRo.FolderObjectSort _sort = NortaRo.FolderObjectSort.None;

        /// <summary>
        /// ApplyFilter invokes it with the filter object as sender when the change came from the
        /// side menu, so the filter controls can show the same selection.
        /// </summary>
        public EventHandler SetFilterControl;

        #endregion
        #region helper propertis

        public AbstractFolder RootFolder
        {
            get
            {
                // The plain view uses the flat file list. The structured view starts from the
                // structured tree, swaps in ShowFolder when it still has items, and finally takes
                // the adaptive root when UseAdaptiveIgnoreStructure is on.
                if (rootFolder == null)
                {
                    if (MainToolbar.Instance.PlainViewButtonChecked)
                    {
                        rootFolder = SessionManager.shared.plainFiles();
                    }
                    else
                    {
                        AbstractFolder _root = SessionManager.shared.structuredFiles();
                        if (_root == null)
                        {
                            rootFolder = null;
                        }
                        if (ShowFolder != null)
                        {
                            // An empty ShowFolder is dropped, so a folder that a filter emptied
                            // falls back to the full tree. Example: ShowFolder.allCount is 0, so
                            // ShowFolder becomes null and the structured root is used.
                            if (ShowFolder != null && ShowFolder.allCount > 0)
                            {
                                _root = ShowFolder;
                            }
                            else
                            {
                                ShowFolder = null;
                            }
                        }
                        // A null structured root stays null, so readers such as UpdateCounters
                        // have to handle a missing root.
                        rootFolder = _root != null ? Global.Instance.UseAdaptiveIgnoreStructure ? _root.adaptiveRoot : _root : null;
                    }
                }
                return rootFolder;
            }
            set
            {
                rootFolder = value;
            }
        }

        string CurrentStorageLabel
        {
            get
            {
                // Prefers the label of the selected disk. It falls back to the all-files item
                // title, which session loads set to the stored disk name.
                if (NortaRo.DisksEnumerator.shared.selected != null)
                    return NortaRo.DisksEnumerator.shared.selected.label;
                return MainFolderGroup.Title;
            }
        }

        bool filterChanged
        {
            get
            {
                // ShowFolder and the show filter count only in the structured view. The session
                // fields below count in both views: group, date and size bounds, lost partition,
                // system, duplicates and recovery chance.
                if (!PlainViewButtonChecked)
                {
                    if (ShowFolder != null || FilterViewProperties.isActive)
                        return true;
                }
                if (SessionManager.shared.filterGroup != FileGroupType.ftAll)
                    return true;
                if (SessionManager.shared.filterDateMin != null)
                    return true;
                if (SessionManager.shared.filterDateMax != null)
                    return true;
                if (SessionManager.shared.filterLostPartition != null)
                    return true;
                if (SessionManager.shared.filterSizeMin != null)
                    return true;
                if (SessionManager.shared.filterSizeMax != null)
                    return true;
                if (SessionManager.shared.filterSystem)
                    return true;
                if (SessionManager.shared.filterPossibleDuplicates)
                    return true;
                if (SessionManager.shared.filterRecoveryChance != RecoveryChanceFilter.rcAll)
                    return true;
                return false;
            }
        }

        #endregion

        #region Disk Operation Handlers

        /// <summary>
        /// Drops per-scan state before a new scan, a restart or leaving the screen: thumbnail
        /// cache, button states, the current selection and the cached RootFolder. The session
        /// itself is reset through Utils.ResetSession and the view's folders through ResetFolders.
        /// UserCancelProcess and skippingWrongFilesShowed are cleared for the next run.
        /// </summary>
        private void ResetSession()
        {
            AbstractFSObjectExtension.ClearThumbCache();
            UnmountResultsButtonVisible = false;
            HomeButtonEnable = false;
            ToolbarInfoSubLabel = CurrentStateLabel = Strings.msg2862; // reset
            SelectedNode = null;
            Utils.ResetSession();
            RootFolder = null;
            ResetFolders?.Invoke();
            UserCancelProcess = false;
            skippingWrongFilesShowed = false;
        }

        /// <summary>
        /// Completion callback handed to the scanner; it always takes the fresh-scan path.
        /// </summary>
        private void ScanComplete(string error)
        {
            ScanComplete(error, false);
        }

        /// <summary>
        /// True only when the scanner reported an error that the user did not cause by cancelling.
        /// While it is set, UpdateSummaryLabels leaves the error status untouched. ResumeScan
        /// clears it.
        /// </summary>
        bool interruptedByError;
        /// <summary>
        /// Shared end point for a finished scan and for a loaded session (afterLoadSession true).
        /// It resets progress and the toolbar and stops early on an online error. Otherwise it
        /// refreshes counts, lists and labels and sets the Start/Stop button. It then raises the
        /// scan notices, fires OnProgressCompleteEvent and saves the session unless a save is
        /// already running.
        /// </summary>
        private void ScanComplete(string error, bool afterLoadSession)
        {
            interruptedByError = (!String.IsNullOrEmpty(error) && !NortaRo.Scanner.shared.userCancelled);
         
            // Raising the change for an unchanged item makes bindings re-read it once the scan has
            // stopped.
            if (SelectedItem != null) OnPropertyChanged("SelectedItem");
            // Resets the refresh throttle, so the next FileListChangedHandler call refreshes at
            // once instead of waiting out the two seconds.
            lastRefresh = DateTime.MinValue;
            BottomProgressLabel = "";
            Global.Instance.ResetProgress();
            SideMenuCollection[0].IsShowProgress = false;
            ToolbarInfoLabel = Tools.sprintf(Localizer.LocalizeString("msg2942"), CurrentStorageLabel);
            //status
            HomeButtonEnable = true;
            StartStopButtonEnable = false;
            ReadOnlyMode = IsOffline;
            // Saving is offered only when the scan found at least one file.
            SaveButtonVisible = SaveButtonEnable = SessionManager.shared.totalFiles != 0;
            // Only the view model on screen updates the shared Start/Stop and Home visibility;
            // HomeButtonEnable was just set to true.
            if (ParentModel.CurrentViewModel == this)
            {
                StartStopButtonVisible = HomeButtonVisible = HomeButtonEnable;
            }
            // Clears the Scan activity before any save is started below.
            Global.Instance.CompleteProcess(ProcessActivity.Scan);
            if (interruptedByError)
            {
                Telemetry.setScanError(error);
            }
            
            // An error while offline continues down the normal completion path. Only an online
            // error ends here, with restart, resume and the continue prompt all disabled, and
            // canPaused false so the stopped text is used.
            if (interruptedByError && !IsOffline)
            {
                StartStopButtonImage = Utils.FindImageByName("GlobalNavButtonComplete");
                CanRestartOrResume = StartStopButtonEnable = false;
                mustRestart = isNeedContinueScan = canPaused = false;
                ScanStoppedWithError(error);
                // status
                ToolbarInfoSubLabel = CurrentStateLabel = String.Format("{0} - {1}", Strings.msg3271, error);
                return;
            }
            // Refresh order: counters and the main button first, then group counts, side menu
            // counts and extensions, summary labels, and finally the detailed list.
            UpdateCounters();
            UpdateSimpleViewResults();
            UpdateFileListTypes();
            UpdateSummaryLabels();
            ReloadData();
            if (!String.IsNullOrEmpty(error) || NortaRo.Scanner.shared.userCancelled)
            {
                if (!String.IsNullOrEmpty(error))
                {
                    NortaRo.Logger.Info(Utils.ScanTypeToString(SessionManager.shared.scanType) + " - " + error);
                }
                // A cancelled scan must not offer the continue prompt when the disk comes back, so
                // the pending flag is dropped.
                if (NortaRo.Scanner.shared.userCancelled)
                {
                    if (isNeedContinueScan)
                    {
                        isNeedContinueScan = false;
                    }

                }
            }
            else
            {
                // Duration telemetry is sent only for fresh online scans that were not resumed and
                // are of the deep memory, fast memory or GPR type. The scan must also last over
                // ten seconds, on a disk that is neither a volume nor a vault and reports a bus.
                // Any exception is swallowed, so telemetry cannot stop completion.
                if (!afterLoadSession)
                {
                    if (!IsOffline && !Telemetry.isScannResumed())
                    {
                        // dev telemetry
                        if (SessionManager.shared.scanType == ScanType.stDeepMemoryScan || SessionManager.shared.scanType == ScanType.stFastMemory || SessionManager.shared.scanType == ScanType.stGPRScan)
                        {
                            try
                            {
                                double timeOffset = NortaRo.Scanner.shared.elapsedTime;
                                if (timeOffset > 10 && !IsOffline && NortaRo.DisksEnumerator.shared.selected.disk != null
                                    && NortaRo.DisksEnumerator.shared.selected.disk.diskType != DiskType.dtVolume && NortaRo.DisksEnumerator.shared.selected.disk.diskType != DiskType.dtVault
                                    && !String.IsNullOrEmpty(NortaRo.DisksEnumerator.shared.selected.disk.bus))
                                {
                                    Telemetry.SendScanDuration(NortaRo.DisksEnumerator.shared.selected, timeOffset);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }

            // A completed, uncancelled scan enables the recovery chance filter. Online, it also
            // expands the reconstructed folder, which expects DetailedResultsView to be assigned.
            // A fresh scan also shows the completion notification, which UpdateControls can show
            // again later.
            if (SessionManager.shared.scanComplete && !NortaRo.Scanner.shared.userCancelled)
            {
                RecoveryChancesEnabled(true);

                /**
                 * handle scan complete not work in offline mode
                 */
                if (!IsOffline)
                {
                    NortaRo.Logger.Info(Utils.ScanTypeToString(SessionManager.shared.scanType) + " - complete");
                    DetailedResultsView.ExpandReconstructedFolder();
                    if (!afterLoadSession)
                    {
                        //status
                        string offlineTitle = SessionManager.shared.scanType == NortaRo.ScanType.stGPRScan ? Localizer.LocalizeString("msg3767") : // gpr scan
                                Tools.sprintf(Localizer.LocalizeString("msg2642"), Utils.ScanTypeToString(SessionManager.shared.scanType));
                        string offlineDesc = Tools.sprintf(Localizer.LocalizeString("msg2724"), // complete files
                            SessionManager.shared.totalFiles, SessionManager.shared.totalSize.StringFromSize(true));
                        CompleteNotification = Global.Instance.ShowNotification(offlineTitle, offlineDesc,
                            null, Utils.FindImageByName("ScanDoneIcon"), NotificationActionType.ntScanComplete);
                    }
                }
            }
            // Sets the Start/Stop button to pause, stop, restart, resume or finished from the
            // scanner state and the saved statistics.
            ValidateScannerStage(afterLoadSession);

            if (!afterLoadSession)
            {
                if (NortaRo.Scanner.shared.userCancelled || IsOffline)
                {
                    SetStoppedLabel();
                }
            }

            // GPR scans raise their own notices. An unknown camera type takes precedence over the
            // cluster parameter notice. The camera list and low memory checks run independently,
            // unless the user chose to ignore them.
            if (SessionManager.shared.scanType == NortaRo.ScanType.stGPRScan)
            {
                var gprScanner = NortaRo.Scanner.shared.gprScanner;
                if (gprScanner != null)
                {
                    if (gprScanner.IsNeedToNotifyAboutUnknownCameraType)
                    {
                        CheckForGprCameraTypeUnknown();
                    }
                    else if (gprScanner.IsNeedToNotifyAboutOtherAvailableClusterParams || gprScanner.IsNeedToNotifyAboutPossibleBetterResultsForOtherInitialClusterParams)
                    {
                        CheckForGprClusterParams();
                    }

                    if (!gprScanner.IgnoreFoundCameraTypes)
                    {
                        CheckForGprCameraTypes();
                    }

                    if (gprScanner.IsNeedToNotifyAboutLowVirtualMemory && !gprScanner.IgnoreLowVirtualMemory)
                    {
                        CheckForGprLowVirtualMemory();
                    }
                }
                // After a session load, an incomplete GPR session is shown as interrupted and can
                // no longer pause. The return means a loaded GPR session skips the generic
                // notices, the completion event and the save below.
                if (afterLoadSession)
                {
                    if (!SessionManager.shared.scanComplete)
                    {
                        ToolbarInfoSubLabel = CurrentStateLabel = Strings.msg3271; // interrupted
                        canPaused = false;
                    }
                    return;
                }
                else
                {
                    // A fresh GPR completion closes the notices that only steer a running scan.
                    CloseOrModifyGprNotification(afterLoadSession);
                }

            }
            // The rescan, continue and partition notices are checked for every scan type.
            CheckForScanEntireDisk();
            CheckForContinueScan();
            CheckForBitlockerPartition();

            if (!IsOffline)
            {
                // The sender is the selected DiskInfo; StartBackupAfterScanComplete casts it to
                // that type.
                OnProgressCompleteEvent?.Invoke(DisksEnumerator.shared.selected, new EventArgs());
            }

            // Saves with the pending FinalizationCommand, which the save completion stores back
            // before completing the Save activity. The save is skipped when one is already in
            // progress.
            if (!Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Save))
            {
                SaveSessionAndComplite(Global.Instance.FinalizationCommand);
            }
        }

        /// <summary>
        /// Every caller here clears canPaused first, so SetStoppedLabel writes the stopped text
        /// rather than paused. The button then shows the finished image, and restart or resume is
        /// no longer offered.
        /// </summary>
        private void ScanStoppedWithError(string err)
        {
            NortaRo.Logger.Info("{0}: {1}", Utils.ScanTypeToString(SessionManager.shared.scanType), err);
            SetStoppedLabel();
            StartStopButtonImage = Utils.FindImageByName("GlobalNavButtonComplete");
            CanRestartOrResume = StartStopButtonEnable = false;
        }

        private void ResumeScan()
        {
            // Nothing happens without a selected disk, because the caption and the bad block count
            // below read it.
            if (DisksEnumerator.shared.selected == null)
                return;

            interruptedByError = false;

            ShowDuplicateEnabled = false;
            SaveButtonVisible = SaveButtonEnable = false;
            // Handlers attached for an earlier scan, such as a rescan or a backup, are dropped so
            // they do not run when this resumed scan finishes.
            OnProgressCompleteEvent = null;

            // The first side menu entry shows a progress indicator while the scan runs;
            // ScanComplete turns it off.
            SideMenuCollection[0].IsShowProgress = true;
            Global.Instance.AciveProcesses |= ProcessActivity.Scan;
            ProgressBarVisible = true;
            StartStopButtonArg = MainCommands.cmdStop;
            StartStopButtonEnable = true;
            StartStopButtonTitle = Strings.stopScan;
            CanRestartOrResume = true;
            StartStopButtonImage = Utils.FindImageByName("GlobalNavButtonStop");
            HomeButtonEnable = true;
            isNeedContinueScan = true;
            UserCancelProcess = false;
            // Back is enabled only while the detailed list is shown.
            if (!SimpleResultsVisible)
                BackButtonEnable = true;

            SessionManager.shared.fileListChangedCallback = null;
            SessionManager.shared.fileListChangedCallback = new RawCallback(FileListChangedHandler);

            SessionManager.shared.selectionChangedCallback = null;
            SessionManager.shared.selectionChangedCallback = new RawCallback(SelectionChangedHandler);

            SessionManager.shared.autosaveRequiredCallback = null;
            SessionManager.shared.autosaveRequiredCallback = new RawCallback(AutoSaveHandler);

            ToolbarInfoLabel = CaptionLabel = Tools.sprintf(Localizer.LocalizeString("msg2942"), CurrentStorageLabel);
            // Keeps the larger of the disk's reported bad block count and the count already seen.
            BadBlocksCount = (NortaRo.DisksEnumerator.shared.selected.badBlocks > BadBlocksCount) ? NortaRo.DisksEnumerator.shared.selected.badBlocks : BadBlocksCount;
            NortaRo.Logger.Info("Bad blocks count before resume scan: {0}", BadBlocksCount.ToString()); // telemetry

            ReadOnlyMode = IsOffline;
            Telemetry.setResumeScan();

            // GPR sessions resume as GPR scans without parameters. Every other session resumes as
            // stFastMemory, whatever type it was started with.
            ScanType scanType = SessionManager.shared.scanType == ScanType.stGPRScan ? ScanType.stGPRScan : ScanType.stFastMemory;
            NortaRo.Scanner.shared.beginScan(scanType, new ScanProgressCallback(ScannerProgress), new CompleteCallback(ScanComplete));
            // Runs after beginScan, because CheckForOverHeating returns unless the scanner is
            // busy.
            CheckForOverHeating();

            if (SelectedItem != null) OnPropertyChanged("SelectedItem");
        }

        /// <summary>
        /// Requests cancellation. UserCancelProcess makes the next ScannerProgress call return
        /// false, and cancelScan tells the scanner to stop. Start/Stop and Home stay disabled until
        /// ScanComplete enables Home again.
        /// </summary>
        private void StopScan()
        {
            StartStopButtonArg = MainCommands.cmdStart;
            StartStopButtonEnable = HomeButtonEnable = false;
            UserCancelProcess = true;
            NortaRo.Scanner.shared.cancelScan();
            UpdateSummaryLabels();
            if (!IsOffline)
                Telemetry.setScanCancelledByUser();

        }

        /// <summary>
        /// The whole start sequence is wrapped, so any exception is only logged and the screen
        /// keeps whatever state it reached. The sequence disables the chance filter, marks the Scan
        /// activity, hides notices, sets the stop button, and wires the session callbacks and
        /// preferences. It then requires a scan item, selects its disk and dispatches on
        /// TypeOfScan; an offline source stops after setting read-only mode.
        /// </summary>
        private void StartScan(GPRScanProperties properties)
        {
            try
            {
                /**
                 * prepare chanse filter state
                 */
                RecoveryChancesEnabled(false);

                Global.Instance.AciveProcesses |= ProcessActivity.Scan;
                // Taskbar progress starts in normal mode; ScannerProgress switches it to
                // indeterminate when a range has no length.
                Global.Instance.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                if (ScanNotificationVisible)
                {
                    ScanNotificationVisible = false;
                }

                SaveButtonVisible = SaveButtonEnable = false;
                ProgressBarVisible = true;
                OnProgressCompleteEvent = null;
                SideMenuCollection[0].IsShowProgress = true;
                UserCancelProcess = false;
                isNeedContinueScan = true;
                StartStopButtonArg = MainCommands.cmdStop;
                CanRestartOrResume = true;
                StartStopButtonVisible = StartStopButtonEnable = true;
                ShowDuplicateEnabled = false;

                SessionManager.shared.fileListChangedCallback = null;
                SessionManager.shared.fileListChangedCallback = new RawCallback(FileListChangedHandler);

                SessionManager.shared.selectionChangedCallback = null;
                SessionManager.shared.selectionChangedCallback = new RawCallback(SelectionChangedHandler);

                SessionManager.shared.autosaveRequiredCallback = null;
                SessionManager.shared.autosaveRequiredCallback = new RawCallback(AutoSaveHandler);

                // Hands the adaptive folder structure preference to the session at start;
                // RootFolder reads the same preference to pick the adaptive root.
                SessionManager.adaptiveIgnoreDirStructure = Global.Instance.UseAdaptiveIgnoreStructure;
                Logger.Info("UseAdaptiveIgnoreStructure: {0}", Global.Instance.UseAdaptiveIgnoreStructure);
                // The preference "deep scan the free space only" (checked when never saved).
                NortaRo.Scanner.shared.scanFreeSpaceOnly = RegistryHelper.GetIntValue("DeepScanFreeSpace", 1) == 1;

                StartStopButtonTitle = Strings.stopScan;
                StartStopButtonImage = Utils.FindImageByName("GlobalNavButtonStop");
                ToolbarInfoSubLabel = CurrentStateLabel = Strings.msg2862; // reset

                // A new scan starts its bad block maximum from zero.
                BadBlocksCount = 0;

                if (ScanItem == null || ScanItem.dInfo == null)
                {
                    if (Logger.IsVerbose)
                    {
                        Logger.Info("StartScan ScanItem is null or dInfo is null, back to home screen");
                    }
                    Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
                    return;
                }

                // Everything after this, including the begin-scan helpers and the telemetry, reads
                // the disk from DisksEnumerator.shared.selected.
                NortaRo.DisksEnumerator.shared.selected = ScanItem.dInfo;

                ReadOnlyMode = IsOffline;
                if (IsOffline)
                {
                    if (Logger.IsVerbose)
                    {
                        Logger.Info("StartScan IsOffline");
                    }
                    return;
                }

                ToolbarInfoLabel = CaptionLabel = Tools.sprintf(Localizer.LocalizeString("msg2942"), CurrentStorageLabel);

                NortaRo.Logger.Info("Bad blocks count before start scan: {0}", NortaRo.DisksEnumerator.shared.selected.badBlocks.ToString()); // telemetry

                Telemetry.resetRecoveryChancesFiltersAndSortUsed();
                Telemetry.setStartNewScan();

                NortaRo.Logger.Info("Start scan {0}", TypeOfScan.ToString());
                // The helper names do not follow the enum names: stDeepMemoryScan goes to
                // StartMegaScan, stFastMemoryScan to StartLiveScan and stFastMemory to
                // StartDeepScan. A type with no case, such as stScanUnknown, starts nothing.
                switch (TypeOfScan)
                {
                    case ScanType.stDeepMemoryScan:
                        StartMegaScan();
                        break;
                    case ScanType.stQuickScan:
                        StartQuickScan();
                        break;
                    case ScanType.stFastMemoryScan:
                        StartLiveScan();
                        break;
                    case ScanType.stFastMemory:
                        StartDeepScan();
                        break;
                    case ScanType.stLostPartitions:
                        StartLostPartitionsScan();
                        break;
                    case ScanType.stVaultScan:
                        StartVaultScan();
                        break;
                    case ScanType.stGPRScan:
                        StartGPRScan(properties);
                        break;
                }
            
                // Runs after the scan has begun, since the check returns unless the scanner is
                // busy.
                CheckForOverHeating();
            }
            catch (Exception ex)
            {
                if (IsOffline)
                {
                    NortaRo.Logger.Info("unable start scan: source was not selected");
                }
                else
                {
                    NortaRo.Logger.Info("unable start scan: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Each of these helpers records a telemetry tag for the selected disk. It then starts the
        /// scanner with its own type, ScannerProgress for progress and ScanComplete for completion.
        /// </summary>
        private void StartMegaScan()
        {
            // dev telemetry
            Telemetry.ScanDisk("mega", NortaRo.DisksEnumerator.shared.selected);

            NortaRo.Scanner.shared.beginScan(ScanType.stDeepMemoryScan, new ScanProgressCallback(ScannerProgress), new CompleteCallback(ScanComplete));
        }

        private void StartQuickScan()
        {
            // dev telemetry
            Telemetry.ScanDisk("quick", NortaRo.DisksEnumerator.shared.selected);

            NortaRo.Scanner.shared.beginScan(ScanType.stQuickScan, new ScanProgressCallback(ScannerProgress), new CompleteCallback(ScanComplete));
        }
        private void StartLiveScan()
        {
            // dev telemetry
            Telemetry.ScanDisk("live-only", NortaRo.DisksEnumerator.shared.selected);

            NortaRo.Scanner.shared.beginScan(ScanType.stFastMemoryScan, new ScanProgressCallback(ScannerProgress), new CompleteCallback(ScanComplete));
        }
        private void StartDeepScan()
        {
            // dev telemetry
            Telemetry.ScanDisk("deep", NortaRo.DisksEnumerator.shared.selected);

            NortaRo.Scanner.shared.beginScan(ScanType.stFastMemory, new ScanProgressCallback(ScannerProgress), new CompleteCallback(ScanComplete));
        }
        private void StartLostPartitionsScan()
        {
            // dev telemetry
            Telemetry.ScanDisk("partitions", NortaRo.DisksEnumerator.shared.selected);

            NortaRo.Scanner.shared.beginScan(ScanType.stLostPartitions, new ScanProgressCallback(ScannerProgress), new CompleteCallback(ScanComplete));
        }
        private void StartVaultScan()
        {
            // dev telemetry
            Telemetry.ScanDisk("vault", NortaRo.DisksEnumerator.shared.selected);

            NortaRo.Scanner.shared.beginScan(ScanType.stVaultScan, new ScanProgressCallback(ScannerProgress), new CompleteCallback(ScanComplete));
        }
        /// <summary>
        /// Starts a GPR scan only when properties are given; with null, nothing is started. The
        /// three values reach the scanner in an NSDictionary under the keys that ReScanDisk and
        /// GetGPRProprties later read back from scanParameters.
        /// </summary>
        private void StartGPRScan(GPRScanProperties properties)
        {
            // dev telemetry
            Telemetry.ScanDisk("gpr", NortaRo.DisksEnumerator.shared.selected);
            
            if (properties != null)
            {
                // last parsed valid parameters to notify in scanning notification
                try {
                    CameraType = properties.CameraType.ToString();
                    OnPropertyChanged("CameraType");
                    ClusterSize = properties.ClusterSize.ToString();
                    OnPropertyChanged("ClusterSize");
                    ClusterStart = properties.ClusterStart.ToString();
                    OnPropertyChanged("ClusterStart");
                    // GetGPRProprties and ReScanDisk use -1 for a value that is absent, so the
                    // panel is shown as soon as at least one of the three is zero or more.
                    if ((int)properties.CameraType.Value >= 0
                        || (int)properties.ClusterSize.Value >= 0
                        || (int)properties.ClusterStart.Value >= 0)
                    {
                        ScanNotificationContainerVisible = true;
                        UserSelectedParamsVisible = true;
                    }
                    // next session parameters
                    NortaRo.Scanner.shared.beginScan(ScanType.stGPRScan, new ScanProgressCallback(ScannerProgress),
                        new Claunia.PropertyList.NSDictionary() {
                             { "CameraType", (int)properties.CameraType.Value },
                             { "ClusterSize", (int)properties.ClusterSize.Value },
                             { "ClusterStart", (int)properties.ClusterStart.Value },
                        }, new CompleteCallback(ScanComplete));
                }
                catch (Exception ex) {
                    if (IsOffline)
                    {
                        NortaRo.Logger.Info("unable start scan: source was not selected");
                    }
                    else
                    {
                        NortaRo.Logger.Info("unable start scan: " + ex.Message);
                    }
                }
            }
        }

        #endregion

        #region save session

        /// <summary>
        /// The explicit save file wins; otherwise the selected disk's autosave file is used. The
        /// result is null when neither exists.
        /// </summary>
        string SaveSessionPath
        {
            get
            {
                string path = SessionManager.shared.currentSaveFilename;
                if (path == null && NortaRo.DisksEnumerator.shared.selected != null)
                {
                    path = NortaRo.DisksEnumerator.shared.selected.autosavedScanFileName;
                }
                return path;
            }
        }

        #endregion

        #region Scanner Progress

        void ValidateScannerStage()
        {
            this.ValidateScannerStage(false);
        }

        /// <summary>
        /// Maps the scanner state onto the Start/Stop button. While busy, it offers pause when the
        /// scanner can pause and stop otherwise. When idle, it defaults to a disabled finished
        /// button and uses the saved statistics, when present, instead of the live completed and
        /// cancelled flags.
        /// </summary>
        void ValidateScannerStage(bool afterLoadSession)
        {

            if (NortaRo.Scanner.shared.isBusy)
            {
                canPaused = NortaRo.Scanner.shared.canPaused;
                StartStopButtonImage = NortaRo.Scanner.shared.canPaused ? Utils.FindImageByName("GlobalNavButtonPause") : Utils.FindImageByName("GlobalNavButtonStop");
                StartStopButtonTitle = NortaRo.Scanner.shared.canPaused ? Strings.msg2081 : Strings.stopScan;
                CanRestartOrResume = true;
                ShowDuplicateEnabled = false;
            }
            else
            {
                StartStopButtonImage = Utils.FindImageByName("GlobalNavButtonComplete");
                CanRestartOrResume = StartStopButtonEnable = false;
                ShowDuplicateEnabled = true;

                bool scanComplete = SessionManager.shared.scanComplete;
                bool userCancelled = NortaRo.Scanner.shared.userCancelled;

                // A loaded GPR session that is incomplete or was cancelled keeps the disabled
                // finished button; the restart and resume branches below are not reached.
                if (afterLoadSession && SessionManager.shared.scanType == ScanType.stGPRScan)
                {
                    if (!scanComplete || userCancelled)
                    {
                        return;
                    }
                }
                if (SessionManager.shared.statistics != null)
                {
                    NSDictionary stats = SessionManager.shared.statistics;
                    scanComplete = ((NSNumber)stats.Get(@"completed")).ToBool();
                    userCancelled = ((NSNumber)stats.Get(@"isCancelled")).ToBool();
                }
                // Completed and cancelled means restart: the button restarts, and duplicates are
                // shown only when the scanner cannot resume. Example: statistics with completed
                // true and isCancelled true give cmdRestart, mustRestart true and canPaused false.
                if (scanComplete && userCancelled)
                {
                    ShowDuplicateEnabled = !NortaRo.Scanner.shared.canResume;
                    StartStopButtonImage = Utils.FindImageByName("GlobalNavButtonRestart");
                    StartStopButtonTitle = Strings.msg3296;
                    CanRestartOrResume = true;
                    StartStopButtonEnable = !IsOffline;
                    StartStopButtonArg = MainCommands.cmdRestart;
                    isNeedContinueScan = false;
                    mustRestart = true;
                    canPaused = false;
                    SetStoppedLabel();
                }
                else
                {
                    // An incomplete but resumable scan offers resume; Start/Stop is enabled only
                    // while the disk is online.
                    if (!scanComplete && NortaRo.Scanner.shared.canResume)
                    {
                        ShowDuplicateEnabled = false;
                        StartStopButtonImage = Utils.FindImageByName("GlobalNavButtonStart");
                        StartStopButtonTitle = Strings.msg2752;
                        CanRestartOrResume = true;
                        StartStopButtonEnable = !IsOffline;
                        StartStopButtonArg = MainCommands.cmdResume;
                        mustRestart = false;
                    }
                }
            }
        }

        /// <summary>
        /// Progress callback whose result tells the scanner whether to go on. It returns false only
        /// after the user cancelled. It returns true for a null range and for any exception, so a
        /// label error never stops a scan.
        /// </summary>
        bool ScannerProgress(Range range)
        {
            try
            {
                ValidateScannerStage();
                if (range == null)
                {
                    NortaRo.Logger.Info("ScannerProgress error, range is NULL");
                    return true;
                }

                // A positive length gives a fraction for the progress bar. A zero length switches
                // the taskbar to indeterminate, once.
                if (range.length > 0)
                    Global.Instance.SetProgressValue(range);
                else
                {
                    if (Global.Instance.ProgressState != System.Windows.Shell.TaskbarItemProgressState.Indeterminate)
                        Global.Instance.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Indeterminate;
                }
                UpdateSummaryLabels();
                UpdateCounters();

                // The elapsed time shown is wall-clock time since the scanner's Unix start time,
                // while the remaining time uses the scanner's own elapsedTime.
                double seconds = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds() - NortaRo.Scanner.shared.startScan;
                string elapsed = seconds.StringTimeFromTime();
                if (range is NortaRo.RangeWithStageDeep rangeWithStage)
                {
                    double elapLoc = NortaRo.Scanner.shared.elapsedTime;
                    double loc = rangeWithStage.location;
                    double left = 0;
                    if (loc > 0)
                    {
                        // The remaining time extrapolates the rate so far: elapsed / done * still
                        // to do. Example: elapsedTime 120 s, location 30 and length 100 give 120 /
                        // 30 * 70 = 280 s. At location 0 the estimate stays 0.
                        left = elapLoc / loc * (rangeWithStage.length - loc);
                    }
                    string remainig = left.StringTimeFromTime();
                    string b = Tools.sprintf(Localizer.LocalizeString("msg0132"), elapsed, remainig);
                    BottomProgressLabel = string.Format("{0}{1}", b, rangeWithStage.stage);
                }
                else if (range is RangeWithGprScanStat rangeWithGprScanStat)
                {
                    // GPR progress: stage 1 shows elapsed and remaining time, later stages elapsed
                    // time only. From stage 2 on, the camera name is prefixed, followed by the
                    // detected cluster size x start when suggestions exist.
                    string t = String.Empty;

                    if (rangeWithGprScanStat.gprScanner.CurrentStage == 1)
                    {
                        double elapLoc = NortaRo.Scanner.shared.elapsedTime;
                        double loc = rangeWithGprScanStat.location;
                        double left = 0;
                        if (loc > 0)
                        {
                            left = elapLoc / loc * (rangeWithGprScanStat.length - loc);
                        }
                        string remainig = left.StringTimeFromTime();
                        t = Tools.sprintf(Localizer.LocalizeString("msg0132"), elapsed, remainig);
                    }
                    else
                    {
                        t = Tools.sprintf(Localizer.LocalizeString("msg0324"), elapsed);
                    }

                    var camName = "";
                    if (rangeWithGprScanStat.gprScanner.CurrentStage > 1)
                    {
                        List<string> strings = new List<string>();
                        strings.Add(rangeWithGprScanStat.gprScanner.CameraTypeName);
                        if (rangeWithGprScanStat.gprScanner.SuggestedClusterParameters.Count > 0)
                        {
                            strings.Add(string.Format("({0}x{1})", rangeWithGprScanStat.gprScanner.clusterSizeSectorsDetected, rangeWithGprScanStat.gprScanner.clusterStartSectorDetected));
                        }

                        // Camera and cluster parts are joined with a space and end in " - " before
                        // the block text.
                        camName = string.Join(' ', strings);
                        camName += " - ";
                    }
                    // The stage text carried by the range wins. Stage 1 without it has no block
                    // text, and later stages describe the sub-stage. An unknown sub-stage throws;
                    // the outer catch then returns true and the label keeps its previous text.
                    string blockInfo;
                    if (rangeWithGprScanStat.stage != null)
                    {
                        blockInfo = rangeWithGprScanStat.stage;
                    }
                    else if (rangeWithGprScanStat.gprScanner.CurrentStage == 1)
                    {
                        blockInfo = string.Empty;
                    }
                    else
                    {
                        switch (rangeWithGprScanStat.gprScanner.CurrentSubStage)
                        {
                            case GprScanSubStage.firstComparing:
                                blockInfo = Tools.sprintf(Localizer.LocalizeString("msg3740"), rangeWithGprScanStat.gprScanner.CurrentProcessingFileStartBlock);
                                break;
                            case GprScanSubStage.secondComparing:
                                blockInfo = Tools.sprintf(Localizer.LocalizeString("msg3794"), rangeWithGprScanStat.gprScanner.CurrentProcessingFileStartBlock);
                                break;
                            case GprScanSubStage.searching:
                                blockInfo = Tools.sprintf(Localizer.LocalizeString("msg3741"), rangeWithGprScanStat.gprScanner.CurrentProcessingFileStartBlock);
                                break;
                            case GprScanSubStage.extractingH264:
                                blockInfo = Tools.sprintf(Localizer.LocalizeString("msg3742"), rangeWithGprScanStat.gprScanner.CurrentFileNameForReconstructing, rangeWithGprScanStat.gprScanner.CurrentFileFramesProcessed, rangeWithGprScanStat.gprScanner.CurrentFileFramesTotal);
                                break;
                            case GprScanSubStage.extractingH265:
                                blockInfo = Tools.sprintf(Localizer.LocalizeString("msg3743"), rangeWithGprScanStat.gprScanner.CurrentFileNameForReconstructing, rangeWithGprScanStat.gprScanner.CurrentFileFramesProcessed, rangeWithGprScanStat.gprScanner.CurrentFileFramesTotal);
                                break;
                            case GprScanSubStage.extractingHEVC:
                                blockInfo = Tools.sprintf(Localizer.LocalizeString("msg3744"), rangeWithGprScanStat.gprScanner.CurrentFileNameForReconstructing, rangeWithGprScanStat.gprScanner.CurrentFileFramesProcessed, rangeWithGprScanStat.gprScanner.CurrentFileFramesTotal);
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }

                    // With more than one stage, the label shows the current and the total stage,
                    // otherwise only the current one. The final text is the time part, then the
                    // stage, camera and block parts.
                    string stageDesc = rangeWithGprScanStat.gprScanner.TotalStageCount > 1 ? Tools.sprintf(Localizer.LocalizeString("msg3746"), rangeWithGprScanStat.gprScanner.CurrentStage, rangeWithGprScanStat.gprScanner.TotalStageCount) : Tools.sprintf(Localizer.LocalizeString("msg3745"), rangeWithGprScanStat.gprScanner.CurrentStage);
                    var blockInfoWithStage = string.Format("{0}: {1}{2}", stageDesc, camName, blockInfo);

                    BottomProgressLabel = string.Format("{0}. {1}", t, blockInfoWithStage);
                    // Camera type alternatives are offered only before stage 3, and only while the
                    // user has not chosen to ignore them.
                    if (!rangeWithGprScanStat.gprScanner.IgnoreFoundCameraTypes && rangeWithGprScanStat.gprScanner.CurrentStage < 3)
                    {
                        CheckForGprCameraTypes();
                    }
                    if (rangeWithGprScanStat.gprScanner.IsNeedToNotifyAboutLowVirtualMemory && !rangeWithGprScanStat.gprScanner.IgnoreLowVirtualMemory)
                    {
                        CheckForGprLowVirtualMemory();
                    }
                    CheckForGprSkippingWrongFiles();

                }
                else
                {
                    // Any other range is read as a RangeWithStage. A range of another type makes
                    // the cast throw, and the catch turns that into a plain true result with the
                    // label unchanged. A null stage falls back to a fixed caption.
                    string b = Tools.sprintf(Localizer.LocalizeString("msg0324"), elapsed);
                    string stageDesc = (((RangeWithStage)range).stage == null) ? Strings.msg3048 : ((RangeWithStage)range).stage;
                    BottomProgressLabel = string.Format("{0}. {1}", b, stageDesc);
                }

                if (this.UserCancelProcess)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Set when a scan starts or resumes and when the selected disk goes offline. Cancellation
        /// and an online error clear it, and so does showing the continue prompt, so the prompt is
        /// not repeated until the flag is set again.
        /// </summary>
        bool isNeedContinueScan { get; set; } = false;
        private void ContinueScanIfPossible()
        {

            // Called from DiskAdded when the selected disk returns. The prompt appears only for an
            // incomplete session while the scanner is idle and not cancelled. Yes resumes through
            // cmdResume, and every way of closing removes the overlay. The window is shown without
            // blocking.
            if (!SessionManager.shared.scanComplete
               && !NortaRo.Scanner.shared.isBusy
                && !NortaRo.Scanner.shared.isCancelled
                && isNeedContinueScan)
            {
                isNeedContinueScan = false;
                var scan_dialog = new CustomMessageBoxWindow(Localizer.LocalizeString("msg3256"), Localizer.LocalizeString("msg3257"), MessageBoxButton.YesNo, MessageBoxImage.Asterisk, 20)
                {
                    YesLabel = Localizer.LocalizeString("msgyes"),
                    YesButtonText = Localizer.LocalizeString("msgyes"),
                    NoButtonText = Localizer.LocalizeString("msgno"),
                    Owner = Global.Instance.MainWindow,
                };
                scan_dialog.ButtonYesClickEvent += MessageBoxButtonYesClick;
                scan_dialog.ButtonNOClickEvent += MessageBoxButtonNOClick;
                scan_dialog.Closing += MessageBoxClosing;
                scan_dialog.RunDelay();
                OverlayVisible = true;
                scan_dialog.Show();
            }
        }

        private void MessageBoxButtonYesClick(object sender, EventArgs e)
        {
            OverlayVisible = false;
            Global.Instance.MainCommand.Execute(MainCommands.cmdResume);
        }

        private void MessageBoxButtonNOClick(object sender, System.EventArgs e)
        {
            OverlayVisible = false;
            isNeedContinueScan = false;
        }
        private void MessageBoxClosing(object sender, EventArgs e)
        {
            OverlayVisible = false;
        }

        #region RAW Callbacks

        DateTime lastRefresh { get; set; }

        /// <summary>
        /// The work is posted to the UI dispatcher, so this handler can be called from any thread.
        /// It refreshes at most once every two seconds, and calls in between are dropped rather
        /// than queued. Example: calls at 0 s, 1 s and 2.5 s refresh at 0 s and 2.5 s.
        /// </summary>
        private void FileListChangedHandler()
        {
            Action action = () =>
            {
                // lastRefresh starts at DateTime.MinValue, and ScanComplete puts it back there, so
                // the first call after either always refreshes.
                if ((DateTime.Now - lastRefresh).TotalSeconds >= 2)
                {
                    lastRefresh = DateTime.Now;
                    UpdateSimpleViewResults();
                    UpdateFileListTypes();
                    UpdateSummaryLabels();

                    if (DetailedResultsView != null)
                        DetailedResultsView?.ReloadData(false);
                }
            };
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, action);
        }

        /// <summary>
        /// Posted to the UI dispatcher; it updates the selection counters and then notifies the
        /// MarkChanged listeners.
        /// </summary>
        private void SelectionChangedHandler()
        {
            Action action = () =>
            {
                UpdateCounters();
                // The event is copied to a local before the null test, so the call uses the same
                // delegate that was tested.
                Action MarkChanged = this.MarkChanged;
                if (MarkChanged != null)
                    MarkChanged();
            };
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, action);
        }

        /// <summary>
        /// Posts a save to the autosave or explicit session path, with no completion callback. The
        /// try covers only the posting, so an exception during the save itself happens later on the
        /// dispatcher and is not caught here.
        /// </summary>
        private void AutoSaveHandler()
        {
            try
            {
                Action action = () =>
                {
                    Utils.SaveSession(SaveSessionPath, null);
                };
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, action);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Sidebar DS

        /// <summary>
        /// Picks the sidebar icon key from the disk type mask. Each test asks whether every bit of
        /// the disk's mask lies inside a category mask, checked in the order RAID, NAS, internal or
        /// external disk, volume. A disk with no wrapper or no info gets the storage icon. A mask
        /// of 0 passes the first test and gets the NAS icon, because HasFlag(0) is always true.
        /// </summary>
        string GetIconName(DiskInfoWrapper d)
        {
            if (d == null || d.dInfo == null)
                return "SideBarStorageIcon";
            DiskTypeMask dmask = BaseDiskListView.diskMask(d.dInfo);
            if (BaseDiskListView.RAID_MASK.HasFlag(dmask))
                return "SideBarNasIcon";
            if (BaseDiskListView.NAS_MASK.HasFlag(dmask))
                return "SideBarNasIcon";
            if (DiskTypeMask.DTInternalDiskMask.HasFlag(dmask) || DiskTypeMask.DTExternalDiskMask.HasFlag(dmask))
                return "SideBarHardwareIcon";
            if (DiskTypeMask.DTVolumeMask.HasFlag(dmask))
                return "SideBarLogicalIcon";
            return "SideBarStorageIcon";
        }

        #endregion

        #region Detailed Results
        /// <summary>
        /// No-op until the detailed view is attached.
        /// </summary>
        private void ReloadData()
        {
            if (DetailedResultsView != null)
                DetailedResultsView.ReloadData();
        }

        private void ShowDetailedView(bool show)
        {
            // Showing an already visible detailed view changes nothing. Hiding always runs, and it
            // also closes the preview.
            if (show && DetailedResultsVisible)
                return;
            if (!show)
                ClosePreview?.Invoke();
            PreviewButtonVisible = PreviewButtonEnable = show;
            TableViewButtonEnable = TableViewButtonVisible = show;
            IconsViewButtonEnable = IconsViewButtonVisible = show;
            PlainViewButtonEnable = PlainViewButtonVisible = show;
            StructViewButtonEnable = StructViewButtonVisible = show;
            SortButtonEnable = SortButtonVisible = show;
            DetailedResultsVisible = show;
            SimpleResultsVisible = !show;
            SearchBoxVisible = show;
            InfoBoxVisible = show;
            // Leaving the detailed view clears the search box text.
            if (!DetailedResultsVisible && SearchBoxText.Length > 0)
            {
                SearchBoxText = "";
            }
            MainToolbar.Instance.PreviewVisible = this.PreviewButtonChecked;
            // The preview tip follows the detailed view until the user has closed it once;
            // NotificationCloseAction records that in the registry.
            if (DD.classes.RegistryHelper.GetIntValue("PreviewTipShowed", 0) == 0)
            {
                ShowPreviewTip(DetailedResultsVisible);
            }
            // The main and secondary buttons belong to the simple view: hidden in the detailed
            // view, shown in the simple view when the session has files. Returning to the simple
            // view also clears the selected node and shows breadcrumbs only in the structured
            // view.
            if (DetailedResultsVisible)
            {
                MainButtonVisible = SecondaryButtonEnable = SecondaryButtonVisible = false;
             }
            else
            {
                BreadCrumbsVisible = !PlainViewButtonChecked;
                MainButtonVisible = SecondaryButtonEnable = SecondaryButtonVisible = SessionManager.shared.totalFiles != 0;
                SelectedNode = null;
             }
            // The date filter notice is shown only together with the detailed view.
            if (DateFilterNotification != null)
            {
                if (DetailedResultsVisible)
                    Global.Instance.ShowNotification(DateFilterNotification);
                else
                    Global.Instance.CloseNotification(DateFilterNotification);
            }
             ChangeMainNotificationPosition();
        }

        /// <summary>
        /// Places the shared notifications: by default 280 from the left and 63 from the bottom,
        /// raised to 93 for the structured icon view. The left offset is recomputed from the width
        /// of the visible list; a width of 0 keeps the default left margin.
        /// </summary>
        private void ChangeMainNotificationPosition()
        {
            double width = 0;
            Thickness margin = new Thickness(280, 0, 0, 63);
            if (DetailedResultsVisible)
            {
                width = this.DetailedResultsView.DataColumn.ActualWidth;
                if(!PlainViewButtonChecked && IconsViewButtonChecked)
                {
                    margin.Bottom = 93;
                }
            }
            else
            {
                if( this.SimpleResultsView != null ) {
                    width = this.SimpleResultsView.ActualWidth;
                }
            }
            /**
             * update notification possition for window size change
             */
            if (width > 0)
            {
                margin.Left = NotificationLeftOffset(width);
            }
            Global.Instance.NotificationsOffset = margin;
        }

        /// <summary>
        /// Reuses an existing preview tip notification found by type and creates one only when none
        /// exists, so repeated calls do not add copies. With false, whatever was found is closed.
        /// </summary>
        private void ShowPreviewTip(bool show)
        {
            PreviewNotification = Global.Instance.FindNoification(NotificationActionType.ntPreviewTip);
            if (show)
            {
                if (PreviewNotification == null)
                {
                    string title = Tools.sprintf(Localizer.LocalizeString("msg3235"), Strings.msg2772);
                    PreviewNotification = Global.Instance.CreateNotification(title, Strings.msg2773, null,
                        Utils.FindImageByName("NotificationsPreviewIcon"), NotificationActionType.ntPreviewTip);
                }
                Global.Instance.ShowNotification(PreviewNotification);
                return;
            }
            Global.Instance.CloseNotification(PreviewNotification);
        }

        /// <summary>
        /// Shown only until the user dismisses it once, which sets DateFilterShowed in the
        /// registry. The notice is created on first use and reused afterwards.
        /// </summary>
        private void ShowDateFilterNotification()
        {
            if (RegistryHelper.GetIntValue("DateFilterShowed", 0) > 0)
                return;
            if (DateFilterNotification == null)
            {
                DateFilterNotification = Global.Instance.CreateNotification(Strings.msg3330, Strings.msg3331, null,
                    Utils.FindImageByName("YellowAlert"), NotificationActionType.ntDateFilter);
            }
            Global.Instance.ShowNotification(DateFilterNotification);
        }

        #endregion

        #region Main Window Handlers

        /// <summary>
        /// The caption depends only on whether any file is selected. The button is enabled when the
        /// session has files, the current root has items and the disk is online. RootFolder has to
        /// exist here, because its count is read directly.
        /// </summary>
        private void UpdateMainActionButton()
        {
            if (SessionManager.shared.selectedFiles > 0)
                MainButtonTitle = Localizer.LocalizeString("msg0019"); // recover
            else
                MainButtonTitle = Localizer.LocalizeString("msg2624"); // no marked

            bool ena = !(SessionManager.shared.totalFiles == 0 || RootFolder.allCount == 0 || IsOffline);
            // Assigning only on change means the MainButtonEnable override, which also sets the
            // mount button, runs only when the state flips.
            if (MainButtonEnable != ena)
                MainButtonEnable = ena;
        }

        /// <summary>
        /// Copies each group's current session count into the tiles through AllTypesList.
        /// </summary>
        private void UpdateSimpleViewResults()
        {
            for (int i = 0; i < AllTypesList.Count; i++)
            {
                FileTypeItem fti = AllTypesList[i];
                fti.Count = SessionManager.shared.countForFileGroup(fti.FileType);
            }
        }

        #endregion

        #region Session update handling

        private void UpdateCounters()
        {
            UpdateCounters(null);
        }
        /// <summary>
        /// Does nothing until a root folder exists. A non-null label replaces the filter caption,
        /// but an active type filter with an extension overrides it with that filter's own title.
        /// The filtered count shows the root's item count and size.
        /// </summary>
        private void UpdateCounters(String label)
        {
            if (RootFolder == null) return;
            if (label != null) FilterTypeLabel = label;     
            if (FilterTypeProperties.FileType != FileGroupType.ftAll && !String.IsNullOrEmpty(FilterTypeProperties.Extension))
                FilterTypeLabel = FilterTypeProperties.FilterTitle;
            FilteredCountLabel = Tools.sprintf(Localizer.LocalizeString("msg2637"), RootFolder.allCount, RootFolder.size.StringFromSize(true));
            // The main and secondary buttons appear only in the simple view, and only when the
            // session has files.
            SecondaryButtonEnable = SecondaryButtonVisible = MainButtonVisible = (SessionManager.shared.totalFiles > 0 && SimpleResultsVisible);
            UpdateMainActionButton();
            // With nothing selected, both selection labels become empty strings.
            if (SessionManager.shared.selectedFiles > 0)
            {
                SelectedCountLabel = Tools.sprintf(Localizer.LocalizeString("msg2647"), SessionManager.shared.selectedFiles);
                SelectedSizeLabel = Tools.sprintf(Localizer.LocalizeString("msg3539"), SessionManager.shared.selectedFiles, SessionManager.shared.totalFiles, SessionManager.shared.selectedSize.StringFromSize(true));
            }
            else
            {
                SelectedCountLabel = "";
                SelectedSizeLabel = "";
            }
        }

        /// <summary>
        /// Builds the count and size text and appends the paused or the stopped suffix depending on
        /// canPaused. The stopped case also resets the caption and toolbar title to the storage
        /// label. CurrentStateLabel always ends up equal to the toolbar sub-label.
        /// </summary>
        private void SetStoppedLabel()
        {
            ToolbarInfoSubLabel = Tools.sprintf(Localizer.LocalizeString("msg2637"), SessionManager.shared.totalFiles, SessionManager.shared.totalSize.StringFromSize(true));
            if (canPaused)
                ToolbarInfoSubLabel = ToolbarInfoSubLabel + " - " + Strings.msg3536; // paused
            else
            {
                ToolbarInfoSubLabel = ToolbarInfoSubLabel + " - " + Strings.msg3353; // stopped

                ToolbarInfoLabel = CaptionLabel = Tools.sprintf(Localizer.LocalizeString("msg2942"), CurrentStorageLabel);

            }
            CurrentStateLabel = ToolbarInfoSubLabel;
        }

        /// <summary>
        /// Chooses the status text from the scanner state. A recorded error leaves the text alone.
        /// Complete and idle gives stopped for a cancelled scan and interrupted or complete
        /// otherwise. Incomplete and idle gives stopped. Busy gives stopping, percent progress or a
        /// plain count.
        /// </summary>
        private void UpdateSummaryLabels()
        {
            if (interruptedByError) return;
            
            if (SessionManager.shared.scanComplete && !NortaRo.Scanner.shared.isBusy)
            {
                if (NortaRo.Scanner.shared.userCancelled)
                {
                    SetStoppedLabel();
                }
                else
                {
                    // In this branch userCancelled is false, so only an offline disk that cannot
                    // pause reaches the interrupted text. Everything else is reported complete,
                    // titled with the disk or the stored session name.
                    if (NortaRo.Scanner.shared.userCancelled && !canPaused || (IsOffline && !canPaused))
                    {
                        // Status
                        ToolbarInfoSubLabel = CurrentStateLabel = Strings.msg3271; // interrupted
                        return;
                    }
                    else
                    {
                        ToolbarInfoSubLabel = CurrentStateLabel = Strings.msg3531; // scancomplete
                    }

                    if (NortaRo.DisksEnumerator.shared.selected == null && sessionInfo != null)
                    {
                        ToolbarInfoLabel = sessionInfo.DiskName;
                    }

                    if (NortaRo.DisksEnumerator.shared.selected != null)
                    {
                        ToolbarInfoLabel = NortaRo.DisksEnumerator.shared.selected.label;
                    }
                    CaptionLabel = Tools.sprintf(Localizer.LocalizeString("msg3534"), SessionManager.shared.totalFiles.ToString(), SessionManager.shared.totalSize.StringFromSize(true));// compleate
                }
            }
            else if (!NortaRo.Scanner.shared.isBusy)
            {
                SetStoppedLabel();
            }
            else
            {
                if (NortaRo.Scanner.shared.userCancelled)
                {
                    ToolbarInfoSubLabel = CurrentStateLabel = Strings.msg0839; // stopping
                }
                else
                {

                    // While no file has been found and progress is indeterminate, the previous
                    // text is kept.
                    if (SessionManager.shared.totalFiles == 0 && Global.Instance.ProgressBarIsIndeterminate)
                    {
                        return;
                    }
                    if (!Global.Instance.ProgressBarIsIndeterminate)
                    {
                        // Progress from 0 to 1 becomes a whole percentage through Convert.ToInt32,
                        // which rounds to nearest. Example: a value of 0.437 gives 44.
                        int p = Convert.ToInt32(Global.Instance.ProgressValue * 100.0);
                        ToolbarInfoSubLabel = CurrentStateLabel = Tools.sprintf(Localizer.LocalizeString("msg3533"), p, SessionManager.shared.totalFiles.ToString(), SessionManager.shared.totalSize.StringFromSize(true)); // scaning

                    }
                    else
                    {
                        ToolbarInfoSubLabel = CurrentStateLabel = Tools.sprintf(Localizer.LocalizeString("msg2637"), SessionManager.shared.totalFiles, SessionManager.shared.totalSize.StringFromSize(true));
                    }
                }
            }
        }

        /// <summary>
        /// Mount is offered when the session has files, the mount driver is installed and the build
        /// is not portable; offline it stays visible but disabled. Then the side menu counts, the
        /// selected type filter item and the lost partitions are refreshed.
        /// </summary>
        private void UpdateFileListTypes()
        {
            if (SessionManager.shared.totalFiles > 0 && Mounter.isDokanInstalled && !Global.Instance.IsPortable)
            {
                MountResultsButtonEnable = MountResultsButtonVisible = true;
            }
            else
            {
                MountResultsButtonEnable = MountResultsButtonVisible = false;
            }
            if (IsOffline)
            {
                MountResultsButtonEnable = false;
            }

            UpdateFileListTypes(null);
            // The type filter's side menu item is selected again once the counts are rebuilt.
            if (CurrentTypeFilterProperties != null && CurrentTypeFilterProperties.FileType != FileGroupType.ftAll)
            {
                SelectSideMenuItem(CurrentTypeFilterProperties);
            }
            UpdateLostPartitions();
        }

        /// <summary>
        /// Shows up to five extension children under a group, plus an "other" child that carries
        /// the remaining count. Existing children are matched case-insensitively and updated in
        /// place. New ones are created only while fewer than five exist, and extensions skipped for
        /// that reason are left out of the listed set. With reset, as during a search, the children
        /// are rebuilt from scratch.
        /// </summary>
        void UpdateExtensionsForType(SideMenuItem item, string[] exts, bool reset)
        {
            if ( reset)
            {
                item.Children.Clear();
                item.OtherItem = null;
            }
            List<string> extsRanges = new List<string>();
            ulong extsRangesCount = 0;
            ulong allTypeItemsCount = SessionManager.shared.countForFileGroup((FileGroupType)item.Type);
            // The other item is taken out first, so it does not count toward the five.
            if (item.OtherItem != null)
                item.Children.Remove(item.OtherItem);
            foreach(string ext in exts)
            {
                ulong count = SessionManager.shared.countForFileExt(ext);
                SideMenuItem s = item.Children.FirstOrDefault(x => x.Title.ToUpper().Equals(ext.ToUpper()), null);
                if ( s == null)
                {
                    if (item.Children.Count >= 5)
                        continue;
                    item.CreateExt(ext, count);
                }   
                else
                {
                    s.CountItems = count;
                }
                extsRanges.Add(ext);
                extsRangesCount += count;
            }
            // Caps the list at five children even when earlier calls left more.
            while (item.Children.Count > 5)
            {
                item.Children.RemoveAt(item.Children.Count - 1);
            }
            // Example: a group of 100 files whose seven extensions count 50, 30, 5, 5, 3, 2 and 1,
            // in the order given, lists the first five (93 files), and the other item shows 7. Its
            // exts hold the five listed extensions, which SideMenuSelectedItemChanged uses as an
            // exclusion list.
            if (extsRanges.Count() > 0 && exts.Count() > 5)
            {
                if (item.OtherItem == null)
                {
                    item.OtherItem = new SideMenuItem
                    {
                        Title = Localizer.LocalizeString("msg2276")
                    };
                    item.OtherItem.Icon = item.Icon;
                    item.OtherItem.IsExtension = true;
                    item.OtherItem.IsShowCount = true;
                    item.OtherItem.Type = item.Type;
                    item.OtherItem.IsOther = true;
                    item.OtherItem.ActionType = SideMenuActionType.smFileGroupType;
                }
                item.OtherItem.CountItems = allTypeItemsCount - extsRangesCount;
                item.OtherItem.exts = extsRanges.ToArray();
                item.Children.Add(item.OtherItem);
            }
        }

        /// <summary>
        /// Walks the side menu recursively and updates the counts of file group items, except other
        /// items. A group with no files is disabled and collapsed. Extension children are built
        /// only while the scanner is idle and no session is loading; during a scan or load they are
        /// removed and expansion is turned off. This method never adds extension children to the
        /// all-files item.
        /// </summary>
        void UpdateFileListTypes(ObservableCollection<SideMenuItem> items)
        {
            if (items == null)
                items = SideMenuCollection;
                      
            foreach (SideMenuItem item in items)
            {
                
                if (item.ActionType == SideMenuActionType.smFileGroupType && !item.IsOther)
                {
                    if (item.Type is FileGroupType ft)
                    {
                        UInt64 countItems = SessionManager.shared.countForFileGroup(ft);
                        item.CountItems = countItems;
                        // A zero count also collapses an expanded group, so no empty list stays
                        // open.
                        if (countItems == 0)
                        {
                            item.IsEnabled = false;
                            if (item.IsExpanded)
                                item.IsExpanded = false;
                        }
                        else
                            item.IsEnabled = true;

                        
                        if (ft != FileGroupType.ftAll)
                        {
                            if ((!NortaRo.Scanner.shared.isBusy && !Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Load)))
                            {
                                item.AllowExpand = true;
                                string[] exts = SessionManager.shared.extFor(ft);
             
                                if (exts != null && exts.Count() > 0)
                                {
                                    // While a search filter is in effect, the extension children
                                    // are rebuilt instead of updated in place.
                                    UpdateExtensionsForType(item, exts, SessionManager.shared.filterSearch != null);
                                }
                            }
                            else
                            {
                                item.Children.Clear();
                                item.AllowExpand = false;
                            }
                        }
                    }
                    // Recurses into the children, so items below a group are updated the same way.
                    if (item.Children.Count > 0)
                        UpdateFileListTypes(item.Children);
                }
            }
        }

        /// <summary>
        /// Adds side menu entries and tiles for lost partitions. CreateLostPartitionSideMenuItem
        /// skips entries already present, so repeated calls during a scan add only new partitions.
        /// </summary>
        void UpdateLostPartitions()
        {
            string[] lostPartitions = SessionManager.shared.foundLostPartitions;
            if (lostPartitions.Count() > 0)
            {
                IsLostPartintionLabelVisible = true;
                if (LostPartitionsListSimpleView == null)
                {
                    LostPartitionsListSimpleView = new ObservableCollection<FileTypeItem>();
                    SideMenuCollection.Add(new SideMenuItem
                    {
                        Title = Strings.msg2727,
                        Type = MainViewMode.None,
                        ActionType = SideMenuActionType.smLostPart,
                        IsEnabled = false,
                        IsGroupItem = true,
                        IsExpandable = false,
                        IsBoldItem = true,
                    });
                }
                foreach (String item in lostPartitions)
                {
                    CreateLostPartitionSideMenuItem(item);
                }
            }
        }

        /// <summary>
        /// Keeps at most six lost partition tiles. While fewer than six exist, a partition with a
        /// new label is added. Once six exist, the last tile's size label becomes "+N", where N
        /// counts the partitions not shown plus that tile, and the tile is flagged as last.
        /// Example: 9 partitions with 6 tiles give "+4".
        /// </summary>
        void CreateLostPartitionSimpleViewItem(String lp, String fs, String tooltip, String size)
        {
            bool exist = false;
            foreach (FileTypeItem i in LostPartitionsListSimpleView)
            {
                if (i.Label == lp)
                {
                    exist = true;
                    break;
                }
            }
            int count = SessionManager.shared.foundLostPartitions.Count();
            bool gen = LostPartitionsListSimpleView.Count < 6;

            if (count > 6 && LostPartitionsListSimpleView.Count == 6)
                gen = false;

            if (gen)
            {
                if (!exist)
                {
                    FileTypeItem f = new FileTypeItem
                    {
                        Label = lp,
                        Title = lp,
                        IsLostPartition = true,
                        FileType = FileGroupType.ftAll,
                    };

                    f.ToolTip = tooltip;
                    // A missing or empty size shows an em dash.
                    if (size == null || size.Length == 0)
                        f.SizeLabel = "—";
                    else
                        f.SizeLabel = size;
                    f.SubLabel = fs;
                    LostPartitionsListSimpleView.Add(f);
                }
            }
            else
            {
                FileTypeItem f = LostPartitionsListSimpleView.Last();
                f.SizeLabel = "+" + (count - (LostPartitionsListSimpleView.Count() - 1));
                f.IsLast = true;
            }
        }

        /// <summary>
        /// Returns the tooltip for a lost partition label and outputs its file system and size. The
        /// file system first comes from the first text in parentheses, so "Part (NTFS)" gives
        /// "NTFS". When the loaded session has a partition, a child whose label matches supplies
        /// file system, size and a "type size - label" tooltip. Otherwise the label itself is
        /// returned.
        /// </summary>
        string GetToolTipForLostPartition(String lp, out string fs, out string size)
        {
            fs = null;
            size = null;
            Regex reg = new Regex("\\(.*?\\)");
            Match m = reg.Match(lp);
            if (m.Success)
            {
                fs = m.Value;
                fs = fs.Replace("(", "");
                fs = fs.Replace(")", "");
            }
            if (SessionManager.shared.partitionForLoadedSession() != null)
            {
                var parent = SessionManager.shared.partitionForLoadedSession();
                foreach (var item in parent.allChildren)
                {
                    // Quotes are removed from the child's label, and both sides are lower-cased
                    // before comparing.
                    if (item.label.Replace("\"", "").ToLower() == lp.ToLower())
                    {
                        fs = item.fsType.ToString();
                        size = item.size.StringFromSize(true);
                        return item.fsType.ToString() + " " + size + " - " + item.label;
                    }
                }
            }
            else
            {
                return lp;
            }
            return lp;
        }

        /// <summary>
        /// Adds a side menu entry only for a title not yet present among the lost partition
        /// entries, then the matching simple view tile. The entry's tooltip comes from
        /// GetToolTipForLostPartition.
        /// </summary>
        void CreateLostPartitionSideMenuItem(String lp)
        {

            bool exist = false;
            foreach (SideMenuItem i in SideMenuCollection)
            {
                if (i.IsLostPartition && i.Title == lp)
                {
                    exist = true;
                    break;
                }
            }

            if (!exist)
            {
                string fs;
                string size;
                string lbl;
                string strToView = GetToolTipForLostPartition(lp, out fs, out size, out lbl);
                SideMenuCollection.Add(new SideMenuItem
                {
                    Title = lp,
                    Type = MainViewMode.None,
                    ActionType = SideMenuActionType.smLostPart,
                    IsEnabled = true,
                    IsGroupItem = false,
                    IsExpandable = false,
                    IsBoldItem = false,
                    IsLostPartition = true,
                    ToolTipLabel = strToView,
                    IconKey = "SideBarLostPartitionIcon",
                    Icon = Utils.FindImageByName("SideBarLostPartitionIcon")
                });
                CreateLostPartitionSimpleViewItem(lp, lbl, fs, strToView, size);
            }

        }

        #endregion

        #region RecoveryPath

        /// <summary>
        /// Destination selector opened by MainAction. It stays assigned after a cancel and is
        /// cleared once a recovery is handed over or the disk goes offline. While it is assigned,
        /// DiskAdded and DiskRemoved reload its destinations.
        /// </summary>
        RecoveryPathSelectorWindow RecoveryPathSelector { get; set; }

        public override bool ReadOnlyMode
        {
            get
            {
                return base.ReadOnlyMode;
            }
            // Read-only mode also disables the main button of the notice on screen. The notice
            // gets an explicit change notification for that flag.
            set
            {
                base.ReadOnlyMode = value;
                if(SelectedScanNotification != null)
                {
                    SelectedScanNotification.ScanNotificationMainBtnEnabled = !value;
                    SelectedScanNotification.OnPropertyChanged("ScanNotificationMainBtnEnabled");
                }
            }
        }

        #endregion
        #region File List Update
        /// <summary>
        /// Starts an asynchronous session rebuild with the current filters. The side bar stays
        /// disabled until UpdateFilesComplete runs, and progress goes to the progress window.
        /// </summary>
        void UpdateFileListWithProgress(bool showProgress)
        {
            Global.Instance.ProgressCaption = Strings.msg0464;
            SideBarEnabled = false;
            SessionManager.shared.updateFiles(UpdateFilesProgressWithProgressWindow, UpdateFilesComplete);
        }

        /// <summary>
        /// Progress callbacks here always return true, so a rebuild is never cancelled from this
        /// side.
        /// </summary>
        bool UpdateFilesProgress(Range range)
        {
            Global.Instance.SetProgressValue(range);
            return true;
        }

        bool UpdateFilesProgressWithProgressWindow(Range range)
        {
            Global.Instance.SetWindowProgressValue(range);
            return true;
        }
        /// <summary>
        /// Closes the progress window at once, then refreshes on the UI dispatcher with side menu
        /// reactions suppressed. It updates the filter view, the detailed list, the counters (using
        /// the selected side menu title as the filter caption), side menu counts, tile counts and
        /// the reset button. An empty result also resets the preview.
        /// </summary>
        void UpdateFilesComplete(string error)
        {
            Global.Instance.CloseProgressWindow();
            Action action = () =>
            {
                IgnoreSideMenuSelection = true;
                UpdateFilterViewIfNeed();
                ReloadData();
                if (SelectedSideMenuItem != null && SelectedSideMenuItem.Title != null)
                {
                    UpdateCounters(SelectedSideMenuItem.Title);
                }
                else
                {
                    UpdateCounters(null);
                }
                UpdateFileListTypes();
                UpdateSimpleViewResults();
                ResetFiltersVisible = (filterChanged);
                if (RootFolder != null && RootFolder.allCount == 0)
                {
                    ResetPreview?.Invoke();
                }
                IgnoreSideMenuSelection = false;
                SideBarEnabled = true;
            };
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);

        }

        /// <summary>
        /// Only the left notification offset depends on the list width; the bottom margin is kept.
        /// </summary>
        public void FileListControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Thickness thickness = Global.Instance.NotificationsOffset;
            thickness.Left = NotificationLeftOffset(e.NewSize.Width);
            Global.Instance.NotificationsOffset = thickness;
            
        }

        /// <summary>
        /// Centres a notification over a list: half the width, minus 200, plus the toolbar padding,
        /// taken as an absolute value. Example: width 1000 with padding 20 gives |500 - 200 + 20| =
        /// 320; width 300 with padding 0 gives |150 - 200| = 50.
        /// </summary>
        private double NotificationLeftOffset(double w)
        {
            return Math.Abs(w / 2 - 200 + MainToolbar.Instance.ToolBarLeftPadding);
        }

        #endregion

        #region Recovery Points

        /// <summary>
        /// Mount and unmount callbacks are posted to the UI dispatcher. Both re-enable the mount
        /// button and restore its caption. A finished mount also shows the unmount button and opens
        /// the mount path in the file explorer.
        /// </summary>
        void sessionUMountCompleteCallback()
        {
            Action action = () =>
            {
                MountResultsButtonEnable = true;
                MountResultsButtonTitle = Strings.msg2960;
                UnmountResultsButtonVisible = false;
            };
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);

        }
        void sessionMountCompleteCallback()
        {
            Action action = () =>
            {
                MountResultsButtonEnable = true;
                MountResultsButtonTitle = Strings.msg2960;
                UnmountResultsButtonVisible = true;
                DD.classes.Utils.ShowInExplorer(NortaRo.Mounter.shared.sessionMountPath);
            };
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }
        #endregion

        #region Main Window Commands
        public void ResultsViewModeChange()
        {
            ResultsViewModeChange(true);
        }
        /// <summary>
        /// Combines the structured/plain and table/icon toggles into one mode, with structured plus
        /// table as the default. TableViewVisible is true only for that combination; every other
        /// combination shows IconViewVisible. The show filter's items are usable only outside the
        /// plain view.
        /// </summary>
        public void ResultsViewModeChange(bool sendstat)
        {
            FilterViewProperties.EnableItems = !PlainViewButtonChecked;
            ResultsViewMode viewMode = ResultsViewMode.rmStructTableView;
            if (StructViewButtonChecked && TableViewButtonChecked)
            {
                viewMode = ResultsViewMode.rmStructTableView;
                IconViewVisible = false;
                TableViewVisible = true;
            }
            else
            {
                if (StructViewButtonChecked && IconsViewButtonChecked)
                {
                    viewMode = ResultsViewMode.rmStructIconView;
                }
                if (PlainViewButtonChecked && IconsViewButtonChecked)
                {
                    viewMode = ResultsViewMode.rmPlainIconView;
                }
                if (PlainViewButtonChecked && TableViewButtonChecked)
                {
                    viewMode = ResultsViewMode.rmPlainTableView;
                }
                TableViewVisible = false;
                IconViewVisible = true;
            }
            // The reset button is recomputed, because filterChanged depends on whether the plain
            // or the structured view is active.
            ResetFiltersVisible = filterChanged;
            
            DetailedResultsView.ChangeViewMode(viewMode);
            ReloadData();
            ChangeMainNotificationPosition();
            if (sendstat)
                SendViewModeTelemetry();
        }

        /// <summary>
        /// Maps the plain view to the Files or FilesIcons mode, and the structured view to Folders
        /// or FoldersIcons.
        /// </summary>
        private void SendViewModeTelemetry()
        {
            Telemetry.FileViewMode fileViewMode = Telemetry.FileViewMode.Default;
            if (PlainViewButtonChecked)
            {
                if (!IconsViewButtonChecked)
                {
                    fileViewMode = Telemetry.FileViewMode.Files;
                }
                else
                {
                    fileViewMode = Telemetry.FileViewMode.FilesIcons;
                }
            }
            else
            {
                if (TableViewButtonChecked)
                {
                    fileViewMode = Telemetry.FileViewMode.Folders;
                }
                else
                {
                    fileViewMode = Telemetry.FileViewMode.FoldersIcons;
                }
            }
            Telemetry.setVisitedFileViewMode(fileViewMode);
        }
        #endregion

        #region Delegate Commands Handlers

        /// <summary>
        /// Recovery. With no files selected, the whole current root is marked. Open hex and preview
        /// windows, message boxes and popups are closed, then the destination selector is shown
        /// modally; an exception counts as a cancel. After the restore limit check passes, the
        /// structure preference is read and a recovery process view takes over.
        /// </summary>
        public override void MainAction(object sender, HandledEventArgs args)
        {
            SaveButtonStates();
            base.MainAction(sender, args);
            if (SessionManager.shared.totalFiles == 0 || RootFolder == null)
                return;
            if (SessionManager.shared.selectedFiles == 0)
            {
                RootFolder.Mark = true;
            }
            CloseAllWindowsIfNeed();
            Utils.CloseAllMessageBoxes();
            Utils.CloseAllPopups();
            
            OverlayVisible = true;
            RecoveryPathSelector = new RecoveryPathSelectorWindow
            {
                Owner = Global.Instance.MainWindow,
            };
            bool? s = false;
            try
            {
                s = RecoveryPathSelector.ShowDialog();
            }
            catch (Exception ex)
            {
                s = false;
                if (NortaRo.Logger.IsVerbose)
                {
                    NortaRo.Logger.Info("RecoveryPathSelector.ShowDialog exception: {0}", ex.Message);
                }
            }
            OverlayVisible = false;


            if (s != true)
                return;
            
            if (!((App)Application.Current).CheckAvailableRestoreLimt())
                return;
            // The directory structure preference is read at recovery time and defaults to off.
            SessionManager.ignoreDirStructure = Convert.ToBoolean(RegistryHelper.GetIntValue("IgnoreStructure", 0));
            Global.Instance.CloseNotification();

            NortaRo.Logger.Info("recover {0}", RecoveryPathSelector.SelectedPathForRestore);
            RecoverProcessViewModel p = new RecoverProcessViewModel(new RecoverParameters()
            {
                RecoverPath = RecoveryPathSelector.SelectedPathForRestore,
                DiskItem = DiskInfoWrapper.Get(NortaRo.DisksEnumerator.shared.selected)
            });

            RecoveryPathSelector = null;
            Global.Instance.MainCommand.StartProcessWithView(p);
        }

        public override void OpenFileAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
        }
        
        /// <summary>
        /// Copies the current session file to a user-chosen .ddscan file; it does nothing unless a
        /// stored session with an existing file is found. The suggested name is the disk name plus
        /// the month name, the day and the culture's short time, with colons turned into
        /// underscores. The session's own time is used when known.
        /// </summary>
        public override void SaveAction(object sender, HandledEventArgs args)
        {
            bool resolveBMD = true;
            
            args.Handled = true;
            SessionInfo si = SessionHelper.FindSession(SaveSessionPath);
            if (si != null && File.Exists(si.SessionFile))
            {
                var s = new Microsoft.Win32.SaveFileDialog();
                s.Filter = "DiskDrill Scan (*.ddscan)|*.ddscan"; // Filter files by extension
                DateTime dateTime = DateTime.Now;
                string timeString;
                if (resolveBMD && si.DateTime != DateTime.MinValue)
                {
                    dateTime = si.DateTime;
                }
                string timeFormat = System.Globalization.CultureInfo.InstalledUICulture.DateTimeFormat.ShortTimePattern;
                timeString = dateTime.ToString("MMMM-dd " + timeFormat);

                timeString = timeString.Replace(":", "_");
                s.FileName = DiskInfo.fixFileName(si.DiskName + " " + timeString) + ".ddscan";
                if (s.ShowDialog() == true)
                {
                    // handle file size bigger than free space on save destination
                    try
                    {
                        // If the session file is larger than the free space at the destination,
                        // the user is asked. Yes starts SaveAction again from the beginning with a
                        // fresh dialog, and any answer ends this call.
                        long checkSize = new FileInfo(si.SessionFile).Length;
                        ulong freeBytesh = 0;
                        FSObjectBase.DriveFreeBytes(Path.GetDirectoryName(s.FileName), out freeBytesh);
                        if ((ulong)checkSize > freeBytesh)
                        {
                            var dlg = new CustomMessageBoxWindow(Strings.msg0369, Strings.msg0150, MessageBoxButton.YesNo, MessageBoxImage.Warning)
                            {
                                YesButtonText = Strings.msgyes,
                                NoButtonText = Strings.msgno
                            };
                            Global.Instance.OverlayVisible = true;
                            dlg.ShowDialog();
                            Global.Instance.OverlayVisible = false;
                            if (dlg.Result == MessageBoxResult.Yes)
                            {
                                this.SaveAction(sender, args);
                            }
                            return;
                        }
                        string name = s.FileName;
                        // A name without the .ddscan extension gets it. Saving onto the session
                        // file itself, or over any existing file, is silently skipped.
                        if (Path.GetExtension(name) != ".ddscan")
                        {
                            name = Path.ChangeExtension(name, ".ddscan");
                        }
                        if (name == si.SessionFile || File.Exists(name))
                            return;
                        this.ProgressCaption = Strings.msg0453;
                        OverlayVisible = true;
                        WindowProgressVisible = true;
                        WindowProgressIsIndeterminate = true;
                        SessionManager.shared.saveSession(name,
                            new ProgressCallback((range) => { return true; }),
                            new CompleteCallback((complete) =>
                            {
                                Global.Instance.CloseProgressWindow();
                                if (complete != null)
                                {
                                    Logger.Info("Save session error: {0}", complete);
                                }
                                else
                                {
                                    // On success, the stored session points at the new file and
                                    // keeps the disk's autosave file name.
                                    si.SessionFile = name;
                                    if (DisksEnumerator.shared.selected != null)
                                    {
                                        if (DisksEnumerator.shared.selected.autosavedScanFileName != null)
                                            si.AutoSaveFile = DisksEnumerator.shared.selected.autosavedScanFileName;
                                    }
                                    SessionHelper.SaveSession(si);
                                }
                            }));
                    }
                    catch (Exception ex)
                    {
                        NortaRo.Logger.Info("Save session error: {0}", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Quit is ordered around running work. A quit already pending during a scan is swallowed.
        /// During a load the quit is recorded and LoadComplete finishes it. During a scan the user
        /// is asked, and Yes stops the scan with quit pending. A session that needs saving is saved
        /// first with quit as the finalization. Otherwise the session is reset and the base quit
        /// runs.
        /// </summary>
        public override void QuitAction(object sender, HandledEventArgs args)
        {
            if (Global.Instance.FinalizationCommand == MainCommands.cmdQuit && NortaRo.Scanner.shared.isBusy)
            {
                args.Handled = true;
                return;
            }

            if (Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Load))
            {
                args.Handled = true;
                Global.Instance.FinalizationCommand = MainCommands.cmdQuit;
                return;
            }

            if (NortaRo.Scanner.shared.isBusy)
            {
                args.Handled = true;
                var result = Utils.ShowInterruptMessage(Strings.msg2781, Strings.msg0868);
                if (result == MessageBoxResult.Yes)
                {
                    MainButtonEnable = false;
                    StopScan();
                    Global.Instance.FinalizationCommand = MainCommands.cmdQuit;
                }
                return;
            }
            StartStopButtonEnable = HomeButtonEnable = MainButtonEnable = false;
            if (NortaRo.SessionManager.shared.saveRequired)
            {
                args.Handled = true;
                Global.Instance.FinalizationCommand = MainCommands.cmdQuit;
                SaveSessionAndComplite(Global.Instance.FinalizationCommand);
                return;
            }

            ResetSession();
            base.QuitAction(sender, args);
        }

        public override bool MainButtonEnable
        {
            get
            {
                return base.MainButtonEnable;
            }
            // Offline, the main button is forced off whatever the caller asked, and the mount
            // button follows the final value.
            set
            {

                base.MainButtonEnable = value;
                if (IsOffline && base.MainButtonEnable)
                {
                    base.MainButtonEnable = false;
                }
                MountResultsButtonEnable = base.MainButtonEnable;
            }
        }

        /// <summary>
        /// Without activation, the limit alert is shown instead of mounting.
        /// </summary>
        public override void MountResultsAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
            base.MountResultsAction(sender, args);
            if (!DD.classes.ActivationHelper.IsActivated)
            {
                Telemetry.setActivationSource(Telemetry.ActivationSource.MountingScanResults);
                ((App)Application.Current).ShowLimitAlert(MainCommands.cmdMountResults);
                return;
            }
            MountResults();
        }

        /// <summary>
        /// Resolves disk and scan type from the sender. A ScanObject gives its item and a ScanType
        /// in Args. Stored GPRProperties replace the sender, and GPR properties give their disk and
        /// a GPR scan. Without a disk nothing starts, and a failure while building the side menu
        /// returns home.
        /// </summary>
        public override void StartAction(object sender, HandledEventArgs args)
        {
            base.StartAction(sender, args);

            DiskInfoWrapper item = null;
            // The deep memory type is the fallback when the sender carries no type.
            ScanType scanType = ScanType.stDeepMemoryScan;

            ScanObject sob = sender as ScanObject;
            if (sob != null)
            {
                item = sob.Item;

                scanType = (ScanType)sob.Args;
            }

            if (GPRProperties != null)
            {
                sender = GPRProperties;
            }

            GPRScanProperties properties = sender as GPRScanProperties;
            if (properties != null)
            {
                this.GPRProperties = properties;
                item = properties.Disk;
                scanType = ScanType.stGPRScan;
            }
            if (item == null)
            {
                if (Logger.IsVerbose)
                {
                    Logger.Info("StartAction scan item is null");
                }
                return;
            }
            HomeButtonEnable = true;
            HomeButtonVisible = true;
            BackButtonEnable = false;
            try
            {
                ScanItem = item;
                TypeOfScan = scanType;
                CreateSideMenuCollection();
            }
            catch (Exception e)
            {
                Logger.Info("StartAction exception");
                Logger.Info(e.Message);
                HomeAction(sender, args);
                return;
            }
            StartScan(this.GPRProperties);
        }

        public override void StopAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
            CustomMessageBoxWindow scanDialog = null;
            // The confirmation text differs while recovery chances are being calculated. The scan
            // is stopped only if it is still running after the user answers.
            if (SessionManager.shared.isCalculateRecoveryChances && SessionManager.shared.isCalculateRecoveryChancesNow)
            {
                scanDialog = new CustomMessageBoxWindow(
                        Strings.msg3478,
                        Strings.msg2080,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning
               );
            }
            else
            {
                scanDialog = new CustomMessageBoxWindow(
                        Strings.msg3395,
                        Strings.msg2080,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning
                );
            }
            scanDialog.YesButtonText = Strings.msgyes;
            scanDialog.NoButtonText = Strings.msgno;
            Global.Instance.OverlayVisible = true;
            scanDialog.ShowDialog();
            Global.Instance.OverlayVisible = false;
            if (scanDialog.Result == MessageBoxResult.Yes)
            {
                if (NortaRo.Scanner.shared.isBusy)
                    StopScan();
            }
        }

        public override void ResumeAction(object sender, HandledEventArgs args)
        {
            base.ResumeAction(sender, args);
            ResumeScan();

            
        }

        /// <summary>
        /// Restart asks for confirmation, then builds a start request for the selected disk with
        /// the session's scan type. For a GPR session without stored properties, they are rebuilt
        /// from the session's scan parameters, so StartAction restarts it as a GPR scan with the
        /// same values. The session and the scan notices are reset before the new start.
        /// </summary>
        public override void RestartAction(object sender, HandledEventArgs args)
        {
            CustomMessageBoxWindow scan_all = new CustomMessageBoxWindow(
                    Strings.msg3248,
                    Strings.msg3247,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                    )
            {
                YesButtonText = Strings.msgyes,
                NoButtonText = Strings.msgno,
            };
            Global.Instance.OverlayVisible = true;
            scan_all.ShowDialog();
            Global.Instance.OverlayVisible = false;
            if (scan_all.Result != MessageBoxResult.Yes)
                return;
            ScanObject scanObject = new ScanObject();
            scanObject.Item = DiskInfoWrapper.Get(NortaRo.DisksEnumerator.shared.selected);
            scanObject.ActionType = NotificationActionType.ntScanAbort;
            scanObject.Args = SessionManager.shared.scanType;
            if (GPRProperties == null && SessionManager.shared.scanParameters != null)
            {
                GPRProperties = GetGPRProprties();
                GPRProperties.Disk = DiskInfoWrapper.Get(DisksEnumerator.shared.selected);
            }
            ResetSession();
            ResetScanNotifications();
            ScanEntireDisk(scanObject);
        }

        /// <summary>
        /// In the detailed view, Back returns to the simple view and consumes the event; in the
        /// simple view, the base handling is left to act.
        /// </summary>
        public override void BackAction(object sender, HandledEventArgs args)
        {
            base.BackAction(sender, args);

            if (DetailedResultsVisible)
            {
                ShowDetailedView(false);

                args.Handled = true;
            }
        }

        public override void InterruptCurrentOperation(object sender, HandledEventArgs args)
        {
            StopScan();
        }

        /// <summary>
        /// Set when the home confirmation is shown and kept after Yes, so the second pass through
        /// HomeAction, once the scan has stopped, skips the questions. It is cleared when
        /// navigation finishes or when the user answers No.
        /// </summary>
        bool homeActionAlertShowed = false;

        /// <summary>
        /// Going home during work. For an unfinished, pausable deep memory or GPR scan online, the
        /// user is asked first; for any running scan, the interrupt prompt follows. Yes while still
        /// scanning stops the scan with cmdHome pending and ends here. No keeps the current screen.
        /// </summary>
        public override void HomeAction(object sender, HandledEventArgs args)
        {
            if (!homeActionAlertShowed)
            {
                if (canPaused)
                {
                    if (SessionManager.shared.scanType == ScanType.stDeepMemoryScan || SessionManager.shared.scanType == ScanType.stGPRScan)
                    {
                        if (!SessionManager.shared.scanComplete && !IsOffline)
                        {
                            var result = new CustomMessageBoxWindow(Strings.msg3274, Strings.msg3273,
                                MessageBoxButton.YesNo, MessageBoxImage.Warning)
                            {
                                YesButtonText = Strings.msgyes,
                                NoButtonText = Strings.msgno,
                            };
                            homeActionAlertShowed = true;
                            Global.Instance.OverlayVisible = true;
                            result.ShowDialog();
                            Global.Instance.OverlayVisible = false;
                            if (result.Result == MessageBoxResult.Yes)
                            {
                                if (NortaRo.Scanner.shared.isBusy)
                                {
                                    // With cmdHome as FinalizationCommand, ScanComplete's save
                                    // passes that command on once the scan has stopped.
                                    args.Handled = true;
                                    Global.Instance.FinalizationCommand = MainCommands.cmdHome;
                                    HomeButtonEnable = StartStopButtonEnable = MainButtonEnable = SecondaryButtonEnable = false;
                                    homeActionAlertShowed = true;
                                    StopScan();
                                    return;
                                }
                            }
                            else
                            {
                                homeActionAlertShowed = false;
                                args.Handled = true;
                                return;
                            }
                        }
                    }
                }
                
                if ((NortaRo.Scanner.shared.isBusy))
                {
                    args.Handled = true;
                    MessageBoxResult result = Utils.ShowInterruptMessage(Strings.msg3395);
                    if (result == MessageBoxResult.Yes)
                    {
                        if (NortaRo.Scanner.shared.isBusy)
                        {
                            Global.Instance.FinalizationCommand = MainCommands.cmdHome;
                            HomeButtonEnable = StartStopButtonEnable = MainButtonEnable = SecondaryButtonEnable = false;
                            homeActionAlertShowed = true;
                            StopScan();
                            return;
                        }
                        else
                        {
                            // The scan ended while the prompt was open, so navigation continues
                            // below.
                            args.Handled = false;
                        }
                    }
                    else
                    {
                        return;
                    }
                }

            }

            // From here the screen is left. Notifications are closed, and a session that needs
            // saving is saved first with cmdHome as the finalization; otherwise the session is
            // reset and the base handler navigates.
            HomeButtonEnable = StartStopButtonEnable = MainButtonEnable = SecondaryButtonEnable = false;
            Global.Instance.CloseNotification();
            this.CompleteNotification = null;
            this.OfflineNotification = null;
            if (NortaRo.SessionManager.shared.saveRequired)
            {
                args.Handled = true;
                Global.Instance.FinalizationCommand = MainCommands.cmdHome;
                SaveSessionAndComplite(Global.Instance.FinalizationCommand);
                return;
            }
            ResetSession();
            this.homeActionAlertShowed = false;
            this.SaveButtonVisible = SaveButtonEnable = false;
            Global.Instance.CompleteNotification = null;
            base.HomeAction(sender, args);
        }

        public override void SecondaryAction(object sender, HandledEventArgs args)
        {
            base.SecondaryAction(sender, args);
            // Shows all files by selecting the all-files item. Back stays available only while the
            // scan is not complete.
            MainFolderGroup.IsSelected = true;
            if (!SessionManager.shared.scanComplete)
            {
                BackButtonEnable = true;
            }
            else
            {
                BackButtonEnable = false;
            }
            UpdateMainActionButton();
            args.Handled = true;
        }

        /// <summary>
        /// Search applies only in the detailed view. An empty box clears an existing search and a
        /// different text replaces it. The list is rebuilt only when something changed.
        /// </summary>
        public override void SearchAction(object sender, HandledEventArgs args)
        {
            base.SearchAction(sender, args);

            if (DetailedResultsVisible)
            {
                var modif = false;
                if (SearchBoxText.Length == 0 && SessionManager.shared.filterSearch != null)
                {
                    SessionManager.shared.filterSearch = null;
                    modif = true;
                }
                if (SearchBoxText.Length > 0 && SessionManager.shared.filterSearch != SearchBoxText)
                {
                    SessionManager.shared.filterSearch = SearchBoxText;
                    modif = true;
                }
                if (modif)
                    UpdateFileListWithProgress(true);
            }
        }

        public override void ResetAction(object sender, HandledEventArgs args)
        {
            base.ResetAction(sender, args);
            ClearFilters();
        }

        /// <summary>
        /// Turns a side menu click into a session filter. Clicks are ignored when another view
        /// model is on screen, when the sender is null, or while selection is suppressed. The
        /// dashboard item clears all filters, group and extension items build the type filter, and
        /// a lost partition item filters by its title and rebuilds.
        /// </summary>
        public override void SideMenuSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if(ParentModel.CurrentViewModel != this)
            {
                return;
            }
            if (sender == null || IgnoreSideMenuSelection)
                return;
            SideMenuItem smi = (sender as SideMenuItem);
            if (smi != null)
            {
                SelectedSideMenuItem = smi;
                switch (SelectedSideMenuItem.ActionType)
                {
                    case SideMenuActionType.smDefault:
                        ClearFilters(true);
                        break;
                    case SideMenuActionType.smFileGroupType:
                    case SideMenuActionType.smExtension:
                        FilterTypeProperties.FileType = (FileGroupType)SelectedSideMenuItem.Type;
                        FilterTypeProperties.ActiveIcon = Utils.GetFilterActiveIcon(FilterTypeProperties.FileType);
                        // An extension item filters its group by that single extension, and its
                        // upper-case form becomes the title. A group item clears the extension,
                        // and an other item excludes the extensions listed beside it.
                        if (SelectedSideMenuItem.ActionType == SideMenuActionType.smExtension)
                        {
                            FilterTypeProperties.Extension = SelectedSideMenuItem.Title;
                            FilterTypeLabel = FilterTypeProperties.Extension;
                            FilterTypeProperties.FilterTitle = FilterTypeLabel.ToUpper();
                        }
                        else
                        {
                            if (SelectedSideMenuItem.IsOther)
                            {
                                FilterTypeProperties.ExcludeExt = SelectedSideMenuItem.exts;
                            }
                            else
                            {
                                FilterTypeProperties.ExcludeExt = null;
                            }
                            FilterTypeProperties.Extension = null;
                            if (FilterTypeProperties.FileType != FileGroupType.ftAll)
                                FilterTypeLabel = Utils.FileGroupTypeToString(FilterTypeProperties.FileType);
                            FilterTypeProperties.FilterTitle = FilterTypeLabel;
                        }
                        // ftAll counts as no type filter. The lost partition filter is dropped,
                        // and ApplyFilter gets setFilterContol true, so the filter controls are
                        // updated and the side menu is not selected again.
                        if (FilterTypeProperties.FileType != FileGroupType.ftAll)
                            FilterTypeProperties.isActive = true;
                        else
                            FilterTypeProperties.isActive = false;
                        SessionManager.shared.filterLostPartition = null;
                        ApplyFilter(FilterTypeProperties, true);
                        
                        break;
                    case SideMenuActionType.smLostPart:
                        // The lost partition filter uses the side menu title as the partition
                        // label.
                        SessionManager.shared.filterLostPartition = SelectedSideMenuItem.Title;
                        ProgressBarVisible = true;
                        UpdateFileListWithProgress(true);
                        break;

                }
            }

        }

        /// <summary>
        /// Closes hex viewer and preview windows. Indices run from last to first, because each
        /// closed window leaves the application's window list and would shift any indices still to
        /// visit.
        /// </summary>
        public void CloseAllWindowsIfNeed()
        {
            for (int i = Application.Current.Windows.Count - 1; i >= 0; i--)
            {
                Window win = Application.Current.Windows[i];
                if (win != null)
                {
                    if (win is HexViewerWindow || win is PreviewWindow)
                    {
                        win.Close();
                    }
                }
            }

        }

        /// <summary>
        /// Opens a read-only hex viewer for the selected file only; copying and the context menu
        /// are allowed only when activated. The file is read through a 64 KiB buffered stream,
        /// which is assigned after the window is shown.
        /// </summary>
        public override void ShowHexAction(object sender, HandledEventArgs args)
        {
            base.ShowHexAction(sender, args);

            AbstractFile f = SelectedItem as AbstractFile;
            if (f != null)
            {
                try
                {
                    DDIOStream stream = new DDIOStream(f);
                    var wh = new HexViewerWindow()
                    {
                        Owner = Global.Instance.MainWindow,
                        HexEdit =
                        {
                            ReadOnlyMode = true,
                            AllowBuildinCtrlc = ActivationHelper.IsActivated,
                            AllowContextMenu = ActivationHelper.IsActivated
                        },
                        Title = Strings.msg0903 + " - " + SelectedItem.Name
                    };
                    wh.Show();
                    wh.HexEdit.Stream = new BufferedStream(stream, 65536);
                }
                catch (System.Runtime.CompilerServices.RuntimeWrappedException e)
                {
                    // Non-Exception throws arrive wrapped; only a wrapped string is logged.
                    string errmsg = e.WrappedException as string;
                    if (errmsg != null)
                        NortaRo.Logger.Info(errmsg);
                }
                catch (Exception e)
                {
                    NortaRo.Logger.Info("OnShow_HexView");
                    NortaRo.Logger.Info(e.Message);
                }
            }

        }

        /// <summary>
        /// Closing the preview unchecks the toggle and moves the notifications so they follow the
        /// new list width.
        /// </summary>
        public override void ClosePreviewAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
            base.ClosePreviewAction(sender, args);
            ClosePreview?.Invoke();
            PreviewButtonChecked = false;
            ChangeMainNotificationPosition();
        }

        public override void ShowPreviewAction(object sender, HandledEventArgs args)
        {
            base.ShowPreviewAction(sender, args);
            args.Handled = true;
            ShowPreview?.Invoke();
            PreviewButtonChecked = true;
            ChangeMainNotificationPosition();
        }

        /// <summary>
        /// MainButtonEnable is set to false first, so every following assignment copies false. All
        /// view buttons, both result views and the search and info boxes are hidden, and the
        /// preview tip is closed.
        /// </summary>
        public override void WillClosingView()
        {
            base.WillClosingView();
            MainButtonEnable = MainButtonVisible = false;
            SecondaryButtonEnable = SecondaryButtonVisible = false;

            StartStopButtonVisible = StartStopButtonEnable = false;
            PreviewButtonVisible = PreviewButtonEnable = MainButtonEnable;
            TableViewButtonEnable = TableViewButtonVisible = MainButtonEnable;
            IconsViewButtonEnable = IconsViewButtonVisible = MainButtonEnable;
            PlainViewButtonEnable = PlainViewButtonVisible = MainButtonEnable;
            StructViewButtonEnable = StructViewButtonVisible = MainButtonEnable;
            SortButtonEnable = SortButtonVisible = MainButtonEnable;

            DetailedResultsVisible = MainButtonEnable;
            SimpleResultsVisible = MainButtonEnable;

            SearchBoxVisible = MainButtonEnable;
            InfoBoxVisible = MainButtonEnable;
            if (PreviewNotification != null)
                ShowPreviewTip(false);
        }

        /**
         * update window controls state
         */
        public override void UpdateControls()
        {
            // Restores this screen's controls: the main button, the saved button states
            // (MainAction saves them first) and the Start/Stop button from the scanner. It also
            // restores the progress bar while scanning and read-only mode, with Start/Stop off
            // while offline. Finally it shows the completion and preview notices this view model
            // still holds.
            base.UpdateControls();
            UpdateMainActionButton();
            RestoreButtonStates();
            ValidateScannerStage();
            SecondaryButtonTitle = DD.Resources.Strings.Default_aspx.msg2625; //modified
            if (NortaRo.Scanner.shared.isBusy && !Global.Instance.ProgressBarVisible)
            {
                Global.Instance.ProgressBarVisible = true;
            }
            ReadOnlyMode = IsOffline;
            if (StartStopButtonEnable && ReadOnlyMode)
                StartStopButtonEnable = false;
            if (this.CompleteNotification != null)
            {
                Global.Instance.ShowNotification(this.CompleteNotification);
            }
            if (this.PreviewNotification != null)
            {
                ShowPreviewTip(true);
            }
            if (Global.Instance.NotificationsSource.Count > 0)
            {
                Global.Instance.NotificationVisible = true;
            }
        }

        public override void ReloadAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
            base.ReloadAction(sender, args);
            ReloadData();
        }

        /// <summary>
        /// The table and icon toggles are exclusive; the view mode is then recomputed, with
        /// telemetry.
        /// </summary>
        public override void TableViewAction(object sender, HandledEventArgs args)
        {
            base.TableViewAction(sender, args);

            TableViewButtonChecked = true;
            IconsViewButtonChecked = !TableViewButtonChecked;

            ResultsViewModeChange();
        }

        public override void IconViewAction(object sender, HandledEventArgs args)
        {
            base.IconViewAction(sender, args);

            IconsViewButtonChecked = true;
            TableViewButtonChecked = !IconsViewButtonChecked;

            ResultsViewModeChange();
        }

        /// <summary>
        /// Plain and structured are exclusive, and breadcrumbs show only in the structured view.
        /// </summary>
        public override void PlainViewAction(object sender, HandledEventArgs args)
        {
            base.PlainViewAction(sender, args);

            PlainViewButtonChecked = true;
            BreadCrumbsVisible = !PlainViewButtonChecked;
            StructViewButtonChecked = !PlainViewButtonChecked;

            ResultsViewModeChange();
        }

        public override void StructViewAction(object sender, HandledEventArgs args)
        {
            base.StructViewAction(sender, args);

            StructViewButtonChecked = true;
            PlainViewButtonChecked = !StructViewButtonChecked;
            BreadCrumbsVisible = !PlainViewButtonChecked;

            ResultsViewModeChange();
        }

        /// <summary>
        /// The overheating check runs again on fresh SMART data; it still returns unless a scan is
        /// running.
        /// </summary>
        public override void ReloadSmartInfoAction(object sender, HandledEventArgs args)
        {
            base.ReloadSmartInfoAction(sender, args);
            CheckForOverHeating();
        }

        #endregion

        #region Sort and Filter

        /// <summary>
        /// Sorting is left to whoever handles ApplySort.
        /// </summary>
        public override void SortAction(object sender, HandledEventArgs args)
        {
            base.SortAction(sender, args);
            ApplySort?.Invoke();
        }

        public Action ApplySort;

        #endregion

        #region Filter

        /// <summary>
        /// ResetSession invokes ResetFolders. ClearFilters invokes ResetFiltersAction before it
        /// clears the session filters.
        /// </summary>
        public Action ResetFolders;
        public Action ResetFiltersAction;

        /// <summary>
        /// One filter object per filter mode; ApplyFilter and ResetFilter dispatch on the mode of
        /// the object they receive.
        /// </summary>
        public FilterObject FilterViewProperties { get; set; } = new FilterObject(FilterMode.fmShow);
        public FilterObject FilterTypeProperties { get; set; } = new FilterObject(FilterMode.fmFileType);
        public FilterObject FilterSizeProperties { get; set; } = new FilterObject(FilterMode.fmSize);
        public FilterObject FilterDateProperties { get; set; } = new FilterObject(FilterMode.fmDate);
        public FilterObject FilterChanceProperties { get; set; } = new FilterObject(FilterMode.fmChances);

        /// <summary>
        /// Closing the preview tip or the date filter notice is remembered in the registry, so
        /// neither is shown again; the offline and completion notices are only forgotten.
        /// </summary>
        public override void NotificationCloseAction(object sender, HandledEventArgs args)
        {
            if(this.OfflineNotification == sender)
            {
                this.OfflineNotification = null;
            }
            if(this.CompleteNotification == sender)
            {
                this.CompleteNotification = null;
            }
            if(this.PreviewNotification == sender)
            {
                RegistryHelper.SaveIntValue(1, "PreviewTipShowed");
                PreviewNotification = null;
            }

            if (this.DateFilterNotification == sender)
            {
                RegistryHelper.SaveIntValue(1, "DateFilterShowed");
                DateFilterNotification = null;
            }

            Global.Instance.CloseNotification(sender);

            base.NotificationCloseAction(sender, args);
        }

        /// <summary>
        /// A main action on the offline notice, the completion notice or any other global notice
        /// returns to the home screen.
        /// </summary>
        public override void NotificationMainAction(object sender, HandledEventArgs args)
        {
            if(this.OfflineNotification == sender)
            {
                this.OfflineNotification = null;
            }
            if (this.CompleteNotification == sender)

            {
                this.CompleteNotification = null;
            }
            base.NotificationMainAction(sender, args);
            if (Logger.IsVerbose)
            {
                Logger.Info("NotificationMainAction return to home screen");
            }
            Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
        }

        void ClearFilters()
        {
            ClearFilters(false);
        }
        /// <summary>
        /// Clears filters, except during a session load. A ShowFolder that filterChanged does not
        /// count, as in the plain view, is dropped and the list is reloaded directly. When any
        /// filter is set, or for the dashboard item, every session filter goes back to its neutral
        /// value and the list is rebuilt; only fields that differ are written. The dashboard item
        /// also clears the search.
        /// </summary>
        void ClearFilters(bool dashboard)
        {
            if (Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Load))
                return;
            ResetFiltersAction?.Invoke();
            if (ShowFolder != null && !filterChanged)
            {
                ShowFolder = null;
                ReloadData();
                UpdateCounters();
            }
            if (dashboard && SessionManager.shared.filterSearch != null)
                SessionManager.shared.filterSearch = null;
            if (filterChanged || dashboard)
            {
                if (SessionManager.shared.filterGroup != FileGroupType.ftAll)
                    SessionManager.shared.filterGroup = FileGroupType.ftAll;
                if (SessionManager.shared.filterExts != null)
                    SessionManager.shared.filterExts = null;
                if (SessionManager.shared.filterExtsExclude)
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
                if (SessionManager.shared.filterSystem)
                    SessionManager.shared.filterSystem = false;
                if (SessionManager.shared.filterPossibleDuplicates)
                    SessionManager.shared.filterPossibleDuplicates = false;
                if (SessionManager.shared.filterRecoveryChance != RecoveryChanceFilter.rcAll)
                    SessionManager.shared.filterRecoveryChance = RecoveryChanceFilter.rcAll;
                if (ShowFolder != null)
                    ShowFolder = null;
                // Selection is suppressed around the rebuild and the all-files selection, so
                // neither reapplies a type filter.
                IgnoreSideMenuSelection = true;
                UpdateFileListWithProgress(true);
                if (!dashboard)
                {
                    // Outside the dashboard case, the all-files item is selected so the side menu
                    // matches the cleared filters.
                    SelectedSideMenuItem = MainFolderGroup;
                    MainFolderGroup.IsSelected = true;
                }
                IgnoreSideMenuSelection = false;
            }
            ResetFiltersVisible = filterChanged;
        }

        public void CancelFilter(FilterObject properties)
        {
        }

        /// <summary>
        /// Resets the filter of one mode only. Chance, date and size trigger a rebuild only when a
        /// value was set. A file type reset also clears the extension and lost partition filters,
        /// and it always selects the all-files item again with side menu reactions suppressed.
        /// </summary>
        public void ResetFilter(FilterObject properties)
        {
            bool modif = false;
            switch (properties.mode)
            {
                case FilterMode.fmChances:
                    if (SessionManager.shared.filterRecoveryChance != RecoveryChanceFilter.rcAll)
                    {
                        SessionManager.shared.filterRecoveryChance = RecoveryChanceFilter.rcAll;
                        modif = true;
                    }
                    break;
                case FilterMode.fmDate:
                    if (SessionManager.shared.filterDateMax != null || SessionManager.shared.filterDateMin != null)
                    {
                        SessionManager.shared.filterDateMax = null;
                        SessionManager.shared.filterDateMin = null;
                        modif = true;
                    }
                    break;
                case FilterMode.fmSize:
                    if (SessionManager.shared.filterSizeMax != null || SessionManager.shared.filterSizeMin != null)
                    {
                        SessionManager.shared.filterSizeMax = null;
                        SessionManager.shared.filterSizeMin = null;
                        modif = true;
                    }
                    break;
                case FilterMode.fmFileType:
                    CurrentTypeFilterProperties = null;
                    if (SessionManager.shared.filterGroup != FileGroupType.ftAll || SessionManager.shared.filterExts != null)
                    {
                        SessionManager.shared.filterGroup = FileGroupType.ftAll;
                        SessionManager.shared.filterExts = null;
                        SessionManager.shared.filterExtsExclude = false;
                        SessionManager.shared.filterLostPartition = null;
                        modif = true;
                    }
                    IgnoreSideMenuSelection = true;
                    MainFolderGroup.IsSelected = true;
                    SelectedSideMenuItem = MainFolderGroup;
                    IgnoreSideMenuSelection = false;
                    break;

            }
            if (modif)
                UpdateFileListWithProgress(true);
        }


        public void ApplyFilter(FilterObject properties)
        {
            ApplyFilter(properties, false);
        }
        /// <summary>
        /// Writes one filter object into the session. The show mode changes the system and
        /// duplicate flags and the shown folder, and reloads directly when no session flag changed;
        /// every other mode always rebuilds. With setFilterContol the filter controls are told;
        /// without it, a type filter selects its side menu item.
        /// </summary>
        public void ApplyFilter(FilterObject properties, bool setFilterContol)
        {
            bool modif = false;
            DetailedResultsView.ResetScroll = true;
            switch (properties.mode)
            {
                case FilterMode.fmShow:
                    // The session flag is stored as the negation of isHideSystem, and a rebuild is
                    // needed only when a flag actually changes.
                    if (SessionManager.shared.filterSystem != !properties.isHideSystem)
                    {
                        modif = true;
                        SessionManager.shared.filterSystem = !properties.isHideSystem;
                    }
                    if (SessionManager.shared.filterPossibleDuplicates != properties.isHideDuplicates)
                    {
                        modif = true;
                        SessionManager.shared.filterPossibleDuplicates = properties.isHideDuplicates;
                    }
                    if (properties.ObjectValue != null)
                    {
                        // The show filter's value is a ShowItem; its own value, when set, is the
                        // folder to show, and that folder's file name becomes the breadcrumb path.
                        ShowItem item = (ShowItem)properties.ObjectValue;
                        if (item.ObjectValue != null)
                        {
                            ShowFolder = (AbstractFolder)item.ObjectValue;
                            CurrentPath = ShowFolder.fileName;
                        }
                        else
                        {
                            ShowFolder = null;
                            CurrentPath = "\\";
                        }
                    }
                    else
                    {
                        ShowFolder = null;
                        CurrentPath = "\\";
                    }
                    // The plain view has no folder path, so the path always shows the root.
                    if (PlainViewButtonChecked)
                    {
                        CurrentPath = "\\";
                    }
                    if (!modif)
                    {
                        ReloadData();
                    }
                    UpdateCounters();
                    ResetFiltersVisible = (filterChanged);
                    break;
                case FilterMode.fmChances:
                    Telemetry.SendRecoveryChancesFiltersUsed();
                    SessionManager.shared.filterRecoveryChance = properties.ChanceFilter;
                    modif = true;
                    break;
                case FilterMode.fmDate:
                    SessionManager.shared.filterDateMin = properties.FromDate;
                    SessionManager.shared.filterDateMax = properties.ToDate;
                    modif = true;
                    // The date filter notice appears with each date filter until the user
                    // dismisses it.
                    ShowDateFilterNotification();
                    break;
                case FilterMode.fmSize:
                    SessionManager.shared.filterSizeMin = properties.FromSize;
                    SessionManager.shared.filterSizeMax = properties.ToSize;
                    modif = true;
                    break;
                case FilterMode.fmFileType:
                    CurrentTypeFilterProperties = properties;
                    // Other items give an exclusion list. A single extension, lower-cased,
                    // replaces it as an inclusion list.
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
                        string[] exts = { properties.Extension.ToLower() };
                        SessionManager.shared.filterExts = exts;
                        SessionManager.shared.filterExtsExclude = false;
                    }
                    modif = true;
                    if (!setFilterContol)
                        SelectSideMenuItem(properties);
                    break;
            }
            if (setFilterContol)
            {
                SetFilterControl?.Invoke(properties, null);
            }

            if (modif)
            {
                UpdateFileListWithProgress(true);
            }
        }

        /// <summary>
        /// Depth-first search for the side menu item that matches a type filter. Inside the
        /// matching group it first looks for an extension child and expands the group when one
        /// matches; otherwise it returns the group item. Example: pictures with extension "jpg"
        /// returns the extension child titled "JPG" and expands pictures.
        /// </summary>
        SideMenuItem FindSideMenuItem(ObservableCollection<SideMenuItem> items, FilterObject properties)
        {
            SideMenuItem search = null;
            foreach (SideMenuItem si in items)
            {
                // Type is cast only after the action type says it is a file group item.
                if (si.ActionType == SideMenuActionType.smFileGroupType && (FileGroupType)si.Type == properties.FileType)
                {
                    search = FindSideMenuItem(si.Children, properties);
                    if ( search == null)
                    {
                        search = si;
                        break;
                    }
                    else
                    {
                        si.IsExpanded = true;
                        break;
                    }                        
                }
                // An extension item matches only when properties.Extension is set.
                if (si.ActionType == SideMenuActionType.smExtension && properties.Extension != null && si.Title.ToUpper() == properties.Extension.ToUpper())
                {
                    search = si;
                    break;
                }
                
            }
            return search;
        }
        /// <summary>
        /// Selects the matching item without reacting to it. A match must exist, because the result
        /// is used without a check.
        /// </summary>
        void SelectSideMenuItem(FilterObject properties)
        {
            IgnoreSideMenuSelection = true;
            SideMenuItem search = FindSideMenuItem(SideMenuCollection, properties);
            search.IgnoreSelectionChanged = true;
            search.IsSelected = true;
            IgnoreSideMenuSelection = false;
        }

        #endregion

        #region RecoveryChances

        /// <summary>
        /// Recovery chances are calculated when the registry preference allows it (on by default)
        /// and the scan type needs them. The filter is visible exactly then, and it is enabled only
        /// when the caller passes true, which ScanComplete does for finished scans.
        /// </summary>
        void RecoveryChancesEnabled(bool enabled)
        {
            if (TypeOfScan == ScanType.stScanUnknown)
            {
                TypeOfScan = SessionManager.shared.scanType;
            }
            Scanner.shared.isCalculateRecoveryChances = Convert.ToBoolean(RegistryHelper.GetIntValue("CalculateRecoveryChances", 1)) && SessionManager.shared.isScanTypeRequireRecoveryChances(TypeOfScan);
            ChanceFilterVisible = Scanner.shared.isCalculateRecoveryChances;
            ChanceFilterEnabled = (enabled && ChanceFilterVisible);
        }

        public bool IsRecoveryChancesVisible
        {
            get
            {
                return SessionManager.shared.isCalculateRecoveryChances;
            }
        }

        #endregion

        #region Disk Events

        /// <summary>
        /// When a disk comes back online, the offline notice is closed. If it is the selected disk,
        /// the main button and the bad block count are reset and the continue prompt may appear.
        /// Start/Stop is then enabled while the scan is incomplete or a restart is pending.
        /// </summary>
        public override void DiskAdded(DiskInfoWrapper diw)
        {
            ReadOnlyMode = IsOffline;
            if (!IsOffline)
            {
                if (this.OfflineNotification != null)
                {
                    Global.Instance.CloseNotification(this.OfflineNotification);
                    this.OfflineNotification = null;

                }
            }
            if (!IsOffline && NortaRo.DisksEnumerator.shared.selected == diw.dInfo)
            {
                UpdateMainActionButton();
                BadBlocksCount = 0;
                ContinueScanIfPossible();
                StartStopButtonEnable = !SessionManager.shared.scanComplete;
                if (mustRestart)
                {
                    if (!StartStopButtonEnable)
                        StartStopButtonEnable = true;
                }
                ReloadPreview?.Invoke();
            }
            if (RecoveryPathSelector != null)
            {
                RecoveryPathSelector.LoadDestinations();
            }
            base.DiskAdded(diw);
        }

        /// <summary>
        /// Reacts when the app is offline or the selected disk was removed. Start/Stop stays
        /// enabled only for an online session with results and nothing left to restart or resume.
        /// Offline, thumbnails are dropped, the offline notice appears and the destination selector
        /// closes. The continue prompt is armed for reconnection, and open viewers, message boxes
        /// and popups close.
        /// </summary>
        public override void DiskRemoved(DiskInfoWrapper diw)
        {
            ReadOnlyMode = IsOffline;
            if (IsOffline || NortaRo.DisksEnumerator.shared.selected == diw.dInfo)
            {
                StartStopButtonEnable = SessionManager.shared.totalFiles > 0 && !CanRestartOrResume && !IsOffline;
                if (IsOffline)
                {
                    AbstractFSObjectExtension.ClearThumbCache();
                    UpdateMainActionButton();
                    OfflineNotification = Global.Instance.ShowNotification(Strings.msg3233, Strings.msg3232, Strings.msg3231,
                            Utils.FindImageByName("YellowAlert"),
                            NotificationActionType.ntOfflineMode);
                    if (RecoveryPathSelector != null)
                    {
                        RecoveryPathSelector.Close();
                        RecoveryPathSelector = null;
                    }
                    isNeedContinueScan = true;
                    this.CloseAllWindowsIfNeed();
                    Utils.CloseAllMessageBoxes();
                    Utils.CloseAllPopups();
                    ReloadPreview?.Invoke();
                }
                if (RecoveryPathSelector != null)
                {
                    RecoveryPathSelector.LoadDestinations();
                }
            }
            else
            {
                if (RecoveryPathSelector != null)
                    RecoveryPathSelector.LoadDestinations();
            }
            base.DiskRemoved(diw);
        }

        /// <summary>
        /// A change on the selected disk re-checks bad blocks; exceptions are only logged, and only
        /// in verbose mode.
        /// </summary>
        public override void DiskChanged(DiskInfoWrapper diw)
        {
            try
            {
                base.DiskChanged(diw);
                if (diw != null && diw.dInfo != null)
                {
                    if (NortaRo.DisksEnumerator.shared.selected != null && NortaRo.DisksEnumerator.shared.selected == diw.dInfo)
                    {
                        CheckForBadBlock();
                    }
                }
            }
            catch (Exception ex)
            {
                if (NortaRo.Logger.IsVerbose)
                {
                    NortaRo.Logger.Info("StorageResultViewModel.DiskChanged exception: {0}", ex.Message);
                }
            }

        }

        #endregion

        #region GPR informer Actions

        /**
         * Received overheating notification again
         */
        public void CheckForOverHeating()
        {
            // Notices follow one pattern: look up by type, create once, make it the displayed
            // notice, show the panel, and show the header only when more than one notice exists.
            // This one needs a running scan, no ignore flag, SMART data and an overheating disk.
            // It is inserted at the front of the list.
            if (Logger.IsVerbose)
            {
                Logger.Info("CheckForOverHeating");
            }

            if (IgnoredOverheating || !NortaRo.Scanner.shared.isBusy)
            {
                return;
            }
            if (NortaRo.DisksEnumerator.shared.selected != null)
            {
                var d = DiskInfoWrapper.Get(NortaRo.DisksEnumerator.shared.selected);
                // Overheating is judged only when SMART data exists; without it the alert is never
                // shown.
                bool show = d.dInfo.smartInfo != null && d.IsOverHeating;
                if (Logger.IsVerbose)
                {
                    Logger.Info("CheckForOverHeating: needs to show overheating alert: {0}", show.ToString());
                }
                if (show)
                {
                    bool exist = true;
                    ScanNotificationInfo n = this.FindNotification(NotificationActionType.ntSmartProblem);
                    if (n == null)
                    {
                        exist = false;
                        n = new ScanNotificationInfo();
                        n.Title = Strings.msg3438; // header 
                        n.ScanNotificationLabel = Strings.msg2761; // label
                        n.ScanNotificationDescr = Strings.msg3451; // descr

                        n.ScanNotificationMainBtnVisible = true; // btn close
                        n.ScanNotificationSecondBtnVisible = true; // btn additional
                        n.ScanNotificationMainActionLabel = Strings.msg0238; // btn close lb.l, ok
                        n.ScanNotificationSecondActionLabel = Strings.msg3225; // btn additional lb.l, No, cancel
                        n.NotificationType = NotificationActionType.ntSmartProblem;
                    }

                    if (!exist)
                    {
                        this.ScanNotificationInfoList.Insert(0, n);
                    }
                    SelectedScanNotification = n;
                    ScanNotificationVisible = true;
                    ScanNotificationHeaderVisible = this.ScanNotificationInfoList.Count() > 1;
                }
            }
        }

        /**
         * Received bad block notification again
         */
        public void CheckForBadBlock()
        {
            // Runs only during a scan and until ignored, and only when the disk has reported bad
            // blocks or some were seen earlier. The notice goes to the front, and its label is
            // rebuilt on every call from the running maximum.
            if (IgnoredBadBlocks || !NortaRo.Scanner.shared.isBusy)
            {
                return;
            }
            if (NortaRo.DisksEnumerator.shared.selected != null && (NortaRo.DisksEnumerator.shared.selected.badBlocks > 0 || BadBlocksCount != 0))
            {
                var exist = true;
                ScanNotificationInfo n = this.FindNotification(NotificationActionType.ntBackup);
                if (n == null)
                {
                    exist = false;

                    n = new ScanNotificationInfo();
                    n.Title = Strings.msg3221; // header 
                    n.ScanNotificationDescr = Strings.msg0601; // descr
                    n.ScanNotificationMainActionLabel = Strings.msg3224; // btn close lb.l, ok yes
                    n.ScanNotificationSecondActionLabel = Strings.msg3225; // btn additional lb.l, No, cancel
                    n.ScanNotificationMainBtnVisible = true; // btn close
                    n.ScanNotificationSecondBtnVisible = true; // btn additional
                    n.NotificationType = NotificationActionType.ntBackup;
                }

                // Example: the disk reports 3 bad blocks after 5 were seen, so the label still
                // reports 5.
                BadBlocksCount = (NortaRo.DisksEnumerator.shared.selected.badBlocks > BadBlocksCount) ? NortaRo.DisksEnumerator.shared.selected.badBlocks : BadBlocksCount;
                n.ScanNotificationLabel = Tools.sprintf(Localizer.LocalizeString("msg0513"), BadBlocksCount.ToString());

                if (!exist)
                {
                    this.ScanNotificationInfoList.Insert(0, n);
                }
                SelectedScanNotification = n;
                ScanNotificationVisible = true;
                ScanNotificationHeaderVisible = this.ScanNotificationInfoList.Count() > 1;
            }
        }

        /**
         * Scan ended with error notification
         */
        public void CheckForContinueScan()
        {
            // Offers to continue after a scan that cannot pause was ended by cancellation or by
            // going offline; the notice is appended to the list.
            if ((NortaRo.Scanner.shared.userCancelled && !canPaused) || (IsOffline && !canPaused))
            {
                var exist = true;
                ScanNotificationInfo n = this.FindNotification(NotificationActionType.ntScanAbort);
                if (n == null)
                {
                    exist = false;

                    n = new ScanNotificationInfo();
                    n.Title = Strings.msg3249; // header 
                    n.ScanNotificationLabel = Strings.msg3249; // ctn label
                    n.ScanNotificationDescr = Strings.msg3245; // descr
                    n.ScanNotificationMainActionLabel = Strings.msg3246; // btn close lb.l
                    n.ScanNotificationSecondActionLabel = Strings.msg3000; // btn additional lb.l, No, cancel
                    n.ScanNotificationMainBtnVisible = true; // btn close
                    n.ScanNotificationSecondBtnVisible = true; // btn additional
                    n.NotificationType = NotificationActionType.ntScanAbort;
                }

                if (!exist)
                {
                    this.ScanNotificationInfoList.Add(n);
                }
                SelectedScanNotification = n;
                ScanNotificationVisible = true;
                ScanNotificationHeaderVisible = this.ScanNotificationInfoList.Count() > 1;

            }
        }

        /**
         * Show/hide notification if you can rescan
         */
        public void CheckForScanEntireDisk()
        {
            // The rescan notice appears when Scanner.shared.needNotifyAboutDiskScan is set and the
            // user did not cancel. Every uncancelled GPR scan shows it instead as a rescan with
            // the deep memory type, which the main command runs through RescanAs.
            string scaneLB = Strings.msg2491;
            string scaneAC = Strings.msg2492;
            var type = NotificationActionType.ntScanDisk;
            bool show = Scanner.shared.needNotifyAboutDiskScan && !NortaRo.Scanner.shared.userCancelled;
            if (SessionManager.shared.scanType == ScanType.stGPRScan && !NortaRo.Scanner.shared.userCancelled)
            {
                scaneLB = Strings.msg3236;
                type = NotificationActionType.ntRescanMega;
                scaneAC = Strings.msg0660;
                show = true;
            }
            if (show)
            {
                var exist = true;
                ScanNotificationInfo n = this.FindNotification(type);
                if (n == null)
                {
                    exist = false;

                    n = new ScanNotificationInfo();
                    n.Title = Strings.msg3222; // header 
                    n.ScanNotificationLabel = Strings.msg2490; // ctn label
                    n.ScanNotificationDescr = scaneLB; // descr
                    n.ScanNotificationMainActionLabel = scaneAC; // btn close lb.l
                    n.ScanNotificationSecondActionLabel = Strings.msg3000; // btn additional lb.l, No, cancel
                    n.ScanNotificationMainBtnVisible = true; // btn close
                    n.ScanNotificationSecondBtnVisible = true; // btn additional
                    n.NotificationType = type;
                }

                if (!exist)
                {
                    this.ScanNotificationInfoList.Add(n);
                }
                SelectedScanNotification = n;
                ScanNotificationVisible = true;
                ScanNotificationHeaderVisible = this.ScanNotificationInfoList.Count() > 1;
            }
        }

        /**
         * cancel scan and start new scan
         */
        private void StartRescanAfterScanComplete(Object sender, EventArgs e)
        {
            // Handlers are dropped first so this runs only once; the rescan starts without asking.
            OnProgressCompleteEvent = null;
            ReScanDisk(false);
        }

        /**
         * The method is called when the user selects a different camera model
         */
        private void GprCameraTypesSelectionChanged(object sender, EventArgs e)
        {
            // Handles a camera chosen in the camera notice. After confirmation, the chosen name is
            // matched against the sorted GprCameraType values and stored in GPRProperties. A
            // running scan is cancelled with the rescan chained onto OnProgressCompleteEvent,
            // while an idle one is rescanned at once. Declining resets the choice list.
            if (gprCameraTypesSelectionAlertShowed)
            {
                return;
            }
            var scanNotificationInfo = (sender as ScanNotificationInfo);
            if (scanNotificationInfo.ScanNotificationChooseVarSelectedItem == null)
            {
                return;
            }

            OverlayVisible = true;
            CustomMessageBoxWindow cba = new CustomMessageBoxWindow(
                    Strings.msg3808,
               Tools.sprintf(Localizer.LocalizeString("msg3809"), scanNotificationInfo.ScanNotificationChooseVarSelectedItem),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information,
                    20
                    )
            {
                YesLabel = Strings.msgyes,
                YesButtonText = Strings.msg0925,
                NoButtonText = Strings.msgcancel,
                Owner = Global.Instance.MainWindow,
            };
            cba.ShowDialog();
            
            if (cba.Result == MessageBoxResult.Yes)
            {
                // The values are sorted, so the first camera type with the chosen name is found in
                // a fixed order.
                Array cameraTypes = Enum.GetValues(typeof(GprCameraType));
                Array.Sort(cameraTypes);
                foreach (GprCameraType gprCameraType in cameraTypes)
                {
                    if (scanNotificationInfo.ScanNotificationChooseVarSelectedItem == GprScanner.cameraType2Name(gprCameraType))
                    {
                        PropertiesItem item = new PropertiesItem
                        {
                            Label = GprScanner.cameraType2Name(gprCameraType),
                            Value = gprCameraType
                        };
                        GPRProperties.CameraType = item;
                        break;
                    }
                }

                if (NortaRo.Scanner.shared.isBusy)
                {
                    this.OnProgressCompleteEvent += StartRescanAfterScanComplete;
                    UserCancelProcess = true;
                    NortaRo.Scanner.shared.cancelScan();
                    StartStopButtonEnable = false;
                }
                else
                {
                    StartRescanAfterScanComplete(NortaRo.DisksEnumerator.shared.selected, new EventArgs());
                }

                this.CloseScanInformer(NotificationActionType.ntGprCameraType);
            }
            else
            {
                /*
                 * select previous
                 */
                var gprScanner = NortaRo.Scanner.shared.gprScanner;
                // The list is cleared and then assigned again, so the control rebuilds it and the
                // selection is cleared.
                scanNotificationInfo.ScanNotificationChooseVarItems = null;
                scanNotificationInfo.ScanNotificationChooseVarSelectedItem = null;
                scanNotificationInfo.ScanNotificationChooseVarTitle = Strings.msg3756;

                scanNotificationInfo.ScanNotificationChooseVarItems = gprScanner.CameraTypesDetectedAtMomentOnlyNamesSorted;
            }
            gprCameraTypesSelectionAlertShowed = false;
            OverlayVisible = false;
        }

        #region GPR Scan Action

        /**
         * the different cluster size/start initial values found
         */
        public void CheckForGprClusterParams()
        {
            // The description gives the detected cluster size and start, one of two texts chosen
            // by the better-results flag, and one line per suggested size and start pair. The text
            // is built once; later calls only display it again.
            var gprScanner = NortaRo.Scanner.shared.gprScanner;
            if (gprScanner == null)
            {
                return;
            }
            var exist = true;

            ScanNotificationInfo n = this.FindNotification(NotificationActionType.ntGprClusterParams);
            if (n == null)
            {
                exist = false;

                n = new ScanNotificationInfo();
                n.Title = Strings.msg3753; // header 
                n.ScanNotificationLabel = Strings.msg3754; // label
                n.ScanNotificationSecondActionLabel = Strings.msg3755; // btn ok lb.l, No, cancel
                n.ScanNotificationMainBtnVisible = false;
                n.ScanNotificationChooseVarVisible = false;
                n.ScanNotificationSecondBtnVisible = true; // btn additional
                n.NotificationType = NotificationActionType.ntGprClusterParams;
                n.ScanNotificationDescr = Tools.sprintf(Localizer.LocalizeString("msg3762"), gprScanner.clusterSizeSectorsDetected, gprScanner.clusterStartSectorDetected) + "\n";
                n.ScanNotificationDescr += gprScanner.IsNeedToNotifyAboutPossibleBetterResultsForOtherInitialClusterParams ? Strings.msg3763 : Strings.msg3764;
                n.ScanNotificationDescr += "\n";

                bool showClusterStartDetectionWarning = false;
                // Each suggested pair adds a line. A start inside the initial cluster start range
                // turns on the extra warning, which is added only when better results are
                // possible.
                foreach (ClusterParametersSuggested tuple in gprScanner.SuggestedClusterParameters)
                {
                    if (GprScanner.isValueInInitialClusterStartSector(tuple.start))
                    {
                        showClusterStartDetectionWarning = true;
                    }
                    n.ScanNotificationDescr += Tools.sprintf(Localizer.LocalizeString("msg3765"), tuple.size, tuple.start) + "\n";
                }

                if (showClusterStartDetectionWarning)
                {
                    if (gprScanner.IsNeedToNotifyAboutPossibleBetterResultsForOtherInitialClusterParams)
                        n.ScanNotificationDescr += "\n" + Strings.msg3766;
                }
            }

            if (!exist)
            {
                this.ScanNotificationInfoList.Add(n);
            }
            SelectedScanNotification = n;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = this.ScanNotificationInfoList.Count() > 1;
        }

        /**
         * camera type not detected
         */
        public void CheckForGprCameraTypeUnknown()
        {
            // Informational notice with only the second button; like the others, it is created
            // once per type.
            var exist = true;
            ScanNotificationInfo n = this.FindNotification(NotificationActionType.ntGprCameraTypeUnknown);
            if (n == null)
            {
                exist = false;

                n = new ScanNotificationInfo();
                n.Title = Strings.msg3750; // header 
                n.ScanNotificationLabel = Strings.msg3751; // label
                n.ScanNotificationSecondActionLabel = Strings.msgok; // btn ok lb.l, No, cancel
                n.ScanNotificationMainBtnVisible = false;
                n.ScanNotificationChooseVarVisible = false;
                n.ScanNotificationSecondBtnVisible = true; // btn additional
                n.NotificationType = NotificationActionType.ntGprCameraTypeUnknown;
                n.ScanNotificationDescr = Strings.msg3752;
            }

            if (!exist)
            {
                this.ScanNotificationInfoList.Add(n);
            }
            SelectedScanNotification = n;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = this.ScanNotificationInfoList.Count() > 1;
        }

        /**
         * different gpr camera type/model found
         */
        public void CheckForGprCameraTypes()
        {
            // Lists the detected camera types other than the one the user selected, where Auto4K
            // variants count as Auto4K. An empty list counts as none.
            var gprScanner = NortaRo.Scanner.shared.gprScanner;
            if (gprScanner == null)
            {
                return;
            }

            List<string> cameraTypeNames = gprScanner.CameraTypesDetectedAtMomentOnlyNamesSorted;
            if (cameraTypeNames != null)
            {
                var camera = GprScanner.isCameraTypeEqual(gprScanner.cameraTypeSelectedByUser, GprCameraType.Auto4K) ? GprCameraType.Auto4K : gprScanner.cameraTypeSelectedByUser;
                cameraTypeNames.Remove(NortaRo.GprScanner.cameraType2Name(camera));

                if (cameraTypeNames.Count == 0)
                {
                    cameraTypeNames = null;
                }
            }

            // A selected camera with no alternatives needs nothing. Past this test, no list means
            // the camera was left unknown: the notice closes if it had reported cameras before,
            // and nothing else happens.
            if (gprScanner.cameraTypeSelectedByUser != GprCameraType.Unknown && cameraTypeNames == null)
            {
                return;
            }
            if (cameraTypeNames == null)
            {
                if (GPRScanLastFoundCamerasCount > 0)
                {
                    CloseScanInformer(NotificationActionType.ntGprCameraType);
                }
                return;
            }
            // During stage 1, an unchanged count does not refresh the notice.
            if (GPRScanLastFoundCamerasCount == cameraTypeNames.Count && gprScanner.CurrentStage == 1)
            {
                return;
            }

            GPRScanLastFoundCamerasCount = cameraTypeNames.Count;

            var exist = true;
            ScanNotificationInfo n = this.FindNotification(NotificationActionType.ntGprCameraType);
            if (n == null)
            {
                exist = false;

                n = new ScanNotificationInfo();
                n.Title = Strings.msg3750; // header 
                // With an unknown camera the notice only informs. With a selected camera it offers
                // a choice list whose selection runs GprCameraTypesSelectionChanged; the handler
                // is attached only when the notice is created.
                if (gprScanner.cameraTypeSelectedByUser == GprCameraType.Unknown)
                {
                    n.ScanNotificationLabel = Strings.msg3751; // label
                    n.ScanNotificationSecondActionLabel = Strings.msg3755; // btn ok lb.l, No, cancel

                    n.ScanNotificationMainBtnVisible = false;
                    n.ScanNotificationChooseVarVisible = false;


                }
                else
                {
                    n.ScanNotificationLabel = Strings.msg3749; // label
                    n.ScanNotificationSecondActionLabel = Strings.msg3225; // btn ok lb.l, No, cancel

                    n.ScanNotificationChooseVarVisible = false;
                    n.ScanNotificationChooseVarSelectedItem = null;
                    n.ScanNotificationChooseVarTitle = Strings.msg3756;
                    n.ChooseVarSelectionChanged += GprCameraTypesSelectionChanged;
                }

                n.ScanNotificationSecondBtnVisible = true; // btn additional
                n.NotificationType = NotificationActionType.ntGprCameraType;

            }

            // Example: cameras A and B are detected and A was selected, which gives the list "B"
            // and a one-item choice list. The items are replaced only when their count changes, so
            // a pending choice survives refreshes.
            var allCamerasList = cameraTypeNames == null ? "0" : String.Join(", ", cameraTypeNames);
            if (cameraTypeNames != null && gprScanner.cameraTypeSelectedByUser != GprCameraType.Unknown)
            {
                n.ScanNotificationChooseVarVisible = true;
                if (n.ScanNotificationChooseVarItems == null || n.ScanNotificationChooseVarItems.Count != cameraTypeNames.Count)
                {
                    n.ScanNotificationChooseVarItems = cameraTypeNames;
                    n.ScanNotificationChooseVarSelectedItem = null;
                }
            }

            if (gprScanner.cameraTypeSelectedByUser == GprCameraType.Unknown)
            {
                n.ScanNotificationDescr = Tools.sprintf(Localizer.LocalizeString("msg3757"), allCamerasList);
            }
            else
            {
                n.ScanNotificationDescr = Tools.sprintf(Localizer.LocalizeString("msg3758"), allCamerasList);
            }


            if (!exist)
            {
                this.ScanNotificationInfoList.Add(n);
            }
            else
            {
                // An existing notice gets an explicit change notification for its description.
                n.OnPropertyChanged(nameof(n.ScanNotificationDescr));

            }
            SelectedScanNotification = n;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;

        }

        /**
         * low memory, big chance of crash
         */
        public void CheckForGprLowVirtualMemory()
        {
            // Informational low memory notice with only the second button, which sets
            // IgnoreLowVirtualMemory.
            var exist = true;
            ScanNotificationInfo n = this.FindNotification(NotificationActionType.ntGprLowVirtualMemory);
            if (n == null)
            {
                exist = false;

                n = new ScanNotificationInfo();
                n.Title = Strings.msg3759; // header 
                n.ScanNotificationLabel = Strings.msg3760; // label
                n.ScanNotificationDescr = Strings.msg3761; // descr
                n.ScanNotificationSecondActionLabel = Strings.msg3755; // btn ok lb.l, No, cancel
                n.ScanNotificationMainBtnVisible = false;
                n.ScanNotificationChooseVarVisible = false;
                n.ScanNotificationSecondBtnVisible = true; // btn additional
                n.NotificationType = NotificationActionType.ntGprLowVirtualMemory;
            }

            if (!exist)
            {
                this.ScanNotificationInfoList.Add(n);
            }
            SelectedScanNotification = n;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = this.ScanNotificationInfoList.Count() > 1;
        }

        /**
         * not enough physical memory for file concat
         */
        public void CheckForGprMemoryLimitExceeded(GprScanner gprScanner)
        {
            // With the video section absent, the scan is marked stopped with an error and only a
            // close button is offered. Otherwise the main button marks the scan stopped and the
            // second button resumes it.
            var exist = true;
            ScanNotificationInfo n = this.FindNotification(NotificationActionType.ntGprMemoryLimitExceeded);
            if (n == null)
            {
                exist = false;

                n = new ScanNotificationInfo();
                n.Title = Strings.msg3760; // header 
                n.ScanNotificationLabel = Strings.msg3760; // label

                n.ScanNotificationDescr = Strings.msg3810; // descr
                if (gprScanner.IsVideoSectionMissing)
                {
                    // canPaused is cleared before ScanStoppedWithError, so the status reads
                    // stopped.
                    canPaused = false;
                    this.ScanStoppedWithError("Memory limit exceeded");
                    n.ScanNotificationDescr += " " + Strings.msg3811; // descr
                    n.ScanNotificationMainActionLabel = Strings.msgclose; // btn close lb.l, ok yes
                }
                else
                {
                    n.ScanNotificationDescr += " " + Strings.msg3812; // descr
                    n.ScanNotificationMainActionLabel = Strings.msgstop; // btn close lb.l, ok yes
                    n.ScanNotificationSecondActionLabel = Strings.msgcontinue; // btn additional lb.l, No, cancel
                }
                n.ScanNotificationDescr += "\n\n" + Strings.msg3813; // descr

                n.ScanNotificationSecondBtnVisible = !gprScanner.IsVideoSectionMissing;// btn additional
                n.ScanNotificationMainBtnVisible = true; // btn close?
                n.NotificationType = NotificationActionType.ntGprMemoryLimitExceeded;
            }

            if (!exist)
            {
                this.ScanNotificationInfoList.Add(n);
            }
            SelectedScanNotification = n;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = this.ScanNotificationInfoList.Count() > 1;
        }

        /**
         * skip empty cluster (camera spec)
         */

        public void CheckForGprSkipEmptyClusters(GprScanner gprScanner)
        {
            // Notice built from fixed English texts, with both the main and the second button
            // shown.
            var exist = true;
            ScanNotificationInfo n = this.FindNotification(NotificationActionType.ntGprSkipEmptyClusters);
            if (n == null)
            {
                exist = false;

                n = new ScanNotificationInfo();
                n.Title = "Empty clusters"; // header 
                n.ScanNotificationLabel = "Empty clusters"; // label
                n.ScanNotificationDescr = "There are {0} contiguous clusters ({1} sectors) that contain only zeros. If you are sure that the rest of the drive contains no useful data, you can proceed to the next step - file reconstruction"; // descr
                n.ScanNotificationMainActionLabel = "Go to reconstructions"; // btn close lb.l, ok yes
                n.ScanNotificationSecondActionLabel = Strings.msgclose; // btn additional lb.l, No, cancel

                n.ScanNotificationSecondBtnVisible = true;// btn additional
                n.ScanNotificationMainBtnVisible = true; // btn close?
                n.NotificationType = NotificationActionType.ntGprSkipEmptyClusters;
            }

            if (!exist)
            {
                this.ScanNotificationInfoList.Add(n);
            }
            SelectedScanNotification = n;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
        }

        #endregion

        #region Notification button actions
        /*
         * main (ok, continue, rescan) button action
         */

        public ICommand ScanNotificationMainCommand
        {
            get
            {
                // A new command object is built on each read. The main button acts on the
                // displayed notice. Cases that need confirmation return before closing when the
                // user declines, and the rescan-as-deep case also returns before the closing step.
                // Otherwise the notice is closed afterwards.
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = parameter =>
                    {
                        switch (SelectedScanNotification.NotificationType)
                        {
                            case NotificationActionType.ntScanAbort:
                                if (!this.ReScanDisk(true))
                                {
                                    return;
                                }
                                break;
                            case NotificationActionType.ntScanDisk:
                                if (!this.ScanEntireDisk())
                                {
                                    return;
                                }
                                break;
                            case NotificationActionType.ntRescanMega:
                                this.RescanAs(ScanType.stDeepMemoryScan);
                                return;
                            // Returns to HomeScreen with Wizard
                            case NotificationActionType.ntBackup:
                                // Backup during a scan: after confirmation, the backup is chained
                                // onto the scan's completion and the scan is cancelled. When idle,
                                // the backup starts at once.
                                if ((NortaRo.Scanner.shared.isBusy))
                                {
                                    MessageBoxResult result = Utils.ShowInterruptMessage(Strings.msg3395);
                                    if (result == MessageBoxResult.Yes)
                                    {
                                        homeActionAlertShowed = true;
                                        OnProgressCompleteEvent += StartBackupAfterScanComplete;
                                        Telemetry.setScanCancledByUserForBackup();
                                        UserCancelProcess = true;
                                        NortaRo.Scanner.shared.cancelScan();
                                        StartStopButtonEnable = false;
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                                else
                                {
                                    StartBackupAfterScanComplete(NortaRo.DisksEnumerator.shared.selected, new EventArgs());
                                }
                                break;
                            case NotificationActionType.ntSmartProblem:
                                Utils.OpenUrl(Strings.msg3234);
                                break;
                            case NotificationActionType.ntGprMemoryLimitExceeded:
                                if (this.CanRestartOrResume)
                                {
                                    canPaused = false;
                                    this.ScanStoppedWithError("Memory limit exceeded");
                                }
                                break;
                            case NotificationActionType.ntGprSkippingWrongFiles:
                                NortaRo.Scanner.shared.gprScanner.SkipWrongFilesReconstruction = true;
                                NortaRo.Logger.Info("apply 'Skipping Wrong Files Reconstruction'");
                                break;
                            case NotificationActionType.ntBitlockerPartitionsFound:
                                Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
                                break;
                        }
                        if (SelectedScanNotification != null)
                        {
                            CloseScanInformer(SelectedScanNotification.NotificationType);
                        }
                    }
                };
            }
        }

        /**
         * second (cancel, ignore) button action
         */
        public ICommand ScanNotificationSecondCommand
        {
            get
            {
                // Second button: ignores the bad block, overheating, camera type or low memory
                // notice from now on, continues after the memory limit notice, or only logs for
                // skipping wrong files. The notice is then closed.
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = parameter =>
                    {
                        NotificationActionType st = SelectedScanNotification.NotificationType;
                        switch (st)
                        {
                            case NotificationActionType.ntBackup:
                                this.IgnoredBadBlocks = true;
                                break;
                            case NotificationActionType.ntSmartProblem:
                                this.IgnoredOverheating = true;
                                break;
                            case NotificationActionType.ntGprCameraType:
                                var gprScanner = NortaRo.Scanner.shared.gprScanner;
                                if (gprScanner != null)
                                {
                                    gprScanner.IgnoreFoundCameraTypes = true;
                                }
                                break;
                            case NotificationActionType.ntGprLowVirtualMemory:
                                var gprScanner2 = NortaRo.Scanner.shared.gprScanner;
                                if (gprScanner2 != null)
                                {
                                    gprScanner2.IgnoreLowVirtualMemory = true;
                                }
                                break;
                            case NotificationActionType.ntGprMemoryLimitExceeded:
                                this.ResumeScan();
                                break;
                            case NotificationActionType.ntGprSkippingWrongFiles:
                                NortaRo.Logger.Info("ignore 'Skipping Wrong Files Reconstruction'");
                                break;
                        }
                        if (SelectedScanNotification != null)
                        {
                            CloseScanInformer(SelectedScanNotification.NotificationType);
                        }
                    }
                };
            }
        }

        #endregion

        /// <summary>
        /// Removes the notice of the given type and shows the first remaining one, or hides the
        /// panel when none remain. A type with no notice still hides the panel. Example: with
        /// overheating and bad block notices, closing bad blocks leaves overheating shown and the
        /// header hidden.
        /// </summary>
        void CloseScanInformer(NotificationActionType t)
        {
            ScanNotificationInfo n = this.FindNotification(t);
            if (n != null)
            {
                this.ScanNotificationInfoList.Remove(n);
                if (ScanNotificationInfoList.Count() == 0)
                {
                    ScanNotificationVisible = false;
                }
                else
                {
                    SelectedScanNotification = ScanNotificationInfoList[0];
                }
            }
            else
            {
                ScanNotificationVisible = false;
            }
            ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
        }

        /**
         * rescan entire disk
         */
        private bool ScanEntireDisk()
        {
            // Asks first, then, online only, starts a deep memory scan of the selected entry's
            // disk (DiskInfo.disk). A session that needs saving is saved first unless a save is
            // running, and the reset and start then happen in the save callback. Returns false
            // when the user declines or the disk is offline.
            var scan_all = new CustomMessageBoxWindow(
                Strings.msg3248,
                Strings.msg3247,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
                )
            {
                YesButtonText = Strings.msgyes,
                NoButtonText = Strings.msgno,
            };
            Global.Instance.OverlayVisible = true;
            scan_all.ShowDialog();
            Global.Instance.OverlayVisible = false;
            if (scan_all.Result != MessageBoxResult.Yes)
            {
                return false;
            }
            if (this.IsOffline)
                return false;
            ScanObject so = new ScanObject();
            so.Item = DiskInfoWrapper.Get(NortaRo.DisksEnumerator.shared.selected.disk);
            so.ActionType = NotificationActionType.ntScanDisk;
            so.Args = ScanType.stDeepMemoryScan;
            if (SessionManager.shared.saveRequired && !Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Save))
            {
                this.ProgressCaption = Strings.msg0453;
                OverlayVisible = true;
                WindowProgressVisible = true;
                WindowProgressIsIndeterminate = true;
                SessionManager.shared.saveSession(this.SaveSessionPath,
                        new ProgressCallback((progress) => { return true; }),
                        new CompleteCallback((complete) =>
                        {
                            Global.Instance.CloseProgressWindow();
                            ResetSession();
                            ScanEntireDisk(so);
                        }));

            }
            else
            {
                ResetSession();
                ScanEntireDisk(so);
            }

            return true;
        }

        private void ScanEntireDisk(Object so)
        {
            // Closes notices and reinitialises the screen, which also clears every activity flag.
            // It then starts through StartAction with a ScanObject or with GPR properties.
            Global.Instance.CloseNotification();
            this.InitModelWithScanObject();
            StartAction(so, new HandledEventArgs());
        }

        // restart scan silently
        private bool ReScanDisk(bool show = true)
        {
            // A GPR scan with no files restarts without asking.
            if (SessionManager.shared.scanType == ScanType.stGPRScan && SessionManager.shared.totalFiles == 0)
            {
                show = false;
            }
            if (show)
            {
                var scan_all = new CustomMessageBoxWindow(
                        Strings.msg3248,
                        Strings.msg3247,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning
                )
                {
                    YesButtonText = Strings.msgyes,
                    NoButtonText = Strings.msgno,
                };
                Global.Instance.OverlayVisible = true;
                scan_all.ShowDialog();
                Global.Instance.OverlayVisible = false;
                if (scan_all.Result != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            // GPR rescans keep the stored camera choice and take the cluster size and start from
            // the session's scan parameters, with -1 when a key is absent. ScanEntireDisk then
            // hands GPRProperties to StartAction.
            if (SessionManager.shared.scanType == ScanType.stGPRScan)
            {
                Telemetry.setScanCancledByUserForNewClusterParams();
                GPRProperties.Disk = DiskInfoWrapper.Get(DisksEnumerator.shared.selected);

                var d = SessionManager.shared.scanParameters;
                int clusterSize = -1;
                int clusterStart = -1;

                if (d != null)
                {
                    NSObject val;

                    if (d.TryGetValue("ClusterSize", out val))
                    {
                        clusterSize = ((NSNumber)val).ToInt();
                    }
                    if (d.TryGetValue("ClusterStart", out val))
                    {
                        clusterStart = ((NSNumber)val).ToInt();
                    }
                }

                GPRProperties.ClusterStart = new PropertiesItem
                {
                    Label = clusterStart == -1 ? Strings.msg2041 : clusterStart.ToString(),
                    Value = Convert.ToInt32(clusterStart),

                };
                GPRProperties.ClusterSize = new PropertiesItem
                {
                    Label = clusterSize == -1 ? Strings.msg2041 : clusterSize.ToString(),
                    Value = Convert.ToInt32(clusterSize),
                };

                ResetSession();
                if (Logger.IsVerbose)
                {
                    if(GPRProperties != null && GPRProperties.Disk != null)
                    {
                        Logger.Info("ReScanDisk {0}", GPRProperties.Disk.Label);
                    }
                }

                ScanEntireDisk(GPRProperties);
            }
            else
            {
                // Other scan types restart with the same type through RescanAs.
                RescanAs(SessionManager.shared.scanType);
            }
            return true;
        }

        /// <summary>
        /// Clears GPRProperties, so StartAction uses the ScanObject's type rather than stored GPR
        /// values.
        /// </summary>
        private void RescanAs(ScanType st)
        {
            var so = new ScanObject();
            so.Item = DiskInfoWrapper.Get(NortaRo.DisksEnumerator.shared.selected);
            so.ActionType = NotificationActionType.ntScanAbort;
            so.Args = st;

            GPRProperties = null;

            ResetSession();
            ScanEntireDisk(so);
        }
        #endregion

        #region Backup Scans Results

        /// <summary>
        /// Runs as an OnProgressCompleteEvent handler or directly, with the selected DiskInfo as
        /// sender. It prefers the disk's first parent as the backup target and goes home with a
        /// backup request.
        /// </summary>
        private void StartBackupAfterScanComplete(Object sender, EventArgs e)
        {
            OnProgressCompleteEvent = null;
            var d = (DiskInfo)sender;
            if (d != null)
            {
                // try select parent
                if (d.allParents != null && d.allParents.Count() > 0)
                {
                    d = d.allParents[0];
                }
                backupObject = new ScanObject();
                backupObject.Item = DiskInfoWrapper.Get(d);
                backupObject.Args = DD.classes.NotificationActionType.ntBackup;
                backupObject.ActionType = DD.classes.NotificationActionType.ntBackup;

                Global.Instance.MainCommand.Execute(MainCommands.cmdHome, backupObject);
            }
        }

        private void CloseOrModifyGprNotification(bool afterLoadSession)
        {
            // Once a GPR scan has ended, the notices whose actions steer the running scan (memory,
            // empty clusters, skipping damaged files) have nothing left to act on and are closed;
            // the camera type and cluster parameter notices stay, since they lead to a rescan.
            NotificationActionType[] scanTimeNotices =
            {
                NotificationActionType.ntGprLowVirtualMemory,
                NotificationActionType.ntGprMemoryLimitExceeded,
                NotificationActionType.ntGprSkipEmptyClusters,
                NotificationActionType.ntGprSkippingWrongFiles,
            };
            // Each type is looked up first, because CloseScanInformer hides the whole panel when
            // asked for a type that has no notice.
            foreach (NotificationActionType t in scanTimeNotices)
            {
                if (this.FindNotification(t) != null)
                {
                    CloseScanInformer(t);
                }
            }
        }
        #endregion

        #region Mount results

        /// <summary>
        /// The first request mounts the session and opens the mount path once the callback arrives.
        /// Once mounted, later requests only open the existing path again.
        /// </summary>
        public void MountResults()
        {
            MountResultsButtonEnable = false;
            MountResultsButtonTitle = Strings.msg2961;
            NortaRo.Mounter.shared.sessionUnmountedCallback = sessionUMountCompleteCallback;
            if (NortaRo.Mounter.shared.sessionMountPath == null)
            {
                NortaRo.Mounter.shared.sessionMountCompleteCallback = sessionMountCompleteCallback;
                NortaRo.Mounter.shared.mountSession();
            }
            else
            {
                MountResultsButtonTitle = Strings.msg2960;
                MountResultsButtonEnable = true;
                DD.classes.Utils.ShowInExplorer(NortaRo.Mounter.shared.sessionMountPath);
            }
        }
        #endregion

        #region Continue Session

        /// <summary>
        /// Opening a stored session: its scan type shapes the side menu, and its disk name titles
        /// the all-files item before loading.
        /// </summary>
        public void ContinueSession(SessionInfo si)
        {
            this.sessionInfo = si;
            TypeOfScan = sessionInfo.ScanType;
            CreateSideMenuCollection();
            MainFolderGroup.Title = si.DiskName;
            LoadSession(si.SessionFile);
        }

        public void ContinueSession(String file)
        {
            LoadSession(file);
        }

        /// <summary>
        /// Shows the progress window and marks the Load activity, which defers quit, blocks filter
        /// resets and keeps extension lists empty. The side menu is built again, then the load runs
        /// asynchronously into LoadProgress and LoadComplete.
        /// </summary>
        private void LoadSession(String file)
        {
            SaveButtonVisible = SaveButtonEnable = false;
            ProgressCaption = Strings.msg0454;
            OverlayVisible = true;
            WindowProgressVisible = true;
            WindowProgressIsIndeterminate = true;
            Global.Instance.AciveProcesses |= ProcessActivity.Load;
            CreateSideMenuCollection();
            if (sessionInfo != null)
            {
                MainFolderGroup.Title = sessionInfo.DiskName;
            }
            NortaRo.Logger.Info("Load session: {0}", file);
            NortaRo.SessionManager.shared.loadSession(file, LoadProgress, LoadComplete);
        }

        /// <summary>
        /// Each load step refreshes the side menu counts, tiles and labels; returning true never
        /// cancels the load.
        /// </summary>
        bool LoadProgress(Range range)
        {
            Global.Instance.SetWindowProgressValue(range);
            UpdateFileListTypes();
            UpdateSimpleViewResults();
            UpdateSummaryLabels();
            return true;
        }

        void LoadComplete(string error)
        {
            Logger.Info("Load session complete with error: {0}", string.IsNullOrEmpty(error) ? "no error" : error);
            // A quit requested during the load ends the load at once. On error the user is told
            // and sent home. Otherwise the session's partition, when found, becomes the selected
            // disk, the preview mount starts and the titles follow it. Without a partition the
            // session is treated as offline. The file list is then rebuilt.
            if (Global.Instance.FinalizationCommand == MainCommands.cmdQuit)
            {
                Global.Instance.CompleteProcess(ProcessActivity.Load);
                return;
            }
            Global.Instance.CloseProgressWindow();
            if (error != null)
            {
                Logger.Info(error);
                CustomMessageBoxWindow requestDialog = new CustomMessageBoxWindow(
                Strings.msg0576,
                Strings.msg0575,
                MessageBoxButton.OK,
                MessageBoxImage.Error
                );
                requestDialog.OkButtonText = Strings.msgok;
                Global.Instance.OverlayVisible = true;
                requestDialog.ShowDialog();
                Global.Instance.OverlayVisible = false;
                Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
                return;
            }
            NortaRo.DiskInfo p = NortaRo.SessionManager.shared.partitionForLoadedSession();
            if (p != null)
            {
                NortaRo.DisksEnumerator.shared.selected = p;
                NortaRo.Mounter.shared.mountPreview();
                if(NortaRo.DisksEnumerator.shared.selected != null)
                {
                    ScanItem = DiskInfoWrapper.Get(NortaRo.DisksEnumerator.shared.selected);
                }
                if (ScanItem != null && !String.IsNullOrEmpty(ScanItem.Label))
                    MainFolderGroup.Title = ScanItem.Label;
                ToolbarInfoLabel = CaptionLabel = Tools.sprintf(Localizer.LocalizeString("msg2942"), CurrentStorageLabel);
                UpdateSummaryLabels();
                UpdateCounters();
            }
            else
            {
                NortaRo.Logger.Info("offline session");
                if(sessionInfo != null)
                {
                    ToolbarInfoLabel = CaptionLabel = Tools.sprintf(Localizer.LocalizeString("msg2942"), sessionInfo.DiskName);
                }else
                {
                    ToolbarInfoLabel = CaptionLabel = "";
                }
            }

            Telemetry.resetRecoveryChancesFiltersAndSortUsed();
            Telemetry.setSessionLoaded();
            
            ChanceFilterVisible = IsRecoveryChancesVisible;
            ReadOnlyMode = IsOffline;
            Global.Instance.ProgressCaption = Strings.msg0464;
            NortaRo.Logger.Info("Load session start update file list");
            // After the rebuild, the usual completion runs with afterLoadSession true. Then the
            // Load flag is cleared and UpdateFileListTypes runs again, because the earlier calls
            // ran during the load and left the extension lists empty.
            SessionManager.shared.updateFiles(LoadProgress, (err) => {
                UpdateFilesComplete(err);
                ScanComplete(err, true);
                NortaRo.Logger.Info("Load session update file list complete with error: {0}", string.IsNullOrEmpty(err) ? "no error" : err);
                if (IsOffline)
                {
                    OfflineNotification = Global.Instance.ShowNotification(Strings.msg3233, Strings.msg3232, Strings.msg3231,
                            Utils.FindImageByName("YellowAlert"),
                            NotificationActionType.ntOfflineMode);

                }
                Global.Instance.RemoveAciveProcess(ProcessActivity.Load);
                UpdateFileListTypes();
                CheckForGPRScan();
            });
        }

        /// <summary>
        /// Rebuilds GPR properties from the session's scan parameters. A value that is absent stays
        /// -1 and an absent camera stays Unknown; -1 is shown with a fixed localized label instead
        /// of the number.
        /// </summary>
        private GPRScanProperties GetGPRProprties()
        {
            GPRScanProperties properties = new GPRScanProperties();
            //gets the last managed camera type/model and the used  cluster size and start

            int clusterSizeLast = -1;
            int clusterStartLast = -1;
            GprCameraType camLast = GprCameraType.Unknown;
            if (SessionManager.shared.scanParameters != null)
            {
                var d = SessionManager.shared.scanParameters;
                if (d != null)
                {
                    NSObject val;

                    if (d.TryGetValue("ClusterSize", out val))
                    {
                        clusterSizeLast = ((NSNumber)val).ToInt();
                    }
                    if (d.TryGetValue("ClusterStart", out val))
                    {
                        clusterStartLast = ((NSNumber)val).ToInt();
                    }
                    if (d.TryGetValue("CameraType", out val))
                    {
                        // The stored camera number is cast straight to GprCameraType.
                        camLast = (GprCameraType)((NSNumber)val).ToInt();
                    }
                }
            }

            properties.ClusterStart = new PropertiesItem
            {
                Label = clusterStartLast == -1 ? Strings.msg2041 : clusterStartLast.ToString(),
                Value = Convert.ToInt32(clusterStartLast)
            };
            properties.ClusterSize = new PropertiesItem
            {
                Label = clusterSizeLast == -1 ? Strings.msg2041 : clusterSizeLast.ToString(),
                Value = Convert.ToInt32(clusterSizeLast)
            };
            properties.CameraType = new PropertiesItem
            {
                Label = GprScanner.cameraType2Name(camLast),
                Value = camLast
            };

            return properties;
        }

        /// <summary>
        /// After a GPR session is loaded, its stored parameters become GPRProperties so a restart
        /// reuses them. The parameter panel is shown when any value is zero or more.
        /// </summary>
        private void CheckForGPRScan()
        {
            if (SessionManager.shared.scanType == ScanType.stGPRScan && SessionManager.shared.scanParameters != null)
            {
                // last parsed valid parameters to notify in scanneing information notification
                GPRProperties = GetGPRProprties();

                if (DisksEnumerator.shared.selected != null)
                {
                    GPRProperties.Disk = DiskInfoWrapper.Get(DisksEnumerator.shared.selected);
                }
                if ((int)GPRProperties.CameraType.Value >= 0 || (int)GPRProperties.ClusterSize.Value >= 0 || (int)GPRProperties.ClusterStart.Value >= 0)
                {
                    CameraType = GPRProperties.CameraType.ToString();
                    OnPropertyChanged("CameraType");
                    ClusterSize = GPRProperties.ClusterSize.ToString();
                    OnPropertyChanged("ClusterSize");
                    ClusterStart = GPRProperties.ClusterStart.ToString();
                    OnPropertyChanged("ClusterStart");
                    ScanNotificationContainerVisible = true;
                    UserSelectedParamsVisible = true;
                }
            }
        }

        #endregion

        #region Quit, Home, Save|Open Session

        DateTime SaveSessionBegin { get; set; }

        /// <summary>
        /// Handler-shaped method that resets the session.
        /// </summary>
        void SaveSessionComplete(Object sender, EventArgs e)
        {
            ResetSession();
        }
        /// <summary>
        /// Saves one session at a time: a running save makes this return. More than 10000 files
        /// shows an indeterminate progress window. On completion, success logs the duration and
        /// records the session. Then either the backup hand-off takes over and clears the
        /// finalization command, or cmd is stored as FinalizationCommand before the Save activity
        /// completes.
        /// </summary>
        void SaveSessionAndComplite(MainCommands cmd)
        {
            if (Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Save))
                return;
            NortaRo.Logger.Info("Save session: {0}", this.SaveSessionPath);
            // This local, captured by the callback, is the start time used for the logged
            // duration.
            DateTime SaveSessionBegin = DateTime.Now;
            Global.Instance.ProgressCaption = Strings.msg0452;
            if (!Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Save))
                Global.Instance.AciveProcesses |= ProcessActivity.Save;
            // Only large sessions, over 10000 files, get the progress window; smaller saves run
            // without it.
            if (SessionManager.shared.totalFiles > 10000)
            {
                ProgressCaption = Strings.msg0453;
                OverlayVisible = true;
                WindowProgressVisible = true;
                WindowProgressIsIndeterminate = true;
            }
            SessionManager.shared.saveSession(this.SaveSessionPath,
                new ProgressCallback((range) => { return true; }),
                new CompleteCallback((complete) =>
                {
                    if (complete == null)
                    {
                        Utils.WriteToLogCompleteTime(SaveSessionBegin, "Save session complete");
                        SessionHelper.SaveCurrentSession();
                    }
                    else
                    {
                        Logger.Info("Save session: {0}", complete);
                    }
                    Global.Instance.CloseProgressWindow();
                    
                    // A pending backup takes precedence over the requested command: the
                    // finalization is cleared and home is opened with the backup request.
                    if (this.backupObject != null)
                    {
                        Global.Instance.FinalizationCommand = MainCommands.cmdNone;
                        Global.Instance.CompleteProcess(ProcessActivity.Save);
                        Global.Instance.MainCommand.Execute(MainCommands.cmdHome, this.backupObject);
                    }
                    else
                    {
                        Global.Instance.FinalizationCommand = cmd;
                        Global.Instance.CompleteProcess(ProcessActivity.Save);
                    }


                }));
        }

        #endregion
    }
}
