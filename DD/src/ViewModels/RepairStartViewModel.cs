/*
 * Start screen for repair with a splash and a hidden tutorial link. Its OK action opens the
 * address from Utils.GetVRUrl.
 */
using DD.classes;
using System.Windows;

namespace DD.ViewModels
{
  internal class RepairStartViewModel : BaseViewModel
  {
    public static DependencyProperty TutorialLinkVisibleProperty = DependencyProperty.Register(nameof (TutorialLinkVisible), typeof (bool), typeof (RepairStartViewModel), new PropertyMetadata(false));

    public bool TutorialLinkVisible
    {
      get => (bool) this.GetValue(RepairStartViewModel.TutorialLinkVisibleProperty);
      set
      {
        this.SetValue(RepairStartViewModel.TutorialLinkVisibleProperty, value);
        this.OnPropertyChanged(nameof (TutorialLinkVisible));
      }
    }

    public RepairStartViewModel()
    {
      // The secondary button is turned off at construction, and the splash starts visible on every
      // launch, with no registry check.
      this.SecondaryButtonVisible = this.SecondaryButtonEnable = false;
      this.SplashViewVisible = true;
      this.TutorialLinkVisible = false;
    }

    public override void OKAction(
      object sender,
      System.ComponentModel.HandledEventArgs args)
    {
      // Does not call the base OK action; only opens the address, and the splash view is left as
      // it was.
      Utils.OpenUrl(Utils.GetVRUrl());
    }

    public override void UpdateNaviControls()
    {
      base.UpdateNaviControls();
      if (this.AppstatNotification == null)
        return;
      // Any app notification is closed whenever navigation is refreshed.
      Global.Instance.CloseNotification(this.AppstatNotification);
    }
  }
}
