using System;
using System.Windows.Input;

namespace SlabImporter {
    /// <summary>
    /// ICommand over a parameterless action; the predicate receives the command parameter but
    /// execute ignores it.
    /// </summary>
    public class DelegateCommand : ICommand {
        private readonly Predicate<object> canExecute;
        private readonly Action execute;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action execute)
            : this(execute, null) {
        }

        public DelegateCommand(Action execute, Predicate<object> canExecute) {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter) {
            if(canExecute == null) {
                return true;
            }

            return canExecute(parameter);
        }

        public void Execute(object parameter) {
            execute();
        }

        /// <summary>
        /// Callers must invoke this whenever the predicate's inputs change; the command does not
        /// requery on its own.
        /// </summary>
        public void RaiseCanExecuteChanged() {
            if(CanExecuteChanged != null) {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }
}
