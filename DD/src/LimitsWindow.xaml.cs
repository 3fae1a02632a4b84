/*
 * Shows how much data the current selection needs against the remaining allowance, and lets the
 * user enter an activation key. A key is checked locally, then activated on a background thread
 * through ActivationProcessHelper. The helper reports back through OnActivationBegin,
 * OnActivationComplete and OnTryAgain. EnableControls marshals control state onto the dispatcher,
 * so these callbacks can run from the worker thread. On success the window closes, and any
 * ActivationWnd owned by the main window is replaced by a new modal one. OnActivateActionHandler
 * then fires once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AT.MIN;
using DD.classes;
using DD.Windows;
using NortaRo;
using NortaRo.Inventory;

namespace DD
{
    public partial class LimitsWindow : System.Windows.Window
    {
        public event EventHandler OnCloseActionHandler;
        public event EventHandler OnActivateActionHandler;

        /// <summary>
        /// When set to something other than None, this command becomes the sender of
        /// OnActivateActionHandler; otherwise the window itself is the sender.
        /// </summary>
        public Commands.MainCommands CompleteCommand { get; set; }

        public LimitsWindow()
        {
            InitializeComponent();

            // Enter in the key box starts activation, and Escape anywhere closes the window.
            tbKey.KeyUp += TbKey_KeyUp;
            this.PreviewKeyDown += HandleEsc;

            SetLimitInfo();
            tbKey.Text = "";
        }

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        // I wish it was in LimitsDialogProvider so that it is reusable but as the LimitDialogProvider
        // instance can be destroyed while this window will still do something with it.
        public void doActivate(string key)
        {
            // doActivate is registered as nothing here; OnTryAgain is handed to the helper
            // instead, so a retry re-reads the key box and starts a new worker thread.
            ActivationProcessHelper helper = new ActivationProcessHelper();

            helper.OnActivationBeginHandler = OnActivationBegin;
            helper.OnActivationCompleteHandler = OnActivationComplete;
            helper.OnTryAgainHandler = OnTryAgain;

            // The activation source stays set until Window_Closed resets it to NotSet.
            DiskDrill.GA.Telemetry.setActivationSource(DiskDrill.GA.Telemetry.ActivationSource.LimitsWindow);
            helper.DoActivate(key);
        }

        public void SetLimitInfo()
        {
            var app = (App)Application.Current;

            // The size shown is the selected size minus the part of the selection held in the
            // vault.
            var limit1Msg = Tools.sprintf(Localizer.LocalizeString("msg2893"), (SessionManager.shared.selectedSize - SessionManager.shared.selectedSizeVault).StringFromSize(selectedSize: true));
            lblLimit1.Text = "";
            lblLimit1.Html = "";
            lblLimit1.Html = limit1Msg;

            var bytes = app.LeftLimit;
            // The short format is used from 1024 bytes up: 512 prints in the long form, 2048 in
            // the short form.
            bool shortFormat = bytes >= 1024;
            var limit2Msg = Tools.sprintf(Localizer.LocalizeString("msg2718"), ((ulong)bytes).StringFromSize(shortFormat), app.AllowedLimit.StringFromSize(selectedSize: true));
            lblLimit2.Text = "";
            lblLimit2.Html = "";
            lblLimit2.Html = limit2Msg;

            lblLimitInfo.Text = Tools.sprintf(Localizer.LocalizeString("msg2717"), app.AllowedLimit.StringFromSize(selectedSize: true));

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void BtnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            DiskDrill.GA.Telemetry.SendUpgrade();

            Utils.OpenUrl(DD.Resources.Strings.Default_aspx.msg2561);
            // After opening the purchase page, the window switches straight to key entry, so the
            // user can paste a key on return.
            this.BtnHaveActivation_Click(sender, e);
        }

        private void BtnHaveActivation_Click(object sender, RoutedEventArgs e)
        {
            panFeatures.Visibility = Visibility.Collapsed;
            panEnterCode.Visibility = Visibility.Visible;

            btnHaveActivation.Visibility = Visibility.Collapsed;
            btnUpgrade.Visibility = Visibility.Collapsed;
            btnActivate.Visibility = Visibility.Visible;
            btnLost.Visibility = Visibility.Visible;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The sender passed on is the window's own Closed sender.
            if (OnCloseActionHandler != null)
                OnCloseActionHandler(sender, e);
            DiskDrill.GA.Telemetry.setActivationSource(DiskDrill.GA.Telemetry.ActivationSource.NotSet);
        }

        private void TbKey_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled so the Enter does not also reach other key handlers.
                e.Handled = true;
                BtnActivate_Click(sender, e);
            }
        }

        private void TbKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbKey.Text = tbKey.Text.TrimEnd();
            tbKey.Text = tbKey.Text.TrimStart();
            tbKey.Text = tbKey.Text.Trim();

            
            // The clear button is shown only while the trimmed key is non-empty.
            if (tbKey.Text.Length == 0)
            {
                btnClear.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnClear.Visibility = Visibility.Visible;
            }
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            tbKey.Text = "";
            tbKey.Focus();
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Controls are disabled before the check, and OnTryAgain re-enables them if the key is
            // rejected.
            EnableControls(false);
            OnTryAgain(null, null);
        }

        private void OnTryAgain(object sender, EventArgs e)
        {
            // The key is upper-cased before both the local check and the activation call.
            var key = tbKey.Text.ToUpper();

            if (!ActivationHelper.CheckKey(key)) 
            {
                EnableControls(true);
                return;
            }

            // Activation runs off the UI thread. As a background thread, it does not keep the
            // process alive if the app exits mid-activation.
            new System.Threading.Thread(() =>
            {
                System.Threading.Thread.CurrentThread.IsBackground = true;
                doActivate(key);
            }).Start();
        }

        private void EnableControls(bool enable)
        {
            Action action = delegate ()
            {
                btnActivate.IsEnabled = enable;
                tbKey.IsEnabled = enable;
                btnActivate.IsEnabled = enable;

                btnLost.IsEnabled = enable;

                btnClear.IsEnabled = enable;
            };

            // Dispatcher.Invoke is synchronous, so the controls have changed by the time a
            // worker-thread caller continues.
            this.Dispatcher.Invoke(action, System.Windows.Threading.DispatcherPriority.Normal);
        }

        public void OnActivationBegin(object sender, EventArgs e)
        {
            EnableControls(false);
        }

        /// <summary>
        /// This may be called from the activation worker thread, so every window operation below
        /// goes through ExecuteActionInMainThread.
        /// </summary>
        public void OnActivationComplete(object sender, EventArgs e)
        {
            if (ActivationHelper.IsActivated)
            {
                Utils.ExecuteActionInMainThread(() =>
                {
                    this.Close();

                    foreach (var item in Global.Instance.MainWindow.OwnedWindows)
                    {
                        if (item is ActivationWnd aw)
                            aw.Close();
                    }

                    ActivationWnd wnd = new ActivationWnd();
                    wnd.Owner = Global.Instance.MainWindow;
                    wnd.EnableControls(true);
                    wnd.ActivatingSuccess();
                    // This call is modal, so the activate handler below runs only after the
                    // success dialog is closed.
                    wnd.ShowDialog();

                    // Checking if the command is set in the main menu
                    object sendingCommandTarget = ((CompleteCommand != Commands.MainCommands.None) ? (object)CompleteCommand : (object)this);

                    OnActivateActionHandler?.Invoke(sendingCommandTarget, e);
                    // The handler is cleared after use, so it fires at most once per window.
                    OnActivateActionHandler = null;
                });
            }
            else
            {
                // Any other failure status leaves the window open so the user can retry.
                if (ActivationHelper.LastAnswer == activationStatus.activationStatus_invalidKey)
                {
                    Utils.ExecuteActionInMainThread(() =>
                    {
                        this.Close();
                    });
                }
                else if (ActivationHelper.LastAnswer == activationStatus.activationStatus_licenseIsNotValidError
                    || ActivationHelper.LastAnswer == activationStatus.activationStatus_activationCodeLimitError
                    || ActivationHelper.LastAnswer == activationStatus.activationStatus_activationCodeDeviceLimitError)
                {
                    Utils.ExecuteActionInMainThread(() =>
                    {
                        this.Close();
                        // Licence, code-limit and device-limit failures close this window and
                        // offer an upgrade instead.
                        UpdateOfferWindow wnd = new UpdateOfferWindow(false);
                        wnd.Owner = Global.Instance.MainWindow;

                        wnd.ShowDialog();
                    });
                }
            }

            // This runs for every outcome, including after the window has been asked to close.
            EnableControls(true);
        }

        private void BtnLost_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenUrl("https://verify.vendor.example/recover/");
        }
    }
}
