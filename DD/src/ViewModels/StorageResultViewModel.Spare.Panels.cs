/*
 * Decides when scan notifications appear in the results panel and carries out what their two
 * buttons do. Most CheckFor methods work the same way: FindNotification looks for an entry of one
 * NotificationActionType, and a new entry is built only when none exists. A new entry is appended
 * to ScanNotificationInfoList, the entry is made SelectedScanNotification, the panel is shown, and
 * the header is shown when more than one entry is listed. ScanNotificationMainCommand and
 * ScanNotificationSecondCommand act on the selected entry's type, then CloseScanInformer removes
 * that entry and hides the panel once the list is empty. A rescan or backup asked for during a
 * running scan subscribes to OnProgressCompleteEvent and cancels the scan, so the follow-up work
 * runs from that event.
 */
namespace DD.ViewModels
{
    using NortaRo;
    using DD.classes;
    using DD.classes.managers;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    using System.Windows;
    using System.Windows.Input;


    using MIN.Tools;
    using Microsoft.WindowsAPICodePack.Taskbar;
    using DD.Helpers;
    using DD.Commands;
    using System.Windows.Automation;
    using AT.MIN;
    using static DD.classes.APPData;
    using DiskDrill.GA;
    using System.Text.Json.Nodes;
    using System.Security.Policy;
    using System.Runtime.CompilerServices;

#nullable enable
    public partial class StorageResultViewModel
    {
        /// <summary>
        /// Adds the BitLocker notification when the selected disk has a child of type dtBitlocker
        /// whose file system is virtual. Nothing happens when no item is selected or the selection
        /// has no disk object.
        /// </summary>
        void CheckForBitlockerPartition()
        {
            if (
                    (DisksEnumerator.shared.selected != null)
                    && (DisksEnumerator.shared.selected.disk != null)
            )
            {
                bool foundBitlocker = false;
                // Checks every child of the disk and stops at the first match, because one match
                // is enough to show the notice.
                foreach (DiskInfo part in DisksEnumerator.shared.selected.disk.allChildren)
                {
                    if (part.diskType == DiskType.dtBitlocker && part.fs.isVirtual)
                    {
                        foundBitlocker = true;
                        break;
                    }
                }
                // With no matching child the method returns without changing the list, so an entry
                // added by an earlier call stays where it is.
                if (!foundBitlocker)
                {
                    return;
                }

                // Starts as true and is cleared only when a new entry has to be built, so the add
                // step runs once per type.
                bool oldNotitficationExists = true;

                // FindNotification returns the listed entry of this type, if any. Reusing it keeps
                // a single BitLocker entry however often this check runs.
                var newNotification = FindNotification(NotificationActionType.ntBitlockerPartitionsFound);
                if (newNotification is null)
                {
                    oldNotitficationExists = false;
                    newNotification = new ScanNotificationInfo()
                    {
                        Title = Resources.Strings.Default_aspx.msg3854,
                        ScanNotificationLabel = Resources.Strings.Default_aspx.msg3855,
                        ScanNotificationDescr = Resources.Strings.Default_aspx.msg3856,
                        ScanNotificationMainActionLabel = Resources.Strings.Default_aspx.msg3857,
                        ScanNotificationSecondActionLabel = Resources.Strings.Default_aspx.msg3225,

                        ScanNotificationMainBtnVisible = true,
                        ScanNotificationSecondBtnVisible = true,

                        NotificationType = NotificationActionType.ntBitlockerPartitionsFound,
                    };
                }

                // Only a newly built entry is added, so repeated calls never list the same type
                // twice.
                if (!oldNotitficationExists)
                {
                    ScanNotificationInfoList.Add(newNotification);
                }
                // Selecting the entry brings it to the front even when it was already in the list.
                SelectedScanNotification = newNotification;

                ScanNotificationVisible = true;
                // The header shows only when more than one notification is listed. For example,
                // with the BitLocker and the abort notices both present the count is 2 and the
                // header is shown.
                ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
            }
        }

        /// <summary>
        /// Shows the scan-abort notification when the user cancelled the scan or the app is
        /// offline, but only while canPaused is false. Its main button later calls ReScanDisk(true)
        /// through ScanNotificationMainCommand.
        /// </summary>
        public void CheckForContinueScan()
        {
            if (
                 (Scanner.shared.userCancelled && !canPaused) || (IsOffline && !canPaused))
            {
                bool oldNotitficationExists = true;

                var newNotification = FindNotification(NotificationActionType.ntScanAbort);
                if (newNotification is null)
                {
                    oldNotitficationExists = false;
                    newNotification = new ScanNotificationInfo()
                    {
                        Title = Resources.Strings.Default_aspx.msg3249,
                        ScanNotificationLabel = Resources.Strings.Default_aspx.msg3249,
                        ScanNotificationDescr = Resources.Strings.Default_aspx.msg3245,
                        ScanNotificationMainActionLabel = Resources.Strings.Default_aspx.msg3246,
                        ScanNotificationSecondActionLabel = Resources.Strings.Default_aspx.msg3000,

                        ScanNotificationMainBtnVisible = true,
                        ScanNotificationSecondBtnVisible = true,

                        NotificationType = NotificationActionType.ntScanAbort,
                    };
                }

                if (!oldNotitficationExists)
                {
                    ScanNotificationInfoList.Add(newNotification);
                }
                SelectedScanNotification = newNotification;

                ScanNotificationVisible = true;
                ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
            }
        }


