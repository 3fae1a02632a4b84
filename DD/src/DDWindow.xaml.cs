/*
 * Runs the main window and its tray icon. On startup the constructor reads one-time registry
 * flags: the first run writes setup values, queues a notice and centres the window, and later runs
 * restore the saved size, position and state. Window_Closed writes those values back. Any close
 * request is cancelled and passed to the quit command. Each time the tray menu opens, its
 * code-built entries are removed and rebuilt from current SMART settings and disk state. The
 * upgrade offer and the delayed mount command run after a delay and reach the UI through the
 * main-thread helper or the main command.
 */
using DD.classes;
using DD.Resources;
using Strings = DD.Resources.Strings;
using H.NotifyIcon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;

namespace DD
{
    public partial class DDWindow : Window
    {
        private TaskbarIcon notifyIcon { get; set; }
        /// <summary>
        /// Stores the window geometry that the constructor restores and Window_Closed saves.
        /// </summary>
        private DD.classes.UserPreferences userPrefs;
        private System.Threading.Timer timer;
        /// <summary>
        /// Set from TaskbarItemInfo in the constructor; Window_Loaded clears its thumbnail buttons.
        /// </summary>
        internal TaskbarItemInfo taskBar;

        public DDWindow()
        {
            InitializeComponent();
            taskBar = TaskbarItemInfo;

            userPrefs = new DD.classes.UserPreferences();
            // A missing isFirstRun5 value counts as a first run. Writing 0 at the end of this
            // block makes it run only once.
            if (DD.classes.RegistryHelper.GetIntValue("isFirstRun5", 1) == 1)
            {
                classes.RegistryHelper.SaveIntValue(1, "UsageStatistic");
                // Portable copies skip these steps, so a portable first run also skips the update
                // check.
                if (!Global.Instance.IsPortable)
                {
                    NortaRo.DisksEnumerator.shared.activateVaultService();
                    classes.RegistryHelper.SaveIntValue(1, "NeedEnableProtectForSystem");
                    var message = DD.Resources.Strings.Default_aspx.msg3458;
                    Global.Instance.AppstatNotification = Global.Instance.CreateNotification(message, "", DD.Resources.Strings.Default_aspx.msg3459, DD.classes.Utils.FindImageByName("YellowAlert"), NotificationActionType.ntChangeAppstatic);
                    Global.Instance.AppstatNotification.NotificationHtmlVisible = true;
                    Global.Instance.AppstatNotification.NotificationSimpleTextVisible = false;
                    DD.classes.WinSparkle.win_sparkle_check_update_without_ui();

                }
                classes.RegistryHelper.SaveIntValue(0, "isFirstRun5");
                classes.RegistryHelper.DeleteValue("IsFirstRun");


                DD.classes.Utils.ChangeAppStatic();
                WindowStartupLocation = WindowStartupLocation.CenterScreen;

            }
            else
            {
                Height = userPrefs.WindowHeight;
                Width = userPrefs.WindowWidth;
                Top = userPrefs.WindowTop;
                Left = userPrefs.WindowLeft;
                WindowState = userPrefs.WindowState;
                DD.classes.WinSparkle.win_sparkle_check_update_without_ui();
            }

            // This flag is separate from isFirstRun5, so copies that already had their first run
            // still clear DontShowSplashBackup once.
            if (DD.classes.RegistryHelper.GetIntValue("isFirstRun6", 1) == 1)
            {
                classes.RegistryHelper.SaveIntValue(0, "isFirstRun6");
                classes.RegistryHelper.DeleteValue("DontShowSplashBackup");
            }

            // The data context is set before the view is created, so the view binds to
            // MainViewModel. Window_Deactivated and the tray menu cast DataContext back to that
            // type.
            this.DataContext = new ViewModels.MainViewModel();
            this.Content = new Views.MainView();
            this.notifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
            // A tray icon kept in resources is shown only once it is created.
            this.notifyIcon.ForceCreate(false);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // These values are what the else branch of the constructor reads back on the next
            // start.
            userPrefs.WindowHeight = Height;
            userPrefs.WindowWidth = Width;
            userPrefs.WindowTop = Top;
            userPrefs.WindowLeft = Left;
            userPrefs.WindowState = WindowState;
            userPrefs.Save();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            ((ViewModels.MainViewModel)DataContext).CurrentViewModel.WindowDeactivated(sender, e);

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Every close request is cancelled here, so quitting goes through cmdQuit instead of
            // closing the window directly.
            e.Cancel = true;
            Global.Instance.MainCommand.Execute(Commands.MainCommands.cmdQuit);
        }

