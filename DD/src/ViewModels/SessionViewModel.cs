/*
 * Backs a screen that lists recently used scan sessions and shows details of the selected one. A
 * session arrives through a constructor argument (a SessionInfo, a path string or a ScanObject),
 * through the open-file dialog, or by picking it from the list. Paths already in
 * RecentSessionsSource are only selected. A new ".ddscan" file is registered through SessionHelper
 * and the list is reloaded. A ".ddwscan" file is loaded asynchronously by SessionManager.shared
 * and then reopened under the file name it was saved to. The SelectedSession setter decides which
 * panel is shown and whether the disk counts as offline, and disk add, change and remove events
 * keep the offline panel current. Continuing or loading a session hands off to a new
 * StorageResultViewModel.
 */
namespace DD.ViewModels
{
    using AT.MIN;
    using DD.classes;
    using DD.Resources;
    using Strings = DD.Resources.Strings;
    using NortaRo;
    using Range = NortaRo.Range;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;

    public class SessionViewModel : BaseViewModel
    {
        /// <summary>
        /// Storage for the recent-session list, read and written only through GetValue and SetValue
        /// in the RecentSessionsSource property.
        /// </summary>
        public static DependencyProperty RecentSessionsSourceProperty =
            DependencyProperty.Register("RecentSessionsSource", typeof(List<SessionInfo>), typeof(StorageStartViewModel));

        string notSelectedSessionCaption;

        string notSelectedSessionDescription;

        bool offlinePanelVisible;

        bool sessionDetailsVisible;

        bool emptyPanelVisible;

        bool notSelectedPanelVisible;

        bool openButtonVisible;

        bool attemptMountButtonVisible;

        bool attemptMountButtonEnable;

        /// <summary>
        /// Overwritten on every read of SessionDateValue, so it only keeps the result of the last
        /// read.
        /// </summary>
        DateTime sessionDateValue;

        SessionInfo _selectedSession;

        /// <summary>
        /// The list is loaded before the selection is cleared because the SelectedSession setter
        /// counts its entries. With no entries, ReloadRecentSessions has already shown the empty
        /// panel with the open button, and the setter leaves that panel as it is.
        /// </summary>
        public SessionViewModel()
        {
            BackButtonEnable = false;
            ReloadRecentSessions();
            SelectedSession = null;
        }

        /// <summary>
        /// InitSession searches RecentSessionsSource, so the list must be reloaded before it runs.
        /// </summary>
        public SessionViewModel(object obj)
        {
            BackButtonEnable = false;
            ReloadRecentSessions();
            InitSession(obj);
        }

        /// <summary>
        /// A null argument, or an argument that is neither a SessionInfo nor a string, changes
        /// nothing.
        /// </summary>
        public void InitSession(object obj)
        {
            if (obj == null) return;

            //////////////////////////////////////////
            /// аргумент объект класса SessionInfo ///
            //////////////////////////////////////////

            if (obj is SessionInfo s)
            {
                // SessionFile must be set first because the parameterless LoadSessionInfo reads
                // statistics for that path. If they cannot be read, the passed entry's own fields
                // fill the panel instead, and that overload also selects the entry.
                SessionFile = s.SessionFile;
                if (!LoadSessionInfo())
                {
                    LoadSessionInfo(s);
                }
                return;
            }

            //////////////////////////////
            /// аргумент строка с путем //
            //////////////////////////////

            if (obj is string openPath)
            {
                // The first entry whose session file or autosave file equals the path exactly is
                // selected, and the method stops there.
                foreach (var item in RecentSessionsSource)
                {
                    if (item.SessionFile == openPath || item.AutoSaveFile == openPath)
                    {
                        SelectedSession = item;
                        return;
                    }
                }

                // An unlisted path is opened only if the file exists. A missing path is ignored
                // without any message.
                if (File.Exists(openPath))
                {
                    OpenSessionfile(openPath);
                }

                return;
            }

        }

        /// <summary>
        /// The result of LoadSessionInfo is not checked. When SessionContinue is set, the results
        /// view opens at once for the same SessionFile.
        /// </summary>
        public SessionViewModel(ScanObject so)
        {
            ReloadRecentSessions();

            SessionFile = so.SessionFile;
            
            LoadSessionInfo();
            if (so.SessionContinue) 
            {
                ContinueSession();
            }
        }

