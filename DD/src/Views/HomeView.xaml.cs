/*
 * Hosts the home screen and keeps the main toolbar's left padding equal to the side bar tree's
 * width whenever that width changes.
 */
using System.Windows;
using System.Windows.Controls;
using DD.classes;


namespace DD.Views
{
    /// <summary>
    /// Interaction logic for HomeView.xaml
    /// </summary>
    public partial class HomeView : BaseView
    {
        public HomeView()
        {
            InitializeComponent();
        }

        private void SideBarTreeView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            MainToolbar.Instance.ToolBarLeftPadding = e.NewSize.Width;
        }
    }
}
