using System;
using TorveRia.Common.PropertyValues;

namespace TorveRia.Common
{
    /// <summary>
    /// Единица истории: перенос набора настроек свойств между состояниями «до» / «после».
    /// Значения — снимки (<see cref="PropertyValuesState"/>), а не захват по запросу,
    /// поэтому команду можно фиксировать после действия.
    /// </summary>
    public sealed class PropertyValuesStateCommand : GlobalUndoRelayCommand
    {
        /// <summary>
        /// Both snapshots are taken outside the command and never change, so Execute and UnExecute
        /// only reapply them and may repeat in any order.
        /// </summary>
        private readonly PropertyValuesState _before;
        private readonly PropertyValuesState _after;

        public override string CommandName { get; set; } = "change properties";

        public PropertyValuesStateCommand(
            PropertyValuesState before, PropertyValuesState after, string name = null)
        {
            _before = before ?? throw new ArgumentNullException(nameof(before));
            _after = after ?? throw new ArgumentNullException(nameof(after));
            // A null name keeps the default "change properties".
            if (name != null) CommandName = name;
        }

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter) => _after.Apply();

        protected override void UnExecuteOverride(object parameter) => _before.Apply();
    }
}