        /// <summary>
        /// Подключение образа диска
        /// </summary>
        public void AttemptMountButtonAction()
        {
            // The button is disabled before the image is attached so it cannot be pressed twice.
            // SelectedSession must be non-null, and the setter enables this button only when
            // DeviceImagePath names an existing file.
            AttemptMountButtonEnable = false;

            Utils.AttachImage(SelectedSession.DeviceImagePath);
        }

        /// <summary>
        /// Обновление информации для плашки 
        /// </summary>
        public void LoadSessionInfo(SessionInfo si)
        {
            // Fills the session panel from an in-memory SessionInfo rather than the session file.
            // Both caption and disk type take DiskName.
            SessionPanelVisible = true;
            ProgressPanelVisible = false;
            MountButtonVisible = OfflinePanelVisible = false;
            ContinueButtonEnabled = true;

            SessionCaption = si.DiskName;
            SessionDiskType = si.DiskName;
            SessionDriveIcon = ImageExtension.ImageSourceFromBitmap(Properties.Resources.imageres_351);
            ScanType scanType = si.ScanType;

            // The first localized format receives the child count and a readable size string. The
            // second receives the lost-partition count already converted to text.
            SessionFilesCount = Tools.sprintf(Localizer.LocalizeString("msg2725"), (ulong)si.ChildrenCount, si.Size.StringFromSize(true));
            SessionLostPartitionCount = Tools.sprintf(Localizer.LocalizeString("msg2813"), ((ulong)si.LostPartitionCount).ToString());

            SessionState = scanType.ScanTypeToString();

            // A completed scan wraps the scan-type text inside another localized format, so the
            // state reads as that type marked complete.
            if (si.ScanComplete)
            {
                SessionState = Tools.sprintf(Localizer.LocalizeString("msg2642"), SessionState);
            }

            // Selecting last lets the setter show the details panel and check whether the disk is
            // online, after the panel text is in place.
            SelectedSession = si;
        }

        /// <summary>
        /// Обновление информации из файла сессии
        /// </summary>
        private bool LoadSessionInfo()
        {
            // A null result means no statistics exist for SessionFile. Returning false lets
            // InitSession fall back to the SessionInfo it was given.
            var stat = SessionManager.shared.statForSession(SessionFile);

            if (null == stat)
            {
                return false;
            }

            SessionPanelVisible = true;
            ProgressPanelVisible = false;
            MountButtonVisible = OfflinePanelVisible = false;
            ContinueButtonEnabled = true;

            SessionCaption = stat.Get("diskName").ToString();
            SessionDiskType = stat.Get("diskName").ToString();
            SessionDriveIcon = ImageExtension.ImageSourceFromBitmap(Properties.Resources.imageres_351);
            // The statistics are property-list values. Each cast to NSNumber expects the key to
            // hold a number, and the numbers are then converted to ulong, int or bool.
            var size = (Claunia.PropertyList.NSNumber)stat.Get("size");
            var files = (Claunia.PropertyList.NSNumber)stat.Get("files");
            var lostPartition = (Claunia.PropertyList.NSNumber)stat.Get("lost");
            var scanType = (Claunia.PropertyList.NSNumber)stat.Get("scanType");
            var completed = (Claunia.PropertyList.NSNumber)stat.Get("completed");
            var diskType = (Claunia.PropertyList.NSNumber)stat.Get("diskType");

            // The stored scan type is a number and must pass through int before it can be cast to
            // the ScanType enum.
            ScanType type = (ScanType)(int)scanType;

            SessionFilesCount = Tools.sprintf(Localizer.LocalizeString("msg2725"), (ulong)files, ((ulong)size).StringFromSize(true));
            SessionLostPartitionCount = Tools.sprintf(Localizer.LocalizeString("msg2813"), ((ulong)lostPartition).ToString());
            SessionState = type.ScanTypeToString();
            
            if ((bool)completed == true)
            {
                SessionState = Tools.sprintf(Localizer.LocalizeString("msg2642"), SessionState);
            }

            // Unlike the SessionInfo overload, this one does not change SelectedSession.
            return true;
        }

