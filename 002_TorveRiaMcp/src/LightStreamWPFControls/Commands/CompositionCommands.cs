/*
 * Undoable edits to a composition's layers: adding one, deleting several, and setting the blend
 * mode or the track matte source. Each command derives from GlobalUndoRelayCommand and implements
 * ExecuteOverride and UnExecuteOverride. It keeps in its own fields whatever undo needs: the
 * target list and element, the lists and positions it removed from, or the values read when the
 * command was built. Commands that record removals clear that record at the start of each execute
 * and again after undo, so a redo records afresh.
 */
using System.Collections;
using NorraNia.Effects;
using NorraNia.LightStream.MediaItems;
using LightStreamWPFControls.ViewModel;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace LightStreamWPFControls.Commands
{
    /// <summary>Adds a layer to a composition, at the top level or into a folder, at an index (-1: at the end). Undoable.</summary>
    public sealed class AddCompositionElementCommand : GlobalUndoRelayCommand
    {
        private readonly Composition _composition;
        private readonly ICompositionElement _element;
        private readonly ICompositionElement? _parent;
        private readonly int _index;

        public AddCompositionElementCommand(Composition composition, ICompositionElement element, ICompositionElement? parent, int index)
        {
            _composition = composition ?? throw new ArgumentNullException(nameof(composition));
            _element = element ?? throw new ArgumentNullException(nameof(element));
            _parent = parent;
            _index = index;
        }

        public override string CommandName { get; set; } = "add layer";

        public override bool CanExecute(object? parameter) => true;

        /// <summary>
        /// Computed on each execute and undo: a non-null parent's Children list, else the
        /// composition's top-level Elements.
        /// </summary>
        private IList Target => _parent?.Children ?? (IList)_composition.Elements;

        protected override void ExecuteOverride(object? parameter)
        {
            var target = Target;
            // Any index outside 0..Count appends. With 3 layers, -1 or 5 adds at the end, 3 also
            // inserts at the end, and 1 puts the element second.
            if (_index < 0 || _index > target.Count)
                target.Add(_element);
            else
                target.Insert(_index, _element);
        }

        protected override void UnExecuteOverride(object? parameter) => Target.Remove(_element);
    }

    /// <summary>
    /// Deletes layers of the composition open in the editor, each from the list that holds it. Undo puts them
    /// back where they were.
    /// </summary>
    public sealed class DeleteElementsCommand : GlobalUndoRelayCommand
    {
        private readonly List<ICompositionElement> _elements;
        /// <summary>
        /// One entry per layer actually removed: the list it came from, its index in that list at
        /// the moment of removal, and the layer.
        /// </summary>
        private readonly List<(IList List, int Index, ICompositionElement Element)> _removed = new();

        public DeleteElementsCommand(IEnumerable<ICompositionElement> elements)
        {
            _elements = elements?.ToList() ?? throw new ArgumentNullException(nameof(elements));
        }

        public override string CommandName { get; set; } = "delete layers";

        public override bool CanExecute(object? parameter) => _elements.Count > 0;

        protected override void ExecuteOverride(object? parameter)
        {
            _removed.Clear();
            // Layers that no parent holds are looked up in the top-level list of the composition
            // selected in the main window; with no composition selected, such layers are skipped.
            var top = (MainWindowViewModel.Instance?.SelectedComposition?.Composition as Composition)?.Elements;
            foreach (var element in _elements)
            {
                // The parent's Children list is tried first, then the top-level list. A layer
                // found in neither is skipped and not recorded, and so is a second copy of the
                // same layer in _elements after the first was removed.
                IList? list = element.Parent?.Children is { } children && children.Contains(element) ? children
                    : top != null && top.Contains(element) ? top : null;
                if (list == null) continue;
                int index = list.IndexOf(element);
                element.IsSelected = false;
                list.RemoveAt(index);
                _removed.Add((list, index, element));
            }
        }

        protected override void UnExecuteOverride(object? parameter)
        {
            // Reinserting in reverse order undoes the removals exactly: deleting B then D from
            // [A,B,C,D] records index 1, then index 2 (taken after B left); inserting D at 2 and
            // then B at 1 yields [A,B,C,D]. Math.Min appends if the list has since become shorter.
            for (int i = _removed.Count - 1; i >= 0; i--)
            {
                var (list, index, element) = _removed[i];
                list.Insert(Math.Min(index, list.Count), element);
            }
            _removed.Clear();
        }
    }

    /// <summary>Sets the blend mode of layers (undoable).</summary>
    public sealed class SetBlendModeForSelectedEffectsCommand : GlobalUndoRelayCommand
    {
        private readonly List<TimelineEffectItem> _items;
        private readonly List<BlendModes> _old;
        private readonly BlendModes _mode;

        public SetBlendModeForSelectedEffectsCommand(IEnumerable<TimelineEffectItem> items, BlendModes mode)
        {
            _items = items?.ToList() ?? throw new ArgumentNullException(nameof(items));
            // The old blend modes are read here, at construction, and paired with _items by
            // position; undo writes these values back.
            _old = _items.Select(i => i.BlendMode).ToList();
            _mode = mode;
        }

        public override string CommandName { get; set; } = "blend mode";

        public override bool CanExecute(object? parameter) => _items.Count > 0;

        protected override void ExecuteOverride(object? parameter)
        {
            foreach (var item in _items)
                item.BlendMode = _mode;
        }

        protected override void UnExecuteOverride(object? parameter)
        {
            for (int i = 0; i < _items.Count; i++)
                _items[i].BlendMode = _old[i];
        }
    }

    /// <summary>Sets or clears (null) the track matte source of a layer (undoable).</summary>
    public sealed class SetTrackMatteSourceCommand : GlobalUndoRelayCommand
    {
        private readonly TimelineEffectItem _item;
        private readonly Effect2D? _old;
        private readonly Effect2D? _source;

        public SetTrackMatteSourceCommand(TimelineEffectItem item, Effect2D? source)
        {
            _item = item ?? throw new ArgumentNullException(nameof(item));
            // The previous source, possibly null, is read at construction, and undo restores it.
            _old = item.TrackMatteSource;
            _source = source;
        }

        public override string CommandName { get; set; } = "track matte";

        public override bool CanExecute(object? parameter) => true;

        protected override void ExecuteOverride(object? parameter) => _item.TrackMatteSource = _source;

        protected override void UnExecuteOverride(object? parameter) => _item.TrackMatteSource = _old;
    }
}