        /// <summary>
        /// Offers a scan of the whole disk unless the scan was cancelled by the user or the app is
        /// offline. It runs when the scanner asks for this notice or when the session's scan type
        /// is stUnallocated.
        /// </summary>
        public void CheckForScanEntireDisk()
        {
            if (Scanner.shared.userCancelled || IsOffline)
            {
                return;
            }

            // This default is replaced inside the branch below, which is the only place the value
            // is read.
            var notificationType = NotificationActionType.ntScanDisk;

            if( Scanner.shared.needNotifyAboutDiskScan || SessionManager.shared.scanType == ScanType.stUnallocated)
            {
                // isVolume is true when the selected item is a different object from its disk. In
                // that case the ntScanDisk texts and type are used. When the whole disk itself is
                // selected, the unallocated-space variant is used.
                bool isVolume = DisksEnumerator.shared.selected != DisksEnumerator.shared.selected.disk;
                string descr  = isVolume? Resources.Strings.Default_aspx.msg2491: Resources.Strings.Default_aspx.msg3236;
                string main   = isVolume? Resources.Strings.Default_aspx.msg2492: Resources.Strings.Default_aspx.msg3237;
                notificationType = isVolume? NotificationActionType.ntScanDisk: NotificationActionType.ntScanDiskUnallocated;

                bool oldNotificationExists = true;
                // The lookup uses the computed type, so the volume notice and the unallocated
                // notice are separate list entries and never replace each other.
                var newNotification = FindNotification(notificationType);

                if (newNotification is null)
                {
                    oldNotificationExists = false;
                    newNotification = new ScanNotificationInfo()
                    {
                        Title = Resources.Strings.Default_aspx.msg3222,
                        ScanNotificationLabel = Resources.Strings.Default_aspx.msg2490,
                        ScanNotificationDescr = descr,
                        ScanNotificationMainActionLabel = main,
                        ScanNotificationSecondActionLabel = Resources.Strings.Default_aspx.msg3000,

                        ScanNotificationMainBtnVisible = true,
                        ScanNotificationSecondBtnVisible = true,

                        NotificationType = notificationType,
                    };
                }

                if (!oldNotificationExists)
                {
                    ScanNotificationInfoList.Add(newNotification);
                }
                SelectedScanNotification = newNotification;
                ScanNotificationVisible = true;
                ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
            }
        }

        /// <summary>
        /// Handler that runs once. Setting OnProgressCompleteEvent to null drops every subscriber,
        /// so this handler cannot fire again on a later completion. The rescan then starts with
        /// ReScanDisk(false). It is also called directly when no scan is running.
        /// </summary>
        void StartRescanAfterScanComplete(Object? sender, EventArgs e)
        {
            OnProgressCompleteEvent = null;
            ReScanDisk(false);
        }

