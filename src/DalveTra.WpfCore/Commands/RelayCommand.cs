/*
 * Wraps a delegate as a WPF command, with an optional predicate deciding whether it can run. Its
 * enabled state is re-queried whenever the CommandManager suggests it, not on any call from this
 * class.
 */
using System;
using System.Windows.Input;

namespace DalveTra.WpfCore.Commands
{
    public class RelayCommand : ICommand
    {
        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute) : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate, the command can always execute.
            return _canExecute == null || _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers attach to the global RequerySuggested event rather than to this instance.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
