/*
 * Routes the main window's commands to the view models. Execute branches on the parameter's type.
 * A ScanObject either starts a scan or loads a session. Each MainCommands value is offered first
 * to viewModel.CurrentViewModel and then to viewModel itself, but only if the child left the
 * shared HandledEventArgs unhandled. MainMenuCommands open dialogs or windows owned by
 * Global.Instance.MainWindow. cmdHome and cmdQuit check NortaRo.Scanner.shared.isBusy and ask the
 * user before interrupting through ResultsViewModel, which ShowResultsWithView must have set.
 */
using Microsoft.Win32;

using System;
using System.Diagnostics;
using System.Windows;

using NortaRo;
using static NortaRo.Localizer;
using DD.classes;
using DiskDrill.GA;
using DD.ViewModels;

namespace DD.Commands;

/// <summary>
/// Each action reads CurrentViewModel at call time, so replacing that property changes which view
/// model gets the first chance at every later command.
/// </summary>
public class DDWindowCommand : BaseCommand
{
	/// <summary>
	/// The single main view model this command drives. Its CurrentViewModel and ResultsViewModel
	/// properties are the state shared with the view-switching methods below.
	/// </summary>
	private readonly MainViewModel viewModel;

	public DDWindowCommand(MainViewModel viewModel) : base()
	{
		this.viewModel = viewModel;
	}

	/// <summary>
	/// Unlike StartProcessWithView, this only swaps the visible view model and does not invoke its
	/// MainAction.
	/// </summary>
	public override void CompleteProcessWithView(BaseViewModel vm)
	{
		viewModel.CurrentViewModel = vm;
	}

	public override void StartProcessWithView(BaseViewModel vm)
	{
		var	args =	new System.ComponentModel.HandledEventArgs(false);
		// CurrentViewModel is assigned before MainAction so the call reaches the new view model,
		// starting with an unhandled args.
		viewModel.CurrentViewModel = vm;
		viewModel.CurrentViewModel.MainAction(this, args);
	}

	public override void ShowResultsWithView(BaseViewModel vm)
	{
		var	args =	new System.ComponentModel.HandledEventArgs(false);
		
		// The base implementation runs before vm is stored as ResultsViewModel. cmdHome and
		// cmdQuit later call InterruptCurrentOperation on it.
		base.ShowResultsWithView(vm);

		viewModel.ResultsViewModel	= vm;
	}

	public override void Execute(object parameter)
	{
		// Passing null means cmdMain, cmdHome and the open-file commands fall back to this as the
		// sender, while the notification commands receive null.
		Execute(parameter, null);
	}