        /// <summary>
        /// Handles a camera type picked in the GPR camera-type notification. The handler is
        /// subscribed in CheckForGprCameraTypes, and the sender is that notification. It returns
        /// early when gprCameraTypesSelectionAlertShowed is set or when the selection is null. A
        /// null selection, such as the one the No branch sets, therefore does nothing.
        /// </summary>
        void GprCameraTypesSelectionChanged(Object? sender, EventArgs e)
        {
            if (gprCameraTypesSelectionAlertShowed)
            {
                return;
            }
            ScanNotificationInfo selectedNotificationItem = (ScanNotificationInfo)sender;
            if (selectedNotificationItem.ScanNotificationChooseVarSelectedItem is null)
            {
                return;
            }

            // Dims the main window while the modal question is open. The overlay is cleared again
            // at the end of the method on both answers.
            OverlayVisible = true;

            CustomMessageBoxWindow? messageBoxWindow = null;

            // The question text fills msg3809 with the chosen camera name. The window is owned by
            // the main window so it stays centred over it.
            messageBoxWindow = new CustomMessageBoxWindow(Resources.Strings.Default_aspx.msg3808, Tools.sprintf(Localizer.LocalizeString("msg3809"), selectedNotificationItem.ScanNotificationChooseVarSelectedItem), MessageBoxButton.YesNo, MessageBoxImage.Information, 20)
            {
                YesLabel = Resources.Strings.Default_aspx.msgyes,
                YesButtonText = Resources.Strings.Default_aspx.msg0925,
                NoButtonText = Resources.Strings.Default_aspx.msgcancel,
                Owner = Global.Instance.MainWindow,
            };
            // ShowDialog blocks until the box closes, so Result is final when it is read below.
            messageBoxWindow.ShowDialog();

            if (messageBoxWindow?.Result == MessageBoxResult.Yes)
            {
                // Goes through the enum values in sorted order and picks the first whose display
                // name equals the chosen string. That value becomes GPRProperties.CameraType. If
                // no name matches, the camera type is left unchanged.
                Array values = Enum.GetValues(typeof(GprCameraType));
                Array.Sort(values);
                foreach (GprCameraType type in values)
                {
                    if (selectedNotificationItem.ScanNotificationChooseVarSelectedItem == GprScanner.cameraType2Name(type))
                    {
                        var pi = new PropertiesItem
                        {
                            Label = GprScanner.cameraType2Name(type),
                            Value = type,
                        };
                        GPRProperties.CameraType = pi;
                        break;
                    }
                }

                // While a scan is running, the rescan is chained to OnProgressCompleteEvent and
                // the running scan is cancelled. The start/stop button is disabled until the
                // rescan begins. When the scanner is idle, the rescan starts at once.
                if (Scanner.shared.isBusy)
                {
                    OnProgressCompleteEvent += StartRescanAfterScanComplete;
                    UserCancelProcess = true;

                    Scanner.shared.cancelScan();
                    StartStopButtonEnable = false;
                }
                else
                {
                    StartRescanAfterScanComplete(DisksEnumerator.shared.selected, new EventArgs());
                }

                // After a Yes answer the camera-type entry is removed, whether the rescan started
                // now or was deferred.
                CloseScanInformer(NotificationActionType.ntGprCameraType);
            }
            else
            {
                // On No, the drop-down is rebuilt with no selection. The new list starts with the
                // Unknown camera name and adds each currently detected name, in sorted order, that
                // is also in CameraTypesAllVisible.
                GprScanner? gprScanner = Scanner.shared.gprScanner;
                selectedNotificationItem.ScanNotificationChooseVarItems = null;
                selectedNotificationItem.ScanNotificationChooseVarSelectedItem = null;
                selectedNotificationItem.ScanNotificationChooseVarTitle = Resources.Strings.Default_aspx.msg3756;

                var newList = new List<string>() { GprScanner.cameraType2Name(GprCameraType.Unknown) };
                foreach (string cameraTypeName in gprScanner.CameraTypesDetectedAtMomentOnlyNamesSorted)
                {
                    if (gprScanner.CameraTypesAllVisible.Contains(cameraTypeName))
                    {
                        newList.Add(cameraTypeName);
                    }
                }
                selectedNotificationItem.ScanNotificationChooseVarItems = newList;
            }

            // Both branches end here, clearing the flag and the overlay that were set for the
            // dialog.
            gprCameraTypesSelectionAlertShowed = false;
            OverlayVisible = false;
        }

        /// <summary>
        /// Makes the skipping-wrong-files notice appear at most once for this view model. Unlike
        /// the other notices, it is not looked up with FindNotification, so this flag is the only
        /// guard against showing it twice.
        /// </summary>
        private bool skippingWrongFilesShowed { get; set; } = false;
        /// <summary>
        /// Shows the notice when the GPR scanner reports that skipping wrong-file reconstruction is
        /// worth offering. With no GPR scanner it does nothing. The main button sets
        /// SkipWrongFilesReconstruction on the scanner, and the second button only logs.
        /// </summary>
        public void CheckForGprSkippingWrongFiles()
        {
            GprScanner? gprScanner = Scanner.shared.gprScanner;
            if (gprScanner is null)
            {
                return;
            }

            if (!skippingWrongFilesShowed && gprScanner.IsNeedToNotifyAboutSkippingWrongFilesReconstruction)
            {
                ScanNotificationInfo newNotification = new()
                {
                    Title = Resources.Strings.Default_aspx.msg3848,
                    ScanNotificationLabel = Resources.Strings.Default_aspx.msg3849,
                    ScanNotificationDescr = Resources.Strings.Default_aspx.msg3850,
                    ScanNotificationMainActionLabel = Resources.Strings.Default_aspx.msg3851,
                    ScanNotificationSecondActionLabel = Resources.Strings.Default_aspx.msg3225,
                    ScanNotificationMainBtnVisible = true,
                    ScanNotificationSecondBtnVisible = true,

                    ScanNotificationChooseVarVisible = false,

                    NotificationType = NotificationActionType.ntGprSkippingWrongFiles,
                };

                // The notice is logged only when verbose logging is on.
                if (Logger.IsVerbose)
                {
                    Logger.Info("show notification 'About Skipping Wrong Files Reconstruction'");
                }

                ScanNotificationInfoList.Add(newNotification);
                SelectedScanNotification = newNotification;
                ScanNotificationVisible = true;
                ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;

                // Set after the entry is added, so later calls skip it even after the user closes
                // the entry.
                skippingWrongFilesShowed = true;
            }
        }

