using System.Windows;
using System.Windows.Controls;
using DD;
using DD.classes;
using DD.Commands;
using DD.ViewModels;
using NortaRo;
using NortaRo.Scanners;
using static System.Net.Mime.MediaTypeNames;
using Image = System.Windows.Controls.Image;
using Button = System.Windows.Controls.Button;
using System.Security.Policy;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace DD.Views
{
    /// <summary>
    /// Логика взаимодействия для MainToolbarView.xaml
    /// </summary>
    public partial class MainToolbarView : BaseView
    {
        /// <summary>
        /// The toolbar's buttons are declared in XAML over the current screen's view model.
        /// </summary>
        public MainToolbarView()
        {
            InitializeComponent();
            // The search box has no binding of its own: Enter (or clearing it) hands its text to
            // the current screen and runs the search command; the screen clearing its
            // SearchBoxText clears the box.
            MainSearchBox.OnSearchAction += MainSearchBox_OnSearchAction;
            DataContextChanged += MainToolbarView_DataContextChanged;
        }

        /// <summary>True while the box follows the screen's text, which is no search request.</summary>
        private bool syncingSearchText;

        private void MainSearchBox_OnSearchAction(object sender, System.EventArgs e)
        {
            if (!syncingSearchText && DataContext is BaseViewModel vm)
            {
                vm.SearchBoxText = MainSearchBox.SearchTextValue;
                Global.Instance.MainCommand?.Execute(MainCommands.cmdSearch);
            }
        }

        private void MainToolbarView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is BaseViewModel oldVm)
                oldVm.PropertyChanged -= ViewModel_PropertyChanged;
            if (e.NewValue is BaseViewModel newVm)
            {
                newVm.PropertyChanged += ViewModel_PropertyChanged;
                SyncSearchText(newVm);
            }
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SearchBoxText" && sender is BaseViewModel vm)
                SyncSearchText(vm);
        }

        private void SyncSearchText(BaseViewModel vm)
        {
            string text = vm.SearchBoxText ?? string.Empty;
            if (MainSearchBox.SearchTextValue != text)
            {
                syncingSearchText = true;
                MainSearchBox.SearchTextValue = text;
                syncingSearchText = false;
            }
        }
    }
}