	public override void Execute(object parameter, object? a)
	{
		// One args instance serves both handlers of a command. For example, with cmdBack, if the
		// current view model's BackAction sets Handled to true, the main view model's BackAction
		// is skipped.
		var	args =	new System.ComponentModel.HandledEventArgs(false);
			
		if (parameter is ScanObject) {

			ScanObject	so = (ScanObject)parameter;
				
			// Item takes precedence over SessionFile. If both are null, nothing returns here and
			// control falls through to the type checks below.
			if (so.Item != null) {
					// Session item from the home page start item
				viewModel.StartAction(so, args);
				return;

			} else if (so.SessionFile != null) {
					// Load session from storages view
				viewModel.LoadSessionAction(so, args);
				return;
			}
		}
			
		if (parameter is MainCommands) {

			var	cmdMain =	(MainCommands)parameter;
				
			// Every case not commented otherwise follows the same two-step pattern: the child view
			// model first, then the main view model if args is still unhandled.
			switch (cmdMain) {
					
				case MainCommands.cmdBack:		
					viewModel.CurrentViewModel.BackAction(this, args);
					if (!args.Handled) {
						viewModel.BackAction(this, args);
					}
					break;

				case MainCommands.cmdForward:
					viewModel.CurrentViewModel.ForwardAction(this, args);
					if (!args.Handled) {
						viewModel.ForwardAction(this, args);
					}
					break;

				case MainCommands.cmdStart:		
					viewModel.CurrentViewModel.StartAction(this, args);
					if (!args.Handled) {
						viewModel.StartAction(this, args);
					}
					break;

				case MainCommands.cmdStop:		
					viewModel.CurrentViewModel.StopAction(this, args);
					if (!args.Handled) {
						viewModel.StopAction(this, args);
					}
					break;

				case MainCommands.cmdResume:	
					viewModel.CurrentViewModel.ResumeAction(this, args);
					if (!args.Handled) {
						viewModel.ResumeAction(this, args);
					}
					break;

				case MainCommands.cmdPause:		
					viewModel.CurrentViewModel.PauseAction(this, args);
					if (!args.Handled) {
						viewModel.PauseAction(this, args);
					}
					break;

				case MainCommands.cmdSkip:		
					viewModel.CurrentViewModel.SkipAction(this, args);
					if (!args.Handled) {
						viewModel.SkipAction(this, args);
					}
					break;
							
				case MainCommands.cmdRestart:		
					viewModel.CurrentViewModel.RestartAction(this, args);
					if (!args.Handled) {
						viewModel.RestartAction(this, args);
					}
					break;
						
				case MainCommands.cmdSecondary:	
					viewModel.CurrentViewModel.SecondaryAction(this, args);
					if (!args.Handled) {
						viewModel.SecondaryAction(this, args);
					}
					break;
						
				case MainCommands.cmdOK:		
					viewModel.CurrentViewModel.OKAction(this, args);
					if (!args.Handled) {
						viewModel.OKAction(this, args);
					}
					break;
						
				case MainCommands.cmdMain:
					// Switch sections share one scope, so a2 is declared here and later cases
					// assign it again instead of redeclaring it.
					object a2 = a ?? this;
					viewModel.CurrentViewModel.MainAction(a2, args);
					if (!args.Handled) {
						viewModel.MainAction(a2, args);
					}
					break;
						
				case MainCommands.cmdShowLog:	
					viewModel.CurrentViewModel.ViewLogAction(this, args);
					if (!args.Handled) {
						viewModel.ViewLogAction(this, args);
					}
					break;
						
				case MainCommands.cmdCancel:	
					viewModel.CurrentViewModel.CancelAction(this, args);
					if (!args.Handled) {
						viewModel.CancelAction(this, args);
					}
					break;
						
				case MainCommands.cmdShowPreview:	
					viewModel.CurrentViewModel.ShowPreviewAction(this, args);
					if (!args.Handled) {
						viewModel.ShowPreviewAction(this, args);
					}
					break;

				case MainCommands.cmdClosePreview:	
					viewModel.CurrentViewModel.ClosePreviewAction(this, args);
					if (!args.Handled) {
						viewModel.ClosePreviewAction(this, args);
					}
					break;

				case MainCommands.cmdShowHexPreview:	
					viewModel.CurrentViewModel.ShowHexAction(this, args);
					if (!args.Handled) {
						viewModel.ShowHexAction(this, args);
					}
					break;

				case MainCommands.cmdLoadSession:
					viewModel.CurrentViewModel.LoadSessionAction(this, args);
					if (!args.Handled) {
						viewModel.LoadSessionAction(this, args);
					}
					break;

				case MainCommands.cmdShowIconsView:					
					viewModel.CurrentViewModel.IconViewAction(this, args);
					if (!args.Handled) {
						viewModel.IconViewAction(this, args);
					}
					break;

				case MainCommands.cmdShowTableView:
					viewModel.CurrentViewModel.TableViewAction(this, args);
					if (!args.Handled) {
						viewModel.TableViewAction(this, args);
					}
					break;

				case MainCommands.cmdSort: 			
					viewModel.CurrentViewModel.SortAction(this, args);
					if (!args.Handled) {
						viewModel.SortAction(this, args);
					}
					break;

				case MainCommands.cmdShowPlainView:
					viewModel.CurrentViewModel.PlainViewAction(this, args);
					if (!args.Handled) {
						viewModel.PlainViewAction(this, args);
					}
					break;

				case MainCommands.cmdShowStructView:
					viewModel.CurrentViewModel.StructViewAction(this, args);
					if (!args.Handled) {
						viewModel.StructViewAction(this, args);
					}
					break;

				case MainCommands.cmdMountResults: 
					viewModel.CurrentViewModel.MountResultsAction(this, args);
					if (!args.Handled) {
						viewModel.MountResultsAction(this, args);
					}
					break;

				case MainCommands.cmdSearch: 		
					viewModel.CurrentViewModel.SearchAction(this, args);
					if (!args.Handled) {
						viewModel.SearchAction(this, args);
					}
					break;

				case MainCommands.cmdReset: 		
					viewModel.CurrentViewModel.ResetAction(this, args);
					if (!args.Handled) {
						viewModel.ResetAction(this, args);
					}
					break;

				case MainCommands.cmdReload:
					viewModel.CurrentViewModel.ReloadAction(this, args);
					if (!args.Handled) {
						viewModel.ReloadAction(this, args);
					}
					break;

				case MainCommands.cmdNotificationClose:				
					// These notification commands forward the caller's extra argument a as the
					// sender rather than this. That argument is null when the one-argument Execute
					// was used.
					viewModel.CurrentViewModel.NotificationCloseAction(a, args);
					if (!args.Handled) {
						viewModel.NotificationCloseAction(a, args);
					}
					break;

				case MainCommands.cmdNotificationMain:				
					viewModel.CurrentViewModel.NotificationMainAction(a, args);
					if (!args.Handled) {
						viewModel.NotificationMainAction(a, args);
					}
					break;
					
				case MainCommands.cmdHelp:
					// Help opens a URL taken from a localized string key and involves no view
					// model.
					Utils.OpenUrl(LocalizeString("msg0607"));
					break;

				case MainCommands.cmdSave:
					viewModel.CurrentViewModel.SaveAction(this, args);
					if (!args.Handled) {
						viewModel.SaveAction(this, args);
					}
					break;

				case MainCommands.cmdOpenSession:
					viewModel.CurrentViewModel.OpenSessionAction(this, args);
					if (!args.Handled) {
						viewModel.OpenSessionAction(this, args);
					}
					break;

				case MainCommands.cmdHome:
				{
					a2 = a ?? this;
					// While a scan is busy and the current view is not a StorageResultViewModel,
					// going home needs confirmation. On Yes, the results view is interrupted and
					// cmdHome is recorded in FinalizationCommand instead of running HomeAction
					// now. On any other answer nothing happens. A busy scanner on a
					// StorageResultViewModel goes straight to HomeAction.
					if (NortaRo.Scanner.shared.isBusy && !(viewModel.CurrentViewModel is StorageResultViewModel))
					{
						if (Utils.ShowInterruptMessage(Resources.Strings.Default_aspx.msg3395, Resources.Strings.Default_aspx.msg0868) == MessageBoxResult.Yes)
						{
							viewModel.ResultsViewModel.InterruptCurrentOperation(this, args);
							Global.Instance.FinalizationCommand = MainCommands.cmdHome;
						}
					}
					else
					{
						viewModel.CurrentViewModel.HomeAction(a2, args);
						if (!args.Handled)
						{
							viewModel.HomeAction(a2, args);
						}
					}
					break;
				}
				case MainCommands.cmdOpenFileOnStart:
					// Handled is set to true first, and the current view model is bypassed, so
					// only the main view model's OpenFileAction runs and it sees an already
					// handled args.
					args.Handled	=	true;
					a2 =  a ?? this;
					viewModel.OpenFileAction(a2, args);
					break;
					
				case MainCommands.cmdOpenFile:
					a2 = a ?? this;
					viewModel.CurrentViewModel.OpenFileAction(a2, args);
					if (!args.Handled) {
						viewModel.OpenFileAction(a2, args);
					}
					break;
					
				case MainCommands.cmdReloadSMART:
					viewModel.CurrentViewModel.ReloadSmartInfoAction(this, args);
					if (!args.Handled) {
						viewModel.ReloadSmartInfoAction(this, args);
					}
					break;

				case MainCommands.cmdSourceDisconnected:
					viewModel.CurrentViewModel.SourceDisconnectedAction(this, args);
					if (!args.Handled) {
						viewModel.SourceDisconnectedAction(this, args);
					}
					break;

				case MainCommands.cmdQuit:
					// Quitting has three paths. If the scanner is busy and a recovery is running,
					// a one-message prompt interrupts both the results and current view models. If
					// the scanner is busy without a recovery and the current view is not a
					// StorageResultViewModel, a prompt interrupts only the results view.
					// Otherwise, including busy on a StorageResultViewModel, QuitAction runs at
					// once. Only the first two record cmdQuit in FinalizationCommand.
					if (NortaRo.Scanner.shared.isBusy && NortaRo.SessionManager.shared.isRecoveringNow)
					{
						if (Utils.ShowInterruptMessage(Resources.Strings.Default_aspx.msg3395) == MessageBoxResult.Yes)
						{
							viewModel.ResultsViewModel.InterruptCurrentOperation(this, args);
							viewModel.CurrentViewModel.InterruptCurrentOperation(this, args);
							Global.Instance.FinalizationCommand = MainCommands.cmdQuit;
						}
					}
					else if(NortaRo.Scanner.shared.isBusy && !NortaRo.SessionManager.shared.isRecoveringNow && !(viewModel.CurrentViewModel is StorageResultViewModel))
					{
						if (Utils.ShowInterruptMessage(Resources.Strings.Default_aspx.msg2781, Resources.Strings.Default_aspx.msg0868) == MessageBoxResult.Yes)
						{
							viewModel.ResultsViewModel.InterruptCurrentOperation(this, args);
							Global.Instance.FinalizationCommand = MainCommands.cmdQuit;
						}
					}
					else
					{
						viewModel.CurrentViewModel.QuitAction(this, args);
						if (!args.Handled) {
							viewModel.QuitAction(this, args);
						}
					}
					break;
			}
		}

		// Menu commands act on this class's own helpers without consulting any view model. mmHelp
		// matches but does nothing.
		if (parameter is MainMenuCommands) {

			switch ((MainMenuCommands)parameter) {
					
				case MainMenuCommands.mmAbout:
					AboutAction();
					break;
					
				case MainMenuCommands.mmActivation:
					ActivationAction();
					break;
					
				case MainMenuCommands.mmAttach:
					AttachAction();
					break;
					
				case MainMenuCommands.mmLog:
					LogAction();
					break;
					
				case MainMenuCommands.mmSettings:
					SettingsAction();
					break;
					
				case MainMenuCommands.mmUnmountResults:
					UnmountAction();
					break;
					
				case MainMenuCommands.mmUpdate:
					UpdateAction();
					break;
					
				case MainMenuCommands.mmHelp:
					break;
			}
		}
	}

