using System;
using System.Windows.Input;

namespace DD.Commands;

/// <summary>The side menu binds to this command: a chosen menu item switches the home screen.</summary>
public partial class SideViewCommand : ICommand
{
	public event EventHandler? CanExecuteChanged
	{
		add { CommandManager.RequerySuggested += value; }
		remove { CommandManager.RequerySuggested -= value; }
	}

	public bool CanExecute(object? parameter)
	{
		return true;
	}

	void ICommand.Execute(object? parameter)
	{
		Execute(parameter);
	}
}