        /// <summary>
        /// Shows the GPR cluster-parameter notice, which has no main button. The description is
        /// built only when the entry is first created. A reused entry keeps its earlier text even
        /// if the scanner's detected values have since changed.
        /// </summary>
        public void CheckForGprClusterParams()
        {
            GprScanner? gprScanner = Scanner.shared.gprScanner;
            if (gprScanner is null)
            {
                return;
            }

            bool oldNotitficationExists = true;

            var newNotification = FindNotification(NotificationActionType.ntGprClusterParams);
            if (newNotification is null)
            {
                oldNotitficationExists = false;

                newNotification = new ScanNotificationInfo()
                {
                    Title = Resources.Strings.Default_aspx.msg3753,
                    ScanNotificationLabel = Resources.Strings.Default_aspx.msg3754,
                    ScanNotificationSecondActionLabel = Resources.Strings.Default_aspx.msg3755,

                    ScanNotificationMainBtnVisible = false,
                    ScanNotificationChooseVarVisible = false,
                    ScanNotificationSecondBtnVisible = true,

                    NotificationType = NotificationActionType.ntGprClusterParams,
                };
                // The first line puts the detected cluster size in sectors and the detected start
                // sector into msg3762. One of two texts follows, chosen by whether other initial
                // cluster parameters may give better results.
                newNotification.ScanNotificationDescr = Tools.sprintf(Localizer.LocalizeString("msg3762"), gprScanner.clusterSizeSectorsDetected, gprScanner.clusterStartSectorDetected) + "\n";
                newNotification.ScanNotificationDescr += gprScanner.IsNeedToNotifyAboutPossibleBetterResultsForOtherInitialClusterParams ? Resources.Strings.Default_aspx.msg3763 : Resources.Strings.Default_aspx.msg3764;
                newNotification.ScanNotificationDescr += "\n";

                bool isInitialSectorEqualsSuggested = false;
                // Adds one line per suggested pair of size and start, so two suggestions add two
                // lines.
                foreach (ClusterParametersSuggested item in gprScanner.SuggestedClusterParameters)
                {
                    // Notes whether any suggested start sector is among the initial cluster start
                    // sectors. The flag is never reset inside the loop, so one match is enough.
                    if (GprScanner.isValueInInitialClusterStartSector(item.start))
                    {
                        isInitialSectorEqualsSuggested = true;
                    }

                    newNotification.ScanNotificationDescr += Tools.sprintf(Localizer.LocalizeString("msg3765"), item.size, item.start) + "\n";
                }
                // The closing paragraph is added only when a suggested start matched and the
                // scanner also reports that other parameters may do better.
                if (isInitialSectorEqualsSuggested && gprScanner.IsNeedToNotifyAboutPossibleBetterResultsForOtherInitialClusterParams)
                {
                    newNotification.ScanNotificationDescr += "\n"+Resources.Strings.Default_aspx.msg3766;
                }
            }

            if (!oldNotitficationExists)
            {
                ScanNotificationInfoList.Add(newNotification);
            }
            SelectedScanNotification = newNotification;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
        }

        /// <summary>
        /// Shows a fixed-text notice for an unknown GPR camera type, with only the second button.
        /// Pressing it just closes the entry, because the second command takes no other action for
        /// this type.
        /// </summary>
        public void CheckForGprCameraTypeUnknown()
        {
            bool oldNotitficationExists = true;

            var newNotification = FindNotification(NotificationActionType.ntGprCameraTypeUnknown);
            if (newNotification is null)
            {
                oldNotitficationExists = false;

                newNotification = new ScanNotificationInfo()
                {
                    Title = Resources.Strings.Default_aspx.msg3750,
                    ScanNotificationLabel = Resources.Strings.Default_aspx.msg3751,
                    ScanNotificationSecondActionLabel = Resources.Strings.Default_aspx.msgok,

                    ScanNotificationMainBtnVisible = false,
                    ScanNotificationChooseVarVisible = false,
                    ScanNotificationSecondBtnVisible = true,

                    NotificationType = NotificationActionType.ntGprCameraTypeUnknown,
                    ScanNotificationDescr = Resources.Strings.Default_aspx.msg3752,
                };
            }

            if (!oldNotitficationExists)
            {
                ScanNotificationInfoList.Add(newNotification);
            }
            SelectedScanNotification = newNotification;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
        }

