using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DD.classes;
using DD.Commands;
using NortaRo;

namespace DD.ViewModels
{
    /// <summary>
    /// Base of the screens that start from a disk list (storage, backup, camera recovery): the
    /// selected disk, the list's counters and placeholders, the bitlocker panel and the
    /// last-session link. The views reload their lists on ReloadDataAction.
    /// </summary>
    public class StorageStartBaseViewModel : BaseViewModel
    {
        private DiskInfoWrapper selectedItem;
        private DiskInfoWrapper currentItem;
        private SideMenuItem selectedSideMenuItem;

        /// <summary>The views rebuild their disk lists.</summary>
        public event Action ReloadDataAction;

        /// <summary>A disk went away (the views close its menus).</summary>
        public event Action DiskRemovedAction;

        public HomeViewModel homeViewModel { get; set; }

        /// <summary>The commands of the disk list.</summary>
        public ICommand DiskListCmd { get; set; }

        public List<StorageScanMethod> ScanMethods { get; set; }

        /// <summary>The disk chosen in the list.</summary>
        public DiskInfoWrapper SelectedItem
        {
            get => selectedItem;
            set
            {
                if (ReferenceEquals(selectedItem, value))
                    return;
                selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
                SelectionChanged();
            }
        }

        /// <summary>The disk the information panel shows (kept when the screen closes).</summary>
        public DiskInfoWrapper CurrentItem
        {
            get => currentItem;
            set { currentItem = value; OnPropertyChanged(nameof(CurrentItem)); }
        }

        /// <summary>The home side menu item that chose this screen (which disks it lists).</summary>
        public SideMenuItem SelectedSideMenuItem
        {
            get => selectedSideMenuItem ?? homeViewModel?.SelectedSideMenuItem;
            set { selectedSideMenuItem = value; OnPropertyChanged(nameof(SelectedSideMenuItem)); }
        }

        #region Bindable state

        private bool bitlockerPanelVisibility;
        private bool diskInfoVisibility = true;
        private bool diskListVisible = true;
        private bool sideBarInfoVisible = true;
        private bool tipsVisible;
        private bool emptyPlaceHolderVisible;
        private bool emptyLabelVisible;
        private bool emptyPanelVisible;
        private bool lastSessionLabelVisible;
        private bool tutorialLinkVisible;
        private bool showHiddenStorages;
        private bool showHiddenStoragesVisible;
        private bool scanButtonVisible = true;
        private bool scanButtonEnable = true;
        private int storageCount;
        private int hiddenStorageCount;
        private int raidsCount;
        private string scanButtonLabel;
        private string attachButtonLabel;
        private string emptyLabel;
        private string emptySubLabel;
        private string lastSessionLabel;

