/*
 * Code-behind for a tree side menu that forwards its selection changes to the view model in its
 * DataContext. That view model is fetched lazily, cached, and given a reference back to this tree,
 * and setting IgnoreSelection suppresses the next selection change.
 */
using System.Windows;
using System.Windows.Controls;
using DD.ViewModels;

namespace DD.Views {
    public partial class SideBarTreeView : BaseView {
        private BaseViewModel _viewModel;

        public bool IgnoreSelection { get; set; }

        public SideBarTreeView() {
            InitializeComponent();
            TreeViewSideMenu.SelectedItemChanged += TreeView_SelectedItemChanged;
        }

        /// <summary>
        /// The cast and back-link run only on the first read, so later DataContext changes are not
        /// picked up.
        /// </summary>
        private BaseViewModel ViewModel {
            get {
                if (_viewModel is null) {
                    _viewModel = (BaseViewModel)DataContext;
                    _viewModel.SideBarTree = this;
                }
                return _viewModel;
            }
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (IgnoreSelection)
            {
                // This resets the flag so that only one change is swallowed and the next one is
                // forwarded again.
                IgnoreSelection = false;
                return;
            }
            ViewModel?.SideMenuSelectedItemChanged(TreeViewSideMenu.SelectedItem, e);
        }

        private void TreeViewSideMenu_Loaded(object sender, RoutedEventArgs e) {
            // Reading the view model registers this tree with it, so the screen can reach the
            // tree (IgnoreSelection) before the first selection change.
            if (DataContext is BaseViewModel)
                _ = ViewModel;
        }
    }
}