	private void AboutAction()
	{
		// An already open About window owned by the main window is brought forward instead of
		// opening a second one.
		foreach (var ow in Global.Instance.MainWindow.OwnedWindows)
		{
			AboutWindow aboutWindowOpened = ow as AboutWindow;

			if (aboutWindowOpened != null)
			{
				aboutWindowOpened.Activate();
				return;
			}
		}

		var aboutWindow = new AboutWindow();		
		// Owner is set so the next call finds this window in OwnedWindows.
		aboutWindow.Owner = Global.Instance.MainWindow;
		aboutWindow.Show();
	}

	private void ActivationAction()
	{
		// The activation source is recorded only when none is set yet, so a source set earlier is
		// kept.
		if (!Telemetry.isSetActivationSource())
		{
			Telemetry.setActivationSource(Telemetry.ActivationSource.MenuActivate);
		}
		
		foreach (var ow in Global.Instance.MainWindow.OwnedWindows)
		{
			ActivationWnd? actWin = ow as ActivationWnd;

			if (actWin != null)
			{
				actWin.Activate();
				return;
			}
		}

		ActivationWnd? activationWindow = new ActivationWnd();
		activationWindow.Owner = Global.Instance.MainWindow;
		// Unlike About, this window opens modally, so control returns here only after it closes.
		activationWindow.ShowDialog();
	}

