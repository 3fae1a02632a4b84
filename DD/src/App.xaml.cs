using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DD.classes;
using DD.Commands;
using DD.Resources.Strings;
using DD.Themes;
using Gu.Wpf.SingleInstance;
using H.NotifyIcon;
using NortaRo;

namespace DD
{
    /// <summary>
    /// The program. At start: one instance per user (a second start hands its file to the
    /// first), the language and the string resources, the theme, the activator, the licence
    /// agreement on first run, then the main window (DDWindow). It also keeps the free recovery
    /// allowance of a copy that is not activated.
    /// </summary>
    public partial class App : Application
    {
        private const string SingleInstanceName = "DD-{114}";
        /// <summary>What a copy that is not activated may recover, in bytes.</summary>
        private const ulong FreeRecoveryAllowance = 500UL * 1024 * 1024;
        private const string RestoredSizeValue = "RestoredSize";

        public App()
        {
            notifyHelper = new NotifyHelper();
        }

        /// <summary>The older main window; the present user interface does not open it.</summary>
        public MainWindow MainWnd { get; set; }

        /// <summary>Tray balloons.</summary>
        public NotifyHelper notifyHelper { get; }

        /// <summary>The wrappers of the disks found.</summary>
        public List<DiskInfoWrapper> DisksList => Global.Instance.DisksList;

        /// <summary>The disk enumerator is looking for disks.</summary>
        public bool IsRetrievingDisks => Global.Instance.IsDiskEnumProcess;

        /// <summary>
        /// The name of a partner build (from the assembly's "DDCustomName" metadata); empty for
        /// the program's own build.
        /// </summary>
        public static string GetDDCustomName()
        {
            var attribute = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "DDCustomName");
            return attribute?.Value ?? string.Empty;
        }

        public void OpenUrl(string url)
        {
            Utils.OpenUrl(url);
        }

        public void ChangeAppStatic()
        {
            Utils.ChangeAppStatic();
        }

        #region Start and end

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // A later start hands its command line to this one and ends.
            if (!SingleInstance.InitializeAsFirstInstance(SingleInstanceName, OnSecondInstance))
            {
                Shutdown();
                return;
            }

            ApplyLanguage();
            Localizer.LocalizeString = LocalizeString;
            RegistryHelper.FixDPI();
            try
            {
                RegistryHelper.UpdateRecycleBinString();
            }
            catch (Exception ex)
            {
                Logger.Info("UpdateRecycleBinString: {0}", ex.Message);
            }

            ThemesController.ApplyTheme();
            ActivationHelper.InitActivator();

