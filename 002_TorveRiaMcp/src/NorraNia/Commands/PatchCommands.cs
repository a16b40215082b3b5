/*
 * Undoable edits to the fixture patch: adding and deleting fixtures, dropping them onto a physical
 * port, readdressing a port, changing fixture type, and moving fixtures on the mapping field.
 * PatchSlot records where a fixture sat (port, position on it, universe, address), and its Restore
 * puts the fixture back. The delete, drop and auto-address commands rely on it for undo.
 * PatchProject resolves the open project from the Prism container and lays fixtures out one after
 * another on a port. Most commands end by asking the engine, when there is one, to update patch
 * and scene, and tree changes are made under the patch's lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;
using Prism.Events;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using NorraNia.Events;
using NorraNia.Fixtures;
using NorraNia.Models;
using NorraNia.Patch;
using TorveRiaWPFControls.ViewModel;
using TorveRiaWPFControls.ViewModel.ArtNet;

namespace NorraNia.Commands
{
    /// <summary>Where a fixture was patched (port, position on it, address), to put it back on undo.</summary>
    internal sealed record PatchSlot(BaseFixturePatchElement Element, IPhysicalPort Port, int Index, int Universe, int Address)
    {
        /// <summary>
        /// Index is -1 when the fixture has no port.
        /// </summary>
        public static PatchSlot Of(BaseFixturePatchElement el) =>
            new PatchSlot(el, el.Port, el.Port?.FixturesList.IndexOf(el) ?? -1, el.StartUniverse, el.StartAddress);

        public void Restore()
        {
            // A fixture now on a different port is taken off that port first, so it ends up listed
            // on one port only.
            if (Element.Port != null && !ReferenceEquals(Element.Port, Port)) Element.Port.FixturesList.Remove(Element);
            // The Contains check stops a restore onto the same port from adding a second entry.
            // The index is clamped because the list may be shorter than when the slot was taken;
            // index 5 on a 3-item list inserts at 3.
            if (Port != null && !Port.FixturesList.Contains(Element))
                Port.FixturesList.Insert(Math.Clamp(Index, 0, Port.FixturesList.Count), Element);
            // A null Port leaves the fixture unlinked, but it still gets its saved universe and
            // address.
            Element.Port = Port;
            Element.StartUniverse = Universe;
            Element.StartAddress = Address;
        }

        /// <summary>Takes the fixture off its port (it keeps its address).</summary>
        public static void Unlink(BaseFixturePatchElement el)
        {
            el.Port?.FixturesList.Remove(el);
            el.Port = null;
        }
    }

    internal static class PatchProject
    {
        /// <summary>
        /// The service is resolved on every call. A missing container, service or project each end
        /// in InvalidOperationException, so commands using this fail on Execute rather than when
        /// they are built.
        /// </summary>
        public static ILSProject Current =>
            (Prism.Ioc.ContainerLocator.Container?.Resolve(typeof(ICurrentLsProjectService)) as ICurrentLsProjectService)?.CurrentProject
            ?? throw new InvalidOperationException("No project is open.");

        /// <summary>Gives each fixture the address after the one before it on the port, from the port's start.</summary>
        public static void Readdress(IPhysicalPort port, int fromIndex)
        {
            // The start is the address after the last one of the fixture just before fromIndex, or
            // address 1 of the port's first universe when starting at the front.
            AddressUniverse next = fromIndex > 0 ? port.FixturesList[fromIndex - 1].LastAddress + 1 : new AddressUniverse(1, port.StartUniverse1);
            for (int i = Math.Max(0, fromIndex); i < port.FixturesList.Count; i++)
            {
                IBaseFixturePatchElement el = port.FixturesList[i];
                // Elements that are not BaseFixturePatchElement count as one channel.
                int footprint = el is BaseFixturePatchElement b ? b.Footprint : 1;
                // A fixture that fits in a universe does not straddle two.
                if (footprint <= 512 && next.Address + footprint - 1 > 512) next = new AddressUniverse(1, next.Universe + 1);
                el.StartUniverse = next.Universe;
                el.StartAddress = next.Address;
                // The next start comes from el.LastAddress, read after the new start was set, so
                // each fixture follows the one just placed.
                next = el.LastAddress + 1;
            }
        }
    }

    /// <summary>Adds fixtures (singles or splines) to the patch, at the end of the tree.</summary>
    public sealed class AddFixturesCommand : GlobalUndoRelayCommand
    {
        private readonly List<BaseFixturePatchElement> _elements;

        public AddFixturesCommand(IEnumerable<BaseFixturePatchElement> elements, string name)
        {
            // The elements are copied into a list, so later changes to the caller's sequence do
            // not change what undo removes.
            _elements = elements.ToList();
            CommandName = name;
        }

        public override string CommandName { get; set; }

        public override bool CanExecute(object parameter) => _elements.Count > 0;

        protected override void ExecuteOverride(object parameter)
        {
            ILSProject project = PatchProject.Current;
            lock (project.Patch.LockObject) project.Patch.TreeViewManager.AddRange(_elements);
            // The project library is refreshed from the patch on Execute only; undo does not call
            // this.
            project.ProjectFixtureLibrary?.UpdateProjectLibraryFromPatch();
            LSEngine.Instance?.UpdatePatchAndScene();
        }

        protected override void UnExecuteOverride(object parameter)
        {
            ILSProject project = PatchProject.Current;
            lock (project.Patch.LockObject) project.Patch.TreeViewManager.RemoveRange(_elements);
            // Undo also unlinks each element from its port, so a removed fixture is left out of
            // port lists.
            foreach (BaseFixturePatchElement el in _elements) PatchSlot.Unlink(el);
            LSEngine.Instance?.UpdatePatchAndScene();
        }
    }

    /// <summary>Deletes fixtures: off the tree, off their ports and out of their groups.</summary>
    public sealed class DeleteFixturesCommand : GlobalUndoRelayCommand
    {
        private readonly List<Node> _nodes;
        /// <summary>
        /// For each deleted fixture, this holds its index among the tree root's nodes, its port
        /// slot, and every group that held it with its index in that group.
        /// </summary>
        private readonly List<(BaseFixturePatchElement El, int TreeIndex, PatchSlot Slot, List<(GroupFixture Group, int Index)> Groups)> _saved = new();

        public DeleteFixturesCommand(IEnumerable<Node> nodes)
        {
            _nodes = nodes.ToList();
        }

        public override string CommandName { get; set; } = "Delete fixtures";

        public override bool CanExecute(object parameter) => _nodes.Count > 0;

        protected override void ExecuteOverride(object parameter)
        {
            ILSProject project = PatchProject.Current;
            // Clearing means a redo records the state as it is at that time.
            _saved.Clear();
            lock (project.Patch.LockObject)
            {
                foreach (Node node in _nodes)
                {
                    // Nodes whose tag is not a fixture element are skipped and not restored.
                    if (node.Tag is not BaseFixturePatchElement el) continue;
                    // IndexOf returns -1 when the found node is not a direct child of the root.
                    int index = project.Patch.TreeViewManager.Root.Nodes.IndexOf(project.Patch.TreeViewManager.Find(el));
                    var groups = project.GroupFixturesManager.Groups.OfType<GroupFixture>()
                        .Where(g => g.Fixtures.Contains(el)).Select(g => (g, g.Fixtures.IndexOf(el))).ToList();
                    _saved.Add((el, index, PatchSlot.Of(el), groups));
                }
                // Everything is captured before anything is removed, so each saved index reflects
                // the tree, ports and groups as they were before this delete.
                foreach (var s in _saved)
                {
                    project.Patch.TreeViewManager.RemoveRange(new INamedObject[] { s.El });
                    PatchSlot.Unlink(s.El);
                    foreach (var (g, _) in s.Groups) g.Fixtures.Remove(s.El);
                }
            }
            LSEngine.Instance?.UpdatePatchAndScene();
        }

        protected override void UnExecuteOverride(object parameter)
        {
            ILSProject project = PatchProject.Current;
            lock (project.Patch.LockObject)
            {
                // Restoring in ascending tree order fills the lower indexes first, so a fixture
                // saved at 5 goes back after the one saved at 2.
                foreach (var s in _saved.OrderBy(s => s.TreeIndex))
                {
                    project.Patch.TreeViewManager.Insert(s.El, s.TreeIndex - 1);
                    s.Slot.Restore();
                    // Group indexes are clamped to the group's current size.
                    foreach (var (g, i) in s.Groups) g.Fixtures.Insert(Math.Clamp(i, 0, g.Fixtures.Count), s.El);
                }
            }
            LSEngine.Instance?.UpdatePatchAndScene();
        }
    }

    /// <summary>
    /// Drops fixtures on a port at a position (as dragging them in the device tree does): they leave
    /// their old ports and take the addresses that follow the fixture before them. A null port
    /// unlinks them.
    /// </summary>
    public sealed class DragDropFixturesToPortCommand : GlobalUndoRelayCommand
    {
        private readonly List<BaseFixturePatchElement> _elements;
        private readonly IPhysicalPort _port;
        private readonly int _index;
        private List<PatchSlot> _before;
        /// <summary>
        /// A copy of every fixture on the target port before the drop, used on undo to rebuild that
        /// port's list.
        /// </summary>
        private List<PatchSlot> _portBefore;

        public DragDropFixturesToPortCommand(IEnumerable<IBasePatchElementViewModel> items, int index, IPortViewModel port)
        {
            // Distinct means a fixture selected twice is inserted once.
            _elements = items.Select(i => i.BasePatchElement).Distinct().ToList();
            // A null port view model gives a null _port, and then the command only unlinks.
            _port = port?.Port;
            _index = index;
        }

        public override string CommandName { get; set; } = "Patch fixtures to port";

        public override bool CanExecute(object parameter) => _elements.Count > 0;

        protected override void ExecuteOverride(object parameter)
        {
            // Both snapshots are taken on each Execute, so a redo captures the state it starts
            // from.
            _before = _elements.Select(PatchSlot.Of).ToList();
            _portBefore = _port?.FixturesList.OfType<BaseFixturePatchElement>().Select(PatchSlot.Of).ToList();
            int index = _index;
            foreach (BaseFixturePatchElement el in _elements)
            {
                // A fixture already on the target port, ahead of the drop position, moves that
                // position down by one once unlinked. For port [A,B,C,D], dropping A and B at 3
                // gives index 1, and the result is [C,A,B,D].
                if (ReferenceEquals(el.Port, _port) && _port.FixturesList.IndexOf(el) < index) index--;
                PatchSlot.Unlink(el);
            }
            if (_port != null)
            {
                // A position past the end of the port's list becomes its end.
                index = Math.Clamp(index, 0, _port.FixturesList.Count);
                for (int i = 0; i < _elements.Count; i++)
                {
                    _port.FixturesList.Insert(index + i, _elements[i]);
                    _elements[i].Port = _port;
                }
                // Readdressing starts at the first dropped fixture, so fixtures before it keep
                // their addresses and those after it follow on.
                PatchProject.Readdress(_port, index);
            }
            LSEngine.Instance?.UpdatePatchAndScene();
        }

        protected override void UnExecuteOverride(object parameter)
        {
            foreach (BaseFixturePatchElement el in _elements) PatchSlot.Unlink(el);
            if (_portBefore != null)
            {
                // The target port is emptied and rebuilt in ascending saved order, so each Restore
                // inserts into a list that already holds all earlier entries.
                _port.FixturesList.Clear();
                foreach (PatchSlot s in _portBefore.OrderBy(s => s.Index)) s.Restore();
            }
            // Dropped fixtures then go back to their old ports. Those already put back by the port
            // rebuild pass the Contains check and only get their saved universe and address again.
            foreach (PatchSlot s in _before.OrderBy(s => s.Index)) s.Restore();
            LSEngine.Instance?.UpdatePatchAndScene();
        }
    }

    /// <summary>Readdresses all fixtures of a port one after another from the port's first universe.</summary>
    public sealed class CalculateAutoAddressCommand : GlobalUndoRelayCommand
    {
        private readonly IPhysicalPort _port;
        private List<PatchSlot> _before;

        public CalculateAutoAddressCommand(ArtNetPhysicalPortViewModel port)
        {
            _port = port.Port;
        }

        public override string CommandName { get; set; } = "Auto address";

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            // Only fixtures of the base class are saved, since PatchSlot takes that type.
            _before = _port.FixturesList.OfType<BaseFixturePatchElement>().Select(PatchSlot.Of).ToList();
            PatchProject.Readdress(_port, 0);
        }

        protected override void UnExecuteOverride(object parameter)
        {
            // Each fixture is still on the same port, so Restore inserts nothing and only puts
            // back universe and address.
            foreach (PatchSlot s in _before) s.Restore();
        }
    }

    /// <summary>Gives fixtures another fixture type (the project's library takes the type).</summary>
    public sealed class SetFixtureTypeCommand : GlobalUndoRelayCommand
    {
        private readonly List<BaseFixturePatchElement> _elements;
        private readonly Fixture _fixture;
        private readonly IProjectFixtureLibrary _library;
        private readonly List<(BaseFixturePatchElement El, Fixture Fixture, bool Pinned, BeamSettings Beam)> _before;

        public SetFixtureTypeCommand(IEnumerable<BaseFixturePatchElement> elements, Fixture fixture, IProjectFixtureLibrary library)
        {
            _elements = elements.ToList();
            _fixture = fixture;
            _library = library;
            // The snapshot is taken when the command is built, not on Execute, so undo always
            // returns to the state at that time.
            _before = _elements.Select(e => (e, e.Fixture, e.PinnedFixture, e.BeamSettings)).ToList();
        }

        public override string CommandName { get; set; } = "Set fixture type";

        public override bool CanExecute(object parameter) => _elements.Count > 0;

        protected override void ExecuteOverride(object parameter)
        {
            // Execute passes true for the pinned flag; undo passes each element's saved
            // PinnedFixture value.
            foreach (BaseFixturePatchElement el in _elements) el.SetFixture(_fixture, true);
            _library?.UpdateFixture(_fixture, true);
            Refresh();
        }

        protected override void UnExecuteOverride(object parameter)
        {
            foreach (var (el, fixture, pinned, beam) in _before)
            {
                el.SetFixture(fixture, pinned);
                el.BeamSettings = beam;
            }
            Refresh();
        }

        private void Refresh()
        {
            // Splines recompute their pixel positions from their spline after the type changes.
            foreach (FixturePatchSpline s in _elements.OfType<FixturePatchSpline>()) s.UpdateFixturePatchPositions(s.Spline);
            LSEngine.Instance?.UpdatePatchAndScene();
        }
    }

    /// <summary>What a move of the mapping selection does: the offset, the nodes, and whether copies are moved.</summary>
    public sealed class MoveParameters
    {
        public MoveParameters(Vector3d delta, IList<Node> nodes, bool copy)
        {
            Delta = delta;
            Nodes = nodes;
            Copy = copy;
        }

        public Vector3d Delta { get; }

        public IList<Node> Nodes { get; }

        public bool Copy { get; }
    }

    /// <summary>Moves fixtures on the mapping field by an offset (a spline with its points and pixels).</summary>
    public sealed class MoveSelectedFixturesCommand : GlobalUndoRelayCommand
    {
        private readonly MoveParameters _parameters;
        private readonly IEventAggregator _events;
        private readonly IMappingViewModel _mapping;

        public MoveSelectedFixturesCommand(MoveParameters parameters, IEventAggregator events, IMappingViewModel mapping)
        {
            _parameters = parameters;
            _events = events;
            _mapping = mapping;
        }

        public override string CommandName { get; set; } = "Move fixtures";

        public override bool CanExecute(object parameter) => _parameters.Nodes.Count > 0;

        protected override void ExecuteOverride(object parameter) => Move(_parameters.Delta);

        /// <summary>
        /// Undo moves by the negated offset; (1, 0, 2) is undone with (-1, 0, -2).
        /// </summary>
        protected override void UnExecuteOverride(object parameter) => Move(-_parameters.Delta);

        private void Move(Vector3d delta)
        {
            PatchCacheGate.Instance.NoteMoveEdit();
            foreach (BaseFixturePatchElement el in _parameters.Nodes.Select(n => n.Tag).OfType<BaseFixturePatchElement>())
            {
                el.Transform.Position += delta;
                if (el is FixturePatchSpline spline)
                {
                    // For a spline, its points and control points are moved in world space too.
                    // Its pixel positions are then recomputed, and a position-kind
                    // SplineChangedEvent is published for it.
                    foreach (var p in spline.Spline.SplinePointsList) p.Transform.WorldPosition += delta;
                    foreach (var c in spline.ControlPoints) c.Transform.WorldPosition += delta;
                    spline.UpdateFixturePatchPositions(spline.Spline);
                    spline.Spline.OnSplinePointsChanged();
                    _events?.GetEvent<SplineChangedEvent>().Publish(new SplineChangedEventArgs(SplineChangeKind.Position, spline, null));
                }
            }
            // One LightMeshChangedEvent is published after all elements have moved, not one per
            // element.
            _events?.GetEvent<LightMeshChangedEvent>().Publish();
            _mapping?.Invalidate();
            LSEngine.Instance?.UpdatePatchAndScene();
        }
    }
}
