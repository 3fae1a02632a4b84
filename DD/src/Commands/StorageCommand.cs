/*
 * Keeps the view model given at construction. Execute acts only on StorageCommands values, and its
 * switch holds no cases, so no call follows.
 */
using System.Windows;

using NortaRo;
using DD.classes;

namespace DD.Commands;

public class StorageCommand : BaseCommand
{
	private readonly ViewModels.BaseViewModel viewModel;

	public StorageCommand(ViewModels.BaseViewModel viewModel) : base()
	{
		this.viewModel = viewModel;
	}

	public override void Execute(object? parameter)
	{
		if (parameter is StorageCommands) {
				
			var	cmd		=	(StorageCommands)parameter;
			var	args	=	new System.ComponentModel.HandledEventArgs(false);

			switch (cmd) {
			}
		}
	}
}
