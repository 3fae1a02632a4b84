/*
 * Code-behind for the process screen, which only builds its XAML layout on top of BaseView.
 */
using System.Windows;
using System.Windows.Controls;
using DD;
using DD.ViewModels;

namespace DD.Views
{
    /// <summary>
    /// Interaction logic for ProcessView.xaml
    /// </summary>
    public partial class ProcessView : BaseView
    {
        public ProcessView()
        {
            InitializeComponent();
        }
    }
}