        /// <summary>
        /// Продолжение сессии
        /// </summary>
        public void ContinueSession()
        {
            // The continue button is disabled and an indeterminate progress overlay is shown
            // before the results view is created and shown.
            ContinueButtonEnabled = false;
            OverlayVisible = true;
            WindowProgressVisible = true;
            WindowProgressIsIndeterminate = true;
            ProgressCaption = Strings.Default_aspx.msg0454;
            // The results screen loads the session and shows its files (as LoadSessionAction
            // does for a listed session).
            var vm = new StorageResultViewModel();
            Global.Instance.MainCommand.ShowResultsWithView(vm);
            // The listed entry brings the disk's name and scan type (an offline session shows them).
            if (SelectedSession != null && SelectedSession.SessionFile == SessionFile)
                vm.ContinueSession(SelectedSession);
            else
                vm.ContinueSession(SessionFile);
        }

        /// <summary>
        /// Прогресс чтения файла сессии
        /// </summary>
        private bool LoadProgress(Range range)
        {
            // Forwards each progress range to the window progress bar. It returns true on every
            // report, like the inline progress callback in OpenSessionfile.
            Global.Instance.SetWindowProgressValue(range);
            return true; 
        }

        /// <summary>
        /// Чтение файла сессии завершено
        /// </summary>
        private void LoadComplete(string error)
        {
            // Progress is reset whether or not loading failed.
            Global.Instance.ResetProgress();

            // On failure the side menu and content are enabled again, the error is logged, and a
            // fixed localized message is shown instead of the error text.
            if (null != error) 
            {
                SideMenuEnable = true;
                ContentEnable = true;

                Logger.Info(error);

                var cmb = new CustomMessageBoxWindow(Strings.Default_aspx.msg0576, Strings.Default_aspx.msg0575, MessageBoxButton.OK, MessageBoxImage.Error)
                {
                    OkButtonText = Strings.Default_aspx.msgok
                };

                // ShowDialog blocks until the box closes, so the overlay covers the window exactly
                // while the dialog is open.
                Global.Instance.OverlayVisible = true;
                cmb.ShowDialog();
                Global.Instance.OverlayVisible = false;
                return;
            }

            // On success the loaded session's partition becomes the selected disk, a preview is
            // mounted, and then the file list is refreshed, in that order. Without a partition,
            // the controls are only enabled again.
            var disk = SessionManager.shared.partitionForLoadedSession();

            if (null != disk) 
            {
                DisksEnumerator.shared.selected = disk;
                Mounter.shared.mountPreview();
                UpdateFileListAndShow();
            }
            else
            {
                SideMenuEnable = true;
                ContentEnable = true;
            }
        }

        /// <summary>
        /// Обновление списка файлов
        /// </summary>
        private void UpdateFileListAndShow()
        {
            // The work is queued on the UI dispatcher at normal priority, so it runs after the
            // current handler returns. The controls are enabled again in updateFiles' completion
            // callback, whether or not an error is reported, and an error is only logged.
            Action act = new(() =>
            {
                ProgressBarVisible = true;

                SessionManager.shared.updateFiles(LoadProgress, (err) =>
                {
                    Global.Instance.ResetProgress();

                    SideMenuEnable = true;
                    ContentEnable = true;

                    if (null != err)
                    {
                        Logger.Info("Load Session Update file list error: {0}", err);
                    }

                });
            });

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, act);
        }

        /// <summary>
        /// Проверка на наличие уже открытых файлов
        /// </summary>
        private string CheckForLoadedFile(string file)
        {
            // The path must match an entry's SessionFile exactly, as an ordinal string comparison.
            // The uid of the first match is returned, or null if nothing matches.
            var s = RecentSessionsSource.Find(x => x.SessionFile == file);

            if (null != s)
            {
                return s.uid;
            }

            return null;
        }