            var files = SingleInstance.CommandLineArgs.Where(a => !a.StartsWith("-") && !a.StartsWith("/")).ToList();
            if (RegistryHelper.GetIntValue("UserAgreements", 0) == 0)
            {
                var welcome = new WelcomeWindow();
                // Declining ends the program (ucWelcomeFrame); agreeing continues to the main window.
                welcome.OnCloseEvent += (s, args) => ShowMainWindow(files);
                welcome.Show();
            }
            else
            {
                ShowMainWindow(files);
            }
        }

        private void ShowMainWindow(IList<string> files)
        {
            var window = new DDWindow();
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            OpenFiles(files);
        }

        /// <summary>Files from a command line: disk images are attached, sessions opened.</summary>
        private void OpenFiles(IEnumerable<string> files)
        {
            foreach (var file in files)
            {
                if (File.Exists(file))
                    Global.Instance.MainCommand?.Execute(MainCommands.cmdOpenFileOnStart, file);
            }
        }

        private void OnSecondInstance(IList<string> args)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var window = MainWindow;
                if (window != null)
                {
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                    window.Show();
                    window.Activate();
                }
                OpenFiles(args.Where(a => !a.StartsWith("-") && !a.StartsWith("/")));
            }));
        }

        /// <summary>The language chosen in the preferences (registry Language), else the system's.</summary>
        private static void ApplyLanguage()
        {
            string language = RegistryHelper.GetStringValue("Language", string.Empty);
            if (string.IsNullOrEmpty(language))
                return;
            try
            {
                var culture = new CultureInfo(language);
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
                Default_aspx.Culture = culture;
            }
            catch (CultureNotFoundException)
            {
                Logger.Info("Unknown language {0}", language);
            }
        }

        /// <summary>NortaRo's text lookup: the program's string resources, else the key.</summary>
        private static string LocalizeString(string key)
        {
            if (key == null)
                return null;
            return Default_aspx.ResourceManager.GetString(key, Default_aspx.Culture) ?? key;
        }

        /// <summary>Ends the program: disk watching, the single-instance lock and the tray icon stop.</summary>
        public void Quit()
        {
            try
            {
                DisksEnumerator.cleanUp();
            }
            catch (Exception ex)
            {
                Logger.Info("cleanUp: {0}", ex.Message);
            }
            notifyHelper.Dispose();
            SingleInstance.Cleanup();
            Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SingleInstance.Cleanup();
            base.OnExit(e);
        }

        #endregion

        #region Free recovery allowance

        /// <summary>What a copy that is not activated may recover in all.</summary>
        public ulong AllowedLimit => FreeRecoveryAllowance;

        /// <summary>What is left of the allowance after what was recovered so far.</summary>
        public ulong LeftLimit
        {
            get
            {
                ulong used = RestoredSoFar;
                return used >= AllowedLimit ? 0 : AllowedLimit - used;
            }
        }

        /// <summary>
        /// The size recovered so far: the larger of the sizes that this computer recorded and
        /// that the licence server reports.
        /// </summary>
        private ulong RestoredSoFar
        {
            get
            {
                ulong local = RegistryHelper.GetLongValue(RestoredSizeValue, 0);
                long server = 0;
                try
                {
                    server = ActivationHelper.GetRestoredSize();
                }
                catch (Exception ex)
                {
                    Logger.Info("GetRestoredSize: {0}", ex.Message);
                }
                return Math.Max(local, server > 0 ? (ulong)server * 1024 * 1024 : 0);
            }
        }

        /// <summary>
        /// True when the marked files may be recovered: always for an activated copy, else when
        /// they fit in what is left of the allowance (files of the recovery vault do not count).
        /// Otherwise the limits window is shown.
        /// </summary>
        public bool CheckAvailableRestoreLimt()
        {
            if (ActivationHelper.IsActivated)
                return true;
            ulong selected = SessionManager.shared.selectedSize - SessionManager.shared.selectedSizeVault;
            if (selected <= LeftLimit)
                return true;
            ShowLimitAlert();
            return ActivationHelper.IsActivated;
        }

        /// <summary>
        /// Shows the limits window (upgrade or enter a key). When it activates the copy, command
        /// runs afterwards.
        /// </summary>
        public void ShowLimitAlert(MainCommands command = MainCommands.None)
        {
            var window = new LimitsWindow { CompleteCommand = command };
            if (MainWindow != null && MainWindow.IsVisible)
                window.Owner = MainWindow;
            Global.Instance.OverlayVisible = true;
            window.ShowDialog();
            Global.Instance.OverlayVisible = false;
        }

        /// <summary>Counts recovered bytes against the allowance, here and on the licence server.</summary>
        public void AppendRestoredSize(ulong size)
        {
            ulong total = RestoredSoFar + size;
            RegistryHelper.SaveLongValue(total, RestoredSizeValue);
            long megabytes = (long)((total + 1024 * 1024 - 1) / (1024 * 1024));
            Task.Run(() =>
            {
                try
                {
                    ActivationHelper.SendRestoredSize(megabytes);
                }
                catch (Exception ex)
                {
                    Logger.Info("SendRestoredSize: {0}", ex.Message);
                }
            });
        }

        #endregion
    }

    /// <summary>Tray balloons through the main window's tray icon (resource NotifyIcon).</summary>
    public class NotifyHelper : IDisposable
    {
        private static TaskbarIcon Icon => Application.Current?.MainWindow?.TryFindResource("NotifyIcon") as TaskbarIcon;

        public void ShowInfoNotification(string title, string text)
        {
            Utils.ExecuteActionInMainThread(() =>
            {
                try
                {
                    Icon?.ShowNotification(title ?? string.Empty, text ?? string.Empty);
                }
                catch (Exception ex)
                {
                    Logger.Info("ShowInfoNotification: {0}", ex.Message);
                }
            });
        }

        public void Dispose()
        {
            Icon?.Dispose();
        }
    }
}
