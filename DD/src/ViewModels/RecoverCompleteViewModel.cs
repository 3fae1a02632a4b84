/*
 * Drives the summary screen shown after files are recovered, using a RecoverParameters result plus
 * the shared SessionManager state. The constructor configures the toolbar and remembers whether
 * the global progress bar was visible, which WillClosingView restores. UpdateControls picks the
 * outcome state and computes the caption from the session's recovery range minus the selected
 * files and size. Disk add and remove events toggle read-only mode and an offline notification.
 * Home or Quit, while the scanner is idle, close notifications and the log window, then save the
 * session if needed before resetting it.
 */
using System;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.IO;
using DD.Commands;
using DD.Interfaces;
using DD.classes;
using AT.MIN;
using DD.Menus;
using NortaRo;
using DD.Resources.Strings;
using NortaRo.DD2Viewer;
using System.Diagnostics;
using System.Windows;
using Strings_Default_aspx = DD.Resources.Strings.Default_aspx;

namespace DD.ViewModels
{
    public class RecoverCompleteViewModel : BaseCompleteViewModel
    {
        #region Private properties

        private RecoverParameters Params { get; set; }
        /// <summary>
        /// Global progress bar visibility, captured in the constructor before this screen hides its
        /// own bar and put back when the view closes.
        /// </summary>
        private bool prevProgressVisible { get; set; }

        #endregion

        #region Init methods

        public RecoverCompleteViewModel(RecoverParameters p)
        {
            Params = p;
            HomeButtonEnable = HomeButtonVisible = false;
            StartStopButtonEnable = StartStopButtonVisible = false;
            SaveButtonEnable = SaveButtonVisible = false;
            PreviewButtonEnable = PreviewButtonVisible = false;
            SortButtonVisible = SortButtonEnable = false;
            IconsViewButtonEnable = IconsViewButtonVisible = false;
            TableViewButtonEnable = TableViewButtonVisible = false;
            PlainViewButtonVisible = PlainViewButtonEnable = false;
            StructViewButtonVisible = StructViewButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = false;
            HexButtonEnable = HexButtonVisible = false;

            ViewLogButtonEnable = ViewLogButtonVisible = true;
            ViewLogButtonTitle = Strings_Default_aspx.msg2703;

            CancelButtonEnable = CancelButtonVisible = false;
            CancelButtonTitle = Strings_Default_aspx.msgcancel;

            BackButtonTitle = Strings_Default_aspx.msg2633;
            BackButtonEnable = BackButtonVisible = true;

            // Unlike the clean-up screen, the secondary button's enable and visible flags are not
            // set here; only its title is.
            SecondaryButtonTitle = Strings_Default_aspx.msg3355;

            SearchBoxVisible = false;
            prevProgressVisible = Global.Instance.ProgressBarVisible;
            

            MainImageSource = Utils.FindImageByName("FolderIcon");
            ProgressBarVisible = false;
            SecondaryButtonEnabled = true;
            MainToolbar.Instance.ToolBarLeftPadding = 283;
        }

        #endregion

        #region Public overide methods

        public override void NotificationMainAction(object sender, HandledEventArgs args)
        {
            // Clears the offline notification reference only when that notification sent the
            // action; the action then sends the user home whichever notification it came from.
            if (OfflineNotification == sender)
            {
                OfflineNotification = null;
            }
            Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
        }

        public override void OpenFileAction(object sender, HandledEventArgs args)
        {
            //nothing
            args.Handled = true;
        }

        public override void DiskAdded(DiskInfoWrapper diw)
        {
            ReadOnlyMode = IsOffline;
            // Closes the offline notification only if the screen is back online and the disk that
            // returned is the selected one.
            if (!IsOffline && DisksEnumerator.shared.selected == diw.dInfo && OfflineNotification != null)
            {
                Global.Instance.CloseNotification(OfflineNotification);
                OfflineNotification = null;
            }
            base.DiskAdded(diw);
        }

