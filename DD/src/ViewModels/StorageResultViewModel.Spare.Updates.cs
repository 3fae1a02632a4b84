/*
 * Keeps the view model's on-screen state in step with the shared NortaRo session and scanner.
 * File-list, selection and auto-save events arrive as handlers that queue their work on the WPF
 * dispatcher, where counts, side-menu extension children, lost-partition entries and status labels
 * are rebuilt from the SessionManager, Scanner and DisksEnumerator singletons. ShowDetailedView
 * switches between the simple and detailed result views and then repositions notifications through
 * ChangeMainNotificationPosition. LoadSession and UpdateFileListWithProgress start asynchronous
 * session work with progress and completion callbacks, and those callbacks rerun the same refresh
 * chain. Shared state lives in Global.Instance: notification offset, progress values and the
 * AciveProcesses flags.
 */
#nullable disable
using DD.classes;
using DD.Commands;
using DD.Resources.Strings;
using DD.UserControls;
using DD.Views;
using NortaRo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace DD.ViewModels
{
    public partial class StorageResultViewModel : BaseViewModel
    {
        /// <summary>
        /// Offers to resume only when the session is not complete, the scanner is idle and not
        /// cancelled, and isNeedContinueScan is set. The flag is cleared before the box is built,
        /// so one setting of the flag produces at most one prompt.
        /// </summary>
        void ContinueScanIfPossible()
        {
            if (!NortaRo.SessionManager.shared.scanComplete && !NortaRo.Scanner.shared.isBusy &&
                !NortaRo.Scanner.shared.isCancelled && isNeedContinueScan)
            {
                isNeedContinueScan = false;
                CustomMessageBoxWindow w = new CustomMessageBoxWindow(NortaRo.Localizer.LocalizeString.Invoke(key: "msg3256"),
                    NortaRo.Localizer.LocalizeString.Invoke(key: "msg3257"),
                       MessageBoxButton.YesNo, MessageBoxImage.Information, 20)
                {
                    YesLabel = NortaRo.Localizer.LocalizeString.Invoke(key: "msgyes"),
                    YesButtonText = NortaRo.Localizer.LocalizeString.Invoke(key: "msgyes"),
                    NoButtonText = NortaRo.Localizer.LocalizeString.Invoke(key: "msgno"),
                    Owner = Global.Instance.MainWindow
                };
                // Each of the three handlers below hides the overlay, so it is cleared whether the
                // user answers Yes, answers No or just closes the window.
                w.ButtonYesClickEvent += MessageBoxButtonYesClick;
                w.ButtonNOClickEvent += MessageBoxButtonNOClick;
                w.Closing += MessageBoxClosing;
                w.RunDelay();
                // The overlay is raised just before Show and is dropped again by the handlers
                // subscribed above.
                OverlayVisible = true;
                w.Show();
            }
        }

        /// <summary>
        /// Yes resumes the scan by sending cmdResume through the global main command.
        /// </summary>
        private void MessageBoxButtonYesClick(object sender, EventArgs e)
        {
            OverlayVisible = false;
            Global.Instance.MainCommand.Execute(MainCommands.cmdResume);
        }

        /// <summary>
        /// No hides the overlay and leaves isNeedContinueScan false, so the prompt is not offered
        /// again until something sets the flag.
        /// </summary>
        private void MessageBoxButtonNOClick(object sender, EventArgs e)
        {
            OverlayVisible = false;
            isNeedContinueScan = false;
        }

        /// <summary>
        /// Closing covers a window dismissed without pressing either button.
        /// </summary>
        private void MessageBoxClosing(object sender, EventArgs e)
        {
            OverlayVisible = false;
        }

        /// <summary>
        /// Time of the last refresh that FileListChangedHandler let through. It starts at
        /// DateTime.MinValue, so the first check always passes.
        /// </summary>
        DateTime lastRefresh { get; set; }

        /// <summary>
        /// Throttles file-list refreshes to one every two seconds, measured when the queued action
        /// runs on the UI thread. With calls arriving at 0.0 s, 1.5 s and 2.1 s, the first and
        /// third refresh and the second is dropped, not deferred.
        /// </summary>
        void FileListChangedHandler()
        {
            Action act = () =>
            {
                if ((DateTime.Now - lastRefresh).TotalSeconds >= 2)
                {
                    lastRefresh = DateTime.Now;

                    // Group counts are refreshed first, then the side menu, then the labels. The
                    // detailed view reloads without invalidating its filter, so the user's current
                    // filter stays in place.
                    UpdateSimpleViewResults();
                    UpdateFileListTypes();
                    UpdateSummaryLabels();
                    if (DetailedResultsView != null)
                    {
                        DetailedResultsView?.ReloadData(withInvalidateFilter: false);
                    }
                    // The preview tip is considered only when not activated, when it has not been
                    // shown yet, and while the simple view is on screen.
                    if (!ActivationHelper.IsActivated && !PreviewTipDashboardShowed && !DetailedResultsVisible)
                    {
                        ShowPreviewTipIfNeed();
                    }
                }
            };
            // BeginInvoke only queues the action, so this handler returns at once even when it is
            // called off the UI thread.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
        }

        /// <summary>
        /// Recomputes the selection counters and raises MarkChanged on the UI thread after every
        /// selection change.
        /// </summary>
        void SelectionChangedHandler()
        {
            Action act = () =>
            {
                UpdateCounters();

                MarkChanged?.Invoke();
            };
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
        }

        /// <summary>
        /// The try covers only the queuing. SaveSession runs later on the dispatcher, so an
        /// exception it throws is not caught here.
        /// </summary>
        void AutoSaveHandler()
        {
            try
            {
                Action act = () =>
                {
                    DD.classes.Utils.SaveSession(SaveSessionPath, null);
                };
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Picks a sidebar icon key from the disk's type mask. HasFlag(mask) succeeds when every
        /// bit of mask is set in the group mask, and the tests run in order RAID, NAS,
        /// internal/external, volume, so the first group containing the mask wins. A mask of zero
        /// passes the first test. A null wrapper, a null dInfo or a mask outside every group gets
        /// the generic storage icon.
        /// </summary>
        string GetIconName(DiskInfoWrapper d)
        {
            if (d == null || d.dInfo == null)
            {
                return "SideBarStorageIcon";
            }
            DiskTypeMask mask = BaseDiskListView.diskMask(d.dInfo);

            if (BaseDiskListView.RAID_MASK.HasFlag(mask))
            {
                return "SideBarNasIcon";
            }
            else
            if (BaseDiskListView.NAS_MASK.HasFlag(mask))
            {
                return "SideBarNasIcon";
            }
            else
            if (DiskTypeMask.DTInternalDiskMask.HasFlag(mask) ||
                DiskTypeMask.DTExternalDiskMask.HasFlag(mask))
            {
                return "SideBarHardwareIcon";
            }
            else
            if (DiskTypeMask.DTVolumeMask.HasFlag(mask))
            {
                return "SideBarLogicalIcon";
            }
            return "SideBarStorageIcon";
        }

        /// <summary>
        /// Does nothing until the detailed view control exists.
        /// </summary>
        private void ReloadData()
        {
            if (DetailedResultsView != null)
            {
                DetailedResultsView.ReloadData();
            }
        }

        /// <summary>
        /// A request to show when the view is already shown returns at once; a request to hide
        /// always runs and first closes any preview. Every view, sort and preview button takes the
        /// show flag for both enabled and visible, and the simple results always take its opposite.
        /// </summary>
        private void ShowDetailedView(bool show)
        {
            if (show && DetailedResultsVisible) { return; }
            if (!show) { ClosePreview?.Invoke(); }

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
            // Leaving the detailed view empties a non-empty search box. SearchBoxText must be
            // non-null here because Length is read.
            if (!DetailedResultsVisible && SearchBoxText.Length > 0)
            {
                SearchBoxText = "";
            }
            // The toolbar preview panel follows the checked state of the preview button.
            MainToolbar.Instance.PreviewVisible = PreviewButtonChecked;

            ShowPreviewTipIfNeed();

            // The detailed view hides the main and secondary buttons. The simple view shows them
            // only when the session has files, hides breadcrumbs in plain mode and clears the
            // selected node.
            if (DetailedResultsVisible)
            {
                MainButtonVisible = SecondaryButtonEnable = SecondaryButtonVisible = false;
            }
            else
            {
                BreadCrumbsVisible = !PlainViewButtonChecked;
                MainButtonVisible = SecondaryButtonEnable = SecondaryButtonVisible = NortaRo.SessionManager.shared.totalFiles != 0;
                SelectedNode = null;
            }

            // The date-filter notification is shown only while the detailed view is visible and is
            // closed otherwise.
            if (DateFilterNotification != null)
            {
                if (DetailedResultsVisible)
                    Global.Instance.ShowNotification(DateFilterNotification);
                else
                    Global.Instance.CloseNotification(DateFilterNotification);
            }

            // Runs last so the offset is computed from the final visibility flags.
            ChangeMainNotificationPosition();
        }

        /// <summary>
        /// Builds the notification margin: Left 280 and Bottom 63 by default, and Bottom 93 in the
        /// detailed icons view when plain mode is off. Left is then recomputed from the visible
        /// results width. Width 1000 with toolbar padding 40 gives |500 − 200 + 40| = 340.
        /// </summary>
        void ChangeMainNotificationPosition()
        {
            double actualWidth = 0;
            Thickness thickness = new Thickness(280, 0, 0, 63);
            if (DetailedResultsVisible)
            {
                // DetailedResultsView must be non-null whenever DetailedResultsVisible is true.
                actualWidth = DetailedResultsView.DataColumn.ActualWidth;

                if (!PlainViewButtonChecked && IconsViewButtonChecked)
                {
                    thickness.Bottom = 93;
                }
            }
            else if (SimpleResultsView != null)
            {
                actualWidth = SimpleResultsView.ActualWidth;
            }
            // A width of zero, as before layout, keeps the default Left of 280.
            if (actualWidth > 0)
            {
                thickness.Left = NotificationLeftOffset(actualWidth);
            }
            Global.Instance.NotificationsOffset = thickness;
        }

        /// <summary>
        /// The main action needs files in the session, a non-empty root folder and an online state.
        /// The property is assigned only when its value differs. Any exception, such as a null
        /// RootFolder, disables the button and logs the message.
        /// </summary>
        private void UpdateMainActionButton()
        {
            try
            {
                var actionButtonItemCondition = NortaRo.SessionManager.shared.totalFiles > 0 && RootFolder.allCount > 0 && !IsOffline;
                if (MainButtonEnable != actionButtonItemCondition)
                {
                    MainButtonEnable = actionButtonItemCondition;
                }
            }
            catch (Exception ex)
            {
                MainButtonEnable = false;
                NortaRo.Logger.Info("UpdateMainActionButton exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Updates each simple-view item's Count in place from the session's per-group count; the
        /// list itself is not replaced.
        /// </summary>
        private void UpdateSimpleViewResults()
        {
            for (Int32 i = 0; i < AllTypesList.Count; i++)
            {
                var item = AllTypesList[i];
                UInt64 count = NortaRo.SessionManager.shared.countForFileGroup(item.FileType);
                item.Count = count;
            }
        }

        private void UpdateCounters()
        {
            UpdateCounters(label: null);
        }

        /// <summary>
        /// Returns without touching anything when RootFolder is null. A type filter other than
        /// ftAll with a non-empty extension overrides any passed label with FilterTitle, so the
        /// extension filter's title wins.
        /// </summary>
        private void UpdateCounters(string label)
        {
            if (RootFolder == null) return;
            if (label != null)
                FilterTypeLabel = label;
            if ((FilterTypeProperties.FileType != FileGroupType.ftAll) && !String.IsNullOrEmpty(FilterTypeProperties.Extension))
                FilterTypeLabel = FilterTypeProperties.FilterTitle;
            FilteredCountLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke("msg2637"), RootFolder.allCount, RootFolder.size.StringFromSize(true));
            // The main and secondary buttons require files in the session and the simple view on
            // screen.
            MainButtonVisible = SecondaryButtonEnable = SecondaryButtonVisible = NortaRo.SessionManager.shared.totalFiles > 0 && SimpleResultsVisible;
            UpdateMainActionButton();

            // Both selection labels are emptied when nothing is selected. Otherwise the second
            // label shows the selected count, the total count and the selected size.
            if (NortaRo.SessionManager.shared.selectedFiles > 0)
            {
                SelectedCountLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke("msg2647"), NortaRo.SessionManager.shared.selectedFiles);
                SelectedSizeLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke("msg3539"), NortaRo.SessionManager.shared.selectedFiles, NortaRo.SessionManager.shared.totalFiles, NortaRo.SessionManager.shared.selectedSize.StringFromSize(true));
            }
            else
            {
                SelectedCountLabel = "";
                SelectedSizeLabel = "";
            }
        }

        /// <summary>
        /// Builds the stopped status from session totals and appends one of two fixed suffixes
        /// chosen by canPaused. Only the non-pausable case also rewrites the toolbar label and
        /// caption from CurrentStorageLabel. CurrentStateLabel always ends up equal to the
        /// sub-label.
        /// </summary>
        private void SetStoppedLabel()
        {
            ToolbarInfoSubLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke("msg2637"), NortaRo.SessionManager.shared.totalFiles, NortaRo.SessionManager.shared.totalSize.StringFromSize(true));
            if (canPaused)
            {
                ToolbarInfoSubLabel += " - " + DD.Resources.Strings.Default_aspx.msg3536;
            }
            else
            {
                ToolbarInfoSubLabel += " - " + Resources.Strings.Default_aspx.msg3353;
                ToolbarInfoLabel = CaptionLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke("msg2942"), this.CurrentStorageLabel);
            }
            CurrentStateLabel = ToolbarInfoSubLabel;
        }

        /// <summary>
        /// Returns at once while interruptedByError is set. Otherwise it sets labels for three
        /// states: complete and idle, not complete and idle, or scanner busy.
        /// </summary>
        private void UpdateSummaryLabels()
        {
            if (interruptedByError)
            {
                return;
            }

            if (NortaRo.SessionManager.shared.scanComplete && !NortaRo.Scanner.shared.isBusy)
            {
                if (NortaRo.Scanner.shared.userCancelled)
                {
                    SetStoppedLabel();
                    return;
                }

                // This is reached only when the user did not cancel, so in practice it is taken
                // when offline and not pausable.
                if (NortaRo.Scanner.shared.userCancelled && !canPaused || IsOffline && !canPaused)
                {
                    ToolbarInfoSubLabel = CurrentStateLabel = DD.Resources.Strings.Default_aspx.msg3271;
                    return;
                }
                else
                {
                    ToolbarInfoSubLabel = CurrentStateLabel = DD.Resources.Strings.Default_aspx.msg3531;
                }
                // When both sources exist, the selected disk's label is assigned second and so
                // replaces the session's disk name.
                if (NortaRo.DisksEnumerator.shared.selected == null && sessionInfo != null)
                {
                    ToolbarInfoLabel = sessionInfo.DiskName;
                }

                if (NortaRo.DisksEnumerator.shared.selected != null)
                {
                    ToolbarInfoLabel = NortaRo.DisksEnumerator.shared.selected.label;
                }
                CaptionLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke("msg3534"), NortaRo.SessionManager.shared.totalFiles.ToString(), NortaRo.SessionManager.shared.totalSize.StringFromSize(true));
            }
            else if (!NortaRo.Scanner.shared.isBusy)
            {
                SetStoppedLabel();
            }
            else
            {
                if (NortaRo.Scanner.shared.userCancelled)
                {
                    ToolbarInfoSubLabel = CurrentStateLabel = DD.Resources.Strings.Default_aspx.msg0839;
                    return;
                }

                // While the scanner is busy with no files found and the progress bar
                // indeterminate, the previous labels are kept.
                if (NortaRo.SessionManager.shared.totalFiles == 0 && Global.Instance.ProgressBarIsIndeterminate)
                {
                    return;
                }

                if (!Global.Instance.ProgressBarIsIndeterminate)
                {
                    // ProgressValue is treated as a fraction: 0.456 gives 45.6, which
                    // Convert.ToInt32 rounds to 46. An exact half rounds to even, so 0.125 gives
                    // 12.
                    int percent = Convert.ToInt32((Global.Instance.ProgressValue * 100));
                    ToolbarInfoSubLabel = CurrentStateLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke("msg3533"), percent, NortaRo.SessionManager.shared.totalFiles.ToString(), NortaRo.SessionManager.shared.totalSize.StringFromSize(true));
                }
                else
                {
                    ToolbarInfoSubLabel = CurrentStateLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke("msg2637"), NortaRo.SessionManager.shared.totalFiles, NortaRo.SessionManager.shared.totalSize.StringFromSize(true));
                }
            }
        }

        /// <summary>
        /// Mounting is offered only with files present, Dokan installed and a non-portable run.
        /// When offline the button stays visible but disabled. The side menu is refreshed before an
        /// active type filter is reselected, and lost partitions are refreshed last.
        /// </summary>
        private void UpdateFileListTypes()
        {
            if ((NortaRo.SessionManager.shared.totalFiles > 0) && NortaRo.Mounter.isDokanInstalled && !Global.Instance.IsPortable)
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
            UpdateFileListTypes(items: null);

            if (CurrentTypeFilterProperties != null && CurrentTypeFilterProperties.FileType != FileGroupType.ftAll)
            {
                SelectSideMenuItem(CurrentTypeFilterProperties);
            }

            UpdateLostPartitions();
        }
        /// <summary>
        /// Keeps at most five extension children plus a trailing Other item. The Other item is
        /// removed first so it never counts toward the five and can be appended again at the end.
        /// Existing children get new counts, and a new extension is added only while fewer than
        /// five children exist. Extensions skipped here are not part of currentLoadedExt.
        /// </summary>
        private void UpdateExtensionsForType(SideMenuItem item, string[] exts, Boolean reset)
        {
            if (reset)
            {
                item.Children.Clear();
                item.OtherItem = null;
            }
            var currentLoadedExt = new List<string>();
            UInt64 currentLoadedSize = 0;
            UInt64 typeCount = NortaRo.SessionManager.shared.countForFileGroup(((FileGroupType)item.Type));

            if (item.OtherItem != null)
            {
                item.Children.Remove(item.OtherItem);
            }
            foreach (string ext in exts)
            {
                UInt64 extCount = NortaRo.SessionManager.shared.countForFileExt(ext);

                // Matching is case-insensitive because both sides are upper-cased. The
                // FirstOrDefault overload with a default value returns null when nothing matches.
                SideMenuItem extItem = item.Children.FirstOrDefault(x => x.Title.ToUpper().Equals(ext.ToUpper()), null);

                if (extItem == null)
                {
                    if (item.Children.Count >= 5)
                    {
                        continue;
                    }

                    item.CreateExt(ext, extCount);
                }
                else
                {
                    extItem.CountItems = extCount;
                }

                currentLoadedExt.Add(ext);
                currentLoadedSize += extCount;
            }

            // Trims back to five when reset is false and earlier calls left more children.
            while (item.Children.Count > 5)
            {
                item.Children.RemoveAt(item.Children.Count - 1);
            }

            // Other appears only when at least one extension was loaded and the type has more than
            // five. With a type count of 100 and loaded counts 40, 30, 10, 5 and 5, Other shows
            // 10. The subtraction is unsigned, so typeCount must be at least the loaded sum.
            if (currentLoadedExt.Count() > 0 && exts.Count() > 5)
            {
                if (item.OtherItem == null)
                {
                    item.OtherItem = new SideMenuItem
                    {
                        Title = NortaRo.Localizer.LocalizeString.Invoke("msg2276"),
                    };
                    item.OtherItem.Icon = item.Icon;
                    item.OtherItem.IsExtension = true;
                    item.OtherItem.IsShowCount = true;
                    item.OtherItem.Type = item.Type;
                    item.OtherItem.IsOther = true;
                    item.OtherItem.ActionType = SideMenuActionType.smFileGroupType;
                }

                item.OtherItem.CountItems = typeCount - currentLoadedSize;
                item.OtherItem.exts = currentLoadedExt.ToArray();
                item.Children.Add(item.OtherItem);
            }
        }

        /// <summary>
        /// Walks the given items, or the root side menu when items is null, and recurses into the
        /// children of every updated item. Only file-group items that are not Other items are
        /// touched. Items whose Type is not a FileGroupType skip counting but still recurse.
        /// </summary>
        private void UpdateFileListTypes(ObservableCollection<SideMenuItem> items)
        {
            if (items == null)
            {
                items = SideMenuCollection;
            }

            foreach (SideMenuItem item in items)
            {
                if (item.ActionType == SideMenuActionType.smFileGroupType && !item.IsOther)
                {
                    if ((item.Type is FileGroupType type))
                    {
                        UInt64 typeCount = NortaRo.SessionManager.shared.countForFileGroup(type);
                        item.CountItems = typeCount;

                        // A group with no files is disabled and collapsed, so an empty group
                        // cannot stay expanded.
                        if (typeCount == 0)
                        {
                            item.IsEnabled = false;
                            if (item.IsExpanded)
                            {
                                item.IsExpanded = false;
                            }
                        }
                        else
                        {
                            item.IsEnabled = true;
                        }

                        switch (type)
                        {
                            // The ftAll and ftOther groups never get extension children.
                            case FileGroupType.ftAll:
                            case FileGroupType.ftOther:
                                break;
                            default:
                                // Extension children are built only when the scanner is idle and
                                // no session load is running; otherwise they are cleared and
                                // expansion is disabled. The rebuild resets the children when a
                                // filter search is set.
                                if (!NortaRo.Scanner.shared.isBusy && !Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Load))
                                {
                                    item.AllowExpand = true;
                                    string[] exts = NortaRo.SessionManager.shared.extFor(type);
                                    if (exts != null && exts.Count() > 0)
                                    {
                                        UpdateExtensionsForType(item, exts, reset: (NortaRo.SessionManager.shared.filterSearch != null));
                                    }
                                }
                                else
                                {
                                    item.Children.Clear();
                                    item.AllowExpand = false;
                                }
                                break;
                        }
                    }

                    if (item.Children.Count > 0)
                    {
                        UpdateFileListTypes(item.Children);
                    }
                }
            }
        }

        /// <summary>
        /// foundLostPartitions must be non-null. A null LostPartitionsListSimpleView marks the
        /// first time partitions are found: the list and the bold header item are created together,
        /// exactly once. An empty array leaves earlier entries in place.
        /// </summary>
        private void UpdateLostPartitions()
        {
            string[] lostParts = NortaRo.SessionManager.shared.foundLostPartitions;

            if (lostParts.Count() > 0)
            {
                IsLostPartintionLabelVisible = true;

                if (LostPartitionsListSimpleView == null)
                {
                    LostPartitionsListSimpleView = new ObservableCollection<FileTypeItem>();

                    SideMenuCollection.Add(
                        new SideMenuItem
                        {
                            Title = DD.Resources.Strings.Default_aspx.msg2727,
                            Type = MainViewMode.None,
                            ActionType = SideMenuActionType.smLostPart,
                            IsEnabled = false,
                            IsGroupItem = true,
                            IsExpandable = false,
                            IsBoldItem = true
                        });
                }

                // Every reported partition goes through CreateLostPartitionSideMenuItem, which
                // skips side items that already exist, so repeated calls do not duplicate entries.
                foreach (string s in lostParts)
                {
                    CreateLostPartitionSideMenuItem(s);
                }
            }
        }

        /// <summary>
        /// The simple-view list holds at most six entries. With nine partitions found, five are
        /// added normally and the sixth is added next; on the following call the sixth turns into
        /// an overflow marker "+4", since 9 − (6 − 1) = 4 covers itself and the three not shown.
        /// </summary>
        private void CreateLostPartitionSimpleViewItem(string label, string title, string fs, string tooltip, string size)
        {
            int foundLPCount = NortaRo.SessionManager.shared.foundLostPartitions.Count();

            bool lostItemNotExist = LostPartitionsListSimpleView.Count() < 6;

            if (foundLPCount > 6)
            {
                if (LostPartitionsListSimpleView.Count() == 6)
                {
                    lostItemNotExist = false;
                }
            }

            if (lostItemNotExist)
            {
                var item = new FileTypeItem
                {
                    Label = label,
                    Title = String.IsNullOrEmpty(title) ? label : title,
                    IsLostPartition = true,
                    FileType = FileGroupType.ftAll,
                    ToolTip = tooltip
                };

                // An empty or null size is shown as an em dash.
                if (size == null || size.Length == 0)
                {
                    item.SizeLabel = "—";
                }
                else
                {
                    item.SizeLabel = size;
                }

                item.SubLabel = fs;
                LostPartitionsListSimpleView.Add(item);
            }
            else
            {
                var item = LostPartitionsListSimpleView.Last();
                item.SizeLabel = $"+{foundLPCount - (LostPartitionsListSimpleView.Count() - 1)}";
                item.IsLast = true;
            }
        }

        /// <summary>
        /// Returns the text inside the first pair of double quotes, with the quotes removed, or
        /// null when there is none. A label such as Disk "Data" gives Data.
        /// </summary>
        private string GetLabelFromLostPartition(string lp)
        {
            string lbl = null;
            var r = new System.Text.RegularExpressions.Regex("\"(.*?)\"");
            System.Text.RegularExpressions.Match m = r.Match(lp);

            if (m.Success)
            {
                lbl = m.Value.Replace("\"", "");
            }

            return lbl;
        }

        /// <summary>
        /// fs starts as the text of the first parenthesised part of lp. If the loaded session's
        /// partition has a child whose label, without quotes, equals lp ignoring case, that child
        /// supplies the label, file system type and formatted size, and the tooltip becomes "label
        /// - size". Otherwise the tooltip is lp itself. Only the child's label has its quotes
        /// removed; lp is compared as given.
        /// </summary>
        private string GetToolTipForLostPartition(string lp, out string fs, out string size, out string lbl)
        {
            fs = null;
            size = null;
            lbl = null;

            var r = new System.Text.RegularExpressions.Regex("\\(.*?\\)");
            System.Text.RegularExpressions.Match m = r.Match(lp);

            if (m.Success)
            {
                fs = m.Value;
                fs = fs.Replace("(", "");
                fs = fs.Replace(")", "");
            }

            if (NortaRo.SessionManager.shared.partitionForLoadedSession() != null)
            {
                foreach (DiskInfo d in NortaRo.SessionManager.shared.partitionForLoadedSession().allChildren)
                {
                    if (d.label.Replace("\"", "").ToLower() == lp.ToLower())
                    {
                        lbl = GetLabelFromLostPartition(d.label);
                        fs = d.fsType.ToString();
                        size = d.size.StringFromSize(true);
                        return $"{d.label} - {size}";
                    }
                }
            }
            return lp;
        }

        /// <summary>
        /// An existing lost-partition side item is detected by a case-insensitive title match. The
        /// tooltip and details are computed in both cases, so existing simple-view entries get
        /// refreshed values.
        /// </summary>
        private void CreateLostPartitionSideMenuItem(string lp)
        {
            bool create = true;
            foreach (var m in SideMenuCollection)
            {
                if (m.IsLostPartition &&
                    string.Equals(m.Title, lp, StringComparison.OrdinalIgnoreCase))
                {
                    create = false;
                }
            }

            string fs = null, size = null, lbl = null;
            var tt = GetToolTipForLostPartition(lp, out fs, out size, out lbl);
            if (create)
            {
                SideMenuCollection.Add(
                    new SideMenuItem
                    {
                        Title = lp,
                        Type = MainViewMode.None,
                        ActionType = SideMenuActionType.smLostPart,
                        IsEnabled = true,
                        IsGroupItem = false,
                        IsExpandable = false,
                        IsBoldItem = false,
                        IsLostPartition = true,
                        ToolTipLabel = tt,
                        IconKey = "SideBarLostPartitionIcon",
                        Icon = DD.classes.Utils.FindImageByName("SideBarLostPartitionIcon")
                    });
                CreateLostPartitionSimpleViewItem(lp, lbl, fs, tt, size);
            }
            else
            {
                // When the item exists, the walk refreshes the overflow marker with the current
                // total. It stops at the first entry whose label matches, so an overflow marker
                // placed after that entry is not refreshed in this pass.
                foreach (var m in LostPartitionsListSimpleView)
                {
                    if (m.IsLast)
                    {
                        int foundLPCount = NortaRo.SessionManager.shared.foundLostPartitions.Count();
                        m.SizeLabel = $"+{foundLPCount - (LostPartitionsListSimpleView.Count() - 1)}";
                    }
                    else if (string.Equals(m.Label, lp, StringComparison.OrdinalIgnoreCase))
                    {
                        m.Title = String.IsNullOrEmpty(lbl) ? lp : lbl;
                        m.SizeLabel = size;
                        m.SubLabel = fs;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Disables the side bar while the session rebuilds its file list. UpdateFilesComplete
        /// enables it again.
        /// </summary>
        private void UpdateFileListWithProgress(bool showProgress)
        {
            Global.Instance.ProgressCaption = DD.Resources.Strings.Default_aspx.msg0464;

            SideBarEnabled = false;
            NortaRo.SessionManager.shared.updateFiles(new ProgressCallback(UpdateFilesProgressWithProgressWindow), new CompleteCallback(UpdateFilesComplete));
        }

        /// <summary>
        /// Both progress callbacks forward the range to Global and return true on every call.
        /// </summary>
        private bool UpdateFilesProgress(NortaRo.Range range)
        {
            Global.Instance.SetProgressValue(range);
            return true;
        }

        private bool UpdateFilesProgressWithProgressWindow(NortaRo.Range range)
        {
            Global.Instance.SetWindowProgressValue(range);

            return true;
        }

        /// <summary>
        /// The progress window is closed on the calling thread, before the refresh is queued.
        /// IgnoreSideMenuSelection brackets the refresh so the side menu can be rebuilt and
        /// reselected, and the side bar is enabled only after everything is updated.
        /// </summary>
        private void UpdateFilesComplete(string error)
        {
            Global.Instance.CloseProgressWindow();
            Action act = () =>
            {
                IgnoreSideMenuSelection = true;
                UpdateFilterViewIfNeed();
                ReloadData();
                if ((SelectedSideMenuItem != null) && (SelectedSideMenuItem.Title != null))
                {
                    UpdateCounters(SelectedSideMenuItem.Title);
                }
                else
                {
                    UpdateCounters();
                }
                UpdateFileListTypes();
                UpdateSimpleViewResults();
                // The reset-filters control follows the filterChanged flag.
                ResetFiltersVisible = filterChanged;
                // An empty root folder after the update resets the preview.
                if (RootFolder != null && RootFolder.allCount == 0)
                {
                    ResetPreview?.Invoke();
                }
                IgnoreSideMenuSelection = false;
                SideBarEnabled = true;
            };
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
        }

        /// <summary>
        /// DetailedResultsView must exist. When the active filter refers to a folder, the folder is
        /// looked up by fileName in the filter's current items: a match becomes ShowFolder and
        /// keeps the filter active, and no match clears ShowFolder and deactivates it. A filter
        /// item without an object value returns early and leaves IsActive unchanged.
        /// </summary>
        private void UpdateFilterViewIfNeed()
        {
            FilterShow filter = DetailedResultsView.ViewFilter.Filter;
            if (filter != null && filter.FilterProperties != null && filter.FilterProperties.ObjectValue != null)
            {
                ShowItem item = filter.FilterShowItem;
                if (item.ObjectValue == null) return;
                AbstractFolder folder = (AbstractFolder)item.ObjectValue;
                bool isExist = false;
                foreach (AbstractFolder extFolder in filter.ItemsList)
                {
                    if (extFolder.fileName == folder.fileName)
                    {
                        isExist = true;
                        ShowFolder = extFolder;
                        break;
                    }
                }
                if (!isExist)
                {
                    ShowFolder = null;
                }
                DetailedResultsView.ViewFilter.IsActive = isExist;
            }
        }
        /// <summary>
        /// A resize recomputes only Left and keeps the current Bottom offset.
        /// </summary>
        public void FileListControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Thickness thickness = Global.Instance.NotificationsOffset;
            thickness.Left = NotificationLeftOffset(e.NewSize.Width);
            Global.Instance.NotificationsOffset = thickness;
        }

        /// <summary>
        /// Half the width minus 200 plus the toolbar padding, taken as an absolute value so the
        /// result is never negative. Width 300 with no padding gives |150 − 200| = 50.
        /// </summary>
        private double NotificationLeftOffset(double w)
        {
            return Math.Abs((w / 2) - 200 + MainToolbar.Instance.ToolBarLeftPadding);
        }

        /// <summary>
        /// Mount and unmount completions restore the mount button on the UI thread. Only a
        /// completed mount shows the unmount button and opens the mount path in Explorer.
        /// </summary>
        private void sessionUMountCompleteCallback()
        {
            Action act = () =>
            {
                MountResultsButtonEnable = true;
                MountResultsButtonTitle = DD.Resources.Strings.Default_aspx.msg2960;
                UnmountResultsButtonVisible = false;
            };
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
        }

        private void sessionMountCompleteCallback()
        {
            Action act = () =>
            {
                MountResultsButtonEnable = true;
                MountResultsButtonTitle = DD.Resources.Strings.Default_aspx.msg2960;
                UnmountResultsButtonVisible = true;
                DD.classes.Utils.ShowInExplorer(NortaRo.Mounter.shared.sessionMountPath);
            };
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
        }
        /// <summary>
        /// Stores the session info and scan type before loading so that LoadSession can title the
        /// root group with the disk name. LoadSession builds the side menu again and reapplies the
        /// title.
        /// </summary>
        public void ContinueSession(SessionInfo si)
        {
            sessionInfo = si;
            TypeOfScan = sessionInfo.ScanType;

            CreateSideMenuCollection();
            MainFolderGroup.Title = si.DiskName;
            LoadSession(si.SessionFile);
        }

        /// <summary>
        /// Keeps whatever sessionInfo was set earlier.
        /// </summary>
        public void ContinueSession(string file)
        {
            LoadSession(file);
        }

        /// <summary>
        /// Hides saving, shows an indeterminate progress overlay and sets the Load activity flag,
        /// which keeps UpdateFileListTypes from building extension children while the load runs.
        /// The flag is not cleared in this method.
        /// </summary>
        private void LoadSession(string file)
        {
            SaveButtonVisible = SaveButtonEnable = false;
            ProgressCaption = DD.Resources.Strings.Default_aspx.msg0454;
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
            NortaRo.SessionManager.shared.loadSession(file, new ProgressCallback(LoadProgress), new CompleteCallback(LoadComplete));
        }

        /// <summary>
        /// Each progress tick refreshes the side-menu counts, the simple-view counts and the status
        /// labels, then returns true.
        /// </summary>
        private bool LoadProgress(NortaRo.Range range)
        {
            Global.Instance.SetWindowProgressValue(range);

            UpdateFileListTypes();
            UpdateSimpleViewResults();
            UpdateSummaryLabels();
            return true;
        }
    }
}