        /// <summary>
        /// Keeps the GPR camera-type notice in step with the camera types found so far, apart from
        /// the one the user chose. It returns when the chosen type is not Unknown and no other type
        /// was found. With Unknown chosen and nothing found, it removes the notice it showed
        /// earlier. When the set of names has not changed since the last call, the entry is left as
        /// it is.
        /// </summary>
        public void CheckForGprCameraTypes()
        {
            GprScanner? gprScanner = Scanner.shared.gprScanner;
            if (gprScanner is null)
            {
                return;
            }

            var lastFoundCameraTypesNotSelected = gprScanner.CameraTypesDetectedAtMomentOnlyNamesSorted;
            if (lastFoundCameraTypesNotSelected is not null)
            {
                // When the user's choice matches ShowAll according to isCameraTypeEqual, the
                // ShowAll name is removed. Otherwise the chosen type's own name is removed, so
                // only types the user did not choose remain.
                var cameraTypeToRemove = GprScanner.isCameraTypeEqual(gprScanner.cameraTypeSelectedByUser, GprCameraType.ShowAll) ? GprCameraType.ShowAll : gprScanner.cameraTypeSelectedByUser;
                lastFoundCameraTypesNotSelected.Remove(GprScanner.cameraType2Name(cameraTypeToRemove));
                // An empty result becomes null, so the later checks only need to test for null.
                if (lastFoundCameraTypesNotSelected.Count == 0)
                {
                    lastFoundCameraTypesNotSelected = null;
                }
            }

            // A concrete type was chosen and no other type was found, so there is nothing to
            // report. An existing entry is left untouched here.
            if (gprScanner.cameraTypeSelectedByUser is not GprCameraType.Unknown && lastFoundCameraTypesNotSelected is null)
            {
                return;
            }

            // Reached only with Unknown chosen and nothing found. The stored list and the entry
            // are cleared only if something was reported before, so repeated calls do nothing.
            if (lastFoundCameraTypesNotSelected is null)
            {
                if (!string.IsNullOrEmpty(GPRScanLastFoundCamerasList))
                {
                    GPRScanLastFoundCamerasList = "";
                    CloseScanInformer(NotificationActionType.ntGprCameraType);
                }
                return;
            }

            // Joins the names with ", ", so ["A", "B"] becomes "A, B". Comparing this with the
            // stored text skips rebuilding and reselecting the entry while the found set stays the
            // same.
            var info = (lastFoundCameraTypesNotSelected is null) ? "0" : string.Join(", ", lastFoundCameraTypesNotSelected);
            if(GPRScanLastFoundCamerasList == info)
            {
                return;
            }

            // Stored before the entry is built, so the next call with the same names returns at
            // the comparison above.
            GPRScanLastFoundCamerasList = info;

            bool oldNotitficationExists = true;

            var newNotification = FindNotification(NotificationActionType.ntGprCameraType);
            if (newNotification is null)
            {
                oldNotitficationExists = false;

                newNotification = new ScanNotificationInfo()
                {
                    Title = Resources.Strings.Default_aspx.msg3750,
                };

                // The variant is fixed when the entry is created. With Unknown chosen it is
                // informational only, with no main button and no chooser. Otherwise it prepares a
                // chooser and subscribes GprCameraTypesSelectionChanged once, since later calls
                // reuse this entry.
                if (gprScanner.cameraTypeSelectedByUser is GprCameraType.Unknown)
                {
                    newNotification.ScanNotificationLabel = Resources.Strings.Default_aspx.msg3751;
                    newNotification.ScanNotificationSecondActionLabel = Resources.Strings.Default_aspx.msg3755;
                    newNotification.ScanNotificationMainBtnVisible = false;
                    newNotification.ScanNotificationChooseVarVisible = false;
                }
                else
                {
                    newNotification.ScanNotificationLabel = Resources.Strings.Default_aspx.msg3749;
                    newNotification.ScanNotificationSecondActionLabel = Resources.Strings.Default_aspx.msg3225;
                    newNotification.ScanNotificationChooseVarVisible = false;
                    newNotification.ScanNotificationChooseVarSelectedItem = null;
                    newNotification.ScanNotificationChooseVarTitle = Resources.Strings.Default_aspx.msg3756;
                    newNotification.ChooseVarSelectionChanged += GprCameraTypesSelectionChanged;
                }

                newNotification.ScanNotificationSecondBtnVisible = true;

                newNotification.NotificationType = NotificationActionType.ntGprCameraType;
            }

            // The chooser list is rebuilt on every call: the Unknown name first, then each found
            // name that is in CameraTypesAllVisible. The chooser is shown and its selection
            // cleared only when the user's choice is not Unknown.
            var list = new List<string>() { GprScanner.cameraType2Name(GprCameraType.Unknown) };
            if (lastFoundCameraTypesNotSelected is not null && gprScanner.cameraTypeSelectedByUser is not GprCameraType.Unknown)
            {
                foreach (string cameraTypeName in lastFoundCameraTypesNotSelected)
                {
                    if (gprScanner.CameraTypesAllVisible.Contains(cameraTypeName))
                    {
                        list.Add(cameraTypeName);
                    }
                }

                newNotification.ScanNotificationChooseVarVisible = true;
                newNotification.ScanNotificationChooseVarItems = list;
                newNotification.ScanNotificationChooseVarSelectedItem = null;

            }

            // The description puts the joined names into one of two localized templates, chosen by
            // whether the user's choice is still Unknown.
            if (gprScanner.cameraTypeSelectedByUser is GprCameraType.Unknown)
            {
                newNotification.ScanNotificationDescr = Tools.sprintf(Localizer.LocalizeString("msg3757"), info);
            }
            else
            {
                newNotification.ScanNotificationDescr = Tools.sprintf(Localizer.LocalizeString("msg3758"), info);
            }

            if (!oldNotitficationExists)
            {
                ScanNotificationInfoList.Add(newNotification);
            }
            else
            {
                // A reused entry is already bound to the view, so the description change is
                // announced explicitly. nameof yields the plain property name
                // "ScanNotificationDescr".
                newNotification.OnPropertyChanged(nameof(ScanNotificationDescr));
            }

            SelectedScanNotification = newNotification;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
        }

