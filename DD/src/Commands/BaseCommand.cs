using System;
using System.Windows.Input;
using DD.ViewModels;

namespace DD.Commands
{
    /// <summary>
    /// Base of the command routers (DDWindowCommand, StorageCommand): an ICommand that can
    /// always run, and the screen switches that the routers override.
    /// </summary>
    public class BaseCommand : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public virtual bool CanExecute(object parameter)
        {
            return true;
        }

        public virtual void Execute(object parameter)
        {
            Execute(parameter, null);
        }

        /// <summary>Runs a command with an extra object (the notification, the sender...).</summary>
        public virtual void Execute(object parameter, object a)
        {
        }

        /// <summary>Shows a process screen and starts its process.</summary>
        public virtual void StartProcessWithView(BaseViewModel vm)
        {
        }

        /// <summary>Shows the screen that reports a finished process.</summary>
        public virtual void CompleteProcessWithView(BaseViewModel vm)
        {
        }

        /// <summary>Shows a results screen; the router remembers it as the results to go back to.</summary>
        public virtual void ShowResultsWithView(BaseViewModel vm)
        {
            vm?.UpdateControls();
        }
    }
}

namespace DD
{
    /// <summary>An ICommand made of two delegates (bound buttons of the process screens).</summary>
    public class DelegateCommand : System.Windows.Input.ICommand
    {
        public Action<object> CommandAction { get; set; }
        public Func<bool> CanExecuteFunc { get; set; }

        public event EventHandler CanExecuteChanged
        {
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return CanExecuteFunc == null || CanExecuteFunc();
        }

        public virtual void Execute(object parameter)
        {
            CommandAction?.Invoke(parameter);
        }
    }

    /// <summary>State of the main toolbar that screens and views share.</summary>
    public class MainToolbar : System.ComponentModel.INotifyPropertyChanged
    {
        private static readonly MainToolbar instance = new MainToolbar();
        public static MainToolbar Instance => instance;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        private bool previewVisible;
        private bool plainViewButtonChecked;
        private double toolBarLeftPadding;
        private bool unmountResultsButtonVisible;

        /// <summary>The preview panel of the results is open.</summary>
        public bool PreviewVisible
        {
            get => previewVisible;
            set { previewVisible = value; OnPropertyChanged(nameof(PreviewVisible)); }
        }

        /// <summary>The results show a plain list (no folders).</summary>
        public bool PlainViewButtonChecked
        {
            get => plainViewButtonChecked;
            set { plainViewButtonChecked = value; OnPropertyChanged(nameof(PlainViewButtonChecked)); }
        }

        /// <summary>Width of the side bar; the toolbar's buttons start after it.</summary>
        public double ToolBarLeftPadding
        {
            get => toolBarLeftPadding;
            set { toolBarLeftPadding = value; OnPropertyChanged(nameof(ToolBarLeftPadding)); }
        }

        /// <summary>Mounted results can be unmounted.</summary>
        public bool UnmountResultsButtonVisible
        {
            get => unmountResultsButtonVisible;
            set { unmountResultsButtonVisible = value; OnPropertyChanged(nameof(UnmountResultsButtonVisible)); }
        }
    }
}
