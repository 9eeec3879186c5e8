/*
 * Wraps a parameterless action as an ICommand that can always run. The parameter is ignored,
 * CanExecute is always true, and CanExecuteChanged accepts handlers but never raises.
 */
using System.Windows.Input;

namespace LordaNia.App.Common
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _execute();
    }
}