        /// <summary>
        /// Shows the low-virtual-memory notice, which has only the second button. Pressing it sets
        /// IgnoreLowVirtualMemory on the GPR scanner when one exists, then closes the entry.
        /// </summary>
        public void CheckForGprLowVirtualMemory()
        {
            bool oldNotitficationExists = true;

            var newNotification = FindNotification(NotificationActionType.ntGprLowVirtualMemory);
            if (newNotification is null )
            {
                oldNotitficationExists = false;

                newNotification = new ScanNotificationInfo()
                {
                    Title = Resources.Strings.Default_aspx.msg3759,
                    ScanNotificationLabel = Resources.Strings.Default_aspx.msg3760,
                    ScanNotificationDescr = Resources.Strings.Default_aspx.msg3761,
                    ScanNotificationSecondActionLabel = Resources.Strings.Default_aspx.msg3755,

                    ScanNotificationMainBtnVisible = false,
                    ScanNotificationChooseVarVisible = false,
                    ScanNotificationSecondBtnVisible = true,

                     NotificationType = NotificationActionType.ntGprLowVirtualMemory,
                };
            }

            if (!oldNotitficationExists)
            {
                ScanNotificationInfoList.Add(newNotification);
            }
            SelectedScanNotification = newNotification;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
        }

        /// <summary>
        /// Shows the memory-limit notice. Its variant is fixed at creation by
        /// gprScanner.IsVideoSectionMissing, and a later call only reselects the existing entry.
        /// </summary>
        public void CheckForGprMemoryLimitExceeded(GprScanner gprScanner)
        {
            bool oldNotitficationExists = true;

            var newNotification = FindNotification(NotificationActionType.ntGprMemoryLimitExceeded);
            if (newNotification is null)
            {
                oldNotitficationExists = false;

                newNotification = new ScanNotificationInfo()
                {
                    Title = Resources.Strings.Default_aspx.msg3760,
                    ScanNotificationLabel = Resources.Strings.Default_aspx.msg3760,

                    ScanNotificationDescr = Resources.Strings.Default_aspx.msg3810,
                };

                // With the video section missing, the scan is stopped with an error right away and
                // pausing is disabled. Only a main button labelled msgclose remains, because the
                // second button is hidden below.
                if (gprScanner.IsVideoSectionMissing)
                {
                    canPaused = false;
                    ScanStoppedWithError("Memory limit exceeded");
                    newNotification.ScanNotificationDescr += " " + Resources.Strings.Default_aspx.msg3811;

                    newNotification.ScanNotificationMainActionLabel = Resources.Strings.Default_aspx.msgclose;
                }
                else
                {
                    // Otherwise the scan keeps going and the user chooses. The main button stops
                    // the scan through ScanNotificationMainCommand, and the second button resumes
                    // it through ResumeScan.
                    newNotification.ScanNotificationDescr += " " + Resources.Strings.Default_aspx.msg3812;

                    newNotification.ScanNotificationMainActionLabel = Resources.Strings.Default_aspx.msgstop;
                    newNotification.ScanNotificationSecondActionLabel = Resources.Strings.Default_aspx.msgcontinue;
                }

                // The closing paragraph, after a blank line, is added in both variants.
                newNotification.ScanNotificationDescr += "\n\n" + Resources.Strings.Default_aspx.msg3813;

                // The second button is shown only when there is something to continue, that is,
                // when the video section is present.
                newNotification.ScanNotificationSecondBtnVisible = !gprScanner.IsVideoSectionMissing;
                newNotification.ScanNotificationMainBtnVisible = true;

                newNotification.NotificationType = NotificationActionType.ntGprMemoryLimitExceeded;
            }

            if (!oldNotitficationExists)
            {
                ScanNotificationInfoList.Add(newNotification);
            }
            SelectedScanNotification = newNotification;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
        }