        /// <summary>
        /// Открытие файла сессии
        /// </summary>
        public void OpenSessionfile(string file)
        {
            // A file that is already listed is only selected, so the same file is never registered
            // twice.
            var loaded = CheckForLoadedFile(file);

            if (!string.IsNullOrEmpty(loaded)) 
            {
                findAndSelect(loaded);
                return;
            }

            // SessionFile is changed even when the extension matches neither branch. In that case
            // nothing else happens.
            SessionFile = file;

            // The extension is lowercased, so ".DDSCAN" also matches. A null uid means the file
            // could not be read as a session, and an error box is shown.
            if (Path.GetExtension(SessionFile).ToLower() == ".ddscan")
            {
                var sessionInfo = new SessionInfo(SessionFile);
                var uid = sessionInfo.uid;

                if (null == uid)
                {
                    var cmb = new CustomMessageBoxWindow(Strings.Default_aspx.msg0575, Strings.Default_aspx.msgerror, MessageBoxButton.OK, MessageBoxImage.Error)
                    {
                        OkButtonText = Strings.Default_aspx.msgok
                    };

                    Global.Instance.OverlayVisible = true;
                    cmb.ShowDialog();
                    Global.Instance.OverlayVisible = false;

                    return;
                }

                // The entry is saved first and the list reloaded, so findAndSelect can find it by
                // uid in the new list.
                SessionHelper.SaveSession(sessionInfo);
                ReloadRecentSessions();
                findAndSelect(uid);
            }

            // The two extension tests are independent, and a path matches at most one of them.
            if (Path.GetExtension(SessionFile).ToLower() == ".ddwscan")
            {
                Logger.Info("load old session");

                ProgressCaption = Strings.Default_aspx.msg0454;
                OverlayVisible = true;
                WindowProgressVisible = true;
                WindowProgressIsIndeterminate = true;
                // A null completion string means the load succeeded. Any other string is logged,
                // the progress window is closed, and the string is shown as the message of an
                // error box.
                SessionManager.shared.loadSession(SessionFile, (Range progress) => 
                {
                    Global.Instance.SetWindowProgressValue(progress);
                    return true;
                },
                (string complete) => 
                {
                    if (null == complete)
                    {
                        CompleteLoadingOldSession();
                        return;
                    }

                    Logger.Info(complete);
                    Global.Instance.CloseProgressWindow();

                    var cmb = new CustomMessageBoxWindow(complete, Strings.Default_aspx.msg0575, MessageBoxButton.OK, MessageBoxImage.Error)
                    {
                        OkButtonText = Strings.Default_aspx.msgok
                    };

                    Global.Instance.OverlayVisible = true;
                    cmb.ShowDialog();
                    Global.Instance.OverlayVisible = false;
                });
            }
        }

        /// <summary>
        /// Заполнение информации со старой сессии
        /// </summary>
        private void CompleteLoadingOldSession()
        {
            // After an old-format load, the path to reopen is chosen in this order: the
            // partition's autosave file name if there is one, replaced by SessionManager's current
            // save file name when that is set. The chosen path then goes through OpenSessionfile
            // again, so a listed path is only selected and a ".ddscan" path is registered and
            // selected.
            Global.Instance.CloseProgressWindow();

            var d = SessionManager.shared.partitionForLoadedSession();
            if (null != d && null != d.autosavedScanFileName)
            {
                SessionFile = d.autosavedScanFileName;
            }
            if (null != SessionManager.shared.currentSaveFilename)
            {
                SessionFile = SessionManager.shared.currentSaveFilename;
            }

            OpenSessionfile(SessionFile);
        }

        /// <summary>
        /// Поиск выбранного пути и установка выбранного занчечния
        /// </summary>
        private void findAndSelect(string uid)
        {
            // The first entry with this uid is selected. With no match, the current selection
            // stays.
            var ui = RecentSessionsSource.Find(x => x.uid == uid);

            if (null != ui)
            {
                SelectedSession = ui;
            }
        }

        #region BaseViewModel
        /// <summary>
        /// Does nothing for this view.
        /// </summary>
        public override void ReloadSmartInfoAction(object sender, HandledEventArgs args)
        {
        }

        /// <summary>
        /// After the base handling, every shared toolbar button is hidden and disabled so none of
        /// them stays visible on the next view.
        /// </summary>
        public override void WillClosingView()
        {
            base.WillClosingView();

            HomeButtonVisible = HomeButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = false;
            MainButtonVisible = MainButtonEnable = false;
            StartStopButtonEnable = StartStopButtonVisible = false;
            SaveButtonVisible = SaveButtonEnable = false;
            SecondaryButtonVisible = SecondaryButtonEnable = false;
        }

