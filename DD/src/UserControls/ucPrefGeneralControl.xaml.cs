/*
 * Backs a general-preferences panel whose settings are stored in the registry, with each value
 * read when its control loads and written back when the user changes it. The constructor turns the
 * fixed culture-code list into flag-and-name language items and preselects the stored language.
 * Checkboxes use the control's Name as the registry key, and chkBox_Click runs any extra action
 * tied to a specific box. ReloadSettings disables the controls while the shared scanner is busy
 * and hides install-only options in portable mode. The theme and language handlers suppress the
 * change events caused by restoring stored values, so that restoring does not save again or show a
 * toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DD.classes;
using DD.Commands;

namespace DD.UserControls
{
    /// <summary>
    /// Interaction logic for ucPrefGeneralControl.xaml
    /// </summary>
    public partial class ucPrefGeneralControl : UserControl
    {
        /// <summary>
        /// The order matters: LangItems is built in this order, and a stored code is mapped to an
        /// item by its index here. Index 13 is "pt-BR" and 14 is "pt".
        /// </summary>
        public List<string> AvailableLocalizations { get; set; } = new List<string>()
        {
            "en", "uk", "ar", "de", "es", "fr", "hi", "it", "ja", "ko", "ms", "nl", "pl", "pt-BR", "pt", "sv", "tr", "zh", "ru"
        };
        
        public static readonly DependencyProperty ToolTipScanInProgressProperty =
            DependencyProperty.Register("ToolTipScanInProgress", typeof(string),
                typeof(ucPrefGeneralControl));

        /// <summary>
        /// True from construction until the first cbLanguage_SelectionChanged, which only clears
        /// it, so the selection made while restoring the stored language is not saved again.
        /// </summary>
        private bool init { get; set; }

        public string ToolTipScanInProgress
        {
            get { return (string) GetValue(ToolTipScanInProgressProperty); }
            set { SetValue(ToolTipScanInProgressProperty, value); }
        }
        
        /// <summary>
        /// Stays null until the constructor fills it, and also when the language picker is hidden.
        /// </summary>
        public static readonly DependencyProperty LangItemsProperty = DependencyProperty.Register("LangItems",
            typeof(List<LangItem>), typeof(ucPrefGeneralControl), new PropertyMetadata(null));

        /// <summary>
        /// Items for the Language control.
        /// </summary>
        public List<LangItem> LangItems
        {
            get => (List<LangItem>) GetValue(LangItemsProperty);
            set => SetValue(LangItemsProperty, value);
        }

        /// <summary>
        /// The OnCurrentItemChanged callback runs only when the value actually changes.
        /// </summary>
        public static readonly DependencyProperty SelectedLanguageProperty =
            DependencyProperty.Register("SelectedLanguage", typeof(object), typeof(ucPrefGeneralControl),
                new PropertyMetadata(OnCurrentItemChanged));

        /// <summary>
        /// Selected language in the Language control.
        /// </summary>
        public object SelectedLanguage
        {
            get => GetValue(SelectedLanguageProperty);
            set => SetValue(SelectedLanguageProperty, value);
        }

        public static readonly DependencyProperty EnabledControlsProperty =
            DependencyProperty.Register("EnabledControls", typeof(bool), typeof(ucPrefGeneralControl));

        public bool EnabledControls
        {
            get { return (bool) GetValue(EnabledControlsProperty); }
            set { SetValue(EnabledControlsProperty, value); }
        }
        
        public ucPrefGeneralControl()
        {
            InitializeComponent();

            // Runs before DataContext is set, so EnabledControls and the tooltip already hold
            // their values when bindings first resolve.
            ReloadSettings();
            DataContext = this;
            
            init = true;


            // For this custom build the language controls are hidden, and LangItems and
            // SelectedLanguage are left unset.
            if (App.GetDDCustomName() == "JPResseller") 
                {
                    cbLanguage.Visibility = Visibility.Collapsed;
                    lbLanguage.Visibility = Visibility.Collapsed;
                    return;
                }

            var items = new List<LangItem>();

            foreach (var loco in AvailableLocalizations)
            {
                var native = new System.Globalization.CultureInfo(loco).NativeName;
                // Capitalises only the first character, so a native name such as "español" becomes
                // "Español".
                native = native.First().ToString().ToUpper() + native.Substring(1);

                var icon = Utils.FindImageByName($"{loco}Flag");

                // A code without its own flag image falls back to the US flag.
                if (icon == null)
                {
                    icon = Utils.FindImageByName("usFlag");
                }

                items.Add(new LangItem()
                {
                    Icon = icon,
                    Title = native,
                    Loco = loco
                });
            }


            LangItems = items;
            // Used only as the default when no "Language" value is stored. A pt-BR UI culture
            // yields "pt", which matches index 14 rather than "pt-BR".
            var loc = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            var storedLangLoc = RegistryHelper.GetStringValue("Language", loc);
            var selectedIndex = AvailableLocalizations.IndexOf(storedLangLoc);

            // An unknown or missing stored code leaves nothing selected.
            if (selectedIndex >= 0)
            {
                // Indexing LangItems by the position in AvailableLocalizations works because items
                // were added in the same order.
                var li = LangItems[selectedIndex];
                SelectedLanguage = li;
            }

        }

        private static void OnCurrentItemChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var uc = (ucPrefGeneralControl) obj;

            // Skips the save when the combo box has no selection or the new value is null.
            if (uc.cbLanguage.SelectedIndex < 0 || uc.SelectedLanguage == null) return;
            
            RegistryHelper.SaveStringValue((uc.SelectedLanguage as LangItem).Loco, "Language");

            Global.Instance.ShowToastNotification(NortaRo.Localizer.LocalizeString("msg3122"), "");
        }

        private void cbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The first selection change after construction is swallowed, and the flag is cleared
            // so later changes are saved.
            if (init)
            {
                init = false;
                return;
            }
            if (cbLanguage.SelectedIndex < 0) return;
            
            //// Change settings according to the selected index language.
            //// NOTE: The other option was to store only the selected index directly in the registry,
            //// however this option will allow to change the design without overwriting the language.
            //// In addition, future versioning may move entries around, thus would result in messing up languages.

            RegistryHelper.SaveStringValue(AvailableLocalizations[cbLanguage.SelectedIndex], "Language");


            Global.Instance.ShowToastNotification(NortaRo.Localizer.LocalizeString("msg3122"), "");
        }

        private void chkBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Shared Loaded handler for checkboxes whose registry key is their own x:Name. A
            // missing value counts as 1, so the box starts checked.
            CheckBox chkBox = (CheckBox) sender;
            chkBox.IsChecked = false;
            if (chkBox == RegisterBinExtension)
            {
                // The recycle-bin option reflects the actual registration state, not a stored
                // flag.
                chkBox.IsChecked = RegistryHelper.IsRegisteredRecycleBinExtension();
            }
            else
            {
                var intValue = RegistryHelper.GetIntValue(chkBox.Name, 1);
                // Any nonzero stored value counts as checked, so 2 also checks the box.
                chkBox.IsChecked = Convert.ToBoolean(intValue);
            }

            // The Click handler is attached only after the initial state is set, and only Click
            // triggers a save.
            chkBox.Click += chkBox_Click;
        }

        private void chkBox_Click(object sender, RoutedEventArgs e)
        {
            var chkBox = (CheckBox) sender;
            // Saves 1 for checked and 0 for unchecked. This happens before the per-box actions
            // below, so anything they read from the registry already sees the new value.
            RegistryHelper.SaveIntValue(Convert.ToInt32(chkBox.IsChecked), chkBox.Name);


            if (chkBox == UsageStatistic)
            {
                Utils.ChangeAppStatic();
            }
            
            if (chkBox == DeepScanFreeSpace)
            {
                // The shared scanner gets the new value immediately, without waiting for a reload.
                NortaRo.Scanner.shared.scanFreeSpaceOnly = Convert.ToBoolean(chkBox.IsChecked);
            }

            if (chkBox == CalculateRecoveryChances)
            {
                DiskDrill.GA.Telemetry.SendRecoveryChancesStatusChanged(Convert.ToBoolean(chkBox.IsChecked));
            }
            
            if (chkBox == RegisterBinExtension)
            {
                // A null IsChecked is treated as unchecked and unregisters the extension.
                if (chkBox.IsChecked ?? false)
                {
                    RegistryHelper.RegisterRecycleBinExtension();
                }
                else
                {
                    RegistryHelper.UnRegisterRecycleBinExtension();
                }
            }

            if (chkBox == AdaptiveIgnoreDirStructure)
            {
                DiskDrill.GA.Telemetry.SendAdaptiveIgnoreDirStructureStatusChanged(Convert.ToBoolean(chkBox.IsChecked));
                // The session manager is updated before the reload command runs.
                NortaRo.SessionManager.adaptiveIgnoreDirStructure = Global.Instance.UseAdaptiveIgnoreStructure;
                Global.Instance.MainCommand.Execute(MainCommands.cmdReload);
            }
        }

        private void DeepScanFreeSpace_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox chkBox = (CheckBox) sender;
            chkBox.IsChecked = false;
            // Unlike chkBox_Loaded, only exactly 1 counts as checked here, so a stored 2 leaves
            // the box unchecked.
            if (RegistryHelper.GetIntValue(chkBox.Name, 1) == 1)
            {
                chkBox.IsChecked = true;
            }

            chkBox.Click += chkBox_Click;
        }

        private void CalculateRecoveryChances_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox chkBox = (CheckBox) sender;
            chkBox.IsChecked = false;
            if (RegistryHelper.GetIntValue(chkBox.Name, 1) == 1)
            {
                chkBox.IsChecked = true;
            }

            chkBox.Click += chkBox_Click;
        }

        private void AdaptiveIgnoreDirStructure_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox chkBox = (CheckBox) sender;
            chkBox.IsChecked = false;
            if (RegistryHelper.GetIntValue(chkBox.Name, 1) == 1)
            {
                chkBox.IsChecked = true;
            }

            chkBox.Click += chkBox_Click;
        }

        public void ReloadSettings()
        {
            // While a scan is running, every control bound to EnabledControls is disabled, and the
            // tooltip explains why.
            if (NortaRo.Scanner.shared.isBusy)
            {
                EnabledControls = false;
                ToolTipScanInProgress = DD.Resources.Strings.Default_aspx.msg3477;
            }
            else
            {
                EnabledControls = true;
                ToolTipScanInProgress = null;
            }

            // Portable mode hides recycle-bin registration and the updates section.
            if (Global.Instance.IsPortable)
            {
                RegisterBinExtension.Visibility = RegisterBinExtensionInfo.Visibility = UpdatesHolder.Visibility = Visibility.Collapsed;
            }
            else
            {
                RegisterBinExtension.Visibility = RegisterBinExtensionInfo.Visibility = UpdatesHolder.Visibility = Visibility.Visible;
            }
        }

        private void cbTheme_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler is detached while the stored theme is restored, so the restore is not
            // saved back and no toast is shown.
            cbTheme.SelectionChanged -= cbTheme_SelectionChanged;
            // Defaults to index 0 when no theme is stored.
            int theme = RegistryHelper.GetIntValue("Theme", 0);
            cbTheme.SelectedIndex = theme;
            cbTheme.SelectionChanged += cbTheme_SelectionChanged;
        }

        private void cbTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RegistryHelper.SaveIntValue(cbTheme.SelectedIndex, "Theme");
            Global.Instance.ShowToastNotification(NortaRo.Localizer.LocalizeString("msg3277"), "");
        }

        private void ComboBox_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ComboBox comboBox = (ComboBox) sender;
            System.Windows.Controls.Primitives.Popup popup =
                (System.Windows.Controls.Primitives.Popup) comboBox.Template.FindName("Popup", comboBox);
            // The callback is attached only once per popup, even though MouseEnter fires
            // repeatedly.
            if (popup != null && popup.CustomPopupPlacementCallback == null)
            {
                popup.CustomPopupPlacementCallback += popupFix;
            }
        }

        /// <summary>
        /// Places the popup below the target with their right edges aligned. For example, a
        /// 200-wide popup over a 120-wide target gives X = 120 − 200 = −80, then −76 after the +4
        /// applied to targets wider than 44.
        /// </summary>
        private System.Windows.Controls.Primitives.CustomPopupPlacement[] popupFix(Size popupSize, Size targetSize, Point p)
        {
            p.Y = targetSize.Height;
            p.X = popupSize.Width * -1;
            p.X += targetSize.Width;
            if (targetSize.Width > 44)
            {
                p.X += 4;
            }
            // Returns a single candidate placement, with horizontal as its primary axis.
            return new System.Windows.Controls.Primitives.CustomPopupPlacement[]
                {new System.Windows.Controls.Primitives.CustomPopupPlacement(p, System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal)};
            
        }

        /// <summary>
        /// One entry in the language picker. Loco is the culture code that is written to the
        /// registry.
        /// </summary>
        public class LangItem
        {
            public ImageSource Icon { get; set; }

            public string Title { get; set; }

            public string Loco { get; set; }
        }

    }
}
