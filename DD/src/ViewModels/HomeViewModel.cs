/*
 * Builds the home screen's side menu and keeps the child view model currently shown beside it.
 * Most actions, disk events and control refreshes reach this object first. It calls the base
 * version and then passes the call on to SelectedViewModel, mostly only when that is not null.
 * Choosing a menu entry runs SideMenuCommand with that entry. A one-shot timer delays hiding the
 * disk-retrieval indicator, so the indicator stays visible between disk enumerations that come
 * close together.
 */
using DD.classes;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DD.Commands;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;
using DD.Resources.Strings;
using DD.Resources;
using strings = DD.Resources.Strings.Default_aspx;
using NortaRo;
namespace DD.ViewModels
{
    public class HomeViewModel : BaseViewModel
    {
        private BaseViewModel _selectedViewModel;
        private SideMenuItem _selectedSideMenuItem;

        /// <summary>
        /// SideMenuCommand is created before the menu is built, because the SelectedSideMenuItem
        /// setter executes it on every assignment.
        /// </summary>
        public HomeViewModel()
        {
            #region commandss

            SideMenuCommand = new SideViewCommand(this);
            #endregion

            CreateSideMenuCollection();
        }

        /// <summary>
        /// The menu is flat with two exceptions: the storage entry starts expanded and selected and
        /// holds five children, and two disabled group headers split the list. The protect entry is
        /// added only when the app is not portable. The cleaner entry sets Icon but no IconKey.
        /// </summary>
        void CreateSideMenuCollection()
        {
            SideMenuEnable = true;
            ContentEnable = true;
            SideMenuCollection = new ObservableCollection<SideMenuItem>();

           
            var sideMenuGroup = new SideMenuItem { Title = strings.msg2596, Type = MainViewMode.None, IsEnabled = false, IsGroupItem = true, IsExpanded = true };
            SideMenuCollection.Add(sideMenuGroup);
            
            sideMenuGroup = new SideMenuItem { Title = strings.msg3038, IsExpanded = true, IsExpandable = true, IsSelected = true, Type = MainViewMode.mStorage, IconKey = "SideBarAllDrivesIcon", Icon = Utils.FindImageByName("SideBarAllDrivesIcon") };
            sideMenuGroup.Children.Add(new SideMenuItem { Title = strings.msg2087, Type = MainViewMode.mStorageHW, IconKey = "SideBarHardwareIcon", Icon = Utils.FindImageByName("SideBarHardwareIcon") });
            sideMenuGroup.Children.Add(new SideMenuItem { Title = strings.msg2086, Type = MainViewMode.mStorageLV, IconKey = "SideBarLogicalIcon", Icon = Utils.FindImageByName("SideBarLogicalIcon") }) ;
            sideMenuGroup.Children.Add(new SideMenuItem { Title = strings.msg2595, Type = MainViewMode.mStorageRaids, IconKey = "SideBarRaidsIcon", Icon = Utils.FindImageByName("SideBarRaidsIcon") }) ;
            sideMenuGroup.Children.Add(new SideMenuItem { Title = strings.msg3674, Type = MainViewMode.mStorageSSH, IconKey = "SideBarNasIcon", Icon = Utils.FindImageByName("SideBarNasIcon") });
            sideMenuGroup.Children.Add(new SideMenuItem { Title = strings.msg2832, Type = MainViewMode.mStorageO, IconKey = "SideBarOtherIcon", Icon = Utils.FindImageByName("SideBarOtherIcon") });
            SideMenuCollection.Add(sideMenuGroup);
            
            
            SideMenuCollection.Add(new SideMenuItem { Title = strings.msg3789, Type = MainViewMode.mGPRecovery, IconKey = "SideBarGoProIcon", Icon = Utils.FindImageByName("SideBarGoProIcon") });
            SideMenuCollection.Add(new SideMenuItem { Title = strings.msg2600, Type = MainViewMode.mSession, IconKey = "SideBarSessionsIcon", Icon = Utils.FindImageByName("SideBarSessionsIcon") });
            sideMenuGroup = new SideMenuItem { Title = strings.msg2597, Type = MainViewMode.None, IsEnabled = false, IsGroupItem = true, IsExpanded = true };
            SideMenuCollection.Add(sideMenuGroup);
            SideMenuCollection.Add(new SideMenuItem { Title = strings.msg3430, Type = MainViewMode.mSMART, IconKey = "SideBarSmartIcon", Icon = Utils.FindImageByName("SideBarSmartIcon") });
            if (!Global.Instance.IsPortable)
            {
                SideMenuCollection.Add(new SideMenuItem { Title = strings.msg2257, Type = MainViewMode.mProtect, IconKey = "SideBarProtectIcon", Icon = Utils.FindImageByName("SideBarProtectIcon") });
            }
            SideMenuCollection.Add(new SideMenuItem { Title = strings.msg2007, Type = MainViewMode.mBackup, IconKey = "SideBarBackupIcon", Icon = Utils.FindImageByName("SideBarBackupIcon") });
            SideMenuCollection.Add(new SideMenuItem { Title = strings.msg2180, Type = MainViewMode.mCleaner, Icon = Utils.FindImageByName("SideBarCleanUpIcon") });

        }

