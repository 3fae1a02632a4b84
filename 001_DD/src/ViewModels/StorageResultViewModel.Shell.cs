using System;
using System.Collections.Generic;
using DD.UserControls;

namespace DD.ViewModels
{
    /// <summary>
    /// Members of the results screen that its views and its other part use: the main view model
    /// it belongs to, the preview panel's state, the info box, and the toolbar states kept while
    /// a dialog runs.
    /// </summary>
    public partial class StorageResultViewModel
    {
        private bool infoBoxVisible;
        private Dictionary<string, bool> savedButtonStates;

        /// <summary>The preview of the selected file should show again (its content changed).</summary>
        public event Action ReloadPreview;

        /// <summary>The main view model that shows this screen.</summary>
        public MainViewModel ParentModel => Global.Instance.MainModel;

        /// <summary>The preview panel is open (the toolbar's preview button).</summary>
        public bool PreviewVisible
        {
            get => MainToolbar.Instance.PreviewVisible;
            set
            {
                MainToolbar.Instance.PreviewVisible = value;
                PreviewButtonChecked = value;
                OnPropertyChanged(nameof(PreviewVisible));
            }
        }

        /// <summary>The "preview" tip notification, while it is open.</summary>
        public ucFloatingNotification PreviewNotification { get; set; }

        /// <summary>The info box over the results (scan state, recover hint).</summary>
        public bool InfoBoxVisible
        {
            get => infoBoxVisible;
            set { infoBoxVisible = value; OnPropertyChanged(nameof(InfoBoxVisible)); }
        }

        /// <summary>Asks the view to show the selected file's preview again.</summary>
        public void RaiseReloadPreview()
        {
            ReloadPreview?.Invoke();
        }

        /// <summary>Keeps the toolbar buttons' enabled states (a dialog disables them for a while).</summary>
        private void SaveButtonStates()
        {
            savedButtonStates = new Dictionary<string, bool>
            {
                [nameof(MainButtonEnable)] = MainButtonEnable,
                [nameof(SecondaryButtonEnable)] = SecondaryButtonEnable,
                [nameof(HomeButtonEnable)] = HomeButtonEnable,
                [nameof(BackButtonEnable)] = BackButtonEnable,
                [nameof(SaveButtonEnable)] = SaveButtonEnable,
                [nameof(StartStopButtonEnable)] = StartStopButtonEnable,
                [nameof(HexButtonEnable)] = HexButtonEnable,
                [nameof(PreviewButtonEnable)] = PreviewButtonEnable
            };
        }

        /// <summary>Puts back the states SaveButtonStates kept.</summary>
        private void RestoreButtonStates()
        {
            var s = savedButtonStates;
            if (s == null)
                return;
            savedButtonStates = null;
            MainButtonEnable = s[nameof(MainButtonEnable)];
            SecondaryButtonEnable = s[nameof(SecondaryButtonEnable)];
            HomeButtonEnable = s[nameof(HomeButtonEnable)];
            BackButtonEnable = s[nameof(BackButtonEnable)];
            SaveButtonEnable = s[nameof(SaveButtonEnable)];
            StartStopButtonEnable = s[nameof(StartStopButtonEnable)];
            HexButtonEnable = s[nameof(HexButtonEnable)];
            PreviewButtonEnable = s[nameof(PreviewButtonEnable)];
        }
    }
}
