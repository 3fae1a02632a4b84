/*
 * Code-behind for the sessions page. Continue, open and mount actions are forwarded to the view
 * model. Saving copies the selected session file to a location the user picks. It first warns when
 * the target is on the session's own disk or a parent disk, or lacks free space, then points the
 * session record at the new file and deletes the old one. Deleting asks for confirmation, removes
 * the file and then the record, and reloads the recent sessions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DD.ViewModels;
using NortaRo;
using DD.classes;
using Microsoft.Win32;
using System.IO;
using System.Windows.Threading;

namespace DD.Views
{
    /// <summary>
    /// Interaction logic for SessionView.xaml
    /// </summary>
    public partial class SessionView : BaseView
    {
        /// <summary>
        /// Cached from DataContext on first use, in the same way as the other views.
        /// </summary>
        private SessionViewModel _viewModel;
        private SessionViewModel ViewModel
        {
            get
            {
                if (_viewModel == null)
                    _viewModel = (SessionViewModel)DataContext;
                return _viewModel;
            }
        }

        public SessionView()
        {
            InitializeComponent();
        }

        private void BtnSessionMenu_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void BtnSessionMenu_Click(object sender, RoutedEventArgs e)
        {
        }





        private void btnMountImg_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnContinueSession_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.ContinueSession();
        }

        private void OpenSession_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.OpenSessionAction(this, new System.ComponentModel.HandledEventArgs());
        }

        /// <summary>
        /// определяем на каком диске лежит эта сессия
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private DiskInfoWrapper GetDiskForPath(string path)
        {
            // The path is matched case-insensitively by prefix against each disk's volume path,
            // and the first match is returned; for example, a volume D:\ matches D:\Scans\a. Disks
            // without a volume path are skipped, and null is returned when nothing matches.
            foreach (var dr in Global.Instance.DisksList)
            {
                if (dr.dInfo.VolumeDosPath != null && path.ToLower().StartsWith(dr.dInfo.VolumeDosPath.ToLower()))
                {
                    return dr;
                }
            }
            return null;
        }


        /// <summary>
        /// Returns false when the destination's disk, or any of its parents, has the session's
        /// DiskUID (compared case-insensitively). Returns true when no disk is found for the path.
        /// </summary>
        private bool CheckDestination(string path, SessionInfo si)
        {
            DD.classes.DiskInfoWrapper disk = GetDiskForPath(path);

            if (disk != null)
            {
                if (String.Equals(disk.dInfo.diskUID, si.DiskUID, StringComparison.InvariantCultureIgnoreCase))
                    return false;

                foreach (NortaRo.DiskInfo parent in disk.dInfo.parents)
                {
                    if (String.Equals(parent.diskUID, si.DiskUID, StringComparison.InvariantCultureIgnoreCase))
                        return false;
                }
            }

            return true;
        }



        /// <summary>
        /// Only a selected session whose file still exists on disk can be saved.
        /// </summary>
        private async void btnSaveClick(object sender, RoutedEventArgs e)
        {
            var si = ViewModel.SelectedSession;
            if (si == null)
                return;

            if (!System.IO.File.Exists(si.SessionFile))
                return;

            SaveFileDialog savefile = new SaveFileDialog();

            savefile.Filter = "DiskDrill Scan (*.ddscan)|*.ddscan";

            DateTime sessionDate = DateTime.Now;
            if (si.DateTime != null)
                sessionDate = si.DateTime;

            string shortTimePattern = System.Globalization.CultureInfo.InstalledUICulture.DateTimeFormat.ShortTimePattern;
            // The default file name is the month name, the day and the installed UI culture's
            // short time. Colons become underscores, so a pattern of H:mm gives something like
            // March-05 14_30.
            string sessionDateTime = sessionDate.ToString("MMMM-dd " + shortTimePattern);

            sessionDateTime = sessionDateTime.Replace(":", "_");
            savefile.FileName = DiskInfo.fixFileName(si.DiskName + " " + sessionDateTime) + ".ddscan";

            if (savefile.ShowDialog() == true)
            {
                // сохраняем куда-то на другой диск, где невозложно перезаписать текущую сессию
                // нужно проверить, что выбранный диск не будет перезаписан!
                if (!CheckDestination(savefile.FileName, si))
                {
                    // Yes restarts the whole save flow so another location can be picked, Cancel
                    // stops, and No continues with the chosen path.
                    MessageBoxResult result = Utils.ShowMessage(DD.Resources.Strings.Default_aspx.msg0864, DD.Resources.Strings.Default_aspx.msg0863, MessageBoxButton.YesNoCancel, DD.Resources.Strings.Default_aspx.msg0865, DD.Resources.Strings.Default_aspx.msgyes, DD.Resources.Strings.Default_aspx.msgno);
                    if (result == MessageBoxResult.Yes)
                    {
                        btnSaveClick(sender, e);
                        return;
                    }
                    else if (result == MessageBoxResult.Cancel)
                        return;
                }

                // Check free space there!
                try
                {
                    // The session file's size is compared with the free bytes in the target
                    // directory. When space runs short, Yes restarts the flow and No stops.
                    long sessionFileSize = new FileInfo(si.SessionFile).Length;
                    ulong freeBytes = 0;
                    FSObjectBase.DriveFreeBytes(Path.GetDirectoryName(savefile.FileName), out freeBytes);
                    if ((ulong)sessionFileSize > freeBytes)
                    {
                        var newMessageBox = new CustomMessageBoxWindow(DD.Resources.Strings.Default_aspx.msg0369, DD.Resources.Strings.Default_aspx.msg0150, MessageBoxButton.YesNo, MessageBoxImage.Warning, true);
                        newMessageBox.YesButtonText = DD.Resources.Strings.Default_aspx.msgyes;
                        newMessageBox.NoButtonText = DD.Resources.Strings.Default_aspx.msgno;
                        Global.Instance.OverlayVisible = true;
                        newMessageBox.ShowDialog();
                        Global.Instance.OverlayVisible = false;

                        if (newMessageBox.Result == MessageBoxResult.Yes)
                            btnSaveClick(sender, e);

                        return;
                    }

                    string savePath = savefile.FileName;

                    // The extension is forced to .ddscan. Saving onto the session file itself, or
                    // over an existing file, returns without doing anything.
                    if (Path.GetExtension(savePath) != ".ddscan")
                        savePath = Path.ChangeExtension(savePath, ".ddscan");

                    // same file, do nothing
                    if (savePath == si.SessionFile)
                        return;

                    if (File.Exists(savePath))
                        return;

                    Global.Instance.ProgressCaption = DD.Resources.Strings.Default_aspx.msg0453;
                    Global.Instance.OverlayVisible = true;
                    Global.Instance.WindowProgressVisible = true;
                    Global.Instance.WindowProgressIsIndeterminate = true;

                    string sourceFile = si.SessionFile;
                    // The last session is recorded at savePath before the copy starts.
                    SessionHelper.SaveLastSession(si.DiskUID, savePath);

                    using (FileStream SourceStream = File.Open(si.SessionFile, FileMode.Open))
                    {
                        using (FileStream DestinationStream = File.Create(savePath))
                        {
                            // The destination stream is closed before the progress window is
                            // hidden and the session record is redirected to the copy.
                            await SourceStream.CopyToAsync(DestinationStream);
                        }

                        Global.Instance.CloseProgressWindow();

                        // set new location
                        si.SessionFile = savePath;
                        SessionHelper.SaveSession(si);
                        ViewModel.LoadSessionInfo(si);
                        // A failure to delete the old file is only logged, so the session keeps
                        // pointing at the new copy.
                        try
                        {
                            SourceStream.Close();
                            if (File.Exists(sourceFile))
                                File.Delete(sourceFile);
                        }
                        catch (Exception delex)
                        {
                            Logger.Info("Cant remove file {0} with error: {1}", sourceFile, delex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On any failure the progress window is closed, the error is logged and the
                    // recent sessions list is reloaded.
                    Global.Instance.CloseProgressWindow();
                    Logger.Info("Save session error: {0}", ex.Message);
                    ViewModel.ReloadRecentSessions();
                }
            }
        }

        private void btnDeleteClick(object sender, RoutedEventArgs e)
        {
            var newMessageBox = new CustomMessageBoxWindow(DD.Resources.Strings.Default_aspx.msg2912, DD.Resources.Strings.Default_aspx.msg2911, MessageBoxButton.YesNo, MessageBoxImage.Warning, true);
            newMessageBox.YesButtonText = DD.Resources.Strings.Default_aspx.msgyes;
            newMessageBox.NoButtonText = DD.Resources.Strings.Default_aspx.msgno;
            Global.Instance.OverlayVisible = true;
            newMessageBox.ShowDialog();
            Global.Instance.OverlayVisible = false;

            // Anything other than Yes cancels the deletion.
            if (newMessageBox.Result != MessageBoxResult.Yes)
                return;
                

            var si = ViewModel.SelectedSession;
            if (si != null)
            {
                try
                {
                    if (File.Exists(si.SessionFile))
                        File.Delete(si.SessionFile);
                }
                catch (Exception dex)
                {
                    // If the file cannot be deleted, an error is shown and the session record is
                    // kept.
                    MessageBox.Show(Global.Instance.MainWindow, dex.Message, DD.Resources.Strings.Default_aspx.msgerror, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }


                // The record is removed only after the file is gone; the selection is then cleared
                // and the list reloaded.
                SessionHelper.RemoveSession(si);
                ViewModel.SelectedSession = null;
                ViewModel.ReloadRecentSessions();
            }
        }

        private void btnAttemptToMount_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.AttemptMountButtonAction();
        }
    }
}
