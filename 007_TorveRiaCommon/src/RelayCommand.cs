/*
 * Wraps an execute delegate and an undo delegate as an IUndoCommand. CanExecute falls back to true
 * when no predicate is given, and CanExecuteChanged fires only when RaiseCanExecuteChanged is
 * called.
 */
using TorveRia.Common.Interfaces;
using System;

namespace TorveRia.Common
{
    public class RelayCommand : IUndoCommand
    {

        public string CommandName { get; set; }

        private readonly Action<object> _unexecute;

        /// <summary>
        /// Holds the argument of the latest Execute; UnExecute does not read it and uses its own
        /// parameter.
        /// </summary>
        public object Parameter { get; private set; }
        public event EventHandler CanExecuteChanged;
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;
        public RelayCommand(Action<object> execute, Action<object> unexecute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _unexecute = unexecute ?? throw new ArgumentNullException(nameof(unexecute));
            _canExecute = canExecute;
            CommandName = "command";
        }
        public bool CanExecute(object parameter)
        {
            return _canExecute?.Invoke(parameter)??true;
        }

        public void Execute(object parameter = null)
        {
            Parameter = parameter;
            _execute(parameter);
        }

        public void UnExecute(object parameter)
        {
            _unexecute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Empty here; derived classes may override it.
        /// </summary>
        public virtual void Dispose(){}
    }
}
