using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Globalization;
using System.Reflection;
using DD.classes;
using NortaRo;
using AT.MIN;

namespace DD
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        private App curApp = null;

        public AboutWindow()
        {
            // Must run before the label assignments below, because it creates the named controls
            // they use.
            this.InitializeComponent();
            
            // Insert code required on object creation below this point.
            this.PreviewKeyDown += HandleEsc;
            
            // The localized format string receives the current year as its only argument.
            this.lblCopyright.Text = Tools.sprintf(Localizer.LocalizeString.Invoke("msg2764"), DateTime.Now.Year.ToString());

            this.lblVersion.Text = DD.Resources.Strings.Default_aspx.msg2700 + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString();

            var curLicence = ActivationHelper.GetLicence();
            // Unactivated installs show a fixed message in place of whatever GetLicence returned.
            if (!ActivationHelper.IsActivated)
            {
                curLicence = DD.Resources.Strings.Default_aspx.msg2070;
            }
            this.lblLicenseType.Text = curLicence;

            //Registered To
            this.lblRegTo.Visibility = Visibility.Collapsed;
            this.lblRegToCapt.Visibility = Visibility.Collapsed;
            // Trimming before the length test keeps a whitespace-only name from revealing the row.
            var subscriptionMail = ActivationHelper.GetName().Trim();
            if (ActivationHelper.IsActivated && subscriptionMail != null && subscriptionMail.Length > 0)
            {
                this.lblRegTo.Text = subscriptionMail;
                this.lblRegTo.Visibility = Visibility.Visible;
                this.lblRegToCapt.Visibility = Visibility.Visible;
            }

            if (ActivationHelper.IsSubscription && ActivationHelper.IsActivated)
            {
                lblExpiration.Visibility = Visibility.Visible;
                lblExpirationDate.Visibility = Visibility.Visible;
                string dt = ActivationHelper.SubscriptionExpirationDate.ToString("D");
                try
                {
                    // Last() throws if the culture lists no long-date patterns, which leads to the
                    // fallback below.
                    dt = ActivationHelper.SubscriptionExpirationDate.ToString(DateTimeFormatInfo.CurrentInfo.GetAllDateTimePatterns('D').Last());
                }
                catch
                {
                    // The fallback uses the UI culture, giving month-day text followed by a comma
                    // and the year.
                    DateTimeFormatInfo culture = System.Threading.Thread.CurrentThread.CurrentUICulture.DateTimeFormat;
                    dt = string.Format("{0}, {1}",
                                       ActivationHelper.SubscriptionExpirationDate.ToString("M", culture),
                                       ActivationHelper.SubscriptionExpirationDate.Year.ToString());
                }
                lblExpirationDate.Text = dt;
            }
            else
            {
                lblExpiration.Visibility = Visibility.Collapsed;
                lblExpirationDate.Visibility = Visibility.Collapsed;
            }
        }

        private void btnAboutLink_Click(object sender, RoutedEventArgs e)
        {
            DD.classes.Utils.OpenUrl("https://www.vendor.example");
        }

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels, so Escape is seen here before the focused child control
            // handles it.
            if (e.Key == Key.Escape)
                this.Close();
        }
    }
}
