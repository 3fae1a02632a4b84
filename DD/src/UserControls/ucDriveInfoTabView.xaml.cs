/*
 * Shows one selected drive in a WPF control with three tabs: a recovery tab with a scan-method
 * picker and a BitLocker notice, a SMART tab, and a general-information tab. SetDriveInfo stores
 * the wrapper in driveInfo, which most other methods read. It then fills the header, builds the
 * information blocks, sizes the used/free bar and sets the BitLocker panels. SMART data and the
 * tab widths depend on whether the drive reports SMART capability. Scans, separate windows and
 * session loading are handed to the application's main window. A five-minute timer can refresh
 * SMART data here and in open SMART attribute windows.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Threading;
using NortaRo;
using static DD.classes.StringExtension;
using static DD.classes.ImageExtension;
using static DD.classes.SmartStatusExtension;
using static DD.classes.SmartStatusColors;
using static DD.Resources.Strings.Default_aspx;

namespace DD.UserControls
{
  /// <summary>
  /// Interaction logic for ucDriveInfoTabView.xaml
  /// </summary>
  public partial class ucDriveInfoTabView : UserControl
  {
		/// <summary>
		/// Null until SetDriveInfo runs; TabControl_SelectionChanged and UpdateSmartAttributes
		/// check for that before reading it.
		/// </summary>
		DD.classes.DiskInfoWrapper driveInfo;
		/// <summary>
		/// Converts the bitmap resource to an ImageSource on each read.
		/// </summary>
		public ImageSource EmptyPlaceHolder { get { return Properties.Resources.emptyPlaceHolderImage100pct.ImageSourceFromBitmap(); } }

    /// <summary>
    /// Assigns driveInfo first, because every helper called below reads the field rather than
    /// taking a parameter.
    /// </summary>
    public void SetDriveInfo(DD.classes.DiskInfoWrapper val)
    {
			driveInfo = val;
			lblName.Text = driveInfo.dInfo.label;
            lblName.ToolTip = driveInfo.dInfo.label;
            imgIcon.Source = driveInfo.ImageJumbo;
			string infoStr = driveInfo.GroupName + " • " + driveInfo.DiskSizeStr;
			lblInfo.Text = infoStr;

			SetGeneralInfo();
			// Resets the scroll position so a newly selected drive is shown from the top.
			svInfo.ScrollToTop();

			// The bar is sized from panDiskSize.ActualWidth, so the result depends on the control
			// already having been laid out.
			UpdateSizePanel();
			CheckBitLocker();
			
			// Three visible tabs get 90 each (270 in total); two tabs get 134 each (268), so the
			// strip keeps roughly the same total width.
			if (driveInfo.dInfo.smartInfo != null && driveInfo.dInfo.smartInfo.IsCapable()) {
				if (ThirdTab.Visibility == Visibility.Visible) {
					FirstTab.Width = 90;
					SecondTab.Width = 90;
					ThirdTab.Width = 90;
				} else {
					FirstTab.Width = 134;
					SecondTab.Width = 134;
				}

                SecondTab.Visibility = Visibility.Visible;

				SetSmartInfo();

			} else {
				// Without SMART data the drive name is coloured as Unknown status.
				lblName.Foreground = ColorFromSmartStatus(SmartStatus.Unknown);

				// IsVisible is true only once the tab is actually shown, while Visibility is the
				// requested state. The third branch covers a tab that is set to Visible but not
				// yet displayed, and it uses the same 134/134 split as the first.
				if (ThirdTab.IsVisible) {
					FirstTab.Width = 134;
					ThirdTab.Width = 134;
				} else if (ThirdTab.Visibility != Visibility.Visible) {
					FirstTab.Width = 268;
				} else {
					FirstTab.Width = 134;
					ThirdTab.Width = 134;
				}

				SecondTab.Visibility = Visibility.Collapsed;
                // The SMART tab is collapsed here, so a selection left on it is moved back to the
                // recovery tab.
                if (tabControl.SelectedIndex == 1)
                {
                    tabControl.SelectedIndex = 0;
                }
            }
		}

		/// <summary>
		/// A locked volume on the recovery tab gets the BitLocker panel. Otherwise the selection
		/// handler recomputes the panels for whichever tab is current.
		/// </summary>
		void CheckBitLocker() {
			if (driveInfo.BitLocker == DD.classes.BitLockerState.Locked && tabControl.SelectedIndex == 0) {
				panelRecoverActions.Visibility = Visibility.Hidden;
				panelBitLockerInfo.Visibility = Visibility.Visible;
			} else {
				panelBitLockerInfo.Visibility = Visibility.Hidden;
				TabControl_SelectionChanged(null, null);
			}
		}

		void UpdateSizePanel() {
			ulong size = driveInfo.dInfo.size;
			ulong free = driveInfo.dInfo.freeSize;

			panDiskFreeSize.Visibility = Visibility.Visible;

			double horSpace = panDiskSize.ActualWidth;

			// Example: size 500 GB and free 125 GB give perc 0.75. With horSpace 400 the used
			// segment is 300 wide and the free segment 100.
			double userData = size - free;
			double perc = userData / size;


			Int32 widthSizeUsed = (Int32)(horSpace * perc);

			// With nothing used, the free segment takes the full border. Otherwise its left border
			// is dropped where it meets the used segment.
			if (widthSizeUsed <= 0) {
				panDiskFreeSize.BorderThickness = new Thickness(1, 1, 1, 1);
				panDiskUsedSize.Visibility = Visibility.Collapsed;
				widthSizeUsed = 0;
			} else {
				panDiskFreeSize.BorderThickness = new Thickness(0, 1, 1, 1);
				panDiskUsedSize.Visibility = Visibility.Visible;
			}

			Int32 widthSizeFree = (Int32)(horSpace - widthSizeUsed);
			if (widthSizeFree <= 0) widthSizeFree = 0;

			panDiskFreeSize.Width = widthSizeFree;
			panDiskUsedSize.Width = widthSizeUsed;

			panDiskFreeSize.ToolTip = AT.MIN.Tools.sprintf(Localizer.LocalizeString.Invoke("msg3017"), driveInfo.FreeSizeStr);
			panDiskUsedSize.ToolTip = AT.MIN.Tools.sprintf(Localizer.LocalizeString.Invoke("msg3018"), StringFromSize((ulong)userData));

			// A physical drive whose free size equals its size is drawn as a single full-width
			// used segment, with the total size in the tooltip.
			if (size == free && driveInfo.DiskType == DiskType.PhysicalDrive)
			{
			    panDiskUsedSize.Width = horSpace;
                panDiskUsedSize.BorderThickness = new Thickness(1, 1, 1, 1);
                panDiskUsedSize.Visibility = Visibility.Visible;
			    panDiskFreeSize.Visibility = Visibility.Collapsed;
                panDiskUsedSize.ToolTip = AT.MIN.Tools.sprintf(Localizer.LocalizeString.Invoke("msg3018"), StringFromSize(driveInfo.dInfo.size));

			}

		}

		void btnShowInSeparateWindow_Click(object sender, RoutedEventArgs e) {
			(App.Current as App).MainWnd.ShowDiskInfo(driveInfo);
		}

		/// <summary>
		/// Appends a second SMART block listing only attributes whose status is neither Good nor
		/// Unknown. Any exception is written to the console and the block is skipped.
		/// </summary>
		void SetSmartInfoAttributes() {
			DiskInfo info = driveInfo.dInfo;

			if (info.smartInfo == null) return;

			try {
				SmartInfoAttribute[] attribs = info.smartInfo.smartAttributes();
				// No attributes means no block; the summary block from SetSmartInfo stays alone.
				if (attribs == null || attribs.Count() == 0) return;

				List<DetailedInfo> detInfo = new List<DetailedInfo>();
				foreach (SmartInfoAttribute a in attribs)
				{
					if (a.Status != SmartStatus.Good && a.Status != SmartStatus.Unknown) {
						// The caption comes from SmartAttributeWrapper.AttributeName, and the
						// value shown is the attribute's badValue.
						detInfo.Add(new DetailedInfo { Caption = new DD.classes.SmartAttributeWrapper { Attribute = a }.AttributeName, Value = a.badValue.ToString(), Status = a.Status });
					}
				}

				string header = DD.Resources.Strings.Default_aspx.msg3069;

				// When every attribute is Good or Unknown, no block is added.
				if (detInfo.Count() == 0) return;

				ucDetailedInfo uc = new ucDetailedInfo();
				uc.Margin = new Thickness(15, 0, 15, 0);
				uc.Info = detInfo;
				// An empty msg3069 string falls back to the msg2712 header.
				if (header.Length == 0) uc.SetHeader(DD.Resources.Strings.Default_aspx.msg2712);
				else uc.SetHeader(header);
				uc.lvInfo.ItemsSource = uc.Info;
				lvSmart.Items.Add(uc);
			} catch (Exception e) {
				Console.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// Rebuilds the SMART tab: one summary block, then the flagged-attribute block. It also
		/// updates the tab badge and the name colour.
		/// </summary>
		void SetSmartInfo() {
			List<DetailedInfo> ListInfo = new List<DetailedInfo>();

			DiskInfo info = driveInfo.dInfo;
			// An entry without its own SMART data borrows the first parent's.
			// SetSmartInfoAttributes reads driveInfo.dInfo directly, without this fallback.
			if (info.smartInfo == null && info.parents.Count() > 0 && info.parents[0].smartInfo != null) {
				info = info.parents[0];
			}

			// Health level is listed only when above zero.
			if (info.smartInfo.ssdHealthLevel() > 0) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0799, Value = info.smartInfo.ssdHealthLevel().ToString() + "%" });

			ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0340, Value = info.smartInfo.diskUptime().ToString() + " " + DD.Resources.Strings.Default_aspx.msg0917 });
			ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0798, Value = info.smartInfo.diskPowerCycles().ToString() });

			// A temperature of -1000 is shown as the msg3170 text instead of a number.
			if (info.smartInfo.diskTemperature() == -1000)
			{
				ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg3166, Value = DD.Resources.Strings.Default_aspx.msg3170});
			}
			else
			{
				string temp = info.smartInfo.diskTemperature().ToString() + "°C";
				// Non-metric regions get Fahrenheit; for example, 40 °C gives 40 × 1.8 + 32 = 104
				// °F.
				if (!System.Globalization.RegionInfo.CurrentRegion.IsMetric) temp = (info.smartInfo.diskTemperature()*1.8+32).ToString() + "°F";
				ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg3166, Value = temp });
			}

			long read = info.smartInfo.diskHostReads();
			// Host reads and writes are listed only when positive, so the ulong cast never sees a
			// negative count.
			if(read>0) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg3336, Value = StringFromSize((ulong)read) });

			long write = info.smartInfo.diskHostWrites();
			if (write>0) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg3337, Value = StringFromSize((ulong)write) });

			// The text is only ever Good or Bad; a Warning status reads as Bad, but the real
			// status is kept for colouring.
			ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0342, Value = info.smartInfo.status() == SmartStatus.Good ? SmartStatus.Good.ToString() : SmartStatus.Bad.ToString(), Status = info.smartInfo.status() });

			// Clearing first lets the timer call this again without stacking duplicate blocks.
			lvSmart.Items.Clear();

			ucDetailedInfo uc = new ucDetailedInfo();
			uc.Margin = new Thickness(15, 0, 15, 0);
			uc.Info = ListInfo;
			uc.SetHeader(DD.Resources.Strings.Default_aspx.msg0045);
			uc.btnShowInSeparateWindow.Visibility = Visibility.Collapsed;
			uc.lvInfo.ItemsSource = uc.Info;
			lvSmart.Items.Add(uc);

			SetSmartInfoAttributes();

			// smart status in tab item icon

			Border brdrStatus = (Border)SecondTab.Template.FindName("brdrStatus", SecondTab);

			// The border comes from the tab's template and is null if the template isn't applied
			// yet; then the name colour is not updated either.
			if (brdrStatus != null) {
				// Only Bad and Warning show the coloured badge; both branches still colour the
				// drive name.
				if (info.smartInfo.status() == SmartStatus.Bad || info.smartInfo.status() == SmartStatus.Warning) {
					brdrStatus.Visibility = Visibility.Visible;
					brdrStatus.Background = info.smartInfo.status().ColorFromSmartStatus();
					lblName.Foreground = info.smartInfo.status().ColorFromSmartStatus();
				} else {
					brdrStatus.Visibility = Visibility.Collapsed;
					lblName.Foreground = info.smartInfo.status().ColorFromSmartStatus();
				}
			}
		}

		/// <summary>
		/// Rebuilds the information tab. The first block holds model fields, and further blocks are
		/// added depending on the drive's group.
		/// </summary>
		void SetGeneralInfo() {
			List<DetailedInfo> ListInfo = new List<DetailedInfo>();

			DiskInfo info = driveInfo.dInfo;
			// For logical volumes and partitions the model fields come from the first parent disk rather
			// than from the entry itself.
			if (driveInfo.dInfo != null && driveInfo.dInfo.parents != null && driveInfo.dInfo.parents.Count() > 0)
			{
				if (driveInfo.GroupOrder == DD.classes.DiskTypeGroup.DTGLogicalVolumes || driveInfo.GroupOrder == DD.classes.DiskTypeGroup.DTGPartitions)
				{
					info = driveInfo.dInfo.parents.First();
				}
			}

			// Each field is added only when present; physicalNumber must be zero or greater, and
			// the child count is listed only when nonzero.
			if (info.productId != null) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0046, Value = info.productId });
			if (info.serial != null) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg2095, Value = info.serial });
			if (info.vendor != null) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0058, Value = info.vendor });
			if (info.bus != null) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0048, Value = info.bus });
			if (info.productRevision != null) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0049, Value = info.productRevision });
			if (info.size > 0) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0047, Value = StringFromSize(info.size) });
			if (info.physicalNumber >= 0) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg2582, Value = info.physicalNumber.ToString() });
			if (info.children.Count() > 0) {
				ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0056, Value = info.children.Count().ToString() });
			}

			// Cleared so that selecting another drive replaces the old blocks instead of adding to
			// them.
			lvInfo.Items.Clear();

			ucDetailedInfo uc = new ucDetailedInfo();
			uc.Margin = new Thickness(15, 0, 15, 0);
			uc.Info = ListInfo;
			uc.SetHeader(DD.Resources.Strings.Default_aspx.msg0045);
			uc.btnShowInSeparateWindow.Visibility = Visibility.Visible;
			// Each rebuild creates a new ucDetailedInfo, so the handler is attached to the new
			// instance only.
			uc.btnShowInSeparateWindow.Click += btnShowInSeparateWindow_Click;
			uc.lvInfo.ItemsSource = uc.Info;
			lvInfo.Items.Add(uc);

			// For hardware disks and RAIDs a block is added for each child, headed by the child's
			// label. For logical volumes and partitions one block describes the entry itself, under the msg2712
			// header.
			if (driveInfo.GroupOrder == DD.classes.DiskTypeGroup.DTGHardwareDisks || driveInfo.GroupOrder == DD.classes.DiskTypeGroup.DTGRaids)
			{
			    for (int i = 0; i < driveInfo.dInfo.children.Count(); i++)
			        SetMoreInfo(driveInfo.dInfo.children[i], driveInfo.dInfo.children[i].label);

			    return;
			}

			if (driveInfo.GroupOrder == DD.classes.DiskTypeGroup.DTGLogicalVolumes || driveInfo.GroupOrder == DD.classes.DiskTypeGroup.DTGPartitions)
			{
				// Passing no label makes SetMoreInfo use the msg2712 header. Groups matching
				// neither test keep only the first block.
				SetMoreInfo(driveInfo.dInfo);
				return;
			}
		}

		void SetMoreInfo(DiskInfo info) {
			SetMoreInfo(info, "");
		}

		/// <summary>
		/// Adds a block with the filesystem type and offset, a path, and the sizes for one entry.
		/// Physical drives show DevicePath; other entries show VolumeDosPath.
		/// </summary>
		void SetMoreInfo(DiskInfo info, string label) {
			List<DetailedInfo> ListInfo = new List<DetailedInfo>();
			ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0055, Value = info.fsType.ToString() });
			ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0641, Value = info.offset.ToString() });

			if (info.diskType == DiskType.PhysicalDrive)
			{
				if (info.DevicePath != null && info.DevicePath.Length > 0) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg2489, Value = info.DevicePath });
			}
			else
			{
				if (info.VolumeDosPath != null && info.VolumeDosPath.Length > 0) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg2489, Value = info.VolumeDosPath });
			}

			if (info.size > 0) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0051, Value = StringFromSize(info.size) });
			// Free size is listed only when it differs from the total size.
			if (info.freeSize != info.size) ListInfo.Add(new DetailedInfo { Caption = DD.Resources.Strings.Default_aspx.msg0052, Value = StringFromSize(info.freeSize) });

			ucDetailedInfo uc = new ucDetailedInfo();
			uc.Margin = new Thickness(15, 0, 15, 0);
			uc.Info = ListInfo;
			if (label.Length == 0) uc.SetHeader(DD.Resources.Strings.Default_aspx.msg2712);
			else uc.SetHeader(label);
			uc.lvInfo.ItemsSource = uc.Info;
			lvInfo.Items.Add(uc);
		}

        public ucDriveInfoTabView()
        {
            InitializeComponent();

            // Calls the handler directly so lblScanInfo shows the text for the initial method.
            cbScanMethod.SelectedIndex = 0;
            ComboBox_SelectionChanged(cbScanMethod, null);

            imgEmpty.Source = EmptyPlaceHolder;

            // Starts with the empty placeholder shown and the information grid hidden.
            gridEmpty.Visibility = Visibility.Visible;
            gridInfo.Visibility = Visibility.Hidden;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
		    // Guards calls made before lblScanInfo exists.
		    if (lblScanInfo == null) return;
            lblScanInfo.Text = "";

		    // Index 1 has no description, so the label stays blank for it.
		    if (cbScanMethod.SelectedIndex == 0) lblScanInfo.Text = msg2707;
		    if (cbScanMethod.SelectedIndex == 2) lblScanInfo.Text = msg2708;
		    if (cbScanMethod.SelectedIndex == 3) lblScanInfo.Text = msg2709;
		    if (cbScanMethod.SelectedIndex == 4) lblScanInfo.Text = msg2710;

		    if (cbScanMethod.SelectedIndex == 5) lblScanInfo.Text = msg2916;
            if (cbScanMethod.SelectedIndex == 6)
            {
                // Item3 of vaultStats is formatted into msg2917 as the count of existing files.
                int total_existing_files = driveInfo.vaultStats.Item3;
                string s = AT.MIN.Tools.sprintf(Localizer.LocalizeString.Invoke("msg2917"), total_existing_files);
                lblScanInfo.Text = s;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
		    // Maps the combo index to a scan type; index 1 and any unmatched index fall back to
		    // Quick.
		    int Id = cbScanMethod.SelectedIndex;
		    
		    ScanType st = ScanType.Quick;

		    switch (Id) {
		        case 0: st = ScanType.Quick; break;
		        case 2: st = ScanType.Deep; break;
		        case 3: st = ScanType.UFO; break;
		        case 4: st = ScanType.Stock; break;
		        case 5: st = ScanType.Chrono; break;
			    case 6: st = ScanType.Continue; break;
		    }

		    (App.Current as App).MainWnd.StartScan(st);
		}

		/// <summary>
		/// Index 0 shows either the recovery actions or the BitLocker notice, depending on the lock
		/// state. Any other tab collapses both panels.
		/// </summary>
		public void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (tabControl.SelectedIndex == 0 /* recovery tab */) {

				if (driveInfo != null && driveInfo.BitLocker == DD.classes.BitLockerState.Locked) {
					panelRecoverActions.Visibility = Visibility.Hidden;
					panelBitLockerInfo.Visibility = Visibility.Visible;
				} else {
					panelRecoverActions.Visibility = Visibility.Visible;
					panelBitLockerInfo.Visibility = Visibility.Hidden;
				}
			} else /* 1 == smart tab, 2 == info tab*/ {
				panelRecoverActions.Visibility = Visibility.Collapsed;
				panelBitLockerInfo.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Hooks the custom placement callback onto the popup inside the combo box's template, if
		/// the template has one.
		/// </summary>
		private void cbScanMethod_Loaded(object sender, RoutedEventArgs e) {
			System.Windows.Controls.Primitives.Popup popup = (System.Windows.Controls.Primitives.Popup)cbScanMethod.Template.FindName("Popup", cbScanMethod);

			if (popup != null) popup.CustomPopupPlacementCallback += popupFix;
		}

		/// <summary>
		/// Puts the popup just below the target, with right edges aligned. Example: target 100
		/// wide, popup 200 gives X = −200 + 100 + 2 = −98, and Y is the target's height.
		/// </summary>
		private System.Windows.Controls.Primitives.CustomPopupPlacement[] popupFix(Size popupSize, Size targetSize, Point p) {
			p.Y = (double)targetSize.Height;

			p.X = popupSize.Width * -1.0;
			p.X += (double)targetSize.Width;

			if (targetSize.Width > 44) p.X += 2;
			return new System.Windows.Controls.Primitives.CustomPopupPlacement[]{new System.Windows.Controls.Primitives.CustomPopupPlacement(p, System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal)};
		}

		private void btnContinuePrevSession_Click(object sender, RoutedEventArgs e) {
			// Uses the main window's selected disk, not this control's driveInfo field.
			var driveInfo = (App.Current as App).MainWnd.DiskList.SelectedItem();
			if (driveInfo != null) {
				(App.Current as App).MainWnd.LoadSession(driveInfo);
			}
		}

		/// <summary>
		/// Opens the tutorial page through the application.
		/// </summary>
		private void BtnShowTutorial_Click(object sender, RoutedEventArgs e) {
            (App.Current as App).OpenUrl(@"https://www.vendor.example/dd4wspldtrcvr/");
        }

		private void BtnBitlockerUnlock_Click(object sender, RoutedEventArgs e) {
			driveInfo.UnlockBitLocker();
		}

		/// <summary>
		/// Reuses an open SMART attribute window for the same diskUID, otherwise creates one owned
		/// by the main window. Either way its attributes are then reloaded.
		/// </summary>
		private void BtnShowMore_Click(object sender, RoutedEventArgs e)
		{
			SmartAttrsWindow fs = null;
			foreach (Window w in (App.Current as App).MainWnd.OwnedWindows) {
				if (w is SmartAttrsWindow && ((SmartAttrsWindow)w).dInfo.diskUID == driveInfo.dInfo.diskUID) {
					fs = (SmartAttrsWindow)w;
					break;
				}
			}

			if(fs == null) {
				fs = new SmartAttrsWindow();
				fs.dInfo = driveInfo.dInfo;
				fs.Title = AT.MIN.Tools.sprintf(Localizer.LocalizeString.Invoke(@"msg0360"), driveInfo.Label);
				fs.Owner = (App.Current as App).MainWnd;
				fs.Show();
			} else {
				fs.Activate();
			}

			fs.ReloadAttributes(driveInfo.dInfo.smartInfo.smartAttributes());
		}

		public void RunRegularUpdateSmartAttributes()
		{
			// Each call adds another independent timer that ticks every five minutes.
			DispatcherTimer dt = new DispatcherTimer();
			dt.Tick += UpdateSmartAttributes;
			dt.Interval = new TimeSpan(0, 5, 0);
			dt.Start();
		}

		/// <summary>
		/// Refreshes this control's SMART data when capable, then refreshes every open SMART
		/// attribute window whatever disk it shows.
		/// </summary>
		void UpdateSmartAttributes(object sender, EventArgs e) {
			if (driveInfo != null  && driveInfo.dInfo.smartInfo != null && driveInfo.dInfo.smartInfo.IsCapable()) {
				driveInfo.dInfo.smartInfo.refresh();
				SetSmartInfo();
			}

			var windows = (App.Current as App).MainWnd.OwnedWindows;
			foreach (Window w in windows) {
				if (w is SmartAttrsWindow) {
					var aw = (SmartAttrsWindow)w;
					aw.dInfo.smartInfo.refresh();
					aw.ReloadAttributes(aw.dInfo.smartInfo.smartAttributes());
				}
			}
		}
	}
}
