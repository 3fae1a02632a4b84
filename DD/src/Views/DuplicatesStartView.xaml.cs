using System.Windows;

namespace DD.Views
{
    /// <summary>
    /// Interaction logic for DuplicatesStartView.xaml
    /// </summary>
    public partial class DuplicatesStartView : BaseView
    {
        public DuplicatesStartView()
        {
            InitializeComponent();
        }
    }
}