        public bool BitlockerPanelVisibility { get => bitlockerPanelVisibility; set { bitlockerPanelVisibility = value; OnPropertyChanged(nameof(BitlockerPanelVisibility)); } }
        public bool DiskInfoVisibility { get => diskInfoVisibility; set { diskInfoVisibility = value; OnPropertyChanged(nameof(DiskInfoVisibility)); } }
        public bool DiskListVisible { get => diskListVisible; set { diskListVisible = value; OnPropertyChanged(nameof(DiskListVisible)); } }
        public bool SideBarInfoVisible { get => sideBarInfoVisible; set { sideBarInfoVisible = value; OnPropertyChanged(nameof(SideBarInfoVisible)); } }
        public bool TipsVisible { get => tipsVisible; set { tipsVisible = value; OnPropertyChanged(nameof(TipsVisible)); } }
        public bool EmptyPlaceHolderVisible { get => emptyPlaceHolderVisible; set { emptyPlaceHolderVisible = value; OnPropertyChanged(nameof(EmptyPlaceHolderVisible)); } }
        public bool EmptyLabelVisible { get => emptyLabelVisible; set { emptyLabelVisible = value; OnPropertyChanged(nameof(EmptyLabelVisible)); } }
        public bool EmptyPanelVisible { get => emptyPanelVisible; set { emptyPanelVisible = value; OnPropertyChanged(nameof(EmptyPanelVisible)); } }
        public bool LastSessionLabelVisible { get => lastSessionLabelVisible; set { lastSessionLabelVisible = value; OnPropertyChanged(nameof(LastSessionLabelVisible)); } }
        public bool TutorialLinkVisible { get => tutorialLinkVisible; set { tutorialLinkVisible = value; OnPropertyChanged(nameof(TutorialLinkVisible)); } }
        public bool ShowHiddenStoragesVisible { get => showHiddenStoragesVisible; set { showHiddenStoragesVisible = value; OnPropertyChanged(nameof(ShowHiddenStoragesVisible)); } }
        public bool ScanButtonVisible { get => scanButtonVisible; set { scanButtonVisible = value; OnPropertyChanged(nameof(ScanButtonVisible)); } }
        public bool ScanButtonEnable { get => scanButtonEnable; set { scanButtonEnable = value; OnPropertyChanged(nameof(ScanButtonEnable)); } }
        public int StorageCount { get => storageCount; set { storageCount = value; OnPropertyChanged(nameof(StorageCount)); } }
        public int HiddenStorageCount { get => hiddenStorageCount; set { hiddenStorageCount = value; OnPropertyChanged(nameof(HiddenStorageCount)); } }
        public int RaidsCount { get => raidsCount; set { raidsCount = value; OnPropertyChanged(nameof(RaidsCount)); } }
        public string ScanButtonLabel { get => scanButtonLabel; set { scanButtonLabel = value; OnPropertyChanged(nameof(ScanButtonLabel)); } }
        public string AttachButtonLabel { get => attachButtonLabel; set { attachButtonLabel = value; OnPropertyChanged(nameof(AttachButtonLabel)); } }
        public string EmptyLabel { get => emptyLabel; set { emptyLabel = value; OnPropertyChanged(nameof(EmptyLabel)); } }
        public string EmptySubLabel { get => emptySubLabel; set { emptySubLabel = value; OnPropertyChanged(nameof(EmptySubLabel)); } }
        public string LastSessionLabel { get => lastSessionLabel; set { lastSessionLabel = value; OnPropertyChanged(nameof(LastSessionLabel)); } }

        /// <summary>Hidden storages are listed too (registry ShowHiddenDevices); changing it reloads the list.</summary>
        public bool ShowHiddenStorages
        {
            get => showHiddenStorages;
            set
            {
                if (showHiddenStorages == value)
                    return;
                showHiddenStorages = value;
                RegistryHelper.SaveIntValue(value ? 1 : 0, "ShowHiddenDevices");
                OnPropertyChanged(nameof(ShowHiddenStorages));
                ReloadData();
            }
        }

        /// <summary>Width of the screen, for the views that lay out by it.</summary>
        public double ViewWidth { get; private set; }

        #endregion

        #region List

        /// <summary>Asks the views to rebuild the disk list.</summary>
        public void ReloadData()
        {
            ReloadDataAction?.Invoke();
        }

        /// <summary>
        /// The view rebuilt the list: a selected disk that is gone is dropped, and the empty
        /// placeholder shows when nothing is listed.
        /// </summary>
        public void DiskListReloaded()
        {
            if (SelectedItem != null && (SelectedItem.dInfo == null || !Global.Instance.DisksList.Contains(SelectedItem)))
                SelectedItem = null;
            EmptyPanelVisible = EmptyLabelVisible = SelectedItem == null;
            if (StorageCount == 0 && !Global.Instance.IsDiskEnumProcess)
                EmptyPlaceHolderVisible = !TipsVisible;
            else
                EmptyPlaceHolderVisible = false;
            UpdateControls();
        }

        public void SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ViewWidth = e.NewSize.Width;
            OnPropertyChanged(nameof(ViewWidth));
        }

