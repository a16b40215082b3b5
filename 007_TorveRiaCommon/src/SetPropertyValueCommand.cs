/*
 * Undoable assignment of a property's slot value through Get and Set. The first Execute stores the
 * current value, each Execute sets the new one, and UnExecute sets the stored one back.
 */
using System;
using TorveRia.Common.PropertyValues;

namespace TorveRia.Common
{
    /// <summary>
    /// Команда установки слот-значения <see cref="IPropertyValueBase"/>: фиксирует «было» при
    /// первом Execute и задаёт «новое» напрямую.
    /// </summary>
    public sealed class SetPropertyValueCommand : GlobalUndoRelayCommand
    {
        private readonly IPropertyValueBase _prop;
        private readonly object _newValue;
        private object _oldValue;
        private bool _captured;
        private bool _disposed;

        public override string CommandName { get; set; } = "set property value";

        /// <summary>
        /// Снимок «было» берётся при первом исполнении.
        /// </summary>
        public SetPropertyValueCommand(IPropertyValueBase prop, object newValue)
        {
            _prop = prop ?? throw new ArgumentNullException(nameof(prop));
            // Null is accepted here and passed to Set unchanged.
            _newValue = newValue;
        }

        public override bool CanExecute(object parameter) => !_disposed;

        protected override void ExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            // The old value is read once, so later redos keep the value from before the first
            // change.
            if (!_captured)
            {
                _oldValue = _prop.Get();
                _captured = true;
            }
            _prop.Set(_newValue);
        }

        protected override void UnExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            // Without a prior Execute there is no old value, so the undo does nothing.
            if (!_captured) return;
            _prop.Set(_oldValue);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the first Dispose reaches the base.
            if (_disposed) return;
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
