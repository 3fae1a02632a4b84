/*
 * Runs license activation for a key. DoActivate first checks that the activation server can be
 * reached; if it cannot, it moves to the UI thread and offers a dialog to retry, to work through
 * an alert window, or to postpone. Results go back to callers through the public EventHandler
 * fields. Several paths set those fields to null after raising them, so a subscription is used
 * once. ActivationKey carries the key from DoActivate to the alert handlers, so it is set before
 * the dialog opens.
 */
using NortaRo;
using System;
using System.Threading;
using System.ComponentModel;
using NortaRo.Data;
using DiskDrill.GA;
using DD.Classes;
using System.Windows;
using DD.Resources;
using Strings = DD.Resources.Strings;
using DD.BaseControls.CustomElements;
using System.Windows.Controls;
using static DD.DataBase.Tables;

namespace DD.classes
{
    public class ActivationProcessHelper
    {
        /// <summary>
        /// Raised only after the server check passes, just before the activation attempt.
        /// </summary>
        public EventHandler OnActivationBeginHandler;
        public EventHandler OnActivationCompleteHandler;
        public EventHandler OnTryAgainHandler;
        public EventHandler OnActivationLater;        
        string ActivationKey { get; set; }

        /// <summary>
        /// Closes the alert if it raised the call, reports postponement with Handled true, then
        /// drops the subscribers. It is also called with null arguments when the alert closes
        /// without a true result.
        /// </summary>
        void OnActivationActionOne(object sender, EventArgs e)
        {
            if (sender is CustomAlertWindow)
                ((CustomAlertWindow)sender).Close();
            OnActivationLater?.Invoke(this, new HandledEventArgs() { Handled = true });
            OnActivationLater = null;
        }

        void OnActivationActionTwo(object sender, EventArgs e)
        {
            // Passes the stored key to ActivationHelper.SaveActivationInfo; it neither closes the
            // alert nor raises any event.
            ActivationHelper.SaveActivationInfo(ActivationKey);
        }

        void OnActivationActionThree(object sender, EventArgs e)
        {
            // When loading returns false, nothing is closed or cleared here, so the alert and all
            // subscribers stay in place.
            if (ActivationHelper.LoadActivationInfo(sender, OnTryAgainHandler, OnActivationLater, ActivationKey))
            {
                if (sender is CustomAlertWindow)
                    ((CustomAlertWindow)sender).Close();
                OnActivationLater = null;
                OnActivationCompleteHandler?.Invoke(sender, new HandledEventArgs() { Handled = false });
                // The handlers are cleared only once loading succeeded.
                OnActivationCompleteHandler = null;
            }
        }

        void ShowConnectionErrorAlert()
        {
            // Yes opens the alert window, Cancel retries DoActivate, No postpones, and any other
            // result completes with Handled true. Only No and that last case reach the clearing at
            // the end, because Yes and Cancel return early.
            var result = CustomMessageBox.ShowYesNoCancel(Strings.Default_aspx.msg0862, Strings.Default_aspx.msg0630, Strings.Default_aspx.msg0978, Strings.Default_aspx.msg0976, Strings.Default_aspx.msg0977, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                var alert = new CustomAlertWindow();
                alert.txtAletMessage.Text = Localizer.LocalizeString("msg2349");
                alert.Title = Strings.Default_aspx.msg0630;

                alert.btnAction1.Content = Strings.Default_aspx.msg0976;
                alert.btnAction2.Content = Strings.Default_aspx.msg0980;
                alert.btnAction3.Content = Strings.Default_aspx.msg0981;
                alert.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                alert.OnActionHandler1 += OnActivationActionOne;
                alert.OnActionHandler2 += OnActivationActionTwo;
                alert.OnActionHandler3 += OnActivationActionThree;
                alert.Owner = Global.Instance.MainWindow;
                Global.Instance.OverlayVisible = true;
                // ShowDialog gives null or false when the window closes without a true
                // DialogResult, and that case is handled as postponement.
                var answer = alert.ShowDialog();
                if (answer == null || answer == false)
                {
                    OnActivationActionOne(null, null);
                }
                Global.Instance.OverlayVisible = false;
                return;
            }
            else if (result == MessageBoxResult.Cancel)
            {
                // The retry runs off the UI thread because DoActivate blocks on the network check.
                // Handlers are kept so the retry can still raise them.
                var thread = new Thread(new ThreadStart(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    DoActivate(ActivationKey);
                }));
                thread.Start();
                return;
            }
            else if (result == MessageBoxResult.No)
            {
                OnActivationLater?.Invoke(this, new HandledEventArgs() { Handled = true });
            }
            else
            {
                OnActivationCompleteHandler?.Invoke(this, new HandledEventArgs() { Handled = true });
            }
            OnActivationLater = null;
            OnActivationCompleteHandler = null;
        }

        public void DoActivate(string key)
        {
            App currentApp = (App)App.Current;

            if (!InternetAvailability.IsUrlAvailable("https://verify.example/activator/"))
            {
                // Runs synchronously on the main thread because the dialog needs the UI thread.
                // Returning here skips the begin and complete events raised below.
                Utils.ExecuteActionInMainThreadSync(() =>
                {
                    ActivationKey = key;
                    Logger.Info("Activator: activation server not available");
                    ShowConnectionErrorAlert();
                });
                
                return;
            }
            OnActivationBeginHandler?.Invoke(this, new EventArgs());
            Logger.Info("Activator: trying activate with key");
            // Kept to detect a changed key for telemetry and to restore it if activation fails.
            var oldKey = ActivationHelper.Key;
            activationStatus output = ActivationHelper.activate(key);
            // A key is accepted if the helper already reports activation or the status is ok. For
            // example, if activation is already in place and the status is wrongSegment,
            // LastAnswer is still set and the error is shown as well.
            if (ActivationHelper.IsActivated || output == activationStatus.ok)
            {
                ActivationHelper.LastAnswer = output;
                if (key != oldKey)
                    Telemetry.SendActivation();
                if (output == activationStatus.wrongPriceByte || output == activationStatus.wrongSegment || output == activationStatus.invMaxNumber)
                    ActivationHelper.ActivationError(output, OnTryAgainHandler);
            }
            else
            {
                ActivationHelper.ActivationError(output, OnTryAgainHandler);
                ActivationHelper.Key = oldKey;
            }
            // Raised with Handled false on both success and failure, and unlike the dialog paths
            // it is not cleared afterwards.
            OnActivationCompleteHandler?.Invoke(this, new HandledEventArgs() { Handled = false });
        }
    }
}
