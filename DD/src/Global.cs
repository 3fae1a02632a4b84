using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;
using DD.classes;
using DD.classes.Cleanup;
using DD.Commands;
using DD.UserControls;
using DD.ViewModels;
using NortaRo;

namespace DD
{
    /// <summary>
    /// The application's shared state: the main window and its command router, the disks, the
    /// running processes, the floating notifications, and the progress shown in the window, the
    /// overlay and the taskbar.
    /// </summary>
    public class Global : INotifyPropertyChanged
    {
        private static readonly Global instance = new Global();
        public static Global Instance => instance;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private Global()
        {
            // A copy that runs without being installed keeps a "portable" marker beside DD.exe.
            try
            {
                IsPortable = File.Exists(Path.Combine(AppContext.BaseDirectory, "portable"));
            }
            catch (Exception)
            {
                IsPortable = false;
            }
        }

        #region Application objects

        /// <summary>The main window (DDWindow).</summary>
        public Window MainWindow => Application.Current?.MainWindow;

        private DDWindowCommand mainCommand;
        /// <summary>Runs MainCommands and MainMenuCommands; the toolbar, menus and notifications bind to it.</summary>
        public DDWindowCommand MainCommand
        {
            get => mainCommand;
            set { mainCommand = value; OnPropertyChanged(); }
        }

        public MainViewModel MainModel { get; set; }
        public HomeViewModel HomeModel { get; set; }

        /// <summary>The wrappers of every disk the enumerator has reported.</summary>
        public List<DiskInfoWrapper> DisksList { get; } = new List<DiskInfoWrapper>();

        private bool isDiskEnumProcess;
        /// <summary>True while the disk enumerator is scanning for disks.</summary>
        public bool IsDiskEnumProcess
        {
            get => isDiskEnumProcess;
            set { isDiskEnumProcess = value; OnPropertyChanged(); }
        }

        /// <summary>True for a copy run without installation: no protection, mounting or updates.</summary>
        public bool IsPortable { get; }

        /// <summary>The cleanup scan of the Clean Up screens.</summary>
        public CleanupScanner CleanupScanner { get; set; }

        /// <summary>Cancels the size calculation of the Clean Up scan; null when none runs.</summary>
        public CancellationTokenSource CalcSizeCancelToken { get; set; }

        /// <summary>Rebuild the results tree ignoring the folder structure of damaged volumes.</summary>
        public bool UseAdaptiveIgnoreStructure
        {
            get => RegistryHelper.GetIntValue("AdaptiveIgnoreDirStructure", 1) == 1;
            set => RegistryHelper.SaveIntValue(value ? 1 : 0, "AdaptiveIgnoreDirStructure");
        }

        /// <summary>The command to run once the running operation has stopped (quit, home...).</summary>
        public MainCommands FinalizationCommand { get; set; } = MainCommands.cmdEmpty;

        /// <summary>The one open log window.</summary>
        public Window LogWindow { get; set; }

        public void LogWindow_Closed(object sender, EventArgs e)
        {
            if (ReferenceEquals(sender, LogWindow))
                LogWindow = null;
        }

        #endregion

        #region Processes

        private ProcessActivity aciveProcesses = ProcessActivity.None;
        /// <summary>The operations that run now.</summary>
        public ProcessActivity AciveProcesses
        {
            get => aciveProcesses;
            set { aciveProcesses = value; OnPropertyChanged(); }
        }

        public void RemoveAciveProcess(ProcessActivity process)
        {
            AciveProcesses &= ~process;
        }

