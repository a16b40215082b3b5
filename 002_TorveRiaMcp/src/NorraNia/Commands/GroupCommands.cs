/*
 * Undoable edits to the fixture groups that a group manager holds: creating a group from fixtures,
 * adding fixtures to a group, removing fixtures from a group, and deleting a group. Each command
 * takes its inputs in the constructor, applies the change in ExecuteOverride and reverses it in
 * UnExecuteOverride. Undo therefore expects the manager's group list and the group's fixture list
 * to be as the matching Execute left them. Commands that can take a group out of the manager
 * record its position at execute time, so undo can put it back at the same place, bounded by the
 * list's current length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using NorraNia.Models;
using NorraNia.Patch;

namespace NorraNia.Commands
{
    /// <summary>Creates a fixture group holding the given fixtures.</summary>
    public sealed class CreateGroupWithFixturesCommand : GlobalUndoRelayCommand
    {
        private readonly List<BaseFixturePatchElement> _fixtures;
        private readonly IGroupFixturesManager _manager;

        public CreateGroupWithFixturesCommand(IEnumerable<BaseFixturePatchElement> fixtures, IGroupFixturesManager manager, string name)
        {
            // Distinct drops a fixture passed more than once, so the group never holds it twice;
            // for example, [A, B, A] becomes [A, B].
            _fixtures = fixtures.Distinct().ToList();
            _manager = manager;
            // The group object is built once and reused on every redo, so anything holding
            // CreatedGroup still points at the same group after undo and redo.
            CreatedGroup = new GroupFixture { Header = name };
        }

        public GroupFixture CreatedGroup { get; }

        public override string CommandName { get; set; } = "Create group";

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            // Clearing first makes a redo rebuild the same list instead of appending a second copy
            // of the fixtures the first run added.
            CreatedGroup.Fixtures.Clear();
            foreach (BaseFixturePatchElement el in _fixtures) CreatedGroup.Fixtures.Add(el);
            _manager.Groups.Add(CreatedGroup);
        }

        /// <summary>
        /// Undo only detaches the group from the manager; its fixture list stays filled until the
        /// next Execute clears it.
        /// </summary>
        protected override void UnExecuteOverride(object parameter) => _manager.Groups.Remove(CreatedGroup);
    }

    /// <summary>Adds fixtures to a group (those already in it are left alone).</summary>
    public sealed class AddFixturesToGroupCommand : GlobalUndoRelayCommand
    {
        private readonly GroupFixture _group;
        private readonly List<BaseFixturePatchElement> _added;

        public AddFixturesToGroupCommand(GroupFixture group, IEnumerable<BaseFixturePatchElement> fixtures, IGroupFixturesManager manager)
        {
            _group = group;
            // The filter runs once, against the group's contents when the command is built, so
            // undo removes only the fixtures this command added. For example, a group {A} with
            // input [A, B, B] gives _added [B].
            _added = fixtures.Distinct().Where(f => !group.Fixtures.Contains(f)).ToList();
        }

        public override string CommandName { get; set; } = "Add fixtures to group";

        /// <summary>
        /// When every given fixture was already in the group, HasEffect is false.
        /// </summary>
        public override bool HasEffect => _added.Count > 0;

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            foreach (BaseFixturePatchElement el in _added) _group.Fixtures.Add(el);
        }

        protected override void UnExecuteOverride(object parameter)
        {
            foreach (BaseFixturePatchElement el in _added) _group.Fixtures.Remove(el);
        }
    }

    /// <summary>Takes fixtures out of a group; a group left empty is deleted with them.</summary>
    public sealed class DeleteFixturesFromGroupCommand : GlobalUndoRelayCommand
    {
        private readonly GroupFixture _group;
        private readonly IGroupFixturesManager _manager;
        private readonly List<BaseFixturePatchElement> _fixtures;
        /// <summary>
        /// A full copy of the group's list, taken on each Execute, so undo restores the original
        /// order instead of appending the removed fixtures at the end.
        /// </summary>
        private List<BaseFixturePatchElement> _before;
        /// <summary>
        /// -1 means the last Execute did not take the group out of the manager.
        /// </summary>
        private int _groupIndex = -1;

        public DeleteFixturesFromGroupCommand(GroupFixture group, IEnumerable<BaseFixturePatchElement> fixtures, IGroupFixturesManager manager)
        {
            _group = group;
            _manager = manager;
            _fixtures = fixtures.ToList();
        }

        public override string CommandName { get; set; } = "Remove fixtures from group";

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            _before = _group.Fixtures.ToList();
            foreach (BaseFixturePatchElement el in _fixtures) _group.Fixtures.Remove(el);
            // The reset keeps a redo that leaves the group non-empty from reusing an index
            // recorded by an earlier run.
            _groupIndex = -1;
            if (_group.Fixtures.Count == 0)
            {
                // The position is read before removal; a group at position 2 of 5 goes back to
                // position 2 on undo.
                _groupIndex = _manager.Groups.IndexOf(_group);
                _manager.Groups.Remove(_group);
            }
        }

        protected override void UnExecuteOverride(object parameter)
        {
            _group.Fixtures.Clear();
            foreach (BaseFixturePatchElement el in _before) _group.Fixtures.Add(el);
            // Math.Min handles a manager list that has shrunk since Execute by inserting at its
            // end.
            if (_groupIndex >= 0) _manager.Groups.Insert(Math.Min(_groupIndex, _manager.Groups.Count), _group);
        }
    }

    /// <summary>Deletes a fixture group (the fixtures stay in the patch).</summary>
    public sealed class DeleteGroupCommand : GlobalUndoRelayCommand
    {
        private readonly GroupFixture _group;
        private readonly IGroupFixturesManager _manager;
        private int _index;

        public DeleteGroupCommand(GroupFixture group, IGroupFixturesManager manager)
        {
            _group = group;
            _manager = manager;
        }

        public override string CommandName { get; set; } = "Delete group";

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            _index = _manager.Groups.IndexOf(_group);
            _manager.Groups.Remove(_group);
        }

        /// <summary>
        /// Clamp keeps the position within 0..Count: a -1 from IndexOf, for a group that was not in
        /// the list, becomes 0, and a position past a shrunk list becomes its end.
        /// </summary>
        protected override void UnExecuteOverride(object parameter) =>
            _manager.Groups.Insert(Math.Clamp(_index, 0, _manager.Groups.Count), _group);
    }
}
