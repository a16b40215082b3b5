/*
 * Undoable rename of an INamedObject. The first Execute records the current Header, each Execute
 * sets the new name, and UnExecute restores the recorded one.
 */
using System;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common
{
    /// <summary>
    /// Команда установки имени объекта (<see cref="INamedObject.Header"/>).
    /// Прежнее имя берётся при первом Execute; при отмене отсутствующее прежнее
    /// имя восстанавливается пустой строкой.
    /// </summary>
    public sealed class SetNameCommand : GlobalUndoRelayCommand
    {
        private readonly INamedObject _target;
        private readonly string _newName;
        private string _oldName;
        private bool _captured;
        private bool _disposed;

        public override string CommandName { get; set; } = "rename";

        public SetNameCommand(INamedObject target, string newName)
        {
            _target = target ?? throw new ArgumentNullException(nameof(target));
            // Null is refused as the new name, so Execute always writes a string.
            _newName = newName ?? throw new ArgumentNullException(nameof(newName));
        }

        public override bool CanExecute(object parameter) => !_disposed;

        protected override void ExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            // Captured once, so repeated redo keeps the name from before the first rename.
            if (!_captured)
            {
                _oldName = _target.Header;
                _captured = true;
            }
            _target.Header = _newName;
        }

        protected override void UnExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            if (!_captured) return;
            // A null old name comes back as an empty string; an undo before any Execute changes
            // nothing.
            _target.Header = _oldName ?? string.Empty;
        }

        protected override void Dispose(bool disposing)
        {
            // Repeated Dispose calls reach the base only once.
            if (_disposed) return;
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
