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
        /// Toolbar layout is declared entirely in XAML; this only loads it.
        /// </summary>
        public MainToolbarView()
        {
            InitializeComponent();
        }
    }
}