        /// <summary>
        /// Marks an operation as ended. When nothing else runs and a command waits for the end
        /// (quit after a stopped scan, home after a saved session), that command runs next, once
        /// the caller has finished (callers still read FinalizationCommand after this).
        /// </summary>
        public void CompleteProcess(ProcessActivity process)
        {
            RemoveAciveProcess(process);
            if (AciveProcesses != ProcessActivity.None)
                return;
            var cmd = FinalizationCommand;
            if (cmd == MainCommands.cmdEmpty || cmd == MainCommands.cmdNone || cmd == MainCommands.None)
                return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                // Run only if nobody ran or replaced it meanwhile.
                if (FinalizationCommand != cmd)
                    return;
                FinalizationCommand = MainCommands.cmdEmpty;
                MainCommand?.Execute(cmd);
            }));
        }

        #endregion

        #region Progress

        private bool overlayVisible;
        private bool progressBarVisible;
        private bool progressBarIsIndeterminate;
        private string progressCaption;
        private double progressValue;
        private bool windowProgressVisible;
        private bool windowProgressIsIndeterminate;
        private TaskbarItemProgressState progressState = TaskbarItemProgressState.None;

        /// <summary>Dims the window while a modal dialog is open.</summary>
        public bool OverlayVisible
        {
            get => overlayVisible;
            set { overlayVisible = value; OnPropertyChanged(); }
        }

        public bool ProgressBarVisible
        {
            get => progressBarVisible;
            set { progressBarVisible = value; OnPropertyChanged(); UpdateTaskbar(); }
        }

        public bool ProgressBarIsIndeterminate
        {
            get => progressBarIsIndeterminate;
            set { progressBarIsIndeterminate = value; OnPropertyChanged(); UpdateTaskbar(); }
        }

        public string ProgressCaption
        {
            get => progressCaption;
            set { progressCaption = value; OnPropertyChanged(); }
        }

        /// <summary>Progress of the running operation, 0 to 1.</summary>
        public double ProgressValue
        {
            get => progressValue;
            set { progressValue = value; OnPropertyChanged(); UpdateTaskbar(); }
        }

        /// <summary>The progress shown over the whole window (loading a session, updating the list).</summary>
        public bool WindowProgressVisible
        {
            get => windowProgressVisible;
            set { windowProgressVisible = value; OnPropertyChanged(); }
        }

        public bool WindowProgressIsIndeterminate
        {
            get => windowProgressIsIndeterminate;
            set { windowProgressIsIndeterminate = value; OnPropertyChanged(); }
        }

        private double windowProgressValue;
        public double WindowProgressValue
        {
            get => windowProgressValue;
            set { windowProgressValue = value; OnPropertyChanged(); }
        }

        /// <summary>The taskbar button's progress state.</summary>
        public TaskbarItemProgressState ProgressState
        {
            get => progressState;
            set { progressState = value; OnPropertyChanged(); UpdateTaskbar(); }
        }

        private static double Fraction(NortaRo.Range range)
        {
            if (range == null || range.length == 0)
                return 0;
            return Math.Min(1.0, Math.Max(0.0, (double)range.location / range.length));
        }

        /// <summary>Shows a range's progress (done = location of length) in the toolbar bar.</summary>
        public void SetProgressValue(NortaRo.Range range)
        {
            double value = Fraction(range);
            Utils.ExecuteActionInMainThread(() =>
            {
                ProgressBarVisible = true;
                ProgressBarIsIndeterminate = false;
                ProgressValue = value;
            });
        }

        public void SetWindowProgressValue(NortaRo.Range range)
        {
            SetWindowProgressValue(Fraction(range));
        }

        /// <summary>Shows a progress over the window (0 to 1).</summary>
        public void SetWindowProgressValue(double value)
        {
            Utils.ExecuteActionInMainThread(() =>
            {
                OverlayVisible = true;
                WindowProgressVisible = true;
                WindowProgressIsIndeterminate = false;
                WindowProgressValue = value;
            });
        }

        /// <summary>Hides the progress over the window.</summary>
        public void CloseProgressWindow()
        {
            Utils.ExecuteActionInMainThread(() =>
            {
                WindowProgressVisible = false;
                WindowProgressIsIndeterminate = false;
                WindowProgressValue = 0;
                OverlayVisible = false;
            });
        }

        /// <summary>Hides the toolbar progress and clears the taskbar's.</summary>
        public void ResetProgress()
        {
            Utils.ExecuteActionInMainThread(() =>
            {
                ProgressValue = 0;
                ProgressBarIsIndeterminate = false;
                ProgressBarVisible = false;
                ProgressCaption = string.Empty;
                ProgressState = TaskbarItemProgressState.None;
            });
        }

        private void UpdateTaskbar()
        {
            var taskbar = MainWindow?.TaskbarItemInfo;
            if (taskbar == null)
                return;
            if (!progressBarVisible)
            {
                taskbar.ProgressState = progressState == TaskbarItemProgressState.Paused || progressState == TaskbarItemProgressState.Error
                    ? progressState : TaskbarItemProgressState.None;
            }
            else
            {
                taskbar.ProgressState = progressBarIsIndeterminate ? TaskbarItemProgressState.Indeterminate
                    : (progressState == TaskbarItemProgressState.None ? TaskbarItemProgressState.Normal : progressState);
            }
            taskbar.ProgressValue = progressValue;
        }

        #endregion

        #region Notifications

        /// <summary>The floating notifications that the main view shows, newest last.</summary>
        public ObservableCollection<ucFloatingNotification> NotificationsSource { get; } = new ObservableCollection<ucFloatingNotification>();

        private bool notificationVisible;
        public bool NotificationVisible
        {
            get => notificationVisible;
            set { notificationVisible = value; OnPropertyChanged(); }
        }

        private Thickness notificationsOffset;
        /// <summary>Where the notifications stand in the main view (the results view moves them).</summary>
        public Thickness NotificationsOffset
        {
            get => notificationsOffset;
            set { notificationsOffset = value; OnPropertyChanged(); }
        }

        /// <summary>The "scan complete" notification of the results.</summary>
        public ucFloatingNotification CompleteNotification { get; set; }

        /// <summary>The notification that asks to share anonymous statistics (first run).</summary>
        public ucFloatingNotification AppstatNotification { get; set; }

        /// <summary>Makes a notification without showing it.</summary>
        public ucFloatingNotification CreateNotification(string title, string description, string buttonTitle, ImageSource image, NotificationActionType type)
        {
            return new ucFloatingNotification
            {
                NotificationTitle = title,
                NotificationDescription = description,
                NotificationButtonTitle = buttonTitle,
                NotificationImage = image,
                NotificationType = type,
                NotificationTitleVisible = !string.IsNullOrEmpty(title)
            };
        }

        /// <summary>Makes a notification and shows it.</summary>
        public ucFloatingNotification ShowNotification(string title, string description, string buttonTitle, ImageSource image, NotificationActionType type)
        {
            var notification = CreateNotification(title, description, buttonTitle, image, type);
            ShowNotification(notification);
            return notification;
        }

        /// <summary>Shows a notification; one of the same type that is showing is replaced.</summary>
        public void ShowNotification(object notification)
        {
            if (notification is not ucFloatingNotification n)
                return;
            Utils.ExecuteActionInMainThread(() =>
            {
                if (!NotificationsSource.Contains(n))
                {
                    var same = NotificationsSource.FirstOrDefault(x => x.NotificationType == n.NotificationType);
                    if (same != null)
                        NotificationsSource.Remove(same);
                    NotificationsSource.Add(n);
                }
                NotificationVisible = true;
            });
        }

        /// <summary>The shown notification of that type, or null.</summary>
        public ucFloatingNotification FindNoification(NotificationActionType type)
        {
            return NotificationsSource.FirstOrDefault(x => x.NotificationType == type);
        }

        /// <summary>Removes one notification.</summary>
        public void CloseNotification(object notification)
        {
            if (notification is not ucFloatingNotification n)
                return;
            Utils.ExecuteActionInMainThread(() =>
            {
                NotificationsSource.Remove(n);
                if (ReferenceEquals(n, AppstatNotification))
                    AppstatNotification = null;
                if (ReferenceEquals(n, CompleteNotification))
                    CompleteNotification = null;
                NotificationVisible = NotificationsSource.Count > 0;
            });
        }

        /// <summary>Removes every notification.</summary>
        public void CloseNotification()
        {
            Utils.ExecuteActionInMainThread(() =>
            {
                NotificationsSource.Clear();
                NotificationVisible = false;
            });
        }

        /// <summary>A tray balloon (scan or recovery finished while the window is in the background).</summary>
        public void ShowToastNotification(string title, string text = "")
        {
            (Application.Current as App)?.notifyHelper?.ShowInfoNotification(title, text);
        }

        #endregion
    }
}
