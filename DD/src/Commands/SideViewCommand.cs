/*
 * Chooses the panel shown in the home view from a side menu item or a MainViewMode. Execute reads
 * the mode and the item's RepresentedObject, then clears that object on the item so it is passed
 * on only once. Most modes create a new view model only when the selected one is of a different
 * type. Storage modes and unrecognised input share one lazily created StorageStartViewModel. When
 * Protect's service check fails, the view falls back to the previous item's mode on the main
 * thread from a background task.
 */
using System;
using System.Threading.Tasks;

using DD.classes;
using DD.Properties;
using DD.ViewModels;

namespace DD.Commands;

public partial class SideViewCommand
{
	private readonly HomeViewModel viewModel;
	/// <summary>
	/// Cached storage start view model, created on first use and reused for every storage mode.
	/// </summary>
	private StorageStartViewModel? StorageStartVM { get; set; }

	public SideViewCommand(HomeViewModel viewModel)
	{
		this.viewModel = viewModel;
	}

	public void Execute(object? parameter, object? oldParam = null)
	{
		// Defaults to mStorage, so a null or unrecognised parameter ends on the storage start
		// view.
		object mode = MainViewMode.mStorage;
		object? representedObject = null;
		
		if (parameter is SideMenuItem)
		{
			var menuItem = parameter as SideMenuItem;
			mode = menuItem!.Type; 
			representedObject = menuItem.RepresentedObject;
			menuItem.RepresentedObject = null;
		}

		if (parameter is MainViewMode) {
			mode = (MainViewMode)parameter;
		}

		// A SideMenuItem's Type is an object. If it is not a MainViewMode, the switch is skipped
		// and the storage view is shown.
		if (mode is MainViewMode)
		{
			switch ((MainViewMode)mode) {
					
				case MainViewMode.mStorage:
				case MainViewMode.mStorageHW:
				case MainViewMode.mStorageLV:
				case MainViewMode.mStorageSSH:
				case MainViewMode.mStorageO:
				case MainViewMode.mStorageRaids:
					break;

				case MainViewMode.mBackup:
					if (!(viewModel.SelectedViewModel is BackupStartViewModel))
					{
						viewModel.SelectedViewModel = new BackupStartViewModel(viewModel, representedObject);
					}
					return;

				case MainViewMode.mSMART:
					if (!(viewModel.SelectedViewModel is SMARTViewModel))
					{
						viewModel.SelectedViewModel = new SMARTViewModel(representedObject);
					}
					return;

				case MainViewMode.mCleaner:
					if (!(viewModel.SelectedViewModel is CleanUpStartViewModel))
					{
						viewModel.SelectedViewModel = new CleanUpStartViewModel(viewModel);
					}
					return;

				case MainViewMode.mDuplicates:
					// Duplicates always gets a fresh view model, even when one is already
					// selected.
					viewModel.SelectedViewModel = new DuplicatesStartViewModel();
					return;

				case MainViewMode.mGPRecovery:
					if (!(viewModel.SelectedViewModel is GPRStartViewModel))
					{
						viewModel.SelectedViewModel = new GPRStartViewModel(viewModel);
					}
					return;

				case MainViewMode.mProtect:
					if(Utils.CheckServiceVailtActivity()){
						viewModel.SelectedViewModel = new ProtectViewModel(representedObject);
					}
					else{
						// Falls back to the previous item's mode, or mStorage without one. For
						// example, an oldParam item of type mSMART leads to SwitchToExtras(mSMART)
						// after Execute has returned.
						mode		=	MainViewMode.mStorage;
						if(oldParam is not null){
							var	item	=	oldParam as SideMenuItem;
							if(item is not null){
								mode	=	(MainViewMode)item.Type;
							}
						}
						Task.Run(() => 
						{
							SwitchToStorages((MainViewMode)mode);
						});
					}
					return;

				case MainViewMode.mSession:
					if (!(viewModel.SelectedViewModel is SessionViewModel))
					{
						if (representedObject == null) {
							viewModel.SelectedViewModel = new SessionViewModel();
						} else {
							viewModel.SelectedViewModel = new SessionViewModel(representedObject);
						}
					}
					return;
				
				case MainViewMode.mVideoRepair:
					if (!(viewModel.SelectedViewModel is RepairStartViewModel))
					{
						viewModel.SelectedViewModel = new RepairStartViewModel();
					}
					return;
			}
		}
		
		if ((StorageStartVM is null))
		{
			StorageStartVM = new StorageStartViewModel(viewModel);
		}

		if (viewModel.SelectedViewModel != StorageStartVM) {
			viewModel.SelectedViewModel = StorageStartVM;
		}
	}
	
	private void SwitchToStorages(MainViewMode mode)
	{
		// Called from a pool thread, so the switch is run synchronously on the main thread.
		Utils.ExecuteActionInMainThreadSync(() => {
			viewModel.SwitchToExtras(mode);
		});
	}
}
