/*
 * Undoable switch of a property's PropertyValueMode. The first Execute records the current mode,
 * each Execute writes the new mode, and UnExecute writes the recorded mode back.
 */
using System;
using TorveRia.Common.PropertyValues;

namespace TorveRia.Common
{
    /// <summary>
    /// Команда перевода слота в другой <see cref="PropertyValueMode"/>: фиксирует
    /// «было» при первом Execute и устанавливает «новый» режим напрямую.
    /// </summary>
    public sealed class SetPropertyValueModeCommand : GlobalUndoRelayCommand
    {
        private readonly IPropertyValueBase _prop;
        private readonly PropertyValueMode _newMode;
        /// <summary>
        /// Holds the enum's default value until the first Execute; _captured tells whether it has
        /// been set.
        /// </summary>
        private PropertyValueMode _oldMode;
        private bool _captured;
        private bool _disposed;

        public override string CommandName { get; set; } = "set property mode";

        /// <summary>
        /// Снимок «было» берётся при первом исполнении.
        /// </summary>
        public SetPropertyValueModeCommand(IPropertyValueBase prop, PropertyValueMode newMode)
        {
            _prop = prop ?? throw new ArgumentNullException(nameof(prop));
            _newMode = newMode;
        }

        public override bool CanExecute(object parameter) => !_disposed;

        protected override void ExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            if (!_captured)
            {
                // Read once, so a redo after undo still restores the mode from before the first
                // switch.
                _oldMode = _prop.Mode;
                _captured = true;
            }
            _prop.Mode = _newMode;
        }

        protected override void UnExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            // An undo that comes before any Execute leaves the mode unchanged.
            if (!_captured) return;
            _prop.Mode = _oldMode;
        }

        protected override void Dispose(bool disposing)
        {
            // Later calls return early, so the base Dispose runs only once.
            if (_disposed) return;
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
