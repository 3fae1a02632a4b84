/*
 * Fills the About window's labels when it is constructed and lets Escape close it. The licence
 * label starts from the licence text held by ActivationHelper and may be replaced by a localized
 * edition name or an unactivated message. The registered-to name and its caption start hidden and
 * are shown only for an activated copy with a name.
 */
using AT.MIN;
using DD.classes;
using DD.Resources;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DD
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        private App curApp;

        public AboutWindow()
        {
            InitializeComponent();
            PreviewKeyDown += HandleEsc;
            lblCopyright.Text = Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke("msg2764"), DateTime.Now.Year.ToString());
            lblVersion.Text = $"{Strings.Default_aspx.msg2700} {Assembly.GetExecutingAssembly().GetName().Version.ToString()}";

            string version = DD.classes.ActivationHelper.GetLicence();
            // The checks run in order, so a licence text containing both words ends up as the
            // Expert name, and the activation check below overrides either.
            if (version.Contains("Enterprise")) {
                version = Strings.Default_aspx.msg0420;
            }
            if (version.Contains("Expert")) {
                version = Strings.Default_aspx.msg0419;
            }
            if (!DD.classes.ActivationHelper.IsActivated)
            {
                version = Strings.Default_aspx.msg2070;
            }

            lblLicenseType.Text = version;
            lblRegTo.Visibility = Visibility.Collapsed;
            lblRegToCapt.Visibility = Visibility.Collapsed;
            // The trimmed name is shown only when the copy is activated and the name is non-empty,
            // so a name of only spaces leaves both labels hidden.
            string regName = DD.classes.ActivationHelper.GetName().Trim();
            if (DD.classes.ActivationHelper.IsActivated && regName != null && (regName.Length > 0))
            {
                lblRegTo.Text = regName;
                lblRegTo.Visibility = Visibility.Visible;
                lblRegToCapt.Visibility = Visibility.Visible;
            }
        }

        private void btnAboutLink_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenUrl("https://www.ralleren.com");
        }

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
