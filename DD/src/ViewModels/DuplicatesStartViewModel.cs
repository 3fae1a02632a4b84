/*
 * Shows a splash view from construction until OKAction runs. The navigation overrides set the
 * title and show or hide the home, help and main buttons when the view is refreshed or about to
 * close.
 */
using System.ComponentModel;
using DD.classes;

namespace DD.ViewModels
{
    public class DuplicatesStartViewModel: BaseViewModel
    {
        public DuplicatesStartViewModel()
        {
            SplashViewVisible = true;
        }

        public override void WillClosingView()
        {
            base.WillClosingView();

            HomeButtonVisible = HomeButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = false;
            MainButtonVisible = MainButtonEnable = false;
        }

        public override void UpdateNaviControls()
        {
            base.UpdateNaviControls();

            Title = "Disk Drill";

            BackButtonEnable = false;
            HomeButtonVisible = HomeButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = true;
        }

        public override void OKAction(object sender, HandledEventArgs args)
        {
            base.OKAction(sender, args);
            SplashViewVisible = false;
        }
    }
}