        /// <summary>
        /// Only top-level entries are compared with the mode, so modes that belong only to children
        /// never match. The children of every entry visited are deselected before the compare, up
        /// to and including the matching entry. Entries after the match are not touched. For
        /// example, (mBackup, disk) clears the storage group's five children, stores the disk on
        /// the backup entry and selects it. If no entry matches, nothing is selected.
        /// </summary>
        public void SwitchToExtras(MainViewMode mode, object param = null)
        {
            foreach (SideMenuItem item in SideMenuCollection)
            {
                if (item.Children.Count > 0)
                {
                    foreach (SideMenuItem item2 in item.Children)
                    {
                        item2.IsSelected = false;
                    }
                }
                if ((MainViewMode)item.Type == mode)
                {
                    item.RepresentedObject = param;
                    item.IsSelected = true;
                    break;
                }
            }
        }

        #region commands
        public ICommand SideMenuCommand { get; set; }
        #endregion

        #region properties
        /// <summary>
        /// Backed by a dependency property with no metadata, so the indicator starts out false
        /// until ShowRetrivingProgress sets it.
        /// </summary>
        public static DependencyProperty RetrivingProgressVisibleProperty = DependencyProperty.Register("RetrivingProgressVisible", typeof(bool), typeof(HomeViewModel));


        /// <summary>
        /// Shared by ShowRetrivingProgress and HideRetrivingProgress. At most one pending hide
        /// timer exists, because each method disposes the previous timer first.
        /// </summary>
        private Timer RitriveTimer { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// The outgoing view model is told it is closing before the field is replaced. The incoming
        /// one then refreshes its controls and navigation controls. Assigning the same instance
        /// again runs both steps on that instance.
        /// </summary>
        public BaseViewModel SelectedViewModel
        {
            get { return _selectedViewModel; }
            set
            {
                if (_selectedViewModel != null) _selectedViewModel.WillClosingView();
                _selectedViewModel = value;
                if (_selectedViewModel != null)
                {
                    _selectedViewModel.UpdateControls();
                    _selectedViewModel.UpdateNaviControls();
                }
                
                OnPropertyChanged("SelectedViewModel");
            }
        }
        /// <summary>
        /// Executes SideMenuCommand on every assignment, including null or the item that is already
        /// selected, and only then raises the change notification.
        /// </summary>
        public SideMenuItem SelectedSideMenuItem
        {
            get { return _selectedSideMenuItem; }
            set
            {
                _selectedSideMenuItem = value;
                SideMenuCommand.Execute(_selectedSideMenuItem);
                OnPropertyChanged("SelectedSideMenuItem");
            }
        }
        public bool RetrivingProgressVisible
        {
            get { return (bool)GetValue(RetrivingProgressVisibleProperty); }
            set { SetValue(RetrivingProgressVisibleProperty, value); OnPropertyChanged("RetrivingProgressVisible"); }
        }
        #endregion










        #region actions
        /// <summary>
        /// Main and secondary actions go only to the selected view model; the base versions are not
        /// called.
        /// </summary>
        public override void MainAction(object sender, HandledEventArgs args)
        {
            SelectedViewModel.MainAction(sender, args);
        }
        public override void SecondaryAction(object sender, HandledEventArgs args)
        {
            SelectedViewModel.SecondaryAction(sender, args);
        }

        public override void StartAction(object sender, HandledEventArgs args)
        {
            base.StartAction(sender, args);
        }

        public override void BackAction(object sender, HandledEventArgs args)
        {
            base.BackAction(sender, args);
        }

        /// <summary>
        /// The base handles the action first, then the selected view model.
        /// </summary>
        public override void LoadSessionAction(object sender, HandledEventArgs args)
        {
            base.LoadSessionAction(sender, args);
            SelectedViewModel.LoadSessionAction(sender, args);
        }

        /// <summary>
        /// Marked handled after the base runs, so callers see the home action as consumed.
        /// </summary>
        public override void HomeAction(object sender, HandledEventArgs args)
        {
            base.HomeAction(sender, args);
            args.Handled = true;
        }

        
        public override void OKAction(object sender, HandledEventArgs args)
        {
            base.OKAction(sender, args);
            SelectedViewModel.OKAction(sender, args);
        }

        /// <summary>
        /// These overrides refresh or close the base first and the selected child second, skipping
        /// the child when none is selected.
        /// </summary>
        public override void UpdateControls()
        {
            base.UpdateControls();
            if (SelectedViewModel != null) SelectedViewModel.UpdateControls();
        }

        public override void UpdateNaviControls()
        {
            base.UpdateNaviControls();
            if (SelectedViewModel != null) SelectedViewModel.UpdateNaviControls();
        }

        public override void WillClosingView()
        {
            base.WillClosingView();
            if (SelectedViewModel != null) SelectedViewModel.WillClosingView();
        }


        #endregion

        

        #region OVERRIDED Actions

        public override void ReloadSmartInfoAction(object sender, HandledEventArgs args)
        {
            base.ReloadSmartInfoAction(sender, args);
            if (SelectedViewModel != null) SelectedViewModel.ReloadSmartInfoAction(sender, args);
        }

        public override void NotificationCloseAction(object sender, HandledEventArgs args)
        {
            base.NotificationCloseAction(sender, args);
            if (SelectedViewModel != null) SelectedViewModel.NotificationCloseAction(sender, args);
        }

        public override void NotificationMainAction(object sender, HandledEventArgs args)
        {
            base.NotificationMainAction(sender, args);
            if (SelectedViewModel != null) SelectedViewModel.NotificationMainAction(sender, args);
        }

        /// <summary>
        /// SelectedViewModel is read after the setter has executed the side menu command. The event
        /// therefore goes to whichever view model is selected once the command has run.
        /// </summary>
        public override void SideMenuSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            base.SideMenuSelectedItemChanged(sender, e);
            if (sender is SideMenuItem menu)
                SelectedSideMenuItem = menu;

            SelectedViewModel.SideMenuSelectedItemChanged(sender, e);
        }