	private void AttachAction()
	{
		var dialog	=	new OpenFileDialog();
		dialog.Multiselect = true;
		var filterMacApfsTypes	=	LocalizeString("msg3043");
		// The localized filter is widened by appending extra image extensions after *.vhdx, once
		// for the description's comma list and once for the pattern's semicolon list. If the
		// localized text lacks either substring, Replace leaves that part unchanged.
		filterMacApfsTypes	=	filterMacApfsTypes.Replace(", *.vhdx)", ", *.vhdx, *.s01, *.e01, *.l01, *.ex01, *.lx01, *.hdd, *.sparsebundle)");
		filterMacApfsTypes	=	filterMacApfsTypes.Replace("; *.vhdx", "; *.vhdx; *.s01; *.e01; *.l01; *.ex01; *.lx01; *.hdd; *.sparsebundle");
		filterMacApfsTypes	+=	LocalizeString("msg3044");
		dialog.Filter = filterMacApfsTypes;
		bool? toRet = dialog.ShowDialog();
		// ShowDialog returns a nullable bool, and only an explicit true attaches the selected
		// files. Cancel yields false.
		if(toRet.HasValue && toRet.Value){
			Utils.AttachImages(dialog.FileNames);  
		}
		dialog = null;
	}

	private void LogAction()
	{
		try {
			// The log file is opened through the shell's file association. If that throws, an Open
			// With dialog is tried. If that also fails, the first exception's message is shown,
			// not the second's.
			Process.Start(new ProcessStartInfo(Logger.logPath()) { UseShellExecute = true });
		} catch (Exception e) {
			try {
				ProcessStartHelper.OpenWithDialog(Logger.logPath());
			} catch {
				MessageBox.Show(e.Message, "", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}
	}

	private void SettingsAction()
	{
		foreach (var ow in Global.Instance.MainWindow.OwnedWindows)
		{
			var prefWindowOpened = ow as PreferencesWindow;

			// If a preferences window is already owned, the method returns without activating it.
			if (prefWindowOpened != null)
			{
				return;
			}
		}
		
		var prefWindow = new PreferencesWindow();
		prefWindow.Owner = Global.Instance.MainWindow;
		prefWindow.ShowDialog();
		// Once the modal preferences window closes, focus is handed back to the main window.
		Global.Instance.MainWindow.Activate();
	}

	private void UnmountAction()
	{
		if(Mounter.shared.sessionMountPath != null) {
			Mounter.shared.unmountSession();
		}
		// Visibility is recomputed after the unmount attempt: the property becomes true exactly
		// when sessionMountPath is null afterwards.
		MainToolbar.Instance.UnmountResultsButtonVisible = (Mounter.shared.sessionMountPath == null);
	}

	private void UpdateAction()
	{
		WinSparkle.win_sparkle_check_update_with_ui();
	}

	/// <summary>
	/// Follows the same child-first chain as Execute, guarding against null view models. Any
	/// exception is swallowed and logged only when verbose logging is on.
	/// </summary>
	public void MainSegmentedControlSelectionChanged(int selectedIndex, System.ComponentModel.HandledEventArgs args)
	{
		try {		
			if(viewModel is not null && viewModel.CurrentViewModel is not null)	{
				viewModel.CurrentViewModel.MainSegmentedControlSelectionChanged(selectedIndex, args);
			}
			if (!args.Handled && viewModel is not null)
			{
				viewModel.MainSegmentedControlSelectionChanged(selectedIndex, args);
			}
		} catch (Exception ex) {
			if (Logger.IsVerbose) {
				Logger.Info("DDWindowCommand::MainSegmentedControlSelectionChanged exception: {0}", ex.Message);
			}
		}
	}
}
