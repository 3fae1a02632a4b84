/*
 * View model for a start screen that opens with its splash view shown and hides it once OK is
 * pressed. Each time navigation is updated it sets the title and turns the back and home buttons
 * off and help on, and it hides home, help and main buttons when the view closes.
 */
namespace DD.ViewModels
{
  public class DuplicatesStartViewModel : BaseViewModel
  {
    public DuplicatesStartViewModel()
    {
      this.SplashViewVisible = true;
    }

    public override void WillClosingView()
    {
      base.WillClosingView();
      this.HomeButtonVisible = this.HomeButtonEnable = false;
      this.HelpButtonEnable = this.HelpButtonVisible = false;
      this.MainButtonVisible = this.MainButtonEnable = false;
    }

    public override void UpdateNaviControls()
    {
      base.UpdateNaviControls();
      this.Title = "Disk Drill";
      this.BackButtonEnable = false;
      this.HomeButtonVisible = this.HomeButtonEnable = false;
      this.HelpButtonEnable = this.HelpButtonVisible = true;
    }

    public override void OKAction(
      object sender,
      System.ComponentModel.HandledEventArgs args)
    {
      base.OKAction(sender, args);
      // The base handler runs first, and only then is the splash hidden.
      this.SplashViewVisible = false;
    }
  }
}