        /// <summary>
        /// Shows the empty-clusters notice with both buttons. Like most checks here, it reuses an
        /// existing entry of its type instead of adding another.
        /// </summary>
        public void CheckForGprSkipEmptyClusters(GprScanner gprScanner)
        {
            bool oldNotitficationExists = true;

            var newNotification = FindNotification(NotificationActionType.ntGprSkipEmptyClusters);
            if (newNotification is null)
            {
                oldNotitficationExists = false;

                newNotification = new ScanNotificationInfo()
                {
                    Title = "Empty clusters",
                    ScanNotificationLabel = "Empty clusters",

                    ScanNotificationDescr = "There are {0} contiguous clusters ({1} sectors) that contain only zeros. If you are sure that the rest of the drive contains no useful data, you can proceed to the next step - file reconstruction",
                    ScanNotificationMainActionLabel = "Go to reconstructions",
                    ScanNotificationSecondActionLabel = Resources.Strings.Default_aspx.msgclose,

                    ScanNotificationMainBtnVisible = true,
                    ScanNotificationSecondBtnVisible = true,

                    NotificationType = NotificationActionType.ntGprSkipEmptyClusters,
                };
            }

            if (!oldNotitficationExists)
            {
                ScanNotificationInfoList.Add(newNotification);
            }
            SelectedScanNotification = newNotification;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
        }

