/*
 * Manages the product's license state through a single shared activator object that stays null
 * until InitActivator creates it, so every member that reads the activator needs InitActivator to
 * have run first. InitActivator, activate and LoadActivationInfo each obtain an activation status
 * and pass it to updateActivationState, which sets the shared IsActivated flag. ActivationError
 * turns a status into a warning dialog, and LastAnswer keeps the most recent status that was
 * reported. Other helpers write an offline activation request, read an offline response, check a
 * key's format, and read fields from the activator's activation info dictionary.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using System.Reflection;
using System.Management;
using static NortaRo.Localizer;
using Microsoft.Win32;
using AT.MIN;
using DD.Language;
using NortaRo;
using Claunia.PropertyList;
using NortaRo.Tasks;


namespace DD.classes
{
    public static class ActivationHelper
    {
        /// <summary>
        /// Null until InitActivator assigns it; Key, IsSubscription, IsExpert, HardwareId,
        /// GetVariable and the restored-size methods all dereference it without a check.
        /// </summary>
        private static NortaRo.WinActivator activator = null;
        /// <summary>
        /// Starts as key_invalid and is overwritten by InitActivator, by a successful
        /// LoadActivationInfo and by every ActivationError call; activate() does not touch it.
        /// </summary>
        public static NortaRo.activationStatus LastAnswer { get; set; } = NortaRo.activationStatus.key_invalid;
        public const string ACTIVATOR_PRODUCT_ID = "114";
        /// <summary>
        /// The default key counts as having no real key: updateActivationState never marks it
        /// activated, CheckKey rejects it, and ActivationError suppresses the key_blocked message
        /// for it.
        /// </summary>
        public const string ACTIVATOR_KEY_DEFAULT = "F93F6-9B382-8CDB4-73B91-9B1BD";
        /// <summary>
        /// The three legacy defaults are swapped for ACTIVATOR_KEY_DEFAULT in InitActivator before
        /// the first activation attempt.
        /// </summary>
        public const string ACTIVATOR_OLD_KEY_DEFAULT3 = "EA399-79823-EDCA6-BB3AE-3DECE";
        public const string ACTIVATOR_OLD_KEY_DEFAULT2 = "3EE23-85175-7981C-18677-53877";
        public const string ACTIVATOR_OLD_KEY_DEFAULT = "99274-969F5-FB12D-4D588-88C50";

        private static App CurrentApp
        {
            get { return (App)Application.Current; }
        }

        /// <summary>
        /// Copies the "ActivationKey" value read through RegistryHelper into the Activator subkey
        /// under the current user, creating that subkey if it is missing; an empty value writes
        /// nothing, and any exception is swallowed so a registry failure cannot abort startup.
        /// </summary>
        public static void RestoreActivatioKey()
        {
            try
            {
                string prefKey = @"Software\RalleRen\Disk Drill\Activator";
                string key = RegistryHelper.GetStringValue("ActivationKey", "");
                if (key.Length > 0)
                {
                    RegistryKey reg = Registry.CurrentUser.OpenSubKey(prefKey, true);
                    if (reg == null)
                        reg = Registry.CurrentUser.CreateSubKey(prefKey);
                    if (reg != null)
                    {
                        reg.SetValue("ActivationKey", key);
                        reg.Close();
                    }
                }
            }
            catch
            {
            }
        }

        internal static string Key
        {
            get
            {
                return activator.activationKey;
            }

            set
            {
                activator.activationKey = value;
            }
        }

        /// <summary>
        /// Backing flag that updateActivationState resets to false before deciding on each new
        /// status.
        /// </summary>
        private static bool isActivated = false;
        public static bool IsActivated
        {
            get
            {
                return isActivated;
            }
            set
            {                
                isActivated = value;
            }
        }

        public static bool IsSubscription
        {
            get
            {
                return activator.isSubscription;
            }
        }

        public static bool IsExpert
        {
            get
            {
                return activator.isExpert;
            }
        }

        public static DateTime SubscriptionExpirationDate
        {
            get
            {
                return activator.subscriptionExpirationDate;
            }
        }

        /// <summary>
        /// Falls back to "Basic" when the activation info has no "licenseName" entry or the entry
        /// is not a string.
        /// </summary>
        public static string GetLicence()
        {
            NSObject value = GetVariable("licenseName");
            if (value is NSString)
            {
                return ((NSString)value).ToString();
            }
            return "Basic";
        }
        
        public static string GetName()
        {
            // The "registed_name" spelling is the dictionary key that is looked up; GetName
            // returns "" when it is missing.
            NSObject value = GetVariable("registed_name");
            if (value is NSString)
            {
                return ((NSString)value).ToString().Trim();
            }
            return "";
        }
        
        /// <summary>
        /// Fetches the activation info dictionary again on every call and returns null when there
        /// is no dictionary or no such key, so callers have to type-check the result.
        /// </summary>
        public static NSObject GetVariable(string key)
        {
            NSDictionary d = activator.activationInfo();
            if (d != null && d.ContainsKey(key))
            {
                return d[key];
            }
            return null;

        }

        public static string HardwareId
        {
            get
            {
                return activator.getHardwareID();
            }
        }
    

        /// <summary>
        /// Treats ok as activated only for a non-default key whose "key_type" is the string "0" or
        /// "2". Three non-ok statuses still count as activated, and every other status leaves
        /// IsActivated false.
        /// </summary>
        private static void updateActivationState(NortaRo.activationStatus status, bool showError = false)
        {
            IsActivated = false;
            if (status != NortaRo.activationStatus.ok)
            {
                if(showError)
                    ActivationError(status, null);
                // Grace statuses: for example, reactivation_soon leaves IsActivated true even
                // though the status is not ok, while key_invalid leaves it false.
                IsActivated = status == NortaRo.activationStatus.reactivation_soon || 
                              status == NortaRo.activationStatus.reactivation_soon_xray ||
                              status == NortaRo.activationStatus.subscription_offline;
            }

            // With status ok and the default key this block is skipped and IsActivated stays
            // false; a missing or non-string key_type also leaves it false.
            if (status == NortaRo.activationStatus.ok && activator.activationKey != ACTIVATOR_KEY_DEFAULT)
            {
                NSObject keytype = ActivationHelper.GetVariable("key_type");
                if (keytype is NSString)
                    IsActivated = keytype.ToString() == "0" || keytype.ToString() == "2";
            }
        }

        /// <summary>
        /// Replaces the activator's key, activates online and updates IsActivated, but shows no
        /// error and leaves LastAnswer unchanged, so the caller must handle a failed answer.
        /// </summary>
        public static NortaRo.activationStatus activate(string key)
        {
            activator.activationKey = key;

            NortaRo.activationStatus answer = activator.activate();
            updateActivationState(answer);

            return answer;
        }

        public static bool HasOldKey
        {
            get
            {
                return !string.IsNullOrEmpty(RegistryHelper.GetStringValue("oldKey", ""));
            }
        }

        /// <summary>
        /// Keeps only the last five characters, e.g. "12345-ABCDE" becomes "*****ABCDE"; null,
        /// empty or five-or-fewer-character input becomes "*****", so the log never holds a full
        /// key.
        /// </summary>
        private static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length <= 5)
                return "*****";
            return "*****" + key.Substring(key.Length - 5);
        }

        /// <summary>
        /// Order matters: the saved old key is handled first, a first-run restore runs next, the
        /// activator is then built, legacy default keys are replaced, and only after that does
        /// activation run. An upgrade-required answer saves the current key as the old key and
        /// reverts to the default.
        /// </summary>
        public static void InitActivator()
        {
            {
                // Deals with the value that an earlier run stored under "oldKey" after a
                // key_upgrade_required answer.
                string oldKey = RegistryHelper.GetStringValue("oldKey", "");
                if (!string.IsNullOrEmpty(oldKey))
                {
                    RegistryHelper.DeleteValue(oldKey);
                }
            }
            // A missing "isFirstRun5" value reads as 1, so the restore also runs when the flag has
            // never been written.
            if (RegistryHelper.GetIntValue("isFirstRun5", 1) == 1)
            {
                ActivationHelper.RestoreActivatioKey();
            }

            // The executing assembly's file version is passed to the activator together with the
            // product id and the default key.
            string version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            activator = new NortaRo.WinActivator(ACTIVATOR_PRODUCT_ID, version, ACTIVATOR_KEY_DEFAULT, "Disk Drill");

            if (activator.activationKey == ACTIVATOR_OLD_KEY_DEFAULT || activator.activationKey == ACTIVATOR_OLD_KEY_DEFAULT2 || activator.activationKey == ACTIVATOR_OLD_KEY_DEFAULT3)
            {
                Logger.Info("Activator reset license");
                activator.activationKey = ACTIVATOR_KEY_DEFAULT;
            }
                

            NortaRo.activationStatus answer = activator.activate();
            LastAnswer = answer;
            updateActivationState(answer);

            // Only an upgrade-required answer on a key that did not end up activated causes the
            // key to be kept under "oldKey"; the activator itself then falls back to the default
            // key.
            if (!IsActivated && answer == NortaRo.activationStatus.key_upgrade_required)
            {
                RegistryHelper.SaveStringValue(activator.activationKey, "oldKey");
                Logger.Info("Activator reset license");
                activator.activationKey = ACTIVATOR_KEY_DEFAULT;
            }

            Logger.Info("*************");
            Logger.Info("Activator state:             {0}", answer.ToString());
            // The key is masked and the reactivation date is logged straight from GetVariable,
            // which prints empty if the entry is missing.
            Logger.Info("Activator key:               {0}", MaskKey(activator.activationKey));
            Logger.Info("Activator Reactivation Date: {0}", GetVariable("nextActivation"));
            Logger.Info("Activator license:           {0}", GetLicence().Length > 0 ? GetLicence() : "Basic");
            Logger.Info("Activator HID:               {0}", activator.getHardwareID());
            if (GetName().Length > 0)
                Logger.Info("Activator reg name:          {0}", GetName());
            Logger.Info("*************");

        }

        /// <summary>
        /// Nothing changes if the user cancels the dialog; the key is assigned and the request
        /// written only after a file is chosen.
        /// </summary>
        public static void SaveActivationInfo(string key)
        {
            SaveFileDialog saveFileDlg = new SaveFileDialog();
            saveFileDlg.Filter = AT.MIN.Tools.sprintf(LocalizeString.Invoke("msg2891"), new object[] { " (*.activate)|*.activate" });
            var time = DateTime.Now;
            // Month-day hour_minute with an underscore because a colon cannot appear in a Windows
            // file name.
            var fileName = "Activation_" + time.ToString("MM-dd H_mm");
            fileName += ".activate";
            saveFileDlg.FileName = fileName;
            saveFileDlg.RestoreDirectory = true;
            if (saveFileDlg.ShowDialog() == true)
            {
                activator.activationKey = key;
                activator.saveOfflineRequest(saveFileDlg.FileName);
            }
        }        
        
        /// <summary>
        /// Returns true only when the loaded response yields ok or a grace status. On failure it
        /// closes the sender if it is a CustomAlertWindow and queues the error dialog. If the file
        /// dialog is cancelled, it calls OnActivationCancel and returns false.
        /// </summary>
        public static bool LoadActivationInfo(object sender, EventHandler OnActivationTryAgainHandler, EventHandler OnActivationCancel, string key)
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.Filter = AT.MIN.Tools.sprintf(LocalizeString.Invoke("msg2891"), new object[] { " (*.bin)|*.bin" });
            if (openFileDlg.ShowDialog() == true)
            {
                activator.activationKey = key;

                NortaRo.activationStatus answer = activator.loadOfflineResponse(openFileDlg.FileName);

                // showError stays false here because the error is shown by the queued action below
                // rather than inside this call.
                updateActivationState(answer);
                if (IsActivated || answer == NortaRo.activationStatus.ok)
                {
                    ActivationHelper.LastAnswer = answer;
                    return true;
                }
                else
                {
                    if (sender is CustomAlertWindow)
                        ((CustomAlertWindow)sender).Close();
                    Action action = () =>
                    {
                        ActivationHelper.ActivationError(answer, OnActivationTryAgainHandler);
                        // An upgrade-required response opens the update offer as a modal window
                        // owned by the main window, right after the error dialog.
                        if(answer == activationStatus.key_upgrade_required)
                        {
                            Windows.UpdateOfferWindow window = new Windows.UpdateOfferWindow(false);
                            window.Owner = Global.Instance.MainWindow;
                            window.ShowDialog();
                        }                        
                    };
                    // BeginInvoke queues the dialogs, so this method returns false before the user
                    // sees them.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
                }
            }
            else 
            {
                // OnActivationCancel is invoked without a null check, so callers must pass a
                // handler.
                OnActivationCancel(null, null);
            }
            return false;
        }

        /// <summary>
        /// An activated license reports zero restored size and skips the activator call.
        /// </summary>
        internal static long GetRestoredSize()
        {
            if (IsActivated)
                return 0;
            return activator.GetRestoredSize();
            
        }

        internal static void SendRestoredSize(long rSize)
        {
            activator.SetRestoredSize(rSize);
        }

        /// <summary>
        /// Records the status as LastAnswer and then builds the message synchronously on the main
        /// thread; statuses without a case (such as ok) and cases that leave message null show no
        /// dialog.
        /// </summary>
        public static void ActivationError(NortaRo.activationStatus answer, EventHandler OnActivationTryAgainHandler)
        {
            ActivationHelper.LastAnswer = answer;

            Utils.ExecuteActionInMainThreadSync(delegate ()
            {
                NortaRo.Logger.Info(answer.ToString());

                string message = null;
                switch (answer)
                {
                    case NortaRo.activationStatus.key_blocked:
                        // key_blocked on the default key shows nothing.
                        if (Key != ACTIVATOR_KEY_DEFAULT)
                            message = Resources.Strings.Default_aspx.msg0631;
                        break;
                    case NortaRo.activationStatus.reactivation_soon:
                        message = Resources.Strings.Default_aspx.msg2996;
                        // reactivation_soon and reactivation_soon_xray each set their own flag
                        // through regSet.
                        activator.regSet(true, "ReactivationWarning1");
                        break;
                    case NortaRo.activationStatus.reactivation_soon_xray:
                        message = Resources.Strings.Default_aspx.msg3840;
                        activator.regSet(true, "ReactivationWarning2");
                        break;
                    case NortaRo.activationStatus.subscription_soon:
                        message = AT.MIN.Tools.sprintf(LocalizeString.Invoke("msg3833"), new object[] { ActivationHelper.GetLicence() });
                        break;
                    case NortaRo.activationStatus.subscription_offline:
                        message = AT.MIN.Tools.sprintf(LocalizeString.Invoke("msg3832"), new object[] { ActivationHelper.GetLicence() });
                        activator.SubscriptionWarning1 = true;
                        break;
                    case NortaRo.activationStatus.subscription_expired:
                    case NortaRo.activationStatus.subscription_expired2:
                        message = AT.MIN.Tools.sprintf(LocalizeString.Invoke("msg3831"), new object[] { ActivationHelper.GetLicence() });
                        activator.SubscriptionWarning2 = true;
                        break;
                    case NortaRo.activationStatus.key_invalid:
                        message = Resources.Strings.Default_aspx.msg0970;
                        break;
                    case NortaRo.activationStatus.key_wrong_app:
                        message = Resources.Strings.Default_aspx.msg0862;
                        // key_wrong_app shows msg0862 only for the default key; any other key gets
                        // the key_blocked text msg0631.
                        if (Key != ACTIVATOR_KEY_DEFAULT)
                            message = Resources.Strings.Default_aspx.msg0631;
                        break;
                    case NortaRo.activationStatus.number_exceeded:
                        message = Resources.Strings.Default_aspx.msg0971;
                        break;
                    case NortaRo.activationStatus.already_bound:
                        message = Resources.Strings.Default_aspx.msg0968;
                        break;
                    case NortaRo.activationStatus.request_date_limit:
                        message = Resources.Strings.Default_aspx.msg0974;
                        break;
                    case NortaRo.activationStatus.online_pc_hw_id_not_match:
                        // A hardware mismatch gets its own three-choice dialog instead of the
                        // shared warning, and message stays null so no second box appears; Yes
                        // opens a web page, and Cancel calls the try-again handler, which must
                        // therefore be non-null for this status.
                        var result = CustomMessageBox.ShowYesNoCancel(Resources.Strings.Default_aspx.msg2995,
                                        Resources.Strings.Default_aspx.msg0630,
                                        Resources.Strings.Default_aspx.msg3022,
                                        Resources.Strings.Default_aspx.msg0976,
                                        Resources.Strings.Default_aspx.msg0977, MessageBoxImage.Warning);
                        switch (result)
                        {
                            case MessageBoxResult.No: break;
                            case MessageBoxResult.Yes:
                                Utils.OpenUrl("https://verify.ralleren.example/changehid/");
                                break;
                            case MessageBoxResult.Cancel:
                                OnActivationTryAgainHandler(null, null);
                                break;
                        }
                        break;
                    case NortaRo.activationStatus.online_error:
                    case NortaRo.activationStatus.online_connection_error:
                        message = Resources.Strings.Default_aspx.msg2733;
                        break;
                }

                if (!string.IsNullOrEmpty(message))
                {
                    CustomMessageBox.Show(message, Resources.Strings.Default_aspx.msg2732, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
        }

        /// <summary>
        /// Shows a warning and returns false on the first failed check. A valid key has exactly 29
        /// characters, is not the default key, and has uppercase hex digits in groups of five
        /// separated by dashes.
        /// </summary>
        public static bool CheckKey(string key)
        {
            if (key.Length != 29)
            {
                CustomMessageBox.Show(Resources.Strings.Default_aspx.msg0635,
                    Resources.Strings.Default_aspx.msg0634,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            if (key == ACTIVATOR_KEY_DEFAULT)
            {
                CustomMessageBox.Show(Resources.Strings.Default_aspx.msg0333, 
                    Resources.Strings.Default_aspx.msg0630,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
            // Only uppercase hex digits are allowed, so a lowercase "a" fails the check.
            string allowedLetters = "0123456789ABCDEF";

            for (int i = 0; i < key.Length; i++)
            {
                char letter = key[i];
                // A dash is required where i is 5, 11, 17 or 23 (i+1 divisible by 6), which gives
                // five groups of five characters: 25 + 4 = 29.
                if ((i + 1) % 6 == 0)
                {
                    if (letter != '-')
                    {
                        CustomMessageBox.Show(Resources.Strings.Default_aspx.msg0635,
                    Resources.Strings.Default_aspx.msg0634,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                        return false;
                    }
                }
                else
                {
                    if (!allowedLetters.Contains(letter))
                    {
                        CustomMessageBox.Show(Resources.Strings.Default_aspx.msg0635,
                    Resources.Strings.Default_aspx.msg0634,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
