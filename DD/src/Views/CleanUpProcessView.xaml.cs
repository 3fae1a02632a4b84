/*
 * Code-behind for the clean-up progress screen; it only builds its XAML layout and adds no logic
 * to BaseView.
 */
using System.Windows;
using System.Windows.Controls;
using DD;
using DD.classes;
using DD.UserControls;
using DD.ViewModels;

namespace DD.Views
{
    /// <summary>
    /// Interaction logic for CleanUpProcessView.xaml
    /// </summary>
    public partial class CleanUpProcessView : BaseView
    {
        public CleanUpProcessView()
        {
            InitializeComponent();
        }
    }
}
