/*
 * Builds the summary screen shown after the clean-up remover finishes, from a RemoveParams result.
 * The constructor sets up the toolbar. UpdateControls turns the cancel and error flags into the
 * state label, icon and CompleteSate, then writes the removed count and size into the caption.
 * Back and the secondary button both return to a results view built from the shared scanner's root
 * folder, and View Log opens one shared log window. Home or Quit can be refused through the
 * scanner's exit prompt; otherwise the scanner is reset.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Media.Animation;
using DD.Commands;
using DD.Interfaces;
using DD.classes;
using AT.MIN;
using DD.Menus;
using NortaRo;
using DD.Resources.Strings;
using NortaRo.DD2Viewer;
using DD.Models;
using NortaRo.Cleanup;
using NortaRo.Cleanup.Remover;
using System.Windows;
using DD.classes.Cleanup;
using DiskDrill.GA;
using Strings_Default_aspx = DD.Resources.Strings.Default_aspx;

namespace DD.ViewModels
{
    public class CleanUpCompleteViewModel : BaseCompleteViewModel
    {
        #region Private properties

        private RemoveParams Params { get; set; }
        /// <summary>
        /// Read through Global on every access rather than stored, so it refers to whatever scanner
        /// is current at the time.
        /// </summary>
        private CleanupScanner scanner { get { return Global.Instance.CleanupScanner; } }

        #endregion

        #region Init methods

        public CleanUpCompleteViewModel(RemoveParams p)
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

            // The toolbar's secondary button is enabled but kept hidden. SecondaryButtonEnabled,
            // set at the end, is the separate base property bound by the completion view.
            SecondaryButtonEnable = true;
            SecondaryButtonVisible = false;
            SecondaryButtonTitle = Strings_Default_aspx.msg3335;

            SearchBoxVisible = false;

            MainImageSource = Utils.FindImageByName("FolderIcon");
            ProgressBarVisible = false;
            SecondaryButtonEnabled = true;
        }

        #endregion

        public override void SecondaryAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
            base.SecondaryAction(sender, args);
            // Builds the same CleanUpResultViewModel from the scanner's root folder as BackAction,
            // so both buttons lead to the same view.
            var vm = new CleanUpResultViewModel(Global.Instance.CleanupScanner.rootFolder);
            Global.Instance.MainCommand.ShowResultsWithView(vm);
        }

        public override void BackAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
            base.BackAction(sender, args);

            var vm = new CleanUpResultViewModel(Global.Instance.CleanupScanner.rootFolder);
            Global.Instance.MainCommand.ShowResultsWithView(vm);
        }

        public override void DiskRemoved(DiskInfoWrapper diw)
        {
            base.DiskRemoved(diw);
        }

        public override void UpdateControls()
        {
            base.UpdateControls();

            Title = "Disk Drill";
            FirstCommandParam = MainCommands.cmdHome;
            HomeButtonEnable = HomeButtonVisible = false;
            SourceLabelVisisble = false;
            PathValue = Params.ScanPath;
            SourceTypeLabel = "";
            StateLabel = Strings_Default_aspx.msg3264;

            // Cancellation is checked before errors, so a cancelled run that also had errors shows
            // the cancelled label. Only a run with neither flag gets CompleteOk and the done icon.
            if (Params.IsCanceled)
            {
                StateLabel = Strings_Default_aspx.msg0262;
                CompleteSate = PrState.CompleteErr;
                StateImageSource = Utils.FindImageByName("YellowAlert");
            }
            else if (Params.HasErrors)
            {
                StateLabel = "Clean Up completed with errors";
                CompleteSate = PrState.CompleteErr;
                StateImageSource = Utils.FindImageByName("YellowAlert");
            }
            else
            {
                StateLabel = Strings_Default_aspx.msg3264;
                CompleteSate = PrState.CompleteOk;
                StateImageSource = Utils.FindImageByName("ScanDoneIcon");
            }
            
            // Fills the localized template with the item count and the size turned into readable
            // text by StringFromSize.
            MainCaptionLabel = Tools.sprintf(Localizer.LocalizeString("msg3265"), Params.Count, StringExtension.StringFromSize (Params.Size, true));

            MainImageSource = Utils.FindImageByName("FolderIcon");
        }

        public override void WillClosingView()
        {
            base.WillClosingView();
            // Turns Home back on after the base hid it and hides the shared progress bar.
            HomeButtonVisible = HomeButtonEnable = true;
            HelpButtonEnable = HelpButtonVisible = false;
            MainButtonVisible = MainButtonEnable = false;
            CancelButtonEnable = CancelButtonVisible = false;
            ViewLogButtonEnable = ViewLogButtonVisible = false;
            SecondaryButtonEnable = SecondaryButtonVisible = false;
            BackButtonEnable = BackButtonVisible = false;
            SaveButtonVisible = SaveButtonEnable = false;
            Global.Instance.ProgressBarVisible = false;
            // The log window is shared through Global. Closing it and clearing the reference lets
            // the next ViewLogAction create a fresh one.
            if (Global.Instance.LogWindow != null)
            {
                Global.Instance.LogWindow.Close();
                Global.Instance.LogWindow = null;
            }
        }

        public override void ViewLogAction(object sender, HandledEventArgs args)
        {
            base.ViewLogAction(sender, args);

            // Only one log window exists at a time. A new one is built and stored in Global before
            // Show; otherwise the open one is brought to the front.
            if (Global.Instance.LogWindow == null)
            {
                RecoveryLogWindow rwv = new RecoveryLogWindow();
                Global.Instance.LogWindow = rwv;
                // Receives the files the remover handled and is put in RemoverLog mode; the
                // recovery screen sets RecoveryPath instead.
                rwv.SetData(Params.ProcessedFiles);
                rwv.RemoverLog = true;
                rwv.Title = "Remove results";
                rwv.Closed += new EventHandler(Global.Instance.LogWindow_Closed);
                rwv.Show();
            }
            else
            {
                Global.Instance.LogWindow.Activate();
            }
        }

        public override void HomeAction(object sender, HandledEventArgs args)
        {
            // If the scanner's caddy still holds items, the user is asked first. A false answer
            // marks the event handled and returns before telemetry, the padding restore and the
            // scanner reset.
            if (scanner.IsExists && scanner.Caddy.Count > 0)
            {
                if (!scanner.ShowExitMessage())
                {
                    args.Handled = true;
                    return;
                }
            }
            Telemetry.ga4ExtraTilesScanEffect();
            ToolBarLeftPadding = ToolBarLeftPaddingStored;
            Global.Instance.CleanupScanner.ResetScaner();
        }

        public override void QuitAction(object sender, HandledEventArgs args)
        {
            // Same exit check as HomeAction, except that the toolbar padding is not restored.
            if (scanner.IsExists && scanner.Caddy.Count > 0)
            {
                if (!scanner.ShowExitMessage())
                {
                    args.Handled = true;
                    return;
                }
            }
            Telemetry.ga4ExtraTilesScanEffect();
            Global.Instance.CleanupScanner.ResetScaner();
        }
    }
}