        private void NotifyIcon_TrayContextMenuOpen(object sender, RoutedEventArgs e)
        {
            var menu = this.notifyIcon.ContextMenu;

            // Items are copied to a list first, because removing from menu.Items while looping
            // over it would throw.
            var menuItems = new List<MenuItem>();
            menuItems.AddRange(menu.Items.OfType<MenuItem>());
            // Only separators whose Tag is the boxed int 10 match, such as the one added below. A
            // XAML Tag of "10" is a string and would not match.
            foreach (var sep in menu.Items.OfType<Separator>().Where(s => Equals(s.Tag, 10)).ToList())
                menu.Items.Remove(sep);

            foreach (var item in menuItems)
            {
                if (item is UserControls.ContextMenuItem)
                {
                    menu.Items.Remove(item);
                }

                // Convert.ToInt32 turns a null Tag into 0 and a string "10" into 10, so
                // string-tagged items from XAML are also removed.
                if (Convert.ToInt32(item.Tag) == 10)
                {
                    menu.Items.Remove(item);
                }

                if (Global.Instance.IsPortable && item.CommandParameter != null && item.CommandParameter.Equals(Commands.MainMenuCommands.mmUpdate))
                {
                    menu.Items.Remove(item);
                } 
            }

            var menuItem0 = (MenuItem)menu.Items[0];
            // A missing UsageSmart value reads as on.
            var isSmartVal = Convert.ToBoolean(DD.classes.RegistryHelper.GetIntValue("UsageSmart", 1));
            if (isSmartVal)
            {
                menuItem0.Header = DD.Resources.Strings.Default_aspx.msg3416;
            }
            else
            {
                menuItem0.Header = DD.Resources.Strings.Default_aspx.msg3417;
            }

            var menuItem1 = (MenuItem)menu.Items[1];
            if (isSmartVal)
            {
                menuItem1.Header = DD.Resources.Strings.Default_aspx.msg3415;
            }
            else
            {
                menuItem1.Header = DD.Resources.Strings.Default_aspx.msg3414;
            }

            if (isSmartVal)
            {
                List<DiskInfoWrapper> smartDisks = new List<DiskInfoWrapper>();
                // Disk entries start at index 3, after the fixed items. For disks labelled B and
                // A, sorting puts A at 3 and B at 4, with the separator at 5.
                int currentInsertPos = 3;

                foreach (var d in Global.Instance.DisksList)
                {
                    // Only hardware disks with monitoring switched on and SMART-capable info are
                    // listed.
                    if (d.GroupOrder == DiskTypeGroup.DTGHardwareDisks)
                        if (d.isSmartMonitoring && d.dInfo.smartInfo != null && d.dInfo.smartInfo.IsCapable())
                            smartDisks.Add(d);
                }

                smartDisks.Sort((x, y) => x.Label.CompareTo(y.Label));


                foreach (var d in smartDisks)
                {
                    UserControls.ContextMenuItem newItem = new UserControls.ContextMenuItem();
                    newItem.Header = d.Label;
                    newItem.Style = (Style)FindResource("DriveTrayMenuItemStyle");
                    newItem.DiskInfo = d;

                    menu.Items.Insert(currentInsertPos++, newItem);
                }

                // The separator carries Tag 10 so the next menu opening removes it with the disk
                // entries.
                if (smartDisks.Count() > 0)
                {
                    Separator separator = new Separator();
                    separator.Tag = 10;
                    separator.Style = (Style)FindResource("MenuSeparatorItemStyle");
                    menu.Items.Insert(currentInsertPos, separator);
                }
            }


            // Mounting an image is allowed only while the home view is current.
            bool isEnabled = ((DD.ViewModels.MainViewModel)DataContext).CurrentViewModel is DD.ViewModels.HomeViewModel;
            var menuItemMountImage = LogicalTreeHelper.FindLogicalNode(menu, "ContextMenuMountImage") as MenuItem;
            if (menuItemMountImage != null)
                menuItemMountImage.IsEnabled = isEnabled;

            // Settings are disabled while a scan is running or a recovery is in progress.
            isEnabled = !NortaRo.Scanner.shared.isBusy && !NortaRo.SessionManager.shared.isRecoveringNow;
            var menuItemSettings = LogicalTreeHelper.FindLogicalNode(menu, "ContextMenuSettings") as MenuItem;
            if (menuItemSettings != null)
                menuItemSettings.IsEnabled = isEnabled;

        }

        private void MenuToggleSMART_Click(object sender, RoutedEventArgs e)
        {
            // A missing UsageSmart value reads as on, as the tray menu shows it, so the first toggle
            // turns monitoring off.
            bool isSmartValue = !Convert.ToBoolean(DD.classes.RegistryHelper.GetIntValue("UsageSmart", 1));
            DD.classes.RegistryHelper.SaveIntValue(Convert.ToInt32(isSmartValue), "UsageSmart");
            // Telemetry and the toast are sent only when SMART is switched on, but the SMART data
            // is reloaded in both cases.
            if (isSmartValue)
            {
                DiskDrill.GA.Telemetry.SendSmartStatusChanged(isSmartValue);
                Global.Instance.ShowToastNotification(Strings.Default_aspx.msg3277, "");
            }
            SmartChanged();
        }

        public void SmartChanged()
        {
            Global.Instance.MainCommand.Execute(Commands.MainCommands.cmdReloadSMART);
        }

        private void ContextMenuMountImage_Click(object sender, RoutedEventArgs e)
        {
            // The command runs in a task continuation after a 100 ms delay, not inside the click
            // handler.
            Task.Delay(100).ContinueWith(t =>
            {
                Global.Instance.MainCommand.Execute(Commands.MainMenuCommands.mmAttach);
            });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            taskBar.ThumbButtonInfos.Clear();


            #region Show upgrade dailog
            // The upgrade offer appears only for an unactivated copy with an old key, unless it
            // was skipped. It opens one second after load.
            if (!classes.ActivationHelper.IsActivated && classes.ActivationHelper.HasOldKey && !Windows.UpdateOfferWindow.SkipOldUpgrade)
            {
                Task.Delay(1000).ContinueWith(t =>
                {
                    ShowUpgradeWindow();
                });
            }
            #endregion
        }


        public void ShowUpgradeWindow()
        {
            // The delayed call comes from a task continuation, so the dialog is opened through the
            // main-thread helper. Owner makes it modal over this window.
            DD.classes.Utils.ExecuteActionInMainThread(() => {
                new Windows.UpdateOfferWindow(true) { Owner = this }.ShowDialog();
            });
        }

    }
}
