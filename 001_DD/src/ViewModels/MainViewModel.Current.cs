namespace DD.ViewModels
{
    public partial class MainViewModel
    {
        private BaseViewModel currentViewModel;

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
                OnPropertyChanged("CurrentViewModel");
            }
        }
    }
}