        /// <summary>
        /// Closes any open app-status notification, then shows only the help button and sets the
        /// window title.
        /// </summary>
        public override void UpdateNaviControls()
        {
            base.UpdateNaviControls();

            if (null != AppstatNotification)
            {
                Global.Instance.CloseNotification(AppstatNotification);
            }
            
            BackButtonEnable = false;
            HomeButtonVisible = HomeButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = true;
            SecondaryButtonVisible = SecondaryButtonVisible = false;
            Title = "Disk Drill";
        }

        /// <summary>
        /// SelectedSession must be non-null. If its session file has been deleted the action
        /// quietly does nothing, otherwise the results view opens with the listed entry.
        /// </summary>
        public override void LoadSessionAction(object sender, HandledEventArgs args)
        {
            base.LoadSessionAction(sender, args);

            if (!File.Exists(SelectedSession.SessionFile))
            {
                return;
            }

            var vm = new StorageResultViewModel();
            Global.Instance.MainCommand.ShowResultsWithView(vm);
            vm.ContinueSession(SelectedSession);
        }

        public override void OpenSessionAction(object sender, HandledEventArgs args)
        {
            base.OpenSessionAction(sender, args);

            // The localized format receives both the display text and the patterns, so the dialog
            // shows both session extensions under one filter.
            var op = new OpenFileDialog()
            {
                Filter = Tools.sprintf(Localizer.LocalizeString("msg2890"), " (*.ddscan,*.ddwscan)| *.ddscan;*.ddwscan")
            };

            if (op.ShowDialog() == true)
            {
                OpenSessionfile(op.FileName);
            }
        }

        /// <summary>
        /// An added disk is handled like a changed one: if it belongs to the selected session, the
        /// offline panel is hidden.
        /// </summary>
        public override void DiskAdded(DiskInfoWrapper diw)
        {
            DiskChanged(diw);
        }

        public override void DiskChanged(DiskInfoWrapper diw)
        {
            if (OfflinePanelVisible && IsSessionDevice(diw))
            {
                OfflinePanelVisible = false;
            }
        }

