/*
 * Acts as the window's top-level view model, switching CurrentViewModel between the home screen
 * and a results view. The constructor registers itself and the home view model globally. It then
 * hooks the disk enumerator's start, end, add, remove and change callbacks and the scanner's
 * password callbacks, and only after that starts watching disks. Disk events are passed to the
 * current view model on the main thread, and the drive list is re-sorted and reloaded. A
 * dispatcher timer refreshes S.M.A.R.T. data every five minutes.
 */
using DD.Commands;
using DD.classes;
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DD.Views;
using DD.Resources.Strings;
using System.IO;
using NortaRo;
using System.Xml.Linq;
using System.IO.Ports;

namespace DD.ViewModels
{
	public partial class MainViewModel : BaseViewModel
	{
		private BaseViewModel resultsViewModel;
		public HomeViewModel HomeVM { get; set; }

		/// <summary>
		/// Setting a results view also makes it the current view. BackAction and HomeAction clear
		/// the backing field directly, so the current view is not changed a second time.
		/// </summary>
		public BaseViewModel ResultsViewModel
		{
			get { return resultsViewModel; }
			set { resultsViewModel = value; CurrentViewModel = resultsViewModel; }
		}
		/// <summary>
		/// Shows a modal password dialog over the main window, with the overlay on while it is
		/// open. The window is kept in passwordWindow so cancelPassword can close it. Returns the
		/// typed password only when the dialog ends with OK, otherwise null.
		/// </summary>
		string AskPasswordDialog(string title, string informativeText, string[] buttons)
		{
			PasswordWindow window = new PasswordWindow(title, informativeText, buttons);
			passwordWindow = window;
			passwordWindow.Owner = Global.Instance.MainWindow;
			Global.Instance.OverlayVisible = true;
			passwordWindow.ShowDialog();
			Global.Instance.OverlayVisible = false;
			string res = null;
			if (window.Result == MessageBoxResult.OK)
			{
				res = window.PasswordString;
			}
			passwordWindow = null;
			return res;
		}
		PasswordWindow passwordWindow = null;

		/// <summary>
		/// True until the first disk enumeration ends. It gates the one-time protection step in
		/// DiskEnumEnd_CallBack.
		/// </summary>
		private bool runOnes { get; set; } = true;

		/// <summary>
		/// Debounce timer for disk additions; see DiskEnumAdd_CallBack.
		/// </summary>
		Timer timer = null;
		/// <summary>
		/// CurrentViewModel and the global models are set before the callbacks are wired and
		/// startWatch is called, so the first callback finds them in place.
		/// </summary>
		public MainViewModel()
		{
			Global.Instance.MainCommand = new DDWindowCommand(this);


			HomeVM = new HomeViewModel();
			Global.Instance.MainModel = this;
			Global.Instance.HomeModel = HomeVM;
			CurrentViewModel = HomeVM;
			

			NortaRo.DisksEnumerator.shared.detectionStartCallback = DiskEnumStart_CallBack;
			NortaRo.DisksEnumerator.shared.detectionEndCallback = DiskEnumEnd_CallBack;
			NortaRo.DisksEnumerator.shared.addedCallback = DiskEnumAdd_CallBack;
			NortaRo.DisksEnumerator.shared.removedCallback = DiskEnumDelete_CallBack;
			NortaRo.DisksEnumerator.shared.changedCallback = DiskEnumChange_CallBack;

			NortaRo.Scanner.shared.askPassword = AskPasswordAction;
			// Closes an open password dialog on the main thread. This ends ShowDialog inside
			// AskPasswordDialog, which then returns unless the result was OK.
			NortaRo.Scanner.shared.cancelPassword = () =>
			{
				Utils.ExecuteActionInMainThread(new Action(() =>
				{
					if (passwordWindow != null)
					{
						passwordWindow.Close();
						Global.Instance.OverlayVisible = false;
						passwordWindow = null;
					}
				}));
			};
			NortaRo.DisksEnumerator.shared.startWatch();




			RunRegularUpdateSmartAttributes();
		}
		

		public override bool OnScanProgress(NortaRo.Range range)
		{
			if (CurrentViewModel != null)
			{
				return CurrentViewModel.OnScanProgress(range);
			}
			else
			{
				return base.OnScanProgress(range);
			}
		}

		public override void OnScanComplete(string error)
		{
			CurrentViewModel?.OnScanComplete(error);
		}

		public override void StartAction(object sender, HandledEventArgs args)
		{
			base.StartAction(sender, args);
		}

		public override void StopAction(object sender, HandledEventArgs args)
		{
			CurrentViewModel.StopAction(sender, args);
		}

		public override void SecondaryAction(object sender, HandledEventArgs args)
		{
			base.SecondaryAction(sender, args);
		}

		public override void ResetAction(object sender, HandledEventArgs args)
		{
			HomeVM.SelectedViewModel.ResetAction(sender, args);
		}

		public override void SourceDisconnectedAction(object sender, HandledEventArgs args)
		{
			HomeVM.SelectedViewModel.SourceDisconnectedAction(sender, args);

		}
		public override void ReloadSmartInfoAction(object sender, HandledEventArgs args)
		{
		}

