/*
 * Lets the user protect a disk through its vault configuration (VC): turn protection on or off,
 * and edit its folder list and its pattern list. Only disks marked CanProtected are listed, and
 * only while the vault service is active. Setting SelectedItem copies the disk's state into
 * IsActiveVC, VaultFolders and VaultPatterns, and IsActiveVC routes through ActivateVC, which may
 * write the configuration. Each edit action changes SelectedItem.VC, calls write and reassigns the
 * bound list so the view refreshes. A splash appears until OK stores a registry flag.
 */
using DD.classes;
using NortaRo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace DD.ViewModels
{
  public class ProtectViewModel : BaseViewModel
  {
    public static DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof (ItemsSource), typeof (List<DiskInfoWrapper>), typeof (ProtectViewModel));
    public static DependencyProperty VaultFoldersProperty = DependencyProperty.Register(nameof (VaultFolders), typeof (List<string>), typeof (ProtectViewModel));
    public static DependencyProperty VaultPatternsProperty = DependencyProperty.Register(nameof (VaultPatterns), typeof (List<VaultPattern>), typeof (ProtectViewModel));
    public static DependencyProperty TutorialLinkVisibleProperty = DependencyProperty.Register(nameof (TutorialLinkVisible), typeof (bool), typeof (ProtectViewModel), new PropertyMetadata(true));
    private bool protectInfoLabelVisible;
    private bool protectInfoSecondLabelVisible;
    private bool sourceSelectorVisible;
    private bool unsupportedVisible;
    private string protectStateLabel;
    private ImageSource protectStateImage;
    private DiskInfoWrapper selectedItem;
    private bool isActiveVC;

    /// <summary>
    /// Rebuilds the disk list from Global.Instance.DisksList and gives each listed disk a fresh VC
    /// from its disk info. When the service is inactive the list stays empty, which hides the
    /// selector and shows the unsupported view.
    /// </summary>
    public void UpdateAvailDrives()
    {
      DiskInfoWrapper selectedItem = this.SelectedItem;
      List<DiskInfoWrapper> l = new List<DiskInfoWrapper>();
      if (DisksEnumerator.shared.isVaultServiceActive)
      {
        for (int index = 0; index < Global.Instance.DisksList.Count; ++index)
        {
          DiskInfoWrapper disk = Global.Instance.DisksList[index];
          if (disk.CanProtected)
          {
            disk.VC = disk.dInfo.vaultConf;
            l.Add(disk);
          }
        }
        l.Sort((x, y) => x.VolumePath.CompareTo(y.VolumePath));
      }
      this.ItemsSource = l;
      if (this.ItemsSource.Count > 0)
      {
        // The earlier selection is reapplied whenever it still has disk info; if not, the first
        // disk sorted by volume path is selected.
        if (selectedItem != null && selectedItem.dInfo != null)
          this.SelectedItem = selectedItem;
        else
          this.SelectedItem = this.ItemsSource[0];
        this.SourceSelectorVisible = true;
      }
      else
      {
        this.SelectedItem = null;
        this.SourceSelectorVisible = false;
        this.ProtectStateImage = ImageExtension.ImageSourceFromBitmap(DD.Properties.Resources.protectGuaranteeOffIcon_200pct);
      }
    }

    /// <summary>
    /// Returns the state actually in effect, which the IsActiveVC setter stores. VC is written only
    /// when the requested state differs from the disk's current one. When the value is unchanged,
    /// as when SelectedItem is assigned, only the label and icon are updated. Requires a selected
    /// item.
    /// </summary>
    private bool ActivateVC(bool active)
    {
      if (this.SelectedItem.IsActiveVC != active)
      {
        this.SelectedItem.VC.isActive = active;
        bool written = this.SelectedItem.VC.write();
        // A failed write while activating shows an error, logs it and reverts isActive to false,
        // so the view reports protection as off. A failed write while deactivating is not
        // reported.
        if (!written & active)
        {
          CustomMessageBoxWindow boxWindow = new CustomMessageBoxWindow(Resources.Strings.Default_aspx.msg2981, Resources.Strings.Default_aspx.msg2980, MessageBoxButton.OK, MessageBoxImage.Hand, true);
          boxWindow.OkButtonText = Resources.Strings.Default_aspx.msgok;
          Global.Instance.OverlayVisible = true;
          boxWindow.ShowDialog();
          Global.Instance.OverlayVisible = false;
          Logger.Info("can't write VaultConfig");
          active = false;
          this.SelectedItem.VC.isActive = active;
        }
      }
      if (active)
      {
        this.ProtectStateLabel = Resources.Strings.Default_aspx.msg0546;
        this.ProtectStateImage = ImageExtension.ImageSourceFromBitmap(DD.Properties.Resources.protectGuaranteeOnIconNew_200pct);
        this.ProtectInfoLabelVisible = true;
        // The two info labels are always opposite: the first shows while protection is on, the
        // second while it is off.
        this.ProtectInfoSecondLabelVisible = !this.ProtectInfoLabelVisible;
      }
      else
      {
        this.ProtectStateLabel = Resources.Strings.Default_aspx.msg0547;
        this.ProtectStateImage = ImageExtension.ImageSourceFromBitmap(DD.Properties.Resources.protectGuaranteeOffIconNew_200pct);
        this.ProtectInfoLabelVisible = false;
        this.ProtectInfoSecondLabelVisible = !this.ProtectInfoLabelVisible;
      }
      return active;
    }

    public override void ReloadSmartInfoAction(
      object sender,
      System.ComponentModel.HandledEventArgs args)
    {
    }

    public override void WillClosingView()
    {
      base.WillClosingView();
      this.HomeButtonVisible = this.HomeButtonEnable = false;
      this.HelpButtonEnable = this.HelpButtonVisible = false;
      this.MainButtonVisible = this.MainButtonEnable = false;
    }

    public override void UpdateNaviControls()
    {
      if (this.AppstatNotification != null)
        Global.Instance.CloseNotification(this.AppstatNotification);
      base.UpdateNaviControls();
      this.Title = "Disk Drill";
      this.BackButtonEnable = false;
      this.HomeButtonVisible = this.HomeButtonEnable = false;
      this.HelpButtonEnable = this.HelpButtonVisible = true;
      this.SecondaryButtonVisible = this.SecondaryButtonEnable = false;
    }

    public override void OKAction(
      object sender,
      System.ComponentModel.HandledEventArgs args)
    {
      base.OKAction(sender, args);
      // The flag is written only if the splash was actually showing when OK was pressed.
      if (this.SplashViewVisible)
        RegistryHelper.SaveIntValue(1, "DontShowSplashProtect");
      this.SplashViewVisible = false;
    }

    public override void DiskAdded(DiskInfoWrapper diw)
    {
      base.DiskAdded(diw);
      // Any disk arriving or leaving rebuilds the list, which keeps the current selection if it
      // still has disk info.
      this.UpdateAvailDrives();
    }

    public override void DiskRemoved(DiskInfoWrapper diw)
    {
      base.DiskRemoved(diw);
      this.UpdateAvailDrives();
    }

    public bool ProtectInfoLabelVisible
    {
      get => this.protectInfoLabelVisible;
      set
      {
        this.protectInfoLabelVisible = value;
        this.OnPropertyChanged(nameof (ProtectInfoLabelVisible));
      }
    }

    public bool ProtectInfoSecondLabelVisible
    {
      get => this.protectInfoSecondLabelVisible;
      set
      {
        this.protectInfoSecondLabelVisible = value;
        this.OnPropertyChanged(nameof (ProtectInfoSecondLabelVisible));
      }
    }

    public bool SourceSelectorVisible
    {
      get => this.sourceSelectorVisible;
      set
      {
        this.sourceSelectorVisible = value;
        this.OnPropertyChanged(nameof (SourceSelectorVisible));
        // Setting this also sets UnsupportedVisible to the opposite value, so exactly one of the
        // two views shows.
        this.UnsupportedVisible = !this.sourceSelectorVisible;
      }
    }

    public bool UnsupportedVisible
    {
      get => this.unsupportedVisible;
      set
      {
        this.unsupportedVisible = value;
        this.OnPropertyChanged(nameof (UnsupportedVisible));
      }
    }

    public string ProtectStateLabel
    {
      get => this.protectStateLabel;
      set
      {
        this.protectStateLabel = value;
        this.OnPropertyChanged(nameof (ProtectStateLabel));
      }
    }

    public ImageSource ProtectStateImage
    {
      get => this.protectStateImage;
      set
      {
        this.protectStateImage = value;
        this.OnPropertyChanged(nameof (ProtectStateImage));
      }
    }

    public DiskInfoWrapper SelectedItem
    {
      get => this.selectedItem;
      // Assigning a disk, even the same one again, re-reads its protection state, folders and
      // patterns. PatternStateChanged is attached only when isEventNull passes, which keeps it
      // from being added twice to one disk.
      set
      {
        this.selectedItem = value;
        if (this.SelectedItem != null)
        {
          this.IsActiveVC = this.SelectedItem.IsActiveVC;
          this.VaultFolders = this.SelectedItem.vaultFolders;
          this.VaultPatterns = this.SelectedItem.vaultPatterns;
          if (this.selectedItem.isEventNull())
            this.selectedItem.PropertyChanged += new PropertyChangedEventHandler(this.PatternStateChanged);
        }
        this.OnPropertyChanged(nameof (SelectedItem));
      }
    }

    public bool IsActiveVC
    {
      get => this.isActiveVC;
      set
      {
        // ActivateVC may return false when true was requested, so after setting this property,
        // read it back to learn the real state.
        this.isActiveVC = this.ActivateVC(value);
        this.OnPropertyChanged(nameof (IsActiveVC));
      }
    }

    public List<DiskInfoWrapper> ItemsSource
    {
      get => (List<DiskInfoWrapper>) this.GetValue(ProtectViewModel.ItemsSourceProperty);
      set
      {
        this.SetValue(ProtectViewModel.ItemsSourceProperty, value);
        this.OnPropertyChanged(nameof (ItemsSource));
      }
    }

    public List<string> VaultFolders
    {
      // The getter always reads the selected disk's current folders and ignores the stored
      // dependency value, so it needs a selection. Assigning a list only raises the change notice;
      // edits assign an empty list and then the real one to notify before and after.
      get => this.SelectedItem.vaultFolders;
      set
      {
        this.SetValue(ProtectViewModel.VaultFoldersProperty, value);
        this.OnPropertyChanged(nameof (VaultFolders));
      }
    }

    public List<VaultPattern> VaultPatterns
    {
      get => this.SelectedItem.vaultPatterns;
      set
      {
        this.SetValue(ProtectViewModel.VaultPatternsProperty, value);
        this.OnPropertyChanged(nameof (VaultPatterns));
      }
    }

    public bool TutorialLinkVisible
    {
      get => (bool) this.GetValue(ProtectViewModel.TutorialLinkVisibleProperty);
      set
      {
        this.SetValue(ProtectViewModel.TutorialLinkVisibleProperty, value);
        this.OnPropertyChanged(nameof (TutorialLinkVisible));
      }
    }

    /// <summary>
    /// di must be a DiskInfoWrapper. It is matched by diskUID against the freshly built list, so a
    /// disk that can't be protected leaves no selection.
    /// </summary>
    public ProtectViewModel(object di)
    {
      this.TutorialLinkVisible = false;
      if (RegistryHelper.GetIntValue("DontShowSplashProtect", 0) == 0)
        this.SplashViewVisible = true;
      else
        this.SplashViewVisible = false;
      this.UpdateAvailDrives();
      if (di == null)
        return;
      DiskInfoWrapper diw = (DiskInfoWrapper) di;
      this.SelectedItem = this.ItemsSource.Find(x => x.dInfo.diskUID == diw.dInfo.diskUID);
    }

    public ProtectViewModel()
    {
      this.TutorialLinkVisible = false;
      if (RegistryHelper.GetIntValue("DontShowSplashProtect", 0) == 0)
        this.SplashViewVisible = true;
      else
        this.SplashViewVisible = false;
      this.UpdateAvailDrives();
    }

    /// <summary>
    /// Packs the pattern's checkboxes into flags: Files 1, Subfolders 2, Path 4. For example, Files
    /// plus Path gives 5.
    /// </summary>
    private void PatternStateChanged(object sender, PropertyChangedEventArgs e)
    {
      if (!Utils.CheckServiceVailtActivity())
        return;
      VaultPattern vaultPattern = (VaultPattern) sender;
      uint flags = 0;
      if (vaultPattern.Files)
        flags = 1U;
      if (vaultPattern.Subfolders)
        flags |= 2U;
      if (vaultPattern.Path)
        flags |= 4U;
      // Clearing the title of a pattern that had text deletes that pattern and its flags at the
      // same index and reloads the list, since later indexes shift down by one.
      if (this.SelectedItem.VC.patterns[vaultPattern.index].Length != 0 && vaultPattern.Title.Length == 0)
      {
        this.SelectedItem.VC.patterns.RemoveAt(vaultPattern.index);
        this.SelectedItem.VC.patternFlags.RemoveAt(vaultPattern.index);
        this.SelectedItem.VC.write();
        this.VaultPatterns = this.SelectedItem.vaultPatterns;
      }
      else
      {
        if (this.SelectedItem.VC.patterns[vaultPattern.index] != vaultPattern.Title)
          this.SelectedItem.VC.patterns[vaultPattern.index] = vaultPattern.Title;
        this.SelectedItem.VC.patternFlags[vaultPattern.index] = flags;
        this.SelectedItem.VC.write();
      }
    }

    public void ResetAction()
    {
      if (!Utils.CheckServiceVailtActivity())
        return;
      // After the reset a fresh VC is read from disk info, and SelectedItem is reassigned to
      // itself so protection state and both lists update from it.
      this.SelectedItem.VC.resetRV();
      this.SelectedItem.VC = this.SelectedItem.dInfo.vaultConf;
      this.SelectedItem = this.SelectedItem;
    }

    /// <summary>
    /// listKind 0 restores the default folders; any other value restores the default extension
    /// patterns.
    /// </summary>
    public void DefaultsAction(int listKind)
    {
      // Restoring defaults needs a selected disk that has both disk info and a VC.
      if (this.SelectedItem == null || this.SelectedItem.dInfo == null || this.SelectedItem.VC == null)
        return;
      if (!Utils.CheckServiceVailtActivity())
        return;
      if (listKind == 0)
      {
        this.VaultFolders = new List<string>();
        this.SelectedItem.VC.restoreDefaultFolders();
        this.VaultFolders = this.SelectedItem.vaultFolders;
      }
      else
      {
        this.VaultPatterns = new List<VaultPattern>();
        this.SelectedItem.VC.restoreDefaultExt();
        this.VaultPatterns = this.SelectedItem.vaultPatterns;
      }
    }

    public void AddAction(int listKind, object o)
    {
      if (!Utils.CheckServiceVailtActivity())
        return;
      if (listKind == 0)
      {
        // The browser opens at the volume root. A cancelled dialog returns null and nothing
        // changes.
        string folderName = FolderBrowser.Show((Application.Current as App).MainWindow, null, null, this.SelectedItem.dInfo.VolumeDosPath);
        CustomMessageBoxWindow messageBoxWindow;
        if (folderName != null)
        {
          if (folderName.StartsWith(this.SelectedItem.dInfo.VolumeDosPath))
          {
            // The prefix is removed except its last character, so the stored path begins with the
            // separator. With a volume path of "C:\", "C:\Data" becomes "\Data".
            folderName = folderName.Remove(0, this.SelectedItem.dInfo.VolumeDosPath.Length - 1);
            bool alreadyListed = false;
            for (int index = 0; index < this.SelectedItem.VC.folders.Count; ++index)
            {
              if (folderName == this.SelectedItem.VC.folders[index])
                alreadyListed = true;
            }
            // A folder that is already listed is silently ignored.
            if (!alreadyListed)
            {
              this.VaultFolders = new List<string>();
              this.SelectedItem.VC.folders.Add(folderName);
              this.SelectedItem.VC.write();
              this.VaultFolders = this.SelectedItem.vaultFolders;
              return;
            }
          }
          else
          {
            string volumeName = this.SelectedItem.dInfo.label + " (" + this.SelectedItem.dInfo.VolumeDosPath + ")";
            // The localized text uses "%@" placeholders, which are turned into {0} so
            // string.Format can insert the volume label and path.
            messageBoxWindow = new CustomMessageBoxWindow(string.Format(Resources.Strings.Default_aspx.msg0598.Replace("%@", "{0}"), volumeName), Resources.Strings.Default_aspx.msg0589, MessageBoxButton.OK, MessageBoxImage.Exclamation, true);
            messageBoxWindow.OkButtonText = Resources.Strings.Default_aspx.msgok;
            Global.Instance.OverlayVisible = true;
            messageBoxWindow.ShowDialog();
            Global.Instance.OverlayVisible = false;
            return;
          }
        }
      }
      else
      {
        this.VaultPatterns = new List<VaultPattern>();
        // The placeholder pattern and its zero flags are added without a write, so they are saved
        // only when a later edit writes VC.
        this.SelectedItem.VC.patterns.Add("new exclusion");
        this.SelectedItem.VC.patternFlags.Add(0U);
        this.VaultPatterns = this.SelectedItem.vaultPatterns;
      }
    }

    public void RemoveAction(int listKind, object o)
    {
      if (!Utils.CheckServiceVailtActivity())
        return;
      List<int> intList = new List<int>();
      // o may be one index or a List<int>. Any other type leaves the list empty, and VC is still
      // written.
      if (o is int)
      {
        intList.Add((int) o);
      }
      if (o is List<int>)
        intList = (List<int>) o;
      if (listKind == 0)
      {
        this.VaultFolders = new List<string>();
        // Indexes are applied in order to a shrinking list. [1, 2] on [a, b, c, d] removes b and
        // then d. Only the pattern branch checks bounds.
        foreach (int index in intList)
          this.SelectedItem.VC.folders.RemoveAt(index);
        this.SelectedItem.VC.write();
        this.VaultFolders = this.SelectedItem.vaultFolders;
      }
      else
      {
        this.VaultPatterns = new List<VaultPattern>();
        foreach (int index in intList)
        {
          if (index < this.SelectedItem.VC.patterns.Count)
            this.SelectedItem.VC.patterns.RemoveAt(index);
          if (index < this.SelectedItem.VC.patternFlags.Count)
            this.SelectedItem.VC.patternFlags.RemoveAt(index);
        }
        this.SelectedItem.VC.write();
        this.VaultPatterns = this.SelectedItem.vaultPatterns;
      }
    }

    /// <summary>
    /// Writes the whole VC, which saves any edits made in the grid that no other action has
    /// written.
    /// </summary>
    public void EditEnding() => this.SelectedItem.VC.write();
  }
}
