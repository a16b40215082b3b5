/*
 * Declares the factory that builds GlobalUndoRelayCommand objects for patch edits: adding one
 * fixture element or a range, deleting fixture nodes, dropping patch items onto a port,
 * auto-addressing an Art-Net physical port, and adding, deleting or moving converters, controllers
 * and players. Only signatures are declared here, so what each command changes, and how it is
 * undone, rests with the implementing class.
 */
using System.Collections.Generic;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using NorraNia.Patch;
using TorveRiaWPFControls;
using TorveRiaWPFControls.ViewModel;
using TorveRiaWPFControls.ViewModel.ArtNet;

namespace NorraNia.Factories
{
    /// <summary>
    /// Makes the undoable commands of the panels. The patch and device commands are here; other
    /// areas add theirs in their own pieces of this interface (ICommandFactory.*.cs).
    /// </summary>
    public partial interface ICommandFactory
    {
        GlobalUndoRelayCommand CreateAddSingleFixture(BaseFixturePatchElement element, bool updateListValues);

        GlobalUndoRelayCommand CreateAddRangeFixtures(IEnumerable<BaseFixturePatchElement> elements);

        GlobalUndoRelayCommand CreateDeleteFixtures(IEnumerable<Node> nodes);

        GlobalUndoRelayCommand CreateDragDropFixturesToPort(IEnumerable<IBasePatchElementViewModel> items, int index, IPortViewModel port);

        GlobalUndoRelayCommand CreateCalculateAutoAddress(ArtNetPhysicalPortViewModel port);

        GlobalUndoRelayCommand CreateAddStandaloneConverter(BaseArtNetConverterViewModel converter);

        GlobalUndoRelayCommand CreateDeleteStandaloneConverter(BaseArtNetConverterViewModel converter);

        GlobalUndoRelayCommand CreateDeleteArtNetController(BaseArtNetConverterViewModel converter);

        GlobalUndoRelayCommand CreateDeleteTorveRiaPlayer(TorveRiaPlayerViewModel player);

        /// <summary>
        /// Takes the source player and index together with the target player and index, so the
        /// built command holds both positions of the converter.
        /// </summary>
        GlobalUndoRelayCommand CreateMoveConverter(IArtNetConverter converter, BaseArtNetConverterViewModel vm,
            TorveRiaPlayerViewModel source, int sourceIndex, TorveRiaPlayerViewModel target, int targetIndex);
    }
}
