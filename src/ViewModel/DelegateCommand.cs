/*
 * Wraps an action and an optional predicate as an ICommand. CanExecuteChanged is raised only when
 * RaiseCanExecuteChanged is called, not automatically by WPF's command manager.
 */
using System;
using System.Windows.Input;

namespace MusicShareClient.ViewModel
{
    /// <summary>
    /// A command that runs an action; without a can-execute function it can always run.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            // Bound controls query CanExecute again when this event fires; if it is never raised,
            // a button keeps the enabled state it first computed.
            if (CanExecuteChanged != null)
                CanExecuteChanged(this, EventArgs.Empty);
        }
    }
}
