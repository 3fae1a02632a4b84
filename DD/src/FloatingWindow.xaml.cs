using System.Windows;

namespace DD
{
    /// <summary>
    /// Interaction logic for FloatingWindow.xaml
    /// </summary>
    public partial class FloatingWindow : Window
    {
        /// <summary>
        /// A plain window; its layout is an empty grid.
        /// </summary>
        public FloatingWindow()
        {
            InitializeComponent();
        }
    }
}
