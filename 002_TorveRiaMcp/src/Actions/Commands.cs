/*
 * Three undoable commands change composition data on the agent's behalf: removing one element from
 * its parent list, reordering a list to a given permutation, and replacing the driver function of
 * a double-valued property. Each derives from GlobalUndoRelayCommand, makes its change in
 * ExecuteOverride and reverses it in UnExecuteOverride, keeping the state it needs for undo in its
 * own fields. That state is captured at different moments: removal records its index at execute
 * time, while reordering and the function command capture the prior state at construction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;
using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Actions
{
    // Undo commands on the shared global undo stack, so Ctrl+Z undoes agent actions too.
    // All must run through dispatcher.Invoke.

    /// <summary>Removes a layer/source from its parent list (undoable).</summary>
    public sealed class RemoveElementCommand : GlobalUndoRelayCommand
    {
        private readonly IList _parent;
        private readonly ICompositionElement _element;
        /// <summary>
        /// -1 means the command has not run or the element was absent, and undo then does nothing.
        /// </summary>
        private int _index = -1;

        public override string CommandName { get; set; } = "mcp: remove layer";

        public RemoveElementCommand(IList parent, ICompositionElement element)
        {
            _parent = parent ?? throw new ArgumentNullException(nameof(parent));
            _element = element ?? throw new ArgumentNullException(nameof(element));
        }

        public override bool CanExecute(object parameter) => _parent.Contains(_element);

        protected override void ExecuteOverride(object parameter)
        {
            // The index is read when the command runs, not when it is built, so undo puts the
            // element back exactly where it was at removal.
            _index = _parent.IndexOf(_element);
            if (_index < 0) return;
            // The element is deselected before it leaves the list, and undo does not reselect it,
            // so it comes back unselected.
            _element.IsSelected = false;
            _parent.RemoveAt(_index);
        }

        protected override void UnExecuteOverride(object parameter)
        {
            if (_index < 0) return;
            // Clamped in case the list shrank in the meantime: an element removed at index 5 from
            // a list that now holds 3 items is inserted at 3, the end.
            int insertAt = Math.Min(_index, _parent.Count);
            _parent.Insert(insertAt, _element);
        }
    }

    /// <summary>Reorders one collection to a new element sequence (undoable). The new sequence
    /// must be a permutation of <paramref name="collection"/>.</summary>
    public sealed class ReorderElementsCommand : GlobalUndoRelayCommand
    {
        private readonly IList _collection;
        private readonly List<object> _before;
        private readonly List<object> _after;

        public override string CommandName { get; set; } = "mcp: reorder layers";

        public ReorderElementsCommand(IList collection, IEnumerable<object> after)
        {
            _collection = collection ?? throw new ArgumentNullException(nameof(collection));
            // The current order is copied at construction, so undo restores the order from when
            // the command was built.
            _before = collection.Cast<object>().ToList();
            _after = after?.ToList() ?? throw new ArgumentNullException(nameof(after));
            // Equal counts plus membership: every item of the new order must already be in the
            // collection.
            if (_after.Count != _before.Count || _after.Any(e => !_before.Contains(e)))
                throw new McpToolException("the new order must be a permutation of the collection");
        }

        public override bool CanExecute(object parameter) => true;
        protected override void ExecuteOverride(object parameter) => Apply(_after);
        protected override void UnExecuteOverride(object parameter) => Apply(_before);

        private void Apply(List<object> order)
        {
            // Move items one by one: ObservableCollection.Move where available, otherwise
            // Remove + Insert, so bound views stay updated.
            for (int targetIndex = 0; targetIndex < order.Count; targetIndex++)
            {
                // Each pass fixes one position, and the positions before targetIndex are already
                // final, so a found item sits at or after it. Example: [A,B,C] to [C,A,B]: C moves
                // from 2 to 0, giving [C,A,B], and then A and B are already in place and skipped.
                int currentIndex = _collection.IndexOf(order[targetIndex]);
                if (currentIndex < 0 || currentIndex == targetIndex) continue;
                // Only this exact collection type uses Move; any other IList falls back to the
                // remove-and-insert pair.
                if (_collection is ObservableCollection<ICompositionElement> oc)
                    oc.Move(currentIndex, targetIndex);
                else
                {
                    object item = _collection[currentIndex];
                    _collection.RemoveAt(currentIndex);
                    _collection.Insert(targetIndex, item);
                }
            }
        }
    }

    /// <summary>Replaces an animatable property's expression/driver function (or clears it),
    /// undoable.</summary>
    public sealed class SetFunctionCommand : GlobalUndoRelayCommand
    {
        private readonly PropertyValue<double> _prop;
        private readonly PropertyValueFunction _newFunction;
        private readonly IAnimatableValue<double> _oldFunction;
        private readonly PropertyValueMode _oldMode;

        public override string CommandName { get; set; } = "mcp: set function";

        public SetFunctionCommand(PropertyValue<double> prop, PropertyValueFunction newFunction)
        {
            _prop = prop ?? throw new ArgumentNullException(nameof(prop));
            _newFunction = newFunction;
            // The old function and mode are captured here, so undo restores the state from when
            // the command was created, not from when it ran.
            _oldFunction = prop.FunctionValue;
            _oldMode = prop.Mode;
        }

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            // A null function clears the driver and switches the property back to Normal mode,
            // rather than leaving Function mode with no function.
            if (_newFunction != null)
            {
                _prop.FunctionValue = _newFunction;
                _prop.Mode = PropertyValueMode.IsFunction;
            }
            else
            {
                _prop.FunctionValue = null;
                _prop.Mode = PropertyValueMode.Normal;
            }
        }

        protected override void UnExecuteOverride(object parameter)
        {
            _prop.FunctionValue = _oldFunction;
            _prop.Mode = _oldMode;
        }
    }
}
