/*
 * Start screen for a GPR scan, where the user picks a disk, a camera type, a cluster size and a
 * cluster start, all offered as PropertiesItem lists whose first entry, valued -1, means
 * automatic. The constructor builds these lists, and changing the cluster size rebuilds the
 * cluster start list, capped below the chosen size. UpdateControls reselects all three from the
 * session manager's stored scan parameters. MainAction packs the disk and the three selections
 * into GPRScanProperties and hands them to a new result view. Splash visibility and the
 * hidden-device toggle persist through registry values.
 */
namespace DD.ViewModels
{
  public class GPRStartViewModel : StorageStartBaseViewModel
  {
    public GPRStartViewModel(HomeViewModel home)
    {
      this.GPRProprtiesVisible = true;
      this.BitlockerPanelVisibility = false;
      this.homeViewModel = home;
      this.DiskListCmd = new DD.Commands.StorageCommand(this);
      this.AttachButtonLabel = DD.Resources.Strings.Default_aspx.msg2775;
      int intValue = DD.classes.RegistryHelper.GetIntValue("LastDiskSort", 0);
      // A stored sort value below 4 gives one sort direction; 4 or more gives the other.
      this.SortDirection = intValue < 4;
      this.ShowHiddenStoragesVisible = true;
      this.ShowHiddenStorages = DD.classes.RegistryHelper.GetIntValue("ShowHiddenDevices", 0) == 1;
      this.InitGPRProperties();
      // The splash shows until OKAction has stored 1 under this key.
      this.SplashViewVisible = DD.classes.RegistryHelper.GetIntValue("DontShowSplashACR", 0) == 0;
    }

    private void InitGPRProperties()
    {
      // Enum values are sorted so the camera list follows numeric order; after filtering, entry 0
      // becomes the default selection.
      System.Array values = System.Enum.GetValues(typeof (NortaRo.GprCameraType));
      System.Array.Sort(values);
      this.CameraTypeList = new System.Collections.Generic.List<PropertiesItem>();
      foreach (NortaRo.GprCameraType gprCameraType in values)
      {
        if (!NortaRo.GprScanner.isCameraTypeHidden(gprCameraType))
        {
          string str = NortaRo.GprScanner.cameraType2Name(gprCameraType);
          // The library's "Auto" name is swapped for the same localized text the other lists use
          // for their -1 entry.
          if (str == "Auto")
            str = DD.Resources.Strings.Default_aspx.msg2041;
          PropertiesItem propertiesItem = new PropertiesItem()
          {
            Label = str,
            Value = (object) gprCameraType
          };
          this.CameraTypeList.Add(propertiesItem);
        }
      }
      this.ClusterSizeList = new System.Collections.Generic.List<PropertiesItem>()
      {
        new PropertiesItem() {
          Label = DD.Resources.Strings.Default_aspx.msg2041,
          Value = (object)-1
        }
      };
      // num2 doubles before each test, so the eight passes give 8, 16, 32, 64, 128, 256, 512 and
      // 1024. Only 8 passes the test and gets a plain label; the rest carry a hex suffix, e.g. "16
      // 0x10".
      int num2 = 4;
      int num3 = 1;
      while (num3 <= 8)
      {
        PropertiesItem propertiesItem;
        if (((num2 *= 2) <= 8 ? 1 : 0) != 0)
        {
          propertiesItem = new PropertiesItem()
          {
            Label = num2.ToString(),
            Value = (object) num2
          };
        }
        else
        {
          propertiesItem = new PropertiesItem()
          {
            Label = num2.ToString() + " 0x" + num2.ToString("X"),
            Value = (object) num2
          };
        }
        this.ClusterSizeList.Add(propertiesItem);
        ++num3;
      }
      // Both defaults are entry 0, the automatic item for cluster size, so the start list is built
      // in its disabled automatic form.
      this.SelectedCameraType = this.CameraTypeList[0];
      this.SelectedClusterSize = this.ClusterSizeList[0];
      this.UpdateClusterStart(-1);
    }

