// Stand-in for MvvmFoundation.Wpf's RelayCommand: an ICommand that runs an Action, optionally guarded
// by a Func<bool>, and is re-queried through CommandManager.
using System;
using System.Windows.Input;

namespace MvvmFoundation.Wpf
{
	public class RelayCommand : ICommand
	{
		private readonly Action _execute;
		private readonly Func<bool> _canExecute;

		public RelayCommand(Action execute) : this(execute, null)
		{
		}

		public RelayCommand(Action execute, Func<bool> canExecute)
		{
			_execute = execute;
			_canExecute = canExecute;
		}

		public event EventHandler CanExecuteChanged
		{
			add { if (_canExecute != null) CommandManager.RequerySuggested += value; }
			remove { if (_canExecute != null) CommandManager.RequerySuggested -= value; }
		}

		public bool CanExecute(object parameter)
		{
			return _canExecute == null || _canExecute();
		}

		public void Execute(object parameter)
		{
			_execute();
		}
	}
}
