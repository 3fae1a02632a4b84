using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DD.Commands;
using NortaRo;
using Strings = DD.Resources.Strings.Default_aspx;

namespace DD.classes
{
    /// <summary>Helpers the screens share: UI thread, images, messages, sessions, disks, shell.</summary>
    public static class Utils
    {
        #region UI thread

        /// <summary>Runs the action on the UI thread: at once when called there, else queued.</summary>
        public static void ExecuteActionInMainThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public static void ExecuteActionInMainThreadSync(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        #endregion

        #region Images and names

        /// <summary>An image of the theme dictionaries by key (Themes/Images.xaml); null when absent.</summary>
        public static ImageSource FindImageByName(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            return Application.Current?.TryFindResource(key) as ImageSource;
        }

        /// <summary>The icon a filter shows while it filters by this file group.</summary>
        public static ImageSource GetFilterActiveIcon(FileGroupType type)
        {
            switch (type)
            {
                case FileGroupType.Pictures: return FindImageByName("FileIconPictures");
                case FileGroupType.Video: return FindImageByName("FileIconVideo");
                case FileGroupType.Audio: return FindImageByName("FileIconAudio");
                case FileGroupType.Documents: return FindImageByName("FileIconDocument");
                case FileGroupType.Archives: return FindImageByName("FileIconArchive");
                case FileGroupType.Encrypted: return FindImageByName("FileIconEncrypted");
                default: return FindImageByName("FileIconOther");
            }
        }

        public static string FileGroupTypeToString(FileGroupType type)
        {
            switch (type)
            {
                case FileGroupType.AllFiles: return "All files";
                case FileGroupType.Pictures: return "Pictures";
                case FileGroupType.Video: return "Video";
                case FileGroupType.Audio: return "Audio";
                case FileGroupType.Documents: return "Documents";
                case FileGroupType.Archives: return "Archives";
                case FileGroupType.Encrypted: return "Encrypted";
                case FileGroupType.bad: return "Reconstructed";
                default: return "Other";
            }
        }

        /// <summary>The name of a scan method, as the results and logs show it.</summary>
        public static string ScanTypeToString(ScanType type)
        {
            return ScanTypeExtensions.ScanTypeToString(type);
        }

        #endregion

        #region Messages and windows

        /// <summary>A message box over the dimmed main window; returns the pressed button.</summary>
        public static MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton buttons,
            string okText = null, string yesText = null, string noText = null, MessageBoxImage image = MessageBoxImage.None)
        {
            MessageBoxResult result = MessageBoxResult.None;
            ExecuteActionInMainThreadSync(() =>
            {
                var box = new CustomMessageBoxWindow(message, caption, buttons, image);
                if (okText != null) box.OkButtonText = okText;
                if (yesText != null) box.YesButtonText = yesText;
                if (noText != null) box.NoButtonText = noText;
                if (buttons == MessageBoxButton.YesNoCancel && okText != null)
                    box.CancelButtonText = okText;
                result = ShowOverMainWindow(box);
            });
            return result;
        }

        /// <summary>Asks whether to interrupt the running operation (Yes/No).</summary>
        public static MessageBoxResult ShowInterruptMessage(string message, string caption = null)
        {
            MessageBoxResult result = MessageBoxResult.None;
            ExecuteActionInMainThreadSync(() =>
            {
                var box = new CustomMessageBoxWindow(message, caption ?? Strings.msgalert, MessageBoxButton.YesNo, MessageBoxImage.Warning)
                {
                    YesButtonText = Strings.msgstop,
                    NoButtonText = Strings.msgcontinue
                };
                result = ShowOverMainWindow(box);
            });
            return result;
        }

        internal static MessageBoxResult ShowOverMainWindow(CustomMessageBoxWindow box)
        {
            var owner = Global.Instance.MainWindow;
            if (owner != null && owner.IsVisible && !ReferenceEquals(owner, box))
                box.Owner = owner;
            bool overlay = Global.Instance.OverlayVisible;
            Global.Instance.OverlayVisible = true;
            try
            {
                box.ShowDialog();
            }
            finally
            {
                Global.Instance.OverlayVisible = overlay;
            }
            return box.Result;
        }