    /// <summary>
    /// Rebuilds ClusterStartList with -1 first, then values below the cap: 0 through 40 one by one,
    /// then 48, 64, 80, 96, 112, 128 and 192. With max -1 the cap is 193, so every value appears.
    /// With max 64 the list gets 0..40 and 48, and stops at 64. With max 8 it gets 0..7. Each loop
    /// breaks at the first value not below the cap, which works because the values rise. The
    /// earlier selection is kept only when it is a real value below the current cluster size;
    /// otherwise the automatic entry is chosen.
    /// </summary>
    private void UpdateClusterStart(int max)
    {
      PropertiesItem propertiesItem1 = this.SelectedClusterStart;
      PropertiesItem selectedClusterSize = this.SelectedClusterSize;
      System.Collections.Generic.List<PropertiesItem> propertiesItemList = new System.Collections.Generic.List<PropertiesItem>()
      {
        new PropertiesItem() {
          Label = DD.Resources.Strings.Default_aspx.msg2041,
          Value = (object) -1
        }
      };
      int num1 = 193;
      int num2 = max == -1 ? num1 : max;
      for (int index = 0; index <= 47; ++index)
      {
        if (index <= 40)
        {
          if (index < num2)
            propertiesItemList.Add(index == 16 || index == 32 ? new PropertiesItem()
            {
              Label = index.ToString() + " 0x" + index.ToString("X"),
              Value = (object) index
            } : new PropertiesItem()
            {
              Label = index.ToString(),
              Value = (object) index
            });
          else
            break;
        }
        else
        {
          int num3 = index - 40;
          // index 41..46 gives 16*(index-38), i.e. 48..128; index 47 gives 16*12 = 192.
          int num4 = 16 * (num3 < 7 ? num3 + 2 : 12);
          if (num4 < num2)
            propertiesItemList.Add(new PropertiesItem()
            {
              Label = num4.ToString() + " 0x" + index.ToString("X"),
              Value = (object) num4
            });
          else
            break;
        }
      }
      this.ClusterStartList = propertiesItemList;
      this.OnPropertyChanged("ClusterStartList");
      if (propertiesItem1 == null || selectedClusterSize == null || System.Convert.ToInt32(propertiesItem1.Value) == -1 || System.Convert.ToInt32(propertiesItem1.Value) >= System.Convert.ToInt32(this.SelectedClusterSize.Value))
      {
        this.SelectedClusterStart = this.ClusterStartList[0];
      }
      else
      {
        int val = System.Convert.ToInt32(propertiesItem1.Value);
        // The earlier value is below the cap and came from the same rising sequence, so it is
        // found in the rebuilt list.
        PropertiesItem propertiesItem2 = this.ClusterStartList.Find((System.Predicate<PropertiesItem>) (x => System.Convert.ToInt32(x.Value) == val));
        this.SelectedClusterStart = propertiesItem2;
      }
      // Automatic size (-1) forces automatic start and locks the list, whatever was kept above.
      if (max == -1)
      {
        this.SelectedClusterStart = System.Linq.Enumerable.First<PropertiesItem>((System.Collections.Generic.IEnumerable<PropertiesItem>) this.ClusterStartList);
        this.ClusterStartListEnabled = false;
      }
      else
        this.ClusterStartListEnabled = true;
      this.OnPropertyChanged("ClusterStartListEnabled");
      this.OnPropertyChanged("SelectedClusterStart");
    }

    public void ClusterSize_SelectionChanged(
      object sender,
      System.Windows.Controls.SelectionChangedEventArgs e)
    {
      // An automatic size passes -1 and so disables the start list.
      this.UpdateClusterStart(System.Convert.ToInt32(this.SelectedClusterSize.Value));
    }

    private void miSearchLostData_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      this.MainAction(sender, new System.ComponentModel.HandledEventArgs(false));
    }

    private BackupParamsWindow backupParamsWindow { get; set; }

    public override void OKAction(
      object sender,
      System.ComponentModel.HandledEventArgs args)
    {
      base.OKAction(sender, args);
      // Stores the flag the constructor reads, so the splash does not appear on the next launch.
      DD.classes.RegistryHelper.SaveIntValue(1, "DontShowSplashACR");
      this.SplashViewVisible = false;
      if (this.AppstatNotification == null)
        return;
      Global.Instance.ShowNotification(this.AppstatNotification);
    }

    public override void WillClosingView() => base.WillClosingView();

    public override void UpdateNaviControls()
    {
      base.UpdateNaviControls();
      this.ShowHiddenStorages = DD.classes.RegistryHelper.GetIntValue("ShowHiddenDevices", 0) == 1;
      if (this.AppstatNotification == null)
        return;
      // The notification is shown only while the splash is hidden, so it doesn't sit over it.
      if (this.SplashViewVisible)
        Global.Instance.CloseNotification((object) this.AppstatNotification);
      else
        Global.Instance.ShowNotification(this.AppstatNotification);
    }

