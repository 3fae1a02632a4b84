/*
 * Shows the license status and takes an activation key. The constructor picks which of three panel
 * pairs is visible (info, key entry, success) and fills in the caption and the remaining-size
 * text. Pressing Return in the key box, or the submit button, runs OnTryAgain, which checks the
 * key and starts activation on a background thread through ActivationProcessHelper. That helper
 * reports back through OnActivationBegin and OnActivationComplete, which switch to the success
 * panels or close the window. Closing the window resets the telemetry activation source.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DD.classes;
using DD.Resources.Strings;
using NortaRo;
using AT.MIN;
using DD;

namespace DD
{
    public partial class ActivationWnd : Window
    {      
        private App curApp;

        public ActivationWnd()
        {
            InitializeComponent();
            tbKey.KeyUp += TbKey_KeyUp;
            this.PreviewKeyDown += HandleEsc;
            this.Closed += ActivationWnd_Closed;
            tbKey.Text = "";

            // The App instance gives InitLeftSize the remaining and allowed limits.
            curApp = (App)App.Current;
            
            // The window opens on the info view, and the key-entry and success panels stay hidden
            // until ShowEnterKeyView or ActivatingSuccess switches to them.
            panelActivateInfo.Visibility = Visibility.Visible;
            panelActivateInfoButtons.Visibility = Visibility.Visible;

            panelActivate.Visibility = Visibility.Collapsed;
            panelActivateButtons.Visibility = Visibility.Collapsed;

            panelActivateSuccess.Visibility = Visibility.Collapsed;
            panelActivateSuccessButtons.Visibility = Visibility.Collapsed;

            tbKey.IsEnabled = true;
            btnActivate.IsEnabled = true;

            curApp = (App)App.Current;
            // The license name is mapped to a localized label, and the product prefix is added if
            // it is missing. For an unactivated copy, this caption is then replaced by a fixed
            // trial caption.
            string l = GetLicense(ActivationHelper.GetLicence());
            if (!l.StartsWith("Disk Drill"))
            {
                l = string.Format("Disk Drill {0}", l);
            }
            this.lblCaption.Text = l;
            if (!ActivationHelper.IsActivated)
            {

                string ver_s = string.Format("Disk Drill {0}", Default_aspx.msg2070);
                this.lblCaption.Text = ver_s;

                InitLeftSize();
            }
            else
            {
                this.lblLeftSize.Text = Default_aspx.msg2894;
                // Strips the product prefix again so that only the edition name goes into the
                // localized info message.
                l = l.Replace("Disk Drill", "");
                l = l.Trim();
                this.lblInfo.Text = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString("msg2895"), l);
            }

            // Runs OnPaste instead of the text box's default paste handling.
            DataObject.AddPastingHandler(this.tbKey, OnPaste);
        }
        public void ShowEnterKeyView()
        {
            this.panelActivate.Visibility = Visibility.Visible;
            this.panelActivateButtons.Visibility = Visibility.Visible;

            this.panelActivateInfo.Visibility = Visibility.Collapsed;
            this.panelActivateInfoButtons.Visibility = Visibility.Collapsed;

            this.tbKey.Focus();
        }

        private void ActivationWnd_Closed(object sender, EventArgs e)
        {
            DiskDrill.GA.Telemetry.setActivationSource(DiskDrill.GA.Telemetry.ActivationSource.NotSet);
        }
        /// <summary>
        /// Maps an edition prefix to its localized name. A license starting with "Enterprise" or
        /// "Expert" gets the matching resource string, and any other value is returned unchanged.
        /// </summary>
        private string GetLicense(string license)
        {
            if (license.StartsWith("Enterprise"))
            {
                return Default_aspx.msg0420;

            }
            if (license.StartsWith("Expert"))
            {
                return Default_aspx.msg0419;
            }
            return license;
        }
       
        /// <summary>
        /// Replaces the whole key box with the trimmed clipboard text instead of inserting it at
        /// the caret. If the clipboard holds no Unicode text, the method returns before
        /// CancelCommand, so default paste handling still runs.
        /// </summary>
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {

            var isText = e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true);
            if (!isText)
                return;
            try
            {
                // Get the text that was pasted.
                string text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
                text = text.TrimEnd();
                text = text.TrimStart();
                text = text.Trim();
                tbKey.Text = text;
            }
            catch
            {
                tbKey.Text = "";
            }
            e.CancelCommand();
        }

        /// <summary>
        /// Colors the remaining-size label by thirds of the allowed limit, using integer division.
        /// For example, with AllowedLimit 900 the third is 300. A left value of 250 gets the first
        /// color, 450 the second and 600 the third, because the last test is &gt;=.
        /// </summary>
        private void InitLeftSize()
        {
            ulong left = curApp.LeftLimit;
            ulong one_third = curApp.AllowedLimit / 3;
            if (left <= one_third)
            {
                lblLeftSize.Foreground = new SolidColorBrush(Color.FromRgb(208, 2, 27));
            }
            if ((left > one_third) && (left < (one_third * 2)))
            {
                lblLeftSize.Foreground = new SolidColorBrush(Color.FromRgb(245, 143, 5));
            }
            if (left >= (one_third * 2))
            {
                lblLeftSize.Foreground = new SolidColorBrush(Color.FromRgb(0, 204, 52));
            }

            // Values under 1024 are passed to StringFromSize with convert false, and the allowed
            // limit is always passed with true.
            bool convert = left >= 1024;

            string s = AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg2718"), StringExtension.StringFromSize(left, convert),
                                               StringExtension.StringFromSize(curApp.AllowedLimit, true));

            // The localized message contains bold tags, and the plain TextBlock cannot render
            // them, so they are removed.
            s = s.Replace("<b>", "");
            s = s.Replace("</b>", "");

            lblLeftSize.Text = s;
        }
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape)
                this.Close();
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OnTryAgain(null, null);
        }
        /// <summary>
        /// Uses Dispatcher.Invoke, which blocks until the UI has updated. That lets the activation
        /// thread and the helper callbacks call this method from off the UI thread.
        /// </summary>
        public void EnableControls(bool enable)
        {
            Action a = () =>
            {
                this.tbKey.IsEnabled = enable;
                this.btnActivate.IsEnabled = enable;
                this.btnCancel.IsEnabled = enable;
                this.btnLost.IsEnabled = enable;
                this.btnClear.IsEnabled = enable;
            };
            this.Dispatcher.Invoke(a, System.Windows.Threading.DispatcherPriority.Normal);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnLost_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenUrl("https://verify.example/recover/");
        }

        public void btnEnter_Click(object sender, RoutedEventArgs e)
        {
            ShowEnterKeyView();
        }

        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            DiskDrill.GA.Telemetry.SendUpgrade();
            Utils.OpenUrl(Localizer.LocalizeString("msg3145"));
        }


        private void btnClearKey_Click(object sender, RoutedEventArgs e)
        {
            tbKey.Text = "";
            this.tbKey.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Only Return submits the key, and it is marked handled so it does not also reach other
        /// handlers.
        /// </summary>
        private void TbKey_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Return)
            {
                return;
            }
            e.Handled = true;
            Button_Click(sender, e);
        }

        /// <summary>
        /// Shows the clear button only while the trimmed key box is non-empty.
        /// </summary>
        private void tbKey_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            tbKey.Text = tbKey.Text.TrimEnd();
            tbKey.Text = tbKey.Text.TrimStart();
            tbKey.Text = tbKey.Text.Trim();
            if (tbKey.Text.Length == 0)
            {
                this.btnClear.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.btnClear.Visibility = Visibility.Visible;
            }
        }

        #region Implementation

        
        /// <summary>
        /// The key is uppercased before the check. If CheckKey rejects it, the method returns with
        /// controls still enabled and shows no message.
        /// </summary>
        private void OnTryAgain(object sender, EventArgs e)
        {
            string key = tbKey.Text.ToUpper();

            if (!ActivationHelper.CheckKey(key)) return;

            this.EnableControls(false);
            // Controls stay disabled until OnActivationComplete re-enables them. Marking the
            // thread as background keeps it from holding the process open if the app exits
            // mid-activation.
            Thread activationThread = new Thread(new ThreadStart(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    doActivate(key);
                }));
            activationThread.Start();

        }
        public void OnActivationBegin(object sender, EventArgs e)
        {
            this.EnableControls(false);
        }
        /// <summary>
        /// The failure branches close the window only when the completion args are not a
        /// HandledEventArgs already marked Handled. A missing key just closes the window. An
        /// expired key, an invalid key or too many activations also opens an owned modal offer
        /// window after closing.
        /// </summary>
        public void OnActivationComplete(object sender, EventArgs e)
        {
            this.EnableControls(true);

            if (ActivationHelper.IsActivated)
            {
                ActivatingSuccess();
            }
            else
            {
                HandledEventArgs hlde = e as HandledEventArgs;
                if (hlde != null && hlde.Handled) return;

                if (ActivationHelper.LastAnswer == activationStatus.license_key_not_found)
                {
                    Utils.ExecuteActionInMainThread(new Action(() =>
                        {
                            this.Close();
                        }));
                }
                else if (ActivationHelper.LastAnswer == activationStatus.key_expired ||
                         ActivationHelper.LastAnswer == activationStatus.key_invalid||
                    ActivationHelper.LastAnswer == activationStatus.too_many_activations)
                {
                    Utils.ExecuteActionInMainThread(new Action(() =>
                        {
                            this.Close();
                            (new DD.Windows.UpdateOfferWindow(false) { Owner = Global.Instance.MainWindow }).ShowDialog();
                            
                        }));
                }
            }
        }
        public void ShowOffer(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Queued asynchronously on the application dispatcher, so it returns at once and can be
        /// called from the completion callback on any thread.
        /// </summary>
        public void ActivatingSuccess()
        {
            Action a = (() =>
            {
                panelActivateInfo.Visibility = Visibility.Collapsed;
                panelActivateInfoButtons.Visibility = Visibility.Collapsed;

                panelActivate.Visibility = Visibility.Collapsed;
                panelActivateButtons.Visibility = Visibility.Collapsed;

                panelActivateSuccess.Visibility = Visibility.Visible;
                panelActivateSuccessButtons.Visibility = Visibility.Visible;

                Logger.Info("Activator: activation success");


            });

            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, a);
        }
        /// <summary>
        /// Passes this window's begin, complete and retry methods to the helper as callbacks, so
        /// the helper drives the UI state through them.
        /// </summary>
        public void doActivate(string key)
        {
            ActivationProcessHelper helper = new ActivationProcessHelper
            {

                OnActivationBeginHandler = OnActivationBegin,
                OnActivationCompleteHandler = OnActivationComplete,
                OnTryAgainHandler = OnTryAgain,
            };
            helper.DoActivate(key);
        }

        #endregion


    }
}