        /// <summary>Asks for a password (BitLocker, encrypted images); null when cancelled.</summary>
        public static string AskPasswordDialog(string title, string text, string[] buttons, out bool remember, bool showSaveCheckBox = false)
        {
            string password = null;
            bool rememberKey = false;
            ExecuteActionInMainThreadSync(() =>
            {
                var window = new PasswordWindow(title, text, buttons, showSaveCheckBox);
                var owner = Global.Instance.MainWindow;
                if (owner != null && owner.IsVisible)
                    window.Owner = owner;
                Global.Instance.OverlayVisible = true;
                window.ShowDialog();
                Global.Instance.OverlayVisible = false;
                if (window.Result == MessageBoxResult.OK)
                {
                    password = window.PasswordString;
                    rememberKey = window.SaveToKeyChain;
                }
            });
            remember = rememberKey;
            return password;
        }

        public static string AskPasswordDialog(string title, string text, string[] buttons)
        {
            return AskPasswordDialog(title, text, buttons, out _);
        }

        /// <summary>Closes the open message boxes (a disk went away, the app quits).</summary>
        public static void CloseAllMessageBoxes()
        {
            ExecuteActionInMainThread(() =>
            {
                foreach (var w in Application.Current.Windows.OfType<CustomMessageBoxWindow>().ToList())
                    w.Close();
            });
        }

        /// <summary>Closes the open popups (drop-downs, filter panels).</summary>
        public static void CloseAllPopups()
        {
            ExecuteActionInMainThread(() =>
            {
                foreach (Window w in Application.Current.Windows)
                {
                    foreach (var popup in FindChildren<Popup>(w))
                        popup.IsOpen = false;
                }
            });
        }

        /// <summary>Closes every window but the main window.</summary>
        public static void CloseAllWindows()
        {
            ExecuteActionInMainThread(() =>
            {
                var main = Global.Instance.MainWindow;
                for (int i = Application.Current.Windows.Count - 1; i >= 0; --i)
                {
                    var w = Application.Current.Windows[i];
                    if (!ReferenceEquals(w, main))
                        w.Close();
                }
            });
        }