        public override void DiskRemoved(DiskInfoWrapper diw)
        {
            ReadOnlyMode = IsOffline;
            if (IsOffline)
            {
                // Stored so that DiskAdded can close it once the selected disk comes back.
                OfflineNotification = Global.Instance.ShowNotification(
                    Strings_Default_aspx.msg3233,
                    Strings_Default_aspx.msg3232,
                    Strings_Default_aspx.msg3231,
                    Utils.FindImageByName("YellowAlert"), NotificationActionType.ntOfflineMode);
            }
            base.DiskRemoved(diw);
        }

        public override void SecondaryAction(object sender, HandledEventArgs args)
        {
            base.SecondaryAction(sender, args);
            
            try
            {
                // A missing recovery folder gets a warning naming the path instead of an Explorer
                // launch. The overlay is shown only while the modal dialog is open.
                if (!System.IO.Directory.Exists(Params.RecoverPath))
                {
                    var messageBox =
                    new CustomMessageBoxWindow(
                        Tools.sprintf(Localizer.LocalizeString("msg3428"), Params.RecoverPath),
                        Strings_Default_aspx.msg3427,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning)
                    {
                        YesButtonText = Strings_Default_aspx.msgyes,
                        NoButtonText = Strings_Default_aspx.msgno,
                    };
                    Global.Instance.OverlayVisible = true;
                    messageBox.ShowDialog();
                    Global.Instance.OverlayVisible = false;
                }
                else
                {
                    Process.Start("explorer.exe", " /open, \"" + Params.RecoverPath + "\"");
                }
            }
            catch (Exception e)
            {
                // Any failure while checking the folder, showing the box or starting Explorer is
                // logged and goes no further than this handler.
                NortaRo.Logger.Info("show in explorer error: {0}", e.Message);
            }
        }

        public override void BackAction(object sender, HandledEventArgs args)
        {
            base.BackAction(sender, args);
        }

        public override void QuitAction(object sender, HandledEventArgs args)
        {
            // Does nothing while the scanner is busy, and in that case the event is not marked
            // handled.
            if (!Scanner.shared.isBusy)
            {
                Global.Instance.CloseNotification();
                OfflineNotification = CompleteNotification = null;
                base.QuitAction(sender, args);
                CloseLogWindow();
                SaveButtonVisible = SaveButtonEnable = false;
                // When the session must be saved, the reset waits for SaveSessionComplete;
                // otherwise it happens at once.
                if (SessionManager.shared.saveRequired)
                {
                    Utils.SaveSession(null, SaveSessionComplete);
                }
                else
                {
                    ResetSession();
                }
            }
        }

        public override void HomeAction(object sender, HandledEventArgs args)
        {
            // Same sequence as QuitAction, but runs the base HomeAction: close notifications,
            // clear both references, run the base action, close the log window and hide Save
            // before saving or resetting.
            if (!Scanner.shared.isBusy)
            {
                Global.Instance.CloseNotification();
                OfflineNotification = CompleteNotification = null;
                base.HomeAction(sender, args);
                CloseLogWindow();
                SaveButtonVisible = SaveButtonEnable = false;
                if (SessionManager.shared.saveRequired)
                {
                    Utils.SaveSession(null, SaveSessionComplete);
                }
                else
                {
                    ResetSession();
                }
            }
        }

        public override void WillClosingView()
        {
            base.WillClosingView();
            // Turns Home back on after the base hid it and shows Save again, where the clean-up
            // screen hides Save.
            HomeButtonVisible = HomeButtonEnable = true;
            HelpButtonEnable = HelpButtonVisible = false;
            MainButtonVisible = MainButtonEnable = false;
            CancelButtonEnable = CancelButtonVisible = false;
            ViewLogButtonEnable = ViewLogButtonVisible = false;
            SecondaryButtonEnable = SecondaryButtonVisible = false;
            BackButtonEnable = BackButtonVisible = false;
            SaveButtonVisible = SaveButtonEnable = true;
            // Restores the visibility captured in the constructor, then clears the progress
            // values.
            Global.Instance.ProgressBarVisible = prevProgressVisible;
            Global.Instance.ResetProgress();
            if (Global.Instance.LogWindow != null)
            {
                Global.Instance.LogWindow.Close();
                Global.Instance.LogWindow = null;
            }
        }

