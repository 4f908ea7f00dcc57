/*
 * Minimal ICommand that runs a delegate and asks an optional predicate whether it may run.
 * CanExecuteChanged fires only when RaiseCanExecuteChanged is called, so owners must call it
 * whenever the predicate's inputs change.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;
        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> execute) 
            : this(execute, null) { }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // A null action is rejected at construction, so Execute never has to check for it.
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter) => canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