		#region OVERRIDED Actions

		/// <summary>
		/// The current view gets the back action first; if it marks it handled, nothing else
		/// happens. Otherwise the results view becomes current if there is one. Failing that, the
		/// home view becomes current and the results field is cleared.
		/// </summary>
		public override void BackAction(object sender, HandledEventArgs args)
		{
			CurrentViewModel.BackAction(sender, args);
			if (args.Handled) return;
			if(ResultsViewModel != null) CurrentViewModel = ResultsViewModel;
			else {
				CurrentViewModel = HomeVM;
				resultsViewModel = null;
			}
		}

		/// <summary>
		/// Always returns to the home view and drops any results view. A DiskInfo sender opens the
		/// backup page with that disk. For a ScanObject sender, scan and abort notifications re-run
		/// the main command with the scan, and backup notifications open the backup page for the
		/// scan's disk.
		/// </summary>
		public override void HomeAction(object sender, HandledEventArgs args)
		{
			base.HomeAction(sender, args);
			CurrentViewModel = HomeVM;
			resultsViewModel = null;
			if (sender is DiskInfo diskInfo)
			{
				HomeVM.SwitchToExtras(MainViewMode.mBackup, diskInfo);
			}else if (sender is ScanObject scan)
			{
				switch (scan.ActionType)
				{
					case NotificationActionType.ntScanDisk:
					case NotificationActionType.ntScanAbort:
						Global.Instance.MainCommand.Execute(MainCommands.cmdMain, scan);
						break;
					case NotificationActionType.ntBackup:
						HomeVM.SwitchToExtras(MainViewMode.mBackup, scan.Item.dInfo);
						break;
				}
			}
		}

		


		/// <summary>
		/// A session view replaces the home child only while the home view is shown and its child
		/// is a storage or GPR start view. The sender is cast to ScanObject.
		/// </summary>
		public override void LoadSessionAction(object sender, HandledEventArgs args)
		{
			base.LoadSessionAction(sender, args);
			if(CurrentViewModel == HomeVM)
			{
				if (HomeVM.SelectedViewModel is StorageStartViewModel || HomeVM.SelectedViewModel is GPRStartViewModel)
				{
					HomeVM.SelectedViewModel = new SessionViewModel((ScanObject)sender);
				}
			}
		}

		/// <summary>
		/// Extensions are compared trimmed and lowercased, so "image.DD" attaches as a disk image.
		/// Session files load into an open session view if one is shown, or else switch the menu to
		/// sessions with the path. Other files are ignored, but the action is still marked handled.
		/// </summary>
		public override void OpenFileAction(object sender, HandledEventArgs args)
		{
			args.Handled = true;
			if (sender is string filePath)
			{
				if (Path.GetExtension(filePath).Trim().ToLower() == ".dmg" || Path.GetExtension(filePath).Trim().ToLower() == ".dd")
				{
					Utils.AttachImage(filePath);
				}
				if (Path.GetExtension(filePath).Trim().ToLower() == ".ddscan" || Path.GetExtension(filePath).Trim().ToLower() == ".ddwscan")
				{
					if (HomeVM.SelectedViewModel is SessionViewModel svm)
					{
						svm.InitSession(filePath);
					}
					else
					{
						HomeVM.SwitchToExtras(MainViewMode.mSession, filePath);
					}
				}
			}
		}
		#endregion

		#region DiskUtilities events