        public override void DiskRemoved(DiskInfoWrapper disk)
        {
            base.DiskRemoved(disk);
            DiskRemovedAction?.Invoke();
            if (disk != null && ReferenceEquals(disk, SelectedItem))
                SelectedItem = null;
        }

        #endregion

        #region Selection and sessions

        /// <summary>The selected disk changed.</summary>
        public virtual void SelectionChanged()
        {
            CurrentItem = SelectedItem;
            DiskInfoVisibility = SelectedItem != null;
        }

        /// <summary>Shows the "continue last session" link when the selected disk has one.</summary>
        public virtual void UpdateLastSessionLabel()
        {
            string file = SelectedItem?.LastSessionFile;
            LastSessionLabelVisible = !string.IsNullOrEmpty(file);
            LastSessionLabel = LastSessionLabelVisible ? SelectedItem.SessionDate() : string.Empty;
        }

        /// <summary>Opens the selected disk's last session.</summary>
        public void LoadLastSession()
        {
            string file = SelectedItem?.LastSessionFile;
            if (string.IsNullOrEmpty(file))
                return;
            Global.Instance.MainCommand?.Execute(new ScanObject { SessionFile = file, SessionContinue = true });
        }

        /// <summary>The splash (intro) view was closed.</summary>
        public virtual void OnCloseSplashView(object sender)
        {
            SplashViewVisible = false;
        }

        /// <summary>Unlocks the selected BitLocker volume and reloads the list.</summary>
        public void BitlockerUnlockAction(object sender, RoutedEventArgs e)
        {
            if (SelectedItem == null)
                return;
            SelectedItem.UnlockBitLocker();
            BitlockerPanelVisibility = SelectedItem.BitLocker == BitLockerState.Locked;
            ReloadData();
        }

        /// <summary>
        /// True when the disk can be scanned as it is. A locked BitLocker volume is offered for
        /// unlocking first: false then, with the unlocked disk in unlocked when that worked.
        /// </summary>
        public bool CheckForBitlocker(DiskInfoWrapper item, out DiskInfoWrapper unlocked)
        {
            unlocked = null;
            if (item == null || item.BitLocker != BitLockerState.Locked)
                return true;
            item.UnlockBitLocker();
            if (item.BitLocker != BitLockerState.Locked)
                unlocked = item;
            return false;
        }

        #endregion

        public override void UpdateControls()
        {
            base.UpdateControls();
            ScanButtonEnable = SelectedItem != null && SelectedItem.dInfo != null;
        }

        public override void UpdateNaviControls()
        {
            base.UpdateNaviControls();
            HomeButtonVisible = HomeButtonEnable = false;
            BackButtonVisible = BackButtonEnable = false;
        }

        public override void OKAction(object sender, HandledEventArgs args)
        {
            base.OKAction(sender, args);
            OnCloseSplashView(sender);
        }

        public override void NotificationCloseAction(object sender, HandledEventArgs args)
        {
            base.NotificationCloseAction(sender, args);
            if (sender != null && ReferenceEquals(sender, Global.Instance.AppstatNotification))
            {
                Global.Instance.CloseNotification(sender);
                args.Handled = true;
            }
        }

        /// <summary>The first-run statistics notice's button opens the preferences, where its setting is.</summary>
        public override void NotificationMainAction(object sender, HandledEventArgs args)
        {
            base.NotificationMainAction(sender, args);
            if (sender != null && ReferenceEquals(sender, Global.Instance.AppstatNotification))
            {
                Global.Instance.CloseNotification(sender);
                Global.Instance.MainCommand.Execute(MainMenuCommands.mmSettings);
                args.Handled = true;
            }
        }

        public override void ReloadSmartInfoAction(object sender, HandledEventArgs args)
        {
            base.ReloadSmartInfoAction(sender, args);
            ReloadData();
        }

        public override void SideMenuSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            base.SideMenuSelectedItemChanged(sender, e);
            if (sender is SideMenuItem item && item.Type is MainViewMode)
                SelectedSideMenuItem = item;
        }
    }
}
