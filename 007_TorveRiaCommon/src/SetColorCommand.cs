using System;
using System.Collections.Generic;
using System.Linq;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common
{
    /// <summary>
    /// Команда установки цвета группе целей <see cref="IColorTag"/>. Прежние цвета
    /// запоминаются при первом исполнении (или передаются готовыми) и при отмене
    /// восстанавливаются каждой цели отдельно.
    /// </summary>
    public sealed class SetColorCommand : GlobalUndoRelayCommand
    {
        private readonly List<IColorTag> _targets;
        private readonly string _newColor;
        private List<string> _oldColors;
        private bool _captured;
        private bool _disposed;

        public override string CommandName { get; set; } = "set color";

        /// <summary> Снимок «было» будет взят при первом исполнении. </summary>
        public SetColorCommand(IEnumerable<IColorTag> targets, string newColor)
        {
            // Targets are copied into a list, so their order stays fixed and matches _oldColors
            // index for index.
            _targets = targets?.ToList() ?? throw new ArgumentNullException(nameof(targets));
            _newColor = newColor;
        }

        /// <summary> Известный снимок «было» — повтор не затрёт исходное. </summary>
        public SetColorCommand(IEnumerable<IColorTag> targets, string newColor, IEnumerable<string> oldColors)
            : this(targets, newColor)
        {
            _oldColors = oldColors?.ToList() ?? throw new ArgumentNullException(nameof(oldColors));
            // Undo restores by index, so a snapshot of a different length would give colours to
            // the wrong targets.
            if (_oldColors.Count != _targets.Count)
                throw new ArgumentException("снимок «было» не совпадает по длине со списком целей", nameof(oldColors));
            _captured = true;
        }

        /// <summary>
        /// An empty target list makes the command unexecutable instead of recording a step that
        /// does nothing.
        /// </summary>
        public override bool CanExecute(object parameter) => !_disposed && _targets.Count > 0;

        protected override void ExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            if (!_captured)
            {
                // Old colours are captured only on the first Execute, so redo does not take the
                // new colour as "before".
                _oldColors = _targets.Select(t => t.Color).ToList();
                _captured = true;
            }
            foreach (var target in _targets)
                target.Color = _newColor;
        }

        /// <summary> Каждая цель получает свой снимок «было» без затирания остальных. </summary>
        protected override void UnExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            // Undo before any Execute has no snapshot to restore and does nothing.
            if (!_captured) return;
            for (int i = 0; i < _targets.Count; i++)
                _targets[i].Color = _oldColors[i];
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