        /// <summary>
        /// A new DelegateCommand is built on every get, and it can always execute. The action runs
        /// the selected entry's main action, then closes that entry by type. Cases that return
        /// early leave the entry open, for example when a rescan is declined or fails.
        /// </summary>
        public ICommand ScanNotificationMainCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = parameter => {

                        switch (SelectedScanNotification.NotificationType)
                        {
                            case NotificationActionType.ntScanAbort:
                                // ReScanDisk(true) returning false keeps the abort notice listed.
                                if (!ReScanDisk(true))
                                {
                                    return;
                                }
                                break;

                            case NotificationActionType.ntScanDisk:
                                // ScanEntireDisk returns false when the user declines, the app is
                                // offline, or no disk wrapper is available. The notice then stays
                                // listed.
                                if (!ScanEntireDisk())
                                {
                                    return;
                                }
                                break;

                            // Returns before the close step, so this entry is not removed here.
                            case NotificationActionType.ntRescanMega:
                                RescanAs(ScanType.stMegaFile);
                                return;

                            // During a running scan the user is asked first. On Yes the backup is
                            // chained to OnProgressCompleteEvent, the cancel is reported to
                            // telemetry, and the scan is cancelled. On No the command returns and
                            // the notice stays. When idle, the backup starts at once.
                            case NotificationActionType.ntBackup:
                                if (Scanner.shared.isBusy)
                                {
                                    if (Utils.ShowInterruptMessage(Resources.Strings.Default_aspx.msg3395) == MessageBoxResult.Yes)
                                    {
                                        homeActionAlertShowed = true;
                                        OnProgressCompleteEvent += StartBackupAfterScanComplete;
                                        Telemetry.setScanCancledByUserForBackup();
                                        UserCancelProcess = true;

                                        Scanner.shared.cancelScan();
                                        StartStopButtonEnable = false;
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                                else
                                {
                                    StartBackupAfterScanComplete(DisksEnumerator.shared.selected, new EventArgs());
                                }
                                break;
                            case NotificationActionType.ntSmartProblem:
                                Utils.OpenUrl(Resources.Strings.Default_aspx.msg3234);
                                break;

                            // The scan is stopped with an error only when CanRestartOrResume
                            // holds. In the missing-video variant the scan was already stopped
                            // when the notice was created, and the button only closes it.
                            case NotificationActionType.ntGprMemoryLimitExceeded:
                                {
                                    if (CanRestartOrResume)
                                    {
                                        canPaused = false;
                                        ScanStoppedWithError("Memory limit exceeded");
                                    }
                                }
                                break;

                            case NotificationActionType.ntGprSkippingWrongFiles:
                                {
                                    // The null-forgiving access relies on this entry being created
                                    // only when a GPR scanner exists.
                                    Scanner.shared.gprScanner!.SkipWrongFilesReconstruction = true;
                                    Logger.Info("apply 'Skipping Wrong Files Reconstruction'");
                                }
                                break;

                            // The main button runs the home command from the main command set.
                            case NotificationActionType.ntBitlockerPartitionsFound:
                                Global.Instance.MainCommand.Execute(Commands.MainCommands.cmdHome);
                                break;
                        }

                        // Closes the entry by type after the switch. The null check guards against
                        // the selection having been cleared by the action above.
                        if (SelectedScanNotification is not null)
                        {
                            CloseScanInformer(SelectedScanNotification.NotificationType);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Also rebuilt on every get and always executable. The second button mostly records that a
        /// condition was dismissed, either on the view model or on the GPR scanner. For the
        /// memory-limit notice it resumes the scan instead. The entry is closed afterwards.
        /// </summary>
        public ICommand ScanNotificationSecondCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = parameter => {
                        var notificationType = SelectedScanNotification.NotificationType;
                        switch (notificationType)
                        {
                            case NotificationActionType.ntBackup:
                                IgnoredBadBlocks = true;
                                break;
                            case NotificationActionType.ntSmartProblem:
                                IgnoredOverheating = true;
                                break;
                            case NotificationActionType.ntGprCameraType:
                                {
                                    GprScanner? gprScanner = Scanner.shared.gprScanner;
                                    if (gprScanner is not null)
                                    {
                                        gprScanner.IgnoreFoundCameraTypes = true;
                                    }
                                }
                                break;
                            case NotificationActionType.ntGprCameraTypeUnknown:
                                break;
                            case NotificationActionType.ntGprLowVirtualMemory:
                                {
                                    GprScanner? gprScanner = Scanner.shared.gprScanner;
                                    if (gprScanner is not null)
                                    {
                                        gprScanner.IgnoreLowVirtualMemory = true;
                                    }
                                }
                                break;
                            // For the memory-limit notice this is the continue button, so the
                            // paused scan is resumed.
                            case NotificationActionType.ntGprMemoryLimitExceeded:
                                {
                                    ResumeScan();
                                }
                                break;

                            case NotificationActionType.ntGprSkippingWrongFiles:
                                {
                                    Logger.Info("ignore 'Skipping Wrong Files Reconstruction'");
                                }
                                break;
                        }

                        if (SelectedScanNotification is not null)
                        {
                            CloseScanInformer(SelectedScanNotification.NotificationType);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Removes the entry of type t, if one is listed. The panel is hidden when the list becomes
        /// empty. When entries remain but nothing is selected, the first entry is selected. The
        /// header is updated in every case.
        /// </summary>
        private void CloseScanInformer(NotificationActionType t)
        {
            var i = FindNotification(t);
            if (i is not null)
            {
                ScanNotificationInfoList.Remove(i);
            }

            if (ScanNotificationInfoList.Count() == 0)
            {
                ScanNotificationVisible = false;
            }
            else if( SelectedScanNotification is null)
            {
                SelectedScanNotification = ScanNotificationInfoList[0];
            }

            ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
        }

        /// <summary>
        /// Confirms a whole-disk scan and starts it. It returns false on a No answer, when offline,
        /// or when no wrapper exists for the selected disk. It returns true once the scan has been
        /// started or handed to the session-save callback.
        /// </summary>
        bool ScanEntireDisk()
        {
            CustomMessageBoxWindow messageBoxWindow = new CustomMessageBoxWindow(Resources.Strings.Default_aspx.msg3248, Resources.Strings.Default_aspx.msg3247, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, true)
            {
                YesButtonText = Resources.Strings.Default_aspx.msgyes,
                NoButtonText = Resources.Strings.Default_aspx.msgno,
            };

            // The global overlay dims the window only while the confirmation box is open.
            Global.Instance.OverlayVisible = true;
            messageBoxWindow.ShowDialog();
            Global.Instance.OverlayVisible = false;

            if (messageBoxWindow.Result != MessageBoxResult.Yes)
            {
                return false;
            }
            if (IsOffline)
            {
                return false;
            }

            ScanObject so = new ScanObject();
            so.Item = DiskInfoWrapper.Get(DisksEnumerator.shared.selected.disk, false);
            if (so.Item is null)
            {
                return false;
            }
            // The scan object carries the ntScanDisk action and the stScanEntireDisk type for
            // StartAction. GPRProperties is cleared so GPR camera settings from the last scan are
            // not carried over.
            so.ActionType = NotificationActionType.ntScanDisk;
            so.Args = ScanType.stScanEntireDisk;

            GPRProperties = null;

            // When the session needs saving and no save is already running, the session is saved
            // first under an indeterminate progress window. The progress window is closed, the
            // session reset and the scan started only in the completion callback.
            if (SessionManager.shared.saveRequired && !Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Save))
            {

                ProgressCaption = Resources.Strings.Default_aspx.msg0453;
                OverlayVisible = true;
                WindowProgressVisible = true;
                WindowProgressIsIndeterminate = true;

                SessionManager.shared.saveSession(SaveSessionPath, (progress) => {
                    return true;
                }, (complete) =>
                {
                    Global.Instance.CloseProgressWindow();
                    ResetSession();
                    ScanEntireDisk(so);
                });
            }
            else
            {
                // With nothing to save, the session is reset and the scan starts at once, in the
                // same order as in the callback.
                ResetSession();
                ScanEntireDisk(so);
            }
            return true;
        }

        /// <summary>
        /// Starts the prepared whole-disk scan. It hides the preview tip and closes the global
        /// notification, then reinitialises the model before handing the scan object to StartAction
        /// with fresh HandledEventArgs.
        /// </summary>
        private void ScanEntireDisk(Object so)
        {
            ShowPreviewTip(false);
            Global.Instance.CloseNotification();
            InitModelWithScanObject();
            StartAction(so, new HandledEventArgs());
        }
    }
}
