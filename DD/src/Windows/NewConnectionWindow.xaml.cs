/*
 * Collects host, port, user name and password and passes them to
 * DisksEnumerator.shared.connectSSH. The dialog result becomes true only when the callback reports
 * no error. While the request runs, every input is disabled; the callback re-enables them on the
 * main thread. Port input is filtered on key down, preview key down, text composition and text
 * change, so the box holds nothing or a number from 1 to 65535. An empty box means port 22.
 * Connect stays enabled only while user name and password are both non-empty.
 */
using DD.classes;
using DD.Resources.Strings;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DD.Windows
{
    /// <summary>
    /// Логика взаимодействия для NewConnectionWindow.xaml
    /// </summary>
    public partial class NewConnectionWindow : Window
    {
        /// <summary>
        /// Last accepted port value; txtPort_TextChanged writes it back into the box whenever the
        /// typed text cannot be used.
        /// </summary>
        UInt64 port = 22;
        bool isClosed = false;
        public NewConnectionWindow()
        {
            InitializeComponent();

            // Lets the connection callback skip setting DialogResult if the window was closed
            // while the connection was in progress.
            Closed += (s, e) => isClosed = true;

            // Set before subscribing to TextChanged, so the initial value is not run through
            // txtPort_TextChanged.
            txtPort.Text = "22";
            
            txtPort.TextChanged += txtPort_TextChanged;

            CheckLoginAndPAsswordIsEmpty();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            txtIP.IsEnabled = txtPort.IsEnabled = txtUserName.IsEnabled = txtPassword.IsEnabled = chkSave.IsEnabled = btnConnect.IsEnabled = btnCancel.IsEnabled = false;
            UInt16 realPort;
            if (String.IsNullOrEmpty(txtPort.Text))
            {
                realPort = Convert.ToUInt16(22);
            }
            else
            {
                realPort = Convert.ToUInt16(txtPort.Text);
            }
            NortaRo.DisksEnumerator.shared.connectSSH(txtIP.Text, realPort, txtUserName.Text, txtPassword.Password, chkSave.IsChecked.Value, CompleteDiskCallback);
        }

        private void CompleteDiskCallback(string error, NortaRo.DiskInfo disk)
        {
            // Controls are touched only inside this main-thread action.
            DD.classes.Utils.ExecuteActionInMainThread(() =>
            {
                txtIP.IsEnabled = txtPort.IsEnabled = txtUserName.IsEnabled = txtPassword.IsEnabled = chkSave.IsEnabled = btnConnect.IsEnabled = btnCancel.IsEnabled = true;
                if (!String.IsNullOrEmpty(error))
                {
                    String caption = "Connect failed.";
                    CustomMessageBox.Show(String.Format("Error: {0}", error), caption, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    if (!isClosed)
                    {
                        DialogResult = true;
                        Close();
                    }
                }
            });
        }

        /// <summary>
        /// ValidateText returns true for text to reject, and e.Handled = true drops the typed text.
        /// Digits are also rejected when the result leaves 1..65535: with "6553" in the box, typing
        /// "6" gives 65536 and is dropped, while "5" gives 65535 and is kept.
        /// </summary>
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            bool validateText = ValidateText(e.Text);
            if (!validateText)
            {
                String str = ((TextBox)sender).Text + e.Text;
                if (!String.IsNullOrEmpty(str))
                {
                    UInt64 val = Convert.ToUInt64(str);
                    if (val > 65535 || val == 0)
                    {
                        validateText = true;
                    }
                }
            }
            e.Handled = validateText;
        }

        /// <summary>
        /// Returns true, meaning reject, when the string holds any non-digit or cannot be converted
        /// to UInt64; an empty string fails the conversion and is rejected too.
        /// </summary>
        private bool ValidateText(String str)
        {
            Regex regex = new Regex("[^0-9]+");
            bool validateText = regex.IsMatch(str);
            if (!validateText)
            {
                try
                {
                    UInt64 val = Convert.ToUInt64(str);
                }
                catch (Exception e)
                {
                    validateText = true;
                }

            }

            return validateText;
        }
        private void txtPort_KeyDown(object sender, KeyEventArgs e)
        {

            // Escape is left unhandled so it can reach the window's KeyDown handler and close the
            // dialog.
            if (e.Key == Key.Escape)
                return;
                
            var isdigit = ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) || e.Key==Key.Tab);
            e.Handled = !isdigit;
        }

        private void txtPort_PreviewKeyDown(object sender, KeyEventArgs e)
        {

            // The paste is blocked unless the clipboard text is all digits and between 1 and
            // 65535; a valid paste falls through and is allowed, because the key is not Space.
            if (Key.V == e.Key && ModifierKeys.Control == Keyboard.Modifiers)
            {
                var text = System.Windows.Clipboard.GetData(System.Windows.DataFormats.Text) as string;
                if (text == null || ValidateText(text))
                {
                    e.Handled = true;
                    return;
                }
                UInt64 val = Convert.ToUInt64(text);

                if (val > 65535 || val == 0)
                {
                    e.Handled = true;
                    return;

                }
            }
            e.Handled = e.Key == Key.Space;
        }

        private void txtPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Detached while running because writing txtPort.Text below would otherwise re-enter
            // this handler.
            txtPort.TextChanged -= txtPort_TextChanged;
            try
            {
                UInt64 val = Convert.ToUInt64(txtPort.Text);

                // Out-of-range values become 22, and text that fails conversion keeps the previous
                // port. The box is then rewritten, so "0080" becomes "80" and "0" becomes "22",
                // while an empty box stays empty.
                if (val > 65535 || val == 0)
                {
                    val = 22;
                }
                port = val;
            }
            catch (Exception ex)
            {
            }
            if (!String.IsNullOrEmpty(txtPort.Text))
            {
                txtPort.Text = port.ToString();
            }
            txtPort.TextChanged += txtPort_TextChanged;
        }

        private void txtUserName_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrEmpty(txtIP.Text))
            {
                try
                {
                    Uri url = null;
                    int _port = String.IsNullOrEmpty(txtPort.Text) ? 0 : Convert.ToInt32(txtPort.Text);
                    if (_port == 22 || _port == 0)
                    {
                        url = new Uri(String.Format("ssh://{0}/", txtIP.Text));
                    }
                    else
                    {
                        url = new Uri(String.Format("ssh://{0}:{1}/", txtIP.Text, _port));
                    }
                    if (url != null)
                    {
                        // A saved password for this address and user name, if any, is filled in;
                        // any exception, such as from a malformed host, is swallowed and leaves
                        // the fields unchanged.
                        String password = NortaRo.SSHConnection.savedPass(url, txtUserName.Text);
                        if (!String.IsNullOrEmpty(password))
                        {
                            txtPassword.Password = password;
                        }
                    }

                    CheckLoginAndPAsswordIsEmpty();
                }
                catch (Exception ex)
                {
                }
            }
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the password box starts the connection the same way the Connect button
            // does.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                btnConnect_Click(sender, e);
                
            }
        }

        private void CheckLoginAndPAsswordIsEmpty()
        {
            if (!String.IsNullOrEmpty(txtPassword.Password) && !String.IsNullOrEmpty(txtUserName.Text))
            {
                btnConnect.IsEnabled = true;
            }
            else
            {
                btnConnect.IsEnabled = false;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.txtIP.Focus();
        }

        private void txtBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckLoginAndPAsswordIsEmpty();
        }

        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            CheckLoginAndPAsswordIsEmpty();
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenUrl(Default_aspx.msg3817);
        }
    }
}
