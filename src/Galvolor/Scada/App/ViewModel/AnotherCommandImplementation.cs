/*
 * Wraps a pair of delegates as a WPF ICommand. Execute and CanExecute pass the parameter straight
 * to them, and CanExecuteChanged is routed to CommandManager, so WPF re-queries CanExecute on its
 * own schedule or when Refresh forces it.
 */
using System;
using System.Windows.Input;

namespace Galvolor.Scada.App.ViewModel
{
    public class AnotherCommandImplementation : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public AnotherCommandImplementation(Action<object> execute) : this(execute, null)
        {
        }

        public AnotherCommandImplementation(Action<object> execute, Func<object, bool> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }
            _execute = execute;
            // With no predicate the command is always enabled, so CanExecute never has to check
            // for a null delegate.
            _canExecute = canExecute ?? (e => true);
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public void Refresh()
        {
            CommandManager.InvalidateRequerySuggested();
        }

    }
}
