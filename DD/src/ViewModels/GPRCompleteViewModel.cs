/*
 * Completion view model whose constructor sets every summary property directly, with no
 * UpdateControls override. It uses fixed quoted literal strings for the texts and shows the
 * success state.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DD.Commands;
using DD.Interfaces;
using DD.classes;
using AT.MIN;
using DD.Menus;
using NortaRo;
using DD.Resources.Strings;
using NortaRo.DD2Viewer;
using DD.Views.GPR;

namespace DD.ViewModels
{
    public class GPRCompleteViewModel : BaseCompleteViewModel
    {
        #region Init methods

        public GPRCompleteViewModel()
        {
            Title = "Disk Drill";
            FirstCommandParam = MainCommands.cmdHome;
            // The storage icon comes from the assembly's resource bitmap, converted to an
            // ImageSource for binding.
            MainImageSource = Properties.Resources.StorageIcon.ImageSourceFromBitmap();
            StateImageSource = Utils.FindImageByName("ScanDoneIcon");
            CompleteSate = PrState.CompleteOk;
            StateLabel = "'StateLabel'";
            MainCaptionLabel = "'MainCaptionLabel'";
            PathLabel = "'PathLabel'";
            PathValue = "'PathValue'";
            DescriptionValue = "'DescriptionValue'";
            TutorialLabel = "'TutorialLabel'";
            FirstButtonTitle = "'FirstButtonTitle'";
            DescriptionVisible = true;
            // Unlike the backup screen, both the description and method rows are shown.
            MethodVisible = true;
            SecondaryButtonTitle = "'SecondaryButtonTitle'";
            SecondaryButtonEnabled = true;
            SourceLabel = "'SourceLabel'";
            SourceTypeLabel = "'SourceTypeLabel'";
        }

        #endregion
    }
}
