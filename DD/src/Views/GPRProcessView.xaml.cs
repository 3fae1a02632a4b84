/*
 * Code-behind for the GPR progress screen; it only builds its XAML layout and adds nothing beyond
 * what BaseView provides.
 */
using System.Windows;
using System.Windows.Controls;
using DD;
using DD.classes;
using DD.UserControls;
using DD.ViewModels;
using NortaRo;
using NortaRo.Scanners;

namespace DD.Views
{
    /// <summary>
    /// Interaction logic for GPRProcessView.xaml
    /// </summary>
    public partial class GPRProcessView : BaseView
    {
        public GPRProcessView()
        {
            InitializeComponent();
        }
    }
}
