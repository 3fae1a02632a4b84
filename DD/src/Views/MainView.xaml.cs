/*
 * Code-behind for the main window content; it only builds its XAML layout and adds nothing beyond
 * what BaseView provides.
 */
using System.Windows;
using System.Windows.Controls;
using DD;
using DD.classes;
using DD.PreferenceController;
using DD.UserControls;
using DD.ViewModels;
using NortaRo;
using NortaRo.Scanners;

namespace DD.Views 
{
	/// <summary>
	/// Interaction logic for MainView.xaml
	/// </summary>
	public partial class MainView : BaseView
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}
