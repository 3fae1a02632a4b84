/*
 * Builds the summary screen shown after a backup run, from a BackupParameters object given to the
 * constructor. The constructor clears the shared progress state and keeps the parameters.
 * UpdateControls calls the base first, then fills the inherited bindable properties and picks the
 * success or error look by whether Params.Error is null. The secondary button opens Windows
 * Explorer with the backup file selected.
 */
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
using System.Diagnostics;
using Strings_Default_aspx = DD.Resources.Strings.Default_aspx;

namespace DD.ViewModels
{
    public class BackupCompleteViewModel  : BaseCompleteViewModel
    {
        #region Private properties

        /// <summary>
        /// Set only in the constructor; UpdateControls and SecondaryAction dereference it and its
        /// DiskItem with no null check, so a non-null value with a DiskItem is required.
        /// </summary>
        private BackupParameters Params { get; set; }

        #endregion

        #region Init methods

        public BackupCompleteViewModel(BackupParameters p)
        {
            Global.Instance.ResetProgress();
            Params = p; 
        }

        #endregion

        #region Public override methods

        public override void OpenFileAction(object sender, HandledEventArgs args)
        {
            //nothing
            args.Handled = true;
        }

        public override void UpdateControls()
        {
            base.UpdateControls();

            Title = "Disk Drill";
            FirstCommandParam = MainCommands.cmdHome;
            MainImageSource = Params.DiskItem.ImageJumbo;
            // A null Error means success: done icon, CompleteOk and an empty state label. Any
            // non-null Error switches to the alert icon and CompleteErr, and the error text itself
            // becomes the main caption.
            if (Params.Error == null)
            {
                StateImageSource = Utils.FindImageByName("ScanDoneIcon");
                CompleteSate = PrState.CompleteOk;
                StateLabel = ""; 
                MainCaptionLabel = Strings_Default_aspx.msg2713;
            }
            else
            {
                StateImageSource = Utils.FindImageByName("YellowAlert");
                CompleteSate = PrState.CompleteErr;
                StateLabel = Strings_Default_aspx.msg0831;
                MainCaptionLabel = Params.Error;
            }
            PathLabel = Strings_Default_aspx.msg2898; 
            PathValue = Params.BackupPath;
            DescriptionValue = Strings_Default_aspx.msg2714;
            TutorialLabel = Strings_Default_aspx.msg2336;
            FirstButtonTitle = Strings_Default_aspx.msg2715;
            DescriptionVisible = true;
            MethodVisible = false;
            SecondaryButtonTitle = Strings_Default_aspx.msg3461;
            SecondaryButtonEnabled = true;
            SourceLabel = Params.DiskItem.Label;
            SourceTypeLabel = Params.DiskItem.GroupName;
        }

        public override void SecondaryAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
            base.SecondaryAction(sender, args);
            // The /select switch opens the containing folder with the backup highlighted; the
            // quotes keep a path with spaces as one argument.
            Process.Start("explorer.exe", " /select, \"" + Params.BackupPath + "\"");
        }

        #endregion
    }
}
