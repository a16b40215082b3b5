/*
 * Undoable change of the composition duration. The first Execute records the current World value,
 * every Execute writes the new one, and UnExecute writes the recorded one back.
 */
using System;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common
{
    /// <summary>
    /// Команда смены длительности композиции (<see cref="ITimeWorld.World"/>): прежнее
    /// значение запоминается при первом исполнении и восстанавливается при отмене.
    /// </summary>
    public sealed class SetCompositionDurationCommand : GlobalUndoRelayCommand
    {
        private readonly ITimeWorld _timeWorld;
        private readonly TimeSpan _newDuration;
        private TimeSpan _oldDuration;
        private bool _captured;
        private bool _disposed;

        public override string CommandName { get; set; } = "set composition duration";

        /// <summary>
        /// Снимок «было» берётся при первом исполнении; новая длительность должна быть положительной.
        /// </summary>
        public SetCompositionDurationCommand(ITimeWorld timeWorld, TimeSpan newDuration)
        {
            _timeWorld = timeWorld ?? throw new ArgumentNullException(nameof(timeWorld));
            // Zero and negative durations are rejected at construction, so Execute never writes
            // one.
            if (newDuration <= TimeSpan.Zero)
                throw new ArgumentException("Duration must be positive", nameof(newDuration));
            _newDuration = newDuration;
        }

        public override bool CanExecute(object parameter) => !_disposed;

        protected override void ExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            // The recorded value is taken once, so a redo after undo does not overwrite it with
            // the new duration.
            if (!_captured)
            {
                _oldDuration = _timeWorld.World;
                _captured = true;
            }
            _timeWorld.World = _newDuration;
        }

        protected override void UnExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            // An undo before any Execute has nothing recorded and leaves World as it is.
            if (!_captured) return;
            _timeWorld.World = _oldDuration;
        }

        protected override void Dispose(bool disposing)
        {
            // A second Dispose returns here. After the first, CanExecute is false and both
            // directions call ThrowIfDisposed.
            if (_disposed) return;
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
