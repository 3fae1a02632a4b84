/*
 * Code-behind for the main drop-down menu. It keeps a few menu items in step with registry
 * settings: a memory dump type and a verbosity flag. It also passes every other selection to the
 * global main command. The dump sub-menu is rebuilt on load from the stored value, and clicks
 * write the chosen value back. Opening the menu decides which items are visible or enabled, and
 * holding Alt reveals the dump and verbose items. The popup is placed by a custom callback that is
 * attached on first mouse entry.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using DD;
using DD.classes;
using DD.Commands;
using DD.UserControls;
using DD.ViewModels;
using NortaRo;

namespace DD.Views
{
    /// <summary>
    /// Логика взаимодействия для MainMenuView.xaml
    /// </summary>
    public partial class MainMenuView : BaseView
    {
        public MainMenuView()
        {
            InitializeComponent();
            // Handlers are wired in code because they depend on template parts such as the popup
            // and the dump sub-menu.
            cbMenu.Loaded += new RoutedEventHandler(cbMenu_Loaded);
            cbMenu.MouseEnter += new MouseEventHandler(cbMenu_MouseEnter);
            miDump.Loaded += new RoutedEventHandler(MiDump_Loaded);
        }

        private void MiDump_Loaded(object sender, RoutedEventArgs e)
        {
            // The target menu lives inside miDump's template; if no Menu named "menuLanguages" is
            // found, no dump items are built.
            if (!(miDump.Template.FindName("menuLanguages", miDump) is Menu menu))
            {
                return;
            }
            
            // Clearing first keeps repeated Loaded events from duplicating the items.
            menu.Items.Clear();
            // A missing key or value leaves dumpType at 0, which checks the Default item.
            long dumpType = 0;
            RegistryKey regKey = RegistryHelper.GetRegKey("Software\\RalleRen\\Disk Drill", true);
            if (regKey != null)
            {
                dumpType = Convert.ToInt64(regKey.GetValue("MemoryDumpType", 0));
            }

            string dumpItemName = "Default";
            MenuItem dumpitem = new MenuItem();
            dumpitem.Header = dumpItemName;
            dumpitem.IsChecked = false;
            // Each item's Tag holds the number written to the registry when it is clicked. Items
            // are checked by exact equality, so a stored value matching no tag, say 0x6, leaves
            // every item unchecked.
            dumpitem.Tag = 0;
            dumpitem.Click += new RoutedEventHandler(DumpSubMenuClick);
            if (dumpType == 0) dumpitem.IsChecked = true;
            menu.Items.Add(dumpitem);
            dumpItemName = "Full Memory";
            dumpitem = new MenuItem();
            dumpitem.Header = dumpItemName;
            dumpitem.IsChecked = false;
            dumpitem.Tag = 0x2;
            dumpitem.Click += new RoutedEventHandler(DumpSubMenuClick);
            if (dumpType == Convert.ToInt64(dumpitem.Tag)) dumpitem.IsChecked = true;
            menu.Items.Add(dumpitem);
            dumpItemName = "Handle Data";
            dumpitem = new MenuItem();
            dumpitem.Header = dumpItemName;
            dumpitem.IsChecked = false;
            dumpitem.Tag = 0x4;
            dumpitem.Click += new RoutedEventHandler(DumpSubMenuClick);
            if (dumpType == Convert.ToInt64(dumpitem.Tag)) dumpitem.IsChecked = true;
            menu.Items.Add(dumpitem);
            dumpItemName = "Scan Memory";
            dumpitem = new MenuItem();
            dumpitem.Header = dumpItemName;
            dumpitem.IsChecked = false;
            dumpitem.Tag = 0x10;
            dumpitem.Click += new RoutedEventHandler(DumpSubMenuClick);
            if (dumpType == Convert.ToInt64(dumpitem.Tag)) dumpitem.IsChecked = true;
            menu.Items.Add(dumpitem);
            dumpItemName = "Unloaded Modules";
            dumpitem = new MenuItem();
            dumpitem.Header = dumpItemName;
            dumpitem.IsChecked = false;
            dumpitem.Tag = 0x20;
            dumpitem.Click += new RoutedEventHandler(DumpSubMenuClick);
            if (dumpType == Convert.ToInt64(dumpitem.Tag)) dumpitem.IsChecked = true;
            menu.Items.Add(dumpitem);
        }

        private void DumpSubMenuClick(object sender, EventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            RegistryKey regKey = RegistryHelper.GetRegKey("Software\\RalleRen\\Disk Drill", true);
            if (regKey != null)
            {
                // Default (tag 0) deletes the value instead of storing zero and returns before the
                // toast; the other tags are stored as a DWORD and the key is closed.
                if (Convert.ToInt32(menuItem.Tag) == 0)
                {
                    regKey.DeleteValue("MemoryDumpType", false);
                    return;
                }
                else
				{
					regKey.SetValue("MemoryDumpType", menuItem.Tag, RegistryValueKind.DWord);
					regKey.Close();
				}
			}
			// Shows a localized toast, also used after the verbose toggle below.
			Global.Instance.ShowToastNotification(NortaRo.Localizer.LocalizeString("msg3277"));
		}

        private void cbMenu_Loaded(object sender, RoutedEventArgs e)
        {
			// On load, every CheckedComboBoxItem is unchecked. Verbose is then re-checked only if
			// the stored MonitoringVerbosity is exactly 1.
			foreach (var item in cbMenu.Items)
			{
				if (item is CheckedComboBoxItem)
				{
					(item as CheckedComboBoxItem).Checked = false;
				}
			}
			if (RegistryHelper.GetIntValue("MonitoringVerbosity", 0) == 1)
			{
				miVerbose.Checked = true;
			}
			else
			{
				miVerbose.Checked = false;
			}
		}

        private void cbMenu_MouseEnter(object sender, MouseEventArgs e)
        {
            // Attaches the placement callback only while none is set, so repeated mouse entries do
            // not stack it.
            if (cbMenu.Template.FindName("Popup", cbMenu) is Popup popup && popup.CustomPopupPlacementCallback == null)
            {
                popup.CustomPopupPlacementCallback += new CustomPopupPlacementCallback(popupFix);
            }
        }

        private CustomPopupPlacement[] popupFix(Size popupSize, Size targetSize, Point p)
        {
            // Puts the popup directly below the target. For a 60 by 30 target, Y becomes 30 and X
            // moves 12 right because 60 exceeds 44; a 40-wide target keeps its X.
            p.Y = targetSize.Height;
            if (targetSize.Width > 44.0)
            {
                p.X += 12.0;
            }
            return new CustomPopupPlacement[1]
            {
                new CustomPopupPlacement(p, PopupPrimaryAxis.Horizontal)
            };
        }

        private void cbMenu_DropDownOpened(object sender, EventArgs e)
        {
            Mounter mounter = Mounter.shared;
            // The unmount item is shown only while the shared mounter reports a session mount
            // path.
            if (mounter.sessionMountPath != null)
            {
                miUnmountResults.Visibility = Visibility.Visible;
            }
            else
            {
                miUnmountResults.Visibility = Visibility.Collapsed;
            }
            miPrefs.IsEnabled = true;
            // Attach is enabled only when the main view model's current screen is the home screen;
            // the cast throws if DataContext is not a MainViewModel.
            miAttach.IsEnabled = ((MainViewModel)base.DataContext).CurrentViewModel is HomeViewModel;
            string defaultLanguage = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            string nativeName = new System.Globalization.CultureInfo(RegistryHelper.GetStringValue("Language", defaultLanguage)).NativeName;
            nativeName = nativeName.First().ToString().ToUpper() + nativeName.Substring(1);
            if (Global.Instance.IsPortable)
            {
                miUpdate.Visibility = Visibility.Collapsed;
            }
            else
            {
                miUpdate.Visibility = Visibility.Visible;
            }
            // Holding either Alt key while the menu opens reveals the dump and verbose items and
            // refreshes the verbose check from the registry. Without Alt, both stay collapsed.
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                miDump.Visibility = Visibility.Visible;
                miVerbose.Visibility = Visibility.Visible;
                if (RegistryHelper.GetIntValue("MonitoringVerbosity", 0) == 1)
                {
                    miVerbose.Checked = true;
                }
                else
                {
                    miVerbose.Checked = false;
                }
            }
            else
            {
                miDump.Visibility = Visibility.Collapsed;
                miVerbose.Visibility = Visibility.Collapsed;
            }
        }

        private void cbMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting SelectedIndex to -1 at the end raises SelectionChanged again; this guard
            // ends that second call.
            if (cbMenu.SelectedIndex < 0)
            {
                return;
            }
            ComboBoxItem selectedItem = (ComboBoxItem)cbMenu.SelectedItem;
            if (selectedItem.Tag is MainMenuCommands)
            {
                MainMenuCommands command = (MainMenuCommands)selectedItem.Tag;
                // The verbose toggle runs here, yet its tag is still forwarded to the main command
                // like any other item.
                if (command == MainMenuCommands.mmVerbose)
                {
                    this.MenuVerboseAction();
                }
            }
            Global.Instance.MainCommand.Execute(selectedItem.Tag);
            // Clearing the selection lets the same item be chosen again and fire a fresh change.
            cbMenu.SelectedIndex = -1;
        }

        private void MenuVerboseAction()
        {
            // Flips the state shown by the check mark, storing 1 when turning on and 0 when
            // turning off.
            if (!miVerbose.Checked)
            {
                RegistryHelper.SaveIntValue(1, "MonitoringVerbosity");
                miVerbose.Checked = true;
            }
            else
            {
                RegistryHelper.SaveIntValue(0, "MonitoringVerbosity");
                miVerbose.Checked = false;
            }
            Global.Instance.ShowToastNotification(NortaRo.Localizer.LocalizeString("msg3277"));
        }
    }
}