		/// <summary>
		/// The enumeration flag is set through the main thread, but the current view model is
		/// notified on the calling thread.
		/// </summary>
		private void DiskEnumStart_CallBack()
		{
			Utils.ExecuteActionInMainThread(new Action(() =>
			{
				Global.Instance.IsDiskEnumProcess = true;
			}));
			CurrentViewModel.DiskEnumStart();
			Logger.Info("DiskEnumStart_CallBack");
		}
		/// <summary>
		/// On the first enumeration end only, a registry value of 1 is reset to 0 first. Protection
		/// is then turned on for the first listed disk that can be protected, is a boot disk and
		/// has an inactive VC. The loop stops after that one attempt whether write succeeds or not.
		/// runOnes is cleared even when the value was not 1.
		/// </summary>
		private void DiskEnumEnd_CallBack()
		{
			CurrentViewModel.DiskEnumEnd();
			Utils.ExecuteActionInMainThread(new Action(() =>
			{
				Global.Instance.IsDiskEnumProcess = false;
				Logger.Info("DiskEnumEnd_CallBack");

				if (runOnes)
				{
					if(RegistryHelper.GetIntValue("NeedEnableProtectForSystem", 0) == 1) {
						RegistryHelper.SaveIntValue(0, "NeedEnableProtectForSystem");
						foreach (DiskInfoWrapper item in Global.Instance.DisksList)
						{
							DiskInfo dInfo = item.dInfo;
							try
							{
								if (dInfo.canProtected && dInfo.isBoot() && item.VC != null && item.VC.isActive == false)
								{				
									item.VC.isActive = true;
									if (!item.VC.write())
									{
										Logger.Info("Can't enable protect for {0}", dInfo.label);
									}
									break;
								}

							}
							catch (Exception)
							{
								Logger.Info("Can't enable protect for {0}", dInfo.label);
							}
						}
					}
				}
				runOnes = false;
			}));
		}
		/// <summary>
		/// The added disk is reported at once, but the list reload is debounced. Each addition
		/// disposes the previous timer and starts a new 100 ms one-shot. Three disks added 30 ms
		/// apart thus cause one reload about 100 ms after the third.
		/// </summary>
		private void DiskEnumAdd_CallBack(DiskInfo disk)
		{
			Utils.ExecuteActionInMainThread(new Action(() =>
					{
						DiskInfoWrapper diw = DiskInfoWrapper.Get(disk);
						CurrentViewModel.DiskAdded(diw);
					}));

			if (timer != null) timer.Dispose();
			timer = new Timer(new TimerCallback(obj =>
			{
				Utils.ExecuteActionInMainThread(new Action(() =>
				{
					ReloadDriveList();
				}));
				timer.Dispose();

			}), null, 100, -1);


		}
		/// <summary>
		/// A disk with no wrapper skips the change notification, but the drive list is still
		/// reloaded.
		/// </summary>
		private void DiskEnumChange_CallBack(DiskInfo disk)
		{
			Utils.ExecuteActionInMainThread(new Action(() =>
			{
				DiskInfoWrapper diw = DiskInfoWrapper.Get(disk);
				if (diw != null)
				{
					CurrentViewModel.DiskChanged(diw);
				}
				ReloadDriveList();
			}));
		}
		/// <summary>
		/// Windows are walked from the end because closing one shrinks the collection. A hex viewer
		/// closes when it holds no disk reference, when its weak target is gone, or when the target
		/// is the removed disk. The wrapper is removed from the list and its dInfo cleared only
		/// after the current view model has been told. Any exception is logged rather than thrown.
		/// </summary>
		private void DiskEnumDelete_CallBack(DiskInfo disk)
		{
			Utils.ExecuteActionInMainThread(new Action(() =>
			{
				try
				{
					for (int i = Application.Current.Windows.Count - 1; i >= 0; --i) {
						if (Application.Current.Windows[i] is HexViewerWindow hexWindow) {
							if (hexWindow.disk == null) hexWindow.Close();
							else
							{
								DiskInfo hDisk = null;
								hexWindow.disk?.TryGetTarget(out hDisk);
								if (hDisk == null || (hDisk != null && disk != null && hDisk == disk))
								{
									hexWindow.Close();
								}
							}
						}
					}
					
					if (disk != null)
					{
						DiskInfoWrapper diw = DiskInfoWrapper.Get(disk);
						if (diw != null)
						{

							if (CurrentViewModel != null)
							{
								CurrentViewModel.DiskRemoved(diw);
							}
							Global.Instance.DisksList.Remove(diw);
							diw.dInfo = null;

							ReloadDriveList();
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Info("MainViewModel::DiskEnumDelete_CallBack: {0}", ex.Message);
				}
			}));
		}
		#endregion

		/// <summary>
		/// Sorts the shared disk list in place by VolumePath before asking the current view to
		/// rebuild, so views see a stable order. Failures are logged only.
		/// </summary>
		private void ReloadDriveList()
		{
			try
			{
				Global.Instance.DisksList.Sort((x, y) => x.VolumePath.CompareTo(y.VolumePath));
				CurrentViewModel.ReloadDiskListAction();
			}
			catch (Exception ex)
			{
				Logger.Info("ReloadDriveList - {0}", ex.Message);
			}

		}




		/// <summary>
		/// A dispatcher timer ticks on the UI thread every five minutes. It is a local variable
		/// separate from the timer field and is not stopped anywhere.
		/// </summary>
		private void RunRegularUpdateSmartAttributes()
		{
			DispatcherTimer timer = new DispatcherTimer();
			timer.Tick += UpdateSmartAttributes;
			timer.Interval = new TimeSpan(0, 5, 0); 
			timer.Start();
		}

		/// <summary>
		/// The disk list is copied with ToArray, so changes to it during the refresh loop do not
		/// break the enumeration. Disks without info or S.M.A.R.T. data are skipped.
		/// </summary>
		private void UpdateSmartAttributes(object sender, EventArgs e)
		{
			// The drives' S.M.A.R.T. data is read again before the screens reload it.
			if (Global.Instance != null)
				foreach (var d in Global.Instance.DisksList.ToArray())
					d.dInfo?.smartInfo?.refresh();
			Global.Instance?.MainCommand?.Execute(MainCommands.cmdReloadSMART);
		}


		/// <summary>
		/// Runs the dialog on the UI dispatcher and waits for it, so the caller blocks until the
		/// dialog closes. If there is no application or dispatcher, nothing is shown and null is
		/// returned.
		/// </summary>
		string AskPasswordAction(string title, string informativeText, string[] buttons)
		{
			string pass = null;

			Action action = () =>
			{
				pass = AskPasswordDialog(title, informativeText, buttons);

			};

			Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, action)?.Wait();
			return pass;
		}
	}
}
