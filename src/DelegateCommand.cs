using System;
using System.Windows.Input;

namespace SlabImporter
{
	/// <summary>
	/// ICommand that runs a parameterless action and asks an optional predicate whether it can run.
	/// With no predicate, it can always run.
	/// </summary>
	public class DelegateCommand : ICommand
	{
		private readonly Predicate<object> canExecute;
		private readonly Action execute;

		public event EventHandler CanExecuteChanged;

		public DelegateCommand(Action execute) : this(execute, null)
		{
		}

		public DelegateCommand(Action execute, Predicate<object> canExecute)
		{
			this.execute = execute;
			this.canExecute = canExecute;
		}

		public bool CanExecute(object parameter)
		{
			if (this.canExecute == null)
			{
				return true;
			}

			return this.canExecute(parameter);
		}

		public void Execute(object parameter)
		{
			// The command parameter is passed to the predicate but ignored here.
			this.execute();
		}

		/// <summary>
		/// Must be called by the owner whenever the predicate's answer may have changed, because
		/// bound controls re-query CanExecute only when this event is raised.
		/// </summary>
		public void RaiseCanExecuteChanged()
		{
			if (this.CanExecuteChanged != null)
			{
				this.CanExecuteChanged(this, EventArgs.Empty);
			}
		}
	}
}