        /// <summary>
        /// The offline panel is shown only when the removed disk belongs to the selected session
        /// and the panel is not already visible.
        /// </summary>
        public override void DiskRemoved(DiskInfoWrapper diw)
        {
            if (!OfflinePanelVisible && IsSessionDevice(diw))
            {
                OfflinePanelVisible = true;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Path of the current session, written by InitSession, the ScanObject constructor,
        /// OpenSessionfile and CompleteLoadingOldSession.
        /// </summary>
        string SessionFile { get; set; }

        /// <summary>
        /// These plain auto-properties raise no OnPropertyChanged when assigned, unlike the backed
        /// properties further down.
        /// </summary>
        public string SessionCaption { get; set; }

        public string SessionFilesCount { get; set; }

        public string SessionLostPartitionCount { get; set; }
        
        public string SessionDiskType { get; set; }
        
        public string SessionState { get; set; }
        
        public ImageSource SessionDriveIcon { get; set; }
        
        public bool ProgressPanelVisible { get; set; }

        public bool SessionPanelVisible { get; set; }

        public bool MountButtonVisible { get; set; }

        public bool ContinueButtonEnabled { get; set; }

        public string NotSelectedSessionCaption
        {
            get
            {
                return notSelectedSessionCaption;
            }

            set
            {
                notSelectedSessionCaption = value;
                OnPropertyChanged("NotSelectedSessionCaption");
            }
        }

        public string NotSelectedSessionDescription
        {
            get
            {
                return notSelectedSessionDescription;
            }

            set
            {
                notSelectedSessionDescription = value;
                OnPropertyChanged("NotSelectedSessionDescription");
            }
        }

        public bool OfflinePanelVisible
        {
            get
            {
                return offlinePanelVisible;
            }

            set
            {
                offlinePanelVisible = value;
                OnPropertyChanged("OfflinePanelVisible");
            }
        }

        public bool SessionDetailsVisible
        {
            get
            {
                return sessionDetailsVisible;
            }

            set
            {
                sessionDetailsVisible = value;
                OnPropertyChanged("SessionDetailsVisible");
            }
        }

        public bool EmptyPanelVisible
        {
            get
            {
                return emptyPanelVisible;
            }

            set
            {
                emptyPanelVisible = value;
                OnPropertyChanged("EmptyPanelVisible");
            }
        }

        public bool NotSelectedPanelVisible
        {
            get
            {
                return notSelectedPanelVisible;
            }

            set
            {
                notSelectedPanelVisible = value;
                OnPropertyChanged("NotSelectedPanelVisible");
            }
        }

        public bool OpenButtonVisible
        {
            get
            {
                return openButtonVisible;
            }

            set
            {
                openButtonVisible = value;
                OnPropertyChanged("OpenButtonVisible");
            }
        }

        public bool AttemptMountButtonVisible
        {
            get
            {
                return attemptMountButtonVisible;
            }

            set
            {
                attemptMountButtonVisible = value;
                OnPropertyChanged("AttemptMountButtonVisible");
            }
        }

        public bool AttemptMountButtonEnable
        {
            get
            {
                return attemptMountButtonEnable;
            }

            set
            {
                attemptMountButtonEnable = value;
                OnPropertyChanged("AttemptMountButtonEnable");
            }
        }


        /// <summary>
        /// Computed on each read. The RecentSessionsSource setter raises change notification for
        /// it.
        /// </summary>
        public string SessionsCountString
        {
            get { return Tools.sprintf(Localizer.LocalizeString("msg3568"), RecentSessionsSource.Count); }
        }

        /// <summary>
        /// Reads the session file's last-write time on every access. Any exception, such as a null
        /// SessionFile, gives DateTime.MinValue.
        /// </summary>
        DateTime SessionDateValue
        {
            get
            {
                try
                {
                    sessionDateValue = File.GetLastWriteTime(SessionFile);
                    
                }
                catch (System.Runtime.CompilerServices.RuntimeWrappedException)
                {
                    sessionDateValue = DateTime.MinValue;
                }
                catch (Exception)
                {
                    sessionDateValue = DateTime.MinValue;
                }

                return sessionDateValue;
            }
        }

        /// <summary>
        /// Formats with the short date pattern "d". A formatting exception is logged and the fixed
        /// text "invalid date" is returned.
        /// </summary>
        string SessionDateString()
        {
            var dt = SessionDateValue;

            try
            {
                return dt.ToString("d");
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.Info(e.Message);
                return "invalid date";
            }
            catch (Exception e)
            {
                Logger.Info(e.Message);
                return "invalid date";
            }
        }

        /// <summary>
        /// Uses the short time pattern "t" and has no exception handling of its own.
        /// </summary>
        public string SessionTimeString()
        {
            return SessionDateValue.ToString("t");
        }

        /// <summary>
        /// The elapsed time is measured from the file's last write. For example, 45 minutes gives
        /// TotalHours 0.75 and the minutes format with 45. Five hours takes the hours branch with
        /// 5. After 3.5 days, TotalDays is greater than 1 and the days branch gets 3, because the
        /// cast to int truncates.
        /// </summary>
        public string DaysAgo()
        {
            var span = DateTime.Now - SessionDateValue;

            if (span.TotalDays <= 1 && span.TotalHours < 1)
            {
                return Tools.sprintf(Localizer.LocalizeString("msg2784"), ((int)span.TotalMinutes).ToString());
            }

            if (span.TotalDays <= 1 && span.TotalHours >= 1)
            {
                return Tools.sprintf(Localizer.LocalizeString("msg2783"), ((int)span.TotalHours).ToString());
            }

            if (span.TotalDays > 0)
            {
                return Tools.sprintf(Localizer.LocalizeString("msg2782"), ((int)span.TotalDays).ToString());
            }

            return "";
        }

        /// <summary>
        /// Replacing the list notifies bindings of both the list and the count text.
        /// </summary>
        public List<SessionInfo> RecentSessionsSource
        {
            get { return (List<SessionInfo>)GetValue(RecentSessionsSourceProperty); }
            set
            {
                SetValue(RecentSessionsSourceProperty, value);
                OnPropertyChanged("RecentSessionsSource");
                OnPropertyChanged("SessionsCountString");
            }
        }

        /// <summary>
        /// Each assignment first hides the offline panel, and then sets it again only for a session
        /// whose disk is not found.
        /// </summary>
        public SessionInfo SelectedSession
        {
            get
            {
                return _selectedSession;
            }

            set
            {
                _selectedSession = value;
                OfflinePanelVisible = false;

                OnPropertyChanged("SelectedSession");

                // A null selection with an empty list keeps the empty panel that
                // ReloadRecentSessions set up. With entries, a "not selected" panel is shown and
                // the open button is hidden.
                if (null == value)
                {
                    if (RecentSessionsSource.Count() == 0)
                    {
                        return;
                    }

                    SessionDetailsVisible = false;
                    EmptyPanelVisible = true;
                    OpenButtonVisible = false;
                    NotSelectedSessionCaption = Strings.Default_aspx.msg3088;
                    NotSelectedSessionDescription = Strings.Default_aspx.msg3513;

                    return;
                }

                SessionDetailsVisible = true;
                EmptyPanelVisible = false;
                 
                SessionCaption = _selectedSession.DiskName;

                // A disk UID that the enumerator cannot find marks the session offline. The mount
                // button is then enabled and shown only if the session's image file exists, and
                // hidden otherwise.
                if (null == DisksEnumerator.shared.getDiskByUID(SelectedSession.DiskUID))
                {
                    OfflinePanelVisible = true;

                    if (null != _selectedSession
                             && null != _selectedSession.DeviceImagePath
                             && _selectedSession.DeviceImagePath.Length > 0
                             && File.Exists(_selectedSession.DeviceImagePath))
                    {
                        AttemptMountButtonEnable = AttemptMountButtonVisible = true;
                    }
                    else
                    {
                        AttemptMountButtonVisible = false;
                    }
                }
                
            }
        }
        #endregion

        #region session

        /// <summary>
        /// Makes sure the list exists, then empties it in place and calls
        /// SessionHelper.ClearLastSessions.
        /// </summary>
        private void ClearRecentlySessions()
        {
            OfflinePanelVisible = false;
            
            if (RecentSessionsSource == null)
            {
                RecentSessionsSource = new List<SessionInfo>();
            }
            
            RecentSessionsSource.Clear();
            SessionHelper.ClearLastSessions();
        }

        /// <summary>
        /// Обновление данных о сессиях
        /// </summary>
        public void ReloadRecentSessions()
        {
            // The comparator takes its arguments as (y, x) and compares x to y, which reverses the
            // order, so a later SessionDate sorts ahead and the newest session comes first.
            ClearRecentlySessions();

            var sessionListNew = SessionHelper.LoadLastSessions();

            if (sessionListNew.Count > 0)
            {
                sessionListNew.Sort((y, x) => x.SessionDate().CompareTo(y.SessionDate()));
            }

            // The list is assigned through the setter so the list and count bindings are notified.
            // An empty list shows the empty panel with the open button and its own caption texts.
            RecentSessionsSource = sessionListNew;

            if (RecentSessionsSource.Count == 0)
            {
                SessionDetailsVisible = false;
                EmptyPanelVisible = true;
                OpenButtonVisible = true;
                NotSelectedSessionCaption = Strings.Default_aspx.msg3512;
                NotSelectedSessionDescription = Strings.Default_aspx.msg3514;
            }
        }

        /// <summary>
        /// Проверка ссылается ли сессия на устройство
        /// </summary>
        private bool IsSessionDevice(DiskInfoWrapper diw)
        {
            // Returns false when nothing is selected, when the session has no disk UID, or when
            // the disk has no dInfo. Otherwise a disk matches either by equal disk UID, or as a
            // mounted image whose device path equals the session's image path.
            if (null == SelectedSession 
                || string.IsNullOrEmpty(SelectedSession.DiskUID)
                || null == diw.dInfo)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(SelectedSession.DiskUID) 
                && diw.dInfo.diskUID == SelectedSession.DiskUID)
            {
                return true;
            }

            if (diw.GroupOrder == DiskTypeGroup.DTGMountedImages 
                && diw.dInfo.DevicePath == SelectedSession.DeviceImagePath)
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