    /// <summary>
    /// Overrides with an empty body, so nothing runs for this action on this screen.
    /// </summary>
    public override void ReloadSmartInfoAction(
      object sender,
      System.ComponentModel.HandledEventArgs args)
    {
    }

    public override void UpdateControls()
    {
      base.UpdateControls();
      if (this.SelectedItem == null)
        return;
      this.UpdateLastSessionLabel();
      Claunia.PropertyList.NSDictionary scanParameters = NortaRo.SessionManager.shared.scanParameters;
      // -1 is used for any parameter the session lacks, which selects the automatic entry where
      // the list has one.
      int clusterSize = -1;
      int clusterStart = -1;
      int cameraType = -1;
      Claunia.PropertyList.NSObject nsObject;
      if (scanParameters != null)
      {
        if (scanParameters.TryGetValue("ClusterSize", out nsObject))
          clusterSize = ((Claunia.PropertyList.NSNumber) nsObject).ToInt();
        if (scanParameters.TryGetValue("ClusterStart", out nsObject))
          clusterStart = ((Claunia.PropertyList.NSNumber) nsObject).ToInt();
        if (scanParameters.TryGetValue("CameraType", out nsObject))
          cameraType = ((Claunia.PropertyList.NSNumber) nsObject).ToInt();
      }
      // Single throws unless exactly one item matches, so every stored value, or -1 when absent,
      // must occur once in its list. The start is matched against ClusterStartList as it was last
      // built.
      this.SelectedClusterSize = System.Linq.Enumerable.Single<PropertiesItem>((System.Collections.Generic.IEnumerable<PropertiesItem>) this.ClusterSizeList, (System.Func<PropertiesItem, bool>) (v => (int) v.Value == clusterSize));
      this.OnPropertyChanged("SelectedClusterSize");
      this.SelectedClusterStart = System.Linq.Enumerable.Single<PropertiesItem>((System.Collections.Generic.IEnumerable<PropertiesItem>) this.ClusterStartList, (System.Func<PropertiesItem, bool>) (v => (int) v.Value == clusterStart));
      this.OnPropertyChanged("SelectedClusterStart");
      this.SelectedCameraType = System.Linq.Enumerable.Single<PropertiesItem>((System.Collections.Generic.IEnumerable<PropertiesItem>) this.CameraTypeList, (System.Func<PropertiesItem, bool>) (v => (int) v.Value == cameraType));
      this.OnPropertyChanged("SelectedCameraType");
    }

    public override void SelectionChanged()
    {
      base.SelectionChanged();
      // Each change of disk refreshes the last-session label and the three scan selections.
      this.UpdateControls();
    }

    public override void MainAction(
      object sender,
      System.ComponentModel.HandledEventArgs args)
    {
      // Marked handled before the base logic is skipped; this override never calls base.
      args.Handled = true;
      GPRScanProperties properties = new GPRScanProperties()
      {
        Disk = this.SelectedItem,
        CameraType = this.SelectedCameraType,
        ClusterStart = this.SelectedClusterStart,
        ClusterSize = this.SelectedClusterSize
      };
      if (this.AppstatNotification != null)
        Global.Instance.CloseNotification((object) this.AppstatNotification);
      // The result view is shown first and then started with the selections copied above, so later
      // changes here do not reach the running scan.
      this.CurrentItem = this.SelectedItem;
      StorageResultViewModel model = new StorageResultViewModel();
      Global.Instance.MainCommand.ShowResultsWithView(model);
      model.StartAction(properties, args);
    }

    public override void LoadSessionAction(
      object sender,
      System.ComponentModel.HandledEventArgs args)
    {
      args.Handled = true;
      // Loads the last session before the base handler runs.
      this.LoadLastSession();
      base.LoadSessionAction(sender, args);
    }

    public override void SideMenuSelectedItemChanged(
      object sender,
      System.Windows.RoutedPropertyChangedEventArgs<object> e)
    {
      base.SideMenuSelectedItemChanged(sender, e);
      if (!(sender is DD.classes.SideMenuItem))
        return;
      this.SelectedSideMenuItem = (DD.classes.SideMenuItem) sender;
    }

    public override void ReloadDiskListAction()
    {
      // Data is reloaded before the base reload, and the count label is refreshed afterwards so it
      // reflects the new list.
      this.ReloadData();
      base.ReloadDiskListAction();
      this.OnPropertyChanged("StorageCountString");
    }
  }
}
