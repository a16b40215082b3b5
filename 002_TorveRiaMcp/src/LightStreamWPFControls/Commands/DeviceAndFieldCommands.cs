/*
 * Two undoable commands for the device and mapping setup: changing the port count of Art-Net
 * converters, and resizing the mapping field. The port command snapshots each converter's port
 * list, and the fixtures it unlinks from ports past the new count, so undo can rebuild both. The
 * resize command stores the old and new sizes and applies either one, refreshing the engine's
 * patch and scene each time; its static Run checks the project role before executing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Roles;
using NorraNia;
using NorraNia.ArtNet;
using NorraNia.Commands;
using NorraNia.Factories;
using NorraNia.Patch;
using TorveRiaWPFControls.ViewModel.ArtNet;

namespace LightStreamWPFControls.Commands
{
    /// <summary>
    /// Gives converters another port count: ports are added at the end, or removed from the end with
    /// their fixtures unlinked.
    /// </summary>
    public sealed class ChangeDeviceModelCommand : GlobalUndoRelayCommand
    {
        private readonly Action<ArtNetControllerViewModel> _changed;
        private readonly List<ArtNetControllerViewModel> _converters;
        private readonly int _portCount;
        /// <summary>
        /// Each converter's full port list as it was before SetPortCount, restored by undo.
        /// </summary>
        private readonly List<(ArtNetConverter Converter, List<IPhysicalPort> Ports)> _before = new();
        /// <summary>
        /// Each fixture detached from a dropped port, with that port and the fixture's index in its
        /// list at removal time.
        /// </summary>
        private readonly List<(BaseFixturePatchElement El, IPhysicalPort Port, int Index)> _unlinked = new();

        public ChangeDeviceModelCommand(Action<ArtNetControllerViewModel> changed, IEnumerable<ArtNetControllerViewModel> converters, int portCount, ICommandFactory commandFactory)
        {
            _changed = changed;
            _converters = converters.ToList();
            _portCount = portCount;
        }

        public override string CommandName { get; set; } = "Change port count";

        /// <summary>
        /// A count of zero or below is refused.
        /// </summary>
        public override bool CanExecute(object parameter) => _portCount > 0;

        protected override void ExecuteOverride(object parameter)
        {
            _before.Clear();
            _unlinked.Clear();
            foreach (ArtNetControllerViewModel vm in _converters)
            {
                // View models whose node is not an ArtNetConverter are skipped and leave no
                // snapshot.
                if (vm.ArtNodeOut is not ArtNetConverter converter) continue;
                _before.Add((converter, converter.PortList.ToList()));
                // Skip(_portCount) yields the ports that will be dropped. With 8 ports and a count
                // of 6, the 7th and 8th ports lose their fixtures; with a count of 10, nothing is
                // unlinked. The inner ToList copies the fixtures so the loop can remove from
                // FixturesList while iterating.
                foreach (IPhysicalPort port in converter.PortList.Skip(_portCount))
                    foreach (BaseFixturePatchElement el in port.FixturesList.OfType<BaseFixturePatchElement>().ToList())
                    {
                        _unlinked.Add((el, port, port.FixturesList.IndexOf(el)));
                        port.FixturesList.Remove(el);
                        el.Port = null;
                    }
                converter.SetPortCount(_portCount);
                // The callback, if one was given, is told after each converter changes.
                _changed?.Invoke(vm);
            }
        }

        protected override void UnExecuteOverride(object parameter)
        {
            foreach (var (converter, ports) in _before)
            {
                // Undo puts back the exact port objects from the snapshot. It then reinserts each
                // unlinked fixture at its recorded index, clamped to the list's current size, and
                // sets its Port again.
                converter.PortList.Clear();
                converter.PortList.AddRange(ports);
            }
            foreach (var (el, port, index) in _unlinked)
            {
                port.FixturesList.Insert(Math.Clamp(index, 0, port.FixturesList.Count), el);
                el.Port = port;
            }
        }
    }

    /// <summary>Resizes the mapping field (undoable); fixtures keep their coordinates.</summary>
    public sealed class ResizeMappingGridCommand : GlobalUndoRelayCommand
    {
        private readonly IGrid _grid;
        private readonly Size _old;
        private readonly Size _new;

        public ResizeMappingGridCommand(IGrid grid, Size size)
        {
            _grid = grid;
            _old = grid.SizeXY;
            _new = size;
        }

        public override string CommandName { get; set; } = "Adjust field size";

        /// <summary>
        /// Reports no effect when the requested size equals the size read at construction.
        /// </summary>
        public override bool HasEffect => _old != _new;

        public override bool CanExecute(object parameter) => _grid != null;

        protected override void ExecuteOverride(object parameter) => Apply(_new);

        protected override void UnExecuteOverride(object parameter) => Apply(_old);

        private void Apply(Size size)
        {
            _grid.SizeXY = size;
            // After every size change, in either direction, the engine rebuilds its patch and
            // scene, if an engine instance exists.
            LSEngine.Instance?.UpdatePatchAndScene();
        }

        /// <summary>
        /// The field-size cell's path: refused (the field stays as it is) when the project's current
        /// role may not edit the mapping; otherwise one undo step.
        /// </summary>
        public static void Run(Size size)
        {
            IGrid grid = LSEngine.Instance?.Grid;
            if (grid == null) return;
            IContainerProvider container = ContainerLocator.Container;
            // The role check runs only when a container exists and has an IProjectRoleService
            // registered; without one, the resize goes ahead without it.
            if (container != null && container.IsRegistered<IProjectRoleService>())
            {
                IProjectRoleService roles = container.Resolve<IProjectRoleService>();
                if (!roles.Has(ProjectCapability.EditMapping))
                {
                    roles.NotifyBlocked(ProjectCapability.EditMapping);
                    return;
                }
            }
            GlobalCommands.CommandsManager.Execute(new ResizeMappingGridCommand(grid, size));
        }
    }
}
