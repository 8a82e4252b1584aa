/*
 * ICommand that forwards Execute to a supplied delegate and CanExecute to an optional predicate;
 * with no predicate the command is always enabled. Change notification relies on WPF's
 * CommandManager rather than on state kept by each command.
 */
using System;
using System.Windows.Input;

namespace TorleVex.Helpers
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object parameter) => _execute(parameter);

        public event EventHandler CanExecuteChanged
        {
            // Handlers attach to the global RequerySuggested event, so WPF re-checks CanExecute on
            // its own input cues.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        // (Optional) allow manual refresh of button states
        public void RaiseCanExecuteChanged()
        {
            // Forces a requery for every command wired through CommandManager, not just this one.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
