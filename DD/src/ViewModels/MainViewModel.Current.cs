using System.ComponentModel;

namespace DD.ViewModels
{
    public partial class MainViewModel
    {
        private BaseViewModel currentViewModel;
        private HomeViewModel watchedHome;

        /// <summary>
        /// The screen the main view shows. The screen that leaves is told (WillClosingView); the
        /// new one sets its toolbar (UpdateControls).
        /// </summary>
        public BaseViewModel CurrentViewModel
        {
            get { return currentViewModel; }
            set
            {
                if (ReferenceEquals(currentViewModel, value))
                    return;
                currentViewModel?.WillClosingView();
                currentViewModel = value;
                currentViewModel?.UpdateControls();
                WatchHome(currentViewModel as HomeViewModel);
                OnPropertyChanged("CurrentViewModel");
                OnPropertyChanged("ToolbarModel");
            }
        }

        /// <summary>
        /// The screen whose toolbar state the toolbar shows: on the home screen the screen of
        /// the chosen side menu item (the home screen hands the toolbar's commands to it).
        /// </summary>
        public BaseViewModel ToolbarModel
        {
            get
            {
                if (currentViewModel is HomeViewModel home && home.SelectedViewModel != null)
                    return home.SelectedViewModel;
                return currentViewModel;
            }
        }

        private void WatchHome(HomeViewModel home)
        {
            if (ReferenceEquals(watchedHome, home))
                return;
            if (watchedHome != null)
                watchedHome.PropertyChanged -= OnHomeChanged;
            watchedHome = home;
            if (watchedHome != null)
                watchedHome.PropertyChanged += OnHomeChanged;
        }

        private void OnHomeChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedViewModel")
                OnPropertyChanged("ToolbarModel");
        }
    }
}
