/*
 * A password prompt whose caller reads Result, PasswordString and SaveToKeyChain after the window
 * closes. The constructor sets the caption, message, button labels and check-box visibility. The
 * OK and Cancel handlers, also reached by Enter and Escape in the password box, set the result and
 * close the window.
 */
using System.Windows;
using System.Windows.Input;

namespace DD
{
    /// <summary>
    /// Password input window.
    /// </summary>
    internal partial class PasswordWindow : Window
    {
        /// <summary>
        /// Stays at the enum default, None, if the window is closed without either button.
        /// </summary>
        public MessageBoxResult Result { get; set; }
        public bool SaveToKeyChain => chkSave.IsChecked ?? false;
        /// <summary>
        /// Holds the typed password after OK and null after Cancel; it is otherwise the empty
        /// string.
        /// </summary>
        public string PasswordString { get; set; } = string.Empty;

        /// <param name="title">Window title</param>
        /// <param name="informativeText">Informative message</param>
        /// <param name="buttons">Arbitral list of button names. Empty or missing item will show default button</param>
        /// <param name="showSaveCheckBox">Show checkbox to store passsword in keychain.</param>
        public PasswordWindow(string title, string informativeText, string[] buttons, bool showSaveCheckBox = false)
        {
            InitializeComponent();
            TextBlock_Caption.Text = title;
            TextBlock_Message.Text = informativeText;
            Button_OK.Visibility = Visibility.Visible;
            Button_Cancel.Visibility = Visibility.Collapsed;
            chkSave.Visibility = showSaveCheckBox ? Visibility.Visible : Visibility.Collapsed;
            // With no labels, both default buttons are shown. One label shows only OK with that
            // text. Two or more labels show OK and Cancel, and any further labels are ignored.
            if (buttons.Length == 0)
            {
                Button_OK.Content = DD.Resources.Strings.Default_aspx.msgok;
                Button_Cancel.Content = DD.Resources.Strings.Default_aspx.msgcancel;
                Button_Cancel.Visibility = Visibility.Visible;
            }
            else
            {
                Button_OK.Content = buttons[0];
                if (buttons.Length > 1)
                {
                    Button_Cancel.Content = buttons[1];
                    Button_Cancel.Visibility = Visibility.Visible;
                }
            }
            // Focus goes to the password box, so Enter and Escape there act as OK and Cancel
            // straight away.
            txtPassword.Focus();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            PasswordString = txtPassword.Password;
            Result = MessageBoxResult.OK;
            Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            PasswordString = null;
            Close();
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Button_OK_Click(sender, e);
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Button_Cancel_Click(sender, e);
            }
        }
    }
}