        private static IEnumerable<T> FindChildren<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
                yield break;
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                if (child is T t)
                    yield return t;
                foreach (var c in FindChildren<T>(child))
                    yield return c;
            }
        }

        /// <summary>The menu item with that tag, searched through the submenus.</summary>
        public static MenuItem MenuItemWithTag(this ItemsControl menu, int tag)
        {
            foreach (var item in menu.Items.OfType<MenuItem>())
            {
                if (item.Tag != null && int.TryParse(item.Tag.ToString(), out int t) && t == tag)
                    return item;
                var sub = MenuItemWithTag(item, tag);
                if (sub != null)
                    return sub;
            }
            return null;
        }

        /// <summary>Opens the hex viewer on a found file.</summary>
        public static void ShowHexView(AbstractFile file)
        {
            if (file == null)
                return;
            OpenHexViewer(new DDIOStream(file), Strings.msg0903 + " - " + file.Name, null);
        }

        /// <summary>Opens the hex viewer on a disk.</summary>
        public static void ShowHexView(DiskInfoWrapper disk)
        {
            if (disk?.dInfo == null)
                return;
            OpenHexViewer(new DDIOStream(disk.dInfo), Strings.msg0903 + " - " + disk.Label, disk.dInfo);
        }

        private static void OpenHexViewer(Stream stream, string title, DiskInfo disk)
        {
            var window = new HexViewerWindow
            {
                Owner = Global.Instance.MainWindow,
                Title = title
            };
            window.HexEdit.ReadOnlyMode = true;
            window.HexEdit.AllowBuildinCtrlc = ActivationHelper.IsActivated;
            window.HexEdit.AllowContextMenu = ActivationHelper.IsActivated;
            if (disk != null)
                window.disk = new WeakReference<DiskInfo>(disk);
            window.Show();
            // Reads go through a 64 KiB buffer so the editor does not issue tiny reads on the disk.
            window.HexEdit.Stream = new BufferedStream(stream, 65536);
        }

        #endregion

        #region Disks and sessions

        /// <summary>Attaches a disk image (.dmg, .dd, .iso...) as a disk.</summary>
        public static void AttachImage(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            // Raw images hold whole 512-byte sectors (as MainWindow.AttachImage checks); the
            // container formats the attach dialog adds (EWF, Parallels, sparse bundles) do not.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (File.Exists(path) && new FileInfo(path).Length % 512L != 0L
                && Array.IndexOf(new[] { ".e01", ".s01", ".l01", ".ex01", ".lx01", ".hdd", ".sparsebundle" }, ext) < 0)
            {
                ShowMessage(AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg2002"), path, "DD"), Strings.msg0995, MessageBoxButton.OK, Strings.msgok, image: MessageBoxImage.Error);
                return;
            }
            var disk = DisksEnumerator.shared.AttachImage(path);
            if (disk == null)
            {
                ShowMessage(path, Strings.msgerror, MessageBoxButton.OK, Strings.msgok, image: MessageBoxImage.Error);
                return;
            }
            Logger.Info("Attached image {0}", path);
        }

        public static void AttachImages(IEnumerable<string> paths)
        {
            if (paths == null)
                return;
            foreach (var path in paths)
                AttachImage(path);
        }

        /// <summary>Turns the disk's read-only mode over; true when the disk took it.</summary>
        public static bool SetReadOnlyDisk(DiskInfoWrapper disk)
        {
            if (disk?.dInfo == null || !disk.dInfo.canMakeReadOnly)
                return false;
            bool ok = disk.dInfo.setReadOnly(!disk.dInfo.isReadOnly);
            Logger.Info("SetReadOnlyDisk {0}: {1}", disk.Label, ok);
            return ok;
        }

        /// <summary>
        /// Saves the scan session to path (null: the session's own file) in the background; the
        /// complete handler runs on the UI thread when the save ends.
        /// </summary>
        public static void SaveSession(string path, EventHandler complete)
        {
            if (Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Save))
                return;
            path ??= SessionManager.shared.currentSaveFilename;
            DateTime begin = DateTime.Now;
            Global.Instance.AciveProcesses |= ProcessActivity.Save;
            SessionManager.shared.saveSession(path,
                new ProgressCallback(range => true),
                new CompleteCallback(error =>
                {
                    if (error == null)
                    {
                        WriteToLogCompleteTime(begin, "Save session complete");
                        SessionHelper.SaveCurrentSession();
                    }
                    else
                    {
                        Logger.Info("Save session: {0}", error);
                    }
                    ExecuteActionInMainThread(() =>
                    {
                        Global.Instance.CompleteProcess(ProcessActivity.Save);
                        complete?.Invoke(null, EventArgs.Empty);
                    });
                }));
        }

        /// <summary>Closes the scan session: unmounts its results and drops its files.</summary>
        public static void ResetSession()
        {
            try
            {
                if (!string.IsNullOrEmpty(Mounter.shared.sessionMountPath))
                    Mounter.shared.unmountSession();
            }
            catch (Exception ex)
            {
                Logger.Info("ResetSession unmount: {0}", ex.Message);
            }
            SessionManager.shared.cleanScanSession();
        }

        public static void WriteToLogCompleteTime(DateTime begin, string what)
        {
            Logger.Info("{0}: {1:0.###} s", what, (DateTime.Now - begin).TotalSeconds);
        }

        /// <summary>
        /// True when the protection service runs. Otherwise it offers to start it, and says
        /// whether it runs then.
        /// </summary>
        public static bool CheckServiceVailtActivity()
        {
            if (DisksEnumerator.shared.isVaultServiceActive)
                return true;
            var answer = ShowMessage(Strings.msg2981, Strings.msg2257, MessageBoxButton.YesNo,
                yesText: Strings.msgyes, noText: Strings.msgno, image: MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
                return false;
            DisksEnumerator.shared.activateVaultService();
            return DisksEnumerator.shared.isVaultServiceActive;
        }

        /// <summary>
        /// False when files should not be recovered to this path: it lies on the disk that is
        /// scanned (recovered files would overwrite lost ones).
        /// </summary>
        public static bool CheckSaveDestination(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            string root;
            try
            {
                root = Path.GetPathRoot(Path.GetFullPath(path));
            }
            catch (Exception)
            {
                return false;
            }
            var scanned = Scanner.shared.scanDisk ?? DisksEnumerator.shared.selected;
            for (var d = scanned; d != null; d = d.parents?.FirstOrDefault())
            {
                if (!string.IsNullOrEmpty(d.VolumeDosPath) &&
                    string.Equals(Path.GetPathRoot(d.VolumeDosPath), root, StringComparison.OrdinalIgnoreCase))
                    return false;
                foreach (var child in d.children)
                {
                    if (!string.IsNullOrEmpty(child.VolumeDosPath) && ReferenceEquals(d, scanned) &&
                        string.Equals(Path.GetPathRoot(child.VolumeDosPath), root, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }
            return true;
        }

        /// <summary>True when a file can be created in the folder.</summary>
        public static bool IsDirectoryWritable(string path)
        {
            try
            {
                string probe = Path.Combine(path, Path.GetRandomFileName());
                using (File.Create(probe, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>True on a Windows Server edition (no bdeunlock there).</summary>
        public static bool IsWindowsServer()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var type = key?.GetValue("InstallationType") as string;
                return string.Equals(type, "Server", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "Server Core", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Shell

        public static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Info("OpenUrl {0}: {1}", url, ex.Message);
            }
        }

        /// <summary>
        /// The page about repairing recovered videos. The resources hold no address of its own,
        /// so the help pages (msg0607) are opened.
        /// </summary>
        public static string GetVRUrl()
        {
            return Localizer.LocalizeString("msg0607");
        }

        /// <summary>Opens a folder in Explorer.</summary>
        public static void ShowInExplorer(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Info("ShowInExplorer {0}: {1}", path, ex.Message);
            }
        }

        /// <summary>Opens Explorer with the file selected.</summary>
        public static void SelectInExplorer(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            ProcessStartHelper.OpenFolderAndSelectItem(Path.GetDirectoryName(path), Path.GetFileName(path));
        }

        /// <summary>Lets the user pick a folder; null when cancelled.</summary>
        public static string openFolder(Window owner)
        {
            return FolderBrowser.Show(owner, null, null, null);
        }

        /// <summary>
        /// Applies the "send anonymous usage statistics" setting (registry UsageStatistic) after
        /// the first run or the preferences changed it. The analytics stand-in sends nothing
        /// either way, so the choice is only recorded in the log.
        /// </summary>
        public static void ChangeAppStatic()
        {
            bool enabled = RegistryHelper.GetIntValue("UsageStatistic", 0) == 1;
            Logger.Info("Usage statistics {0}", enabled ? "on" : "off");
        }

        #endregion
    }

    /// <summary>Starts the shell's "open with" dialog and Explorer selections.</summary>
    public static class ProcessStartHelper
    {
        /// <summary>Opens the file with its program, or asks for one ("Open with").</summary>
        public static void OpenWithDialog(string path, bool alwaysAsk = true)
        {
            try
            {
                if (!alwaysAsk)
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Open {0}: {1}", path, ex.Message);
            }
            try
            {
                Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Logger.Info("OpenWith {0}: {1}", path, ex.Message);
            }
        }

        /// <summary>Opens the folder in Explorer with the file selected.</summary>
        public static void OpenFolderAndSelectItem(string folder, string file)
        {
            try
            {
                string target = string.IsNullOrEmpty(file) ? folder : Path.Combine(folder, file);
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + target + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Info("OpenFolderAndSelectItem {0}: {1}", folder, ex.Message);
            }
        }
    }
}