        public override void UpdateControls()
        {
            base.UpdateControls();

            Title = "Disk Drill";
            FirstCommandParam = MainCommands.cmdHome;
            HomeButtonEnable = HomeButtonVisible = false;
            SourceLabel = Params.DiskItem.Label;
            SourceTypeLabel = Params.DiskItem.GroupName;
            PathValue = Params.RecoverPath;
            StateLabel = Strings_Default_aspx.msg2719;
            
            // Cancellation takes precedence over errors; only a run that is neither cancelled nor
            // failed shows CompleteOk and the done icon.
            if (Params.IsCanceled)
            {
                StateLabel = Strings_Default_aspx.msg0262;
                CompleteSate = PrState.CompleteErr;
                StateImageSource = Utils.FindImageByName("YellowAlert");
            }
            else if (Params.HasErrors)
            {
                StateLabel = Strings_Default_aspx.msg3470;
                CompleteSate = PrState.CompleteErr;
                StateImageSource = Utils.FindImageByName("YellowAlert");
            }
            else
            {
                StateLabel = Strings_Default_aspx.msg2719;
                CompleteSate = PrState.CompleteOk;
                StateImageSource = Utils.FindImageByName("ScanDoneIcon");
            }


            // With no recovery state yet, a range built from zeros stands in so the caption can
            // still be computed without a null dereference.
            RangeWithFile r = SessionManager.shared.recoverState;
            if (r == null)
            {
                r = new RangeWithFile(0, 0, 0, 0, null);
            }
            // Count and size are the range totals minus the session's selection; for example, a
            // length of 50 with 10 selected files puts 40 in the caption.
            MainCaptionLabel = Tools.sprintf(Localizer.LocalizeString("msg2725"),
                r.length - SessionManager.shared.selectedFiles,
                StringExtension.StringFromSize(r.totalSize - SessionManager.shared.selectedSize, true));

            MainImageSource = Utils.FindImageByName("FolderIcon");
        }

        public override void ViewLogAction(object sender, HandledEventArgs args)
        {
            base.ViewLogAction(sender, args);

            if (Global.Instance.LogWindow == null)
            {
                RecoveryLogWindow rwv = new RecoveryLogWindow();
                Global.Instance.LogWindow = rwv;
                // Unlike the clean-up screen, SetData takes no arguments here and the recovery
                // folder is set on the window.
                rwv.SetData();
                rwv.RecoveryPath = Params.RecoverPath;
                // The title template gets the product name and the session's scan type as text.
                string windowheader = Tools.sprintf(Localizer.LocalizeString("msg3326"), "Disk Drill", 
                    Utils.ScanTypeToString(SessionManager.shared.scanType));
                rwv.Title = windowheader;
                rwv.Closed += new EventHandler(Global.Instance.LogWindow_Closed);
                rwv.Show();
            }
            else
            {
                Global.Instance.LogWindow.Activate();
            }
        }

        #endregion

        #region Private methods
        
        /// <summary>
        /// Callback passed to Utils.SaveSession by Home and Quit, so the reset runs once the save
        /// reports completion.
        /// </summary>
        private void SaveSessionComplete(object sender, EventArgs e)
        {
            ResetSession();
        }

        /// <summary>
        /// Hides the unmount button and disables Home before the shared session reset.
        /// </summary>
        private void ResetSession()
        {
            UnmountResultsButtonVisible = false;
            HomeButtonEnable = false;
            Utils.ResetSession();
        }

        /// <summary>
        /// Same close-and-clear as in WillClosingView, so ViewLogAction builds a new window next
        /// time.
        /// </summary>
        private void CloseLogWindow()
        {
            if (Global.Instance.LogWindow != null)
            {
                Global.Instance.LogWindow.Close();
                Global.Instance.LogWindow = null;
            }
        }

        #endregion
    }
}
