/*
 * Builds the undoable commands for fixtures, ports and Art-Net devices, each as a
 * GlobalUndoRelayCommand. The project service comes in through the constructor, and the device
 * commands get the current project's device data at the moment each command is created. The media
 * and playlist commands are in the other part of this partial class.
 */
using System.Collections.Generic;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using NorraNia.Commands;
using NorraNia.Patch;
using TorveRiaWPFControls;
using TorveRiaWPFControls.ViewModel;
using TorveRiaWPFControls.ViewModel.ArtNet;

namespace NorraNia.Factories
{
    /// <summary>The command factory of the program; its other pieces sit in CommandFactory.*.cs.</summary>
    public partial class CommandFactory : ICommandFactory
    {
        private readonly ICurrentLsProjectService _project;

        public CommandFactory(ICurrentLsProjectService project)
        {
            _project = project;
        }

        /// <summary>
        /// Null when no project is loaded; the device commands receive the null as it is.
        /// </summary>
        private IArtNetProjectData Devices => _project.CurrentProject?.ArtNetProjectData;

        /// <summary>
        /// A single fixture goes into a one-element array, so adding one fixture and adding many
        /// both use AddFixturesCommand and differ only in their label.
        /// </summary>
        public GlobalUndoRelayCommand CreateAddSingleFixture(BaseFixturePatchElement element, bool updateListValues) =>
            new AddFixturesCommand(new[] { element }, "Add fixture");

        public GlobalUndoRelayCommand CreateAddRangeFixtures(IEnumerable<BaseFixturePatchElement> elements) =>
            new AddFixturesCommand(elements, "Add fixtures");

        public GlobalUndoRelayCommand CreateDeleteFixtures(IEnumerable<Node> nodes) => new DeleteFixturesCommand(nodes);

        /// <summary>
        /// The drop index and the target port are handed to the command together with the dragged
        /// items.
        /// </summary>
        public GlobalUndoRelayCommand CreateDragDropFixturesToPort(IEnumerable<IBasePatchElementViewModel> items, int index, IPortViewModel port) =>
            new DragDropFixturesToPortCommand(items, index, port);

        public GlobalUndoRelayCommand CreateCalculateAutoAddress(ArtNetPhysicalPortViewModel port) => new CalculateAutoAddressCommand(port);

        public GlobalUndoRelayCommand CreateAddStandaloneConverter(BaseArtNetConverterViewModel converter) =>
            new AddStandaloneConverterCommand(converter, Devices);

        /// <summary>
        /// Deleting a standalone converter and deleting an Art-Net controller build the same
        /// command.
        /// </summary>
        public GlobalUndoRelayCommand CreateDeleteStandaloneConverter(BaseArtNetConverterViewModel converter) =>
            new DeleteConverterCommand(converter, Devices);

        public GlobalUndoRelayCommand CreateDeleteArtNetController(BaseArtNetConverterViewModel converter) =>
            new DeleteConverterCommand(converter, Devices);

        public GlobalUndoRelayCommand CreateDeleteTorveRiaPlayer(TorveRiaPlayerViewModel player) =>
            new DeleteTorveRiaPlayerCommand(player, Devices);

        /// <summary>
        /// The command gets both players and both indices, along with the converter, its view model
        /// and the device data.
        /// </summary>
        public GlobalUndoRelayCommand CreateMoveConverter(IArtNetConverter converter, BaseArtNetConverterViewModel vm,
            TorveRiaPlayerViewModel source, int sourceIndex, TorveRiaPlayerViewModel target, int targetIndex) =>
            new MoveConverterCommand(converter, vm, source, sourceIndex, target, targetIndex, Devices);
    }
}