        public override void ReloadAction(object sender, HandledEventArgs args)
        {
            base.ReloadAction(sender, args);
            SelectedViewModel.ReloadAction(sender, args);
        }

        public override void OpenFileAction(object sender, HandledEventArgs args)
        {
            base.OpenFileAction(sender, args);
            if (SelectedViewModel != null) SelectedViewModel.OpenFileAction(sender, args);
        }

        public override void OpenSessionAction(object sender, HandledEventArgs args)
        {
            base.OpenSessionAction(sender, args);
            SelectedViewModel.OpenSessionAction(sender, args);
        }

        /// <summary>
        /// With no selected view model, the quit is marked handled and the base is not called.
        /// Otherwise the child sees the quit before the base.
        /// </summary>
        public override void QuitAction(object sender, HandledEventArgs args)
        {
            if (SelectedViewModel != null)
            {
                SelectedViewModel.QuitAction(sender, args);
                base.QuitAction(sender, args);
            }
            else
                args.Handled = true;
        }
        #endregion

        #region diskManage
        /// <summary>
        /// Each disk event is applied to the base first, then to the selected view model.
        /// </summary>
        public override void DiskAdded(DiskInfoWrapper diw)
        {
            base.DiskAdded(diw);
            if (SelectedViewModel != null) SelectedViewModel.DiskAdded(diw);
        }
        public override void DiskRemoved(DiskInfoWrapper diw)
        {
            base.DiskRemoved(diw);
            if (SelectedViewModel != null) SelectedViewModel.DiskRemoved(diw);
        }
        public override void DiskChanged(DiskInfoWrapper diw)
        {
            base.DiskChanged(diw);
            if (SelectedViewModel != null) SelectedViewModel.DiskChanged(diw);
        }


        public override void ReloadDiskListAction()
        {
            base.ReloadDiskListAction();
            if (SelectedViewModel != null) SelectedViewModel.ReloadDiskListAction();
        }

        /// <summary>
        /// The indicator and the child are updated through the main thread. The base is called from
        /// the calling thread after that work is handed over.
        /// </summary>
        public override void DiskEnumStart()
        {
            Utils.ExecuteActionInMainThread(new Action(() =>
            {
                ShowRetrivingProgress();
                if (SelectedViewModel != null) SelectedViewModel.DiskEnumStart();
            }));
            base.DiskEnumStart();
        }

        public override void DiskEnumEnd()
        {
            Utils.ExecuteActionInMainThread(new Action(() =>
            {
                HideRetrivingProgress();
                if (SelectedViewModel != null) SelectedViewModel.DiskEnumEnd();
            }));
            base.DiskEnumEnd();
        }
        #endregion

        #region workFunctions
        /// <summary>
        /// Hiding is delayed by a one-shot timer of 2000 ms with no repeat period. If
        /// ShowRetrivingProgress runs within those 2 seconds, for example when a new enumeration
        /// starts 1 s after the last one ended, it disposes the pending timer and the indicator
        /// never flickers off. The callback disposes the timer on the main thread after hiding.
        /// </summary>
        public void HideRetrivingProgress()
        {
            if (RitriveTimer != null)
            {
                RitriveTimer.Dispose();
                RitriveTimer = null;
            }
            RitriveTimer = new Timer(new TimerCallback((obj) =>
            {
                Utils.ExecuteActionInMainThread(new Action(() =>
                {
                    RetrivingProgressVisible = false;
                    if (RitriveTimer != null)
                    {
                        RitriveTimer.Dispose();
                        RitriveTimer = null;
                    }
                }));

            }), null, 2000, -1);
        }
        /// <summary>
        /// Cancels any pending delayed hide before showing, so an earlier hide cannot switch off
        /// the new indicator.
        /// </summary>
        public void ShowRetrivingProgress()
        {
            if (RitriveTimer != null)
            {
                RitriveTimer.Dispose();
                RitriveTimer = null;
            }
            RetrivingProgressVisible = true;
        }
        #endregion
    }
}
