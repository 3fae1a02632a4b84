/*
 * Alert window whose three buttons each call a handler that the caller assigns, passing the window
 * as sender and null arguments; the first button also sets DialogResult to true.
 */
namespace DD
{
    using System;
    using System.Windows.Controls;

    using AT.MIN;

    using DD.classes;

    using NortaRo;

    using Microsoft.Win32;



    using System.Windows;
    /// <summary>
    /// CustomAlertWindow.xaml
    /// </summary>
    public partial class CustomAlertWindow : Window
    {
        /// <summary>
        /// Callers assign these before any button is clicked, since each click invokes its handler
        /// directly.
        /// </summary>
        public EventHandler OnActionHandler1;
        public EventHandler OnActionHandler2;
        public EventHandler OnActionHandler3;
        public CustomAlertWindow()
        {

            InitializeComponent();

        }


        private void BtnAction1_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            OnActionHandler1(this, null);
        }

        private void BtnAction2_Click(object sender, RoutedEventArgs e)
        {
            OnActionHandler2(this, null);
        }

        private void BtnAction3_Click(object sender, RoutedEventArgs e)
        {
            OnActionHandler3(this, null);
        }
    }
}
