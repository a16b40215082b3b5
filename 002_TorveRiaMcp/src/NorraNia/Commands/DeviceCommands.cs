/*
 * Undoable commands change the project's device tree: adding and deleting players, adding,
 * deleting and moving converters, and editing a player's connection settings. The delete commands
 * first record and unlink the fixtures patched to the ports they take away, using PortFixtures,
 * and note the item's list position. Their undo puts the item back at that position, clamped to
 * the current list size, and only then restores the fixtures, so the ports exist again when the
 * fixtures return. A move keeps the converter object itself, so its ports and fixtures go with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using NorraNia.ArtNet;
using NorraNia.Patch;
using TorveRiaWPFControls;
using TorveRiaWPFControls.ViewModel.ArtNet;

namespace NorraNia.Commands
{
    /// <summary>Takes the fixtures off a set of ports (for removing a converter or player), and puts them back.</summary>
    internal sealed class PortFixtures
    {
        /// <summary>
        /// One recorded patch position for each fixture, taken when the object is built.
        /// </summary>
        private readonly List<PatchSlot> _slots;

        public PortFixtures(IEnumerable<IPhysicalPort> ports)
        {
            // Only BaseFixturePatchElement entries are recorded. The snapshot is taken here, so it
            // must be built before Unlink, which clears the positions it records.
            _slots = ports.SelectMany(p => p.FixturesList.OfType<BaseFixturePatchElement>()).Select(PatchSlot.Of).ToList();
        }

        public void Unlink()
        {
            foreach (PatchSlot s in _slots) PatchSlot.Unlink(s.Element);
        }

        public void Restore()
        {
            // Slots are restored in ascending order of their recorded Index.
            foreach (PatchSlot s in _slots.OrderBy(s => s.Index)) s.Restore();
        }
    }

    /// <summary>Adds a player (with its built-in converter) to the project.</summary>
    public sealed class AddTorveRiaPlayerCommand : GlobalUndoRelayCommand
    {
        private readonly TorveRiaPlayerViewModel _player;
        private readonly IArtNetProjectData _data;

        public AddTorveRiaPlayerCommand(TorveRiaPlayerViewModel player, IArtNetProjectData data)
        {
            _player = player;
            _data = data;
        }

        public override string CommandName { get; set; } = "Add player";

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter) => _data.Add(_player.TorveRiaPlayer);

        protected override void UnExecuteOverride(object parameter) => _data.Remove(_player.TorveRiaPlayer);
    }

    /// <summary>Deletes a player; the fixtures on its ports become unlinked.</summary>
    public sealed class DeleteTorveRiaPlayerCommand : GlobalUndoRelayCommand
    {
        private readonly IBaseTorveRiaPlayer _player;
        private readonly IArtNetProjectData _data;
        private PortFixtures _fixtures;
        private int _index;

        public DeleteTorveRiaPlayerCommand(TorveRiaPlayerViewModel player, IArtNetProjectData data)
        {
            _player = player.TorveRiaPlayer;
            _data = data;
        }

        public override string CommandName { get; set; } = "Delete player";

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            // The position is recorded on every execute, so a redo after other edits uses the
            // current position.
            _index = _data.TorveRiaPlayerCollection.ToList().IndexOf(_player);
            // Built on each execute from the player's non-null converters, so a redo unlinks
            // whatever fixtures are on those ports at that moment.
            _fixtures = new PortFixtures(_player.ArtNodeOutList.Where(c => c != null).SelectMany(c => c.PortList));
            _fixtures.Unlink();
            _data.Remove(_player);
        }

        protected override void UnExecuteOverride(object parameter)
        {
            // Only the concrete ArtNetProjectData offers Insert, so the player returns to its old
            // place there. With any other implementation it is appended at the end.
            if (_data is ArtNetProjectData data) data.Insert(_index, _player);
            else _data.Add(_player);
            _fixtures.Restore();
        }
    }

    /// <summary>Changes a player's address, login and built-in converter switch.</summary>
    public sealed class UpdateTorveRiaPlayerSettingsCommand : GlobalUndoRelayCommand
    {
        /// <summary>
        /// A null field means "leave unchanged" when the spec is applied.
        /// </summary>
        public sealed class Spec
        {
            public string Header { get; set; }
            public IPAddress IpAddress { get; set; }
            public int? IpPort { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public bool? Https { get; set; }
            public int? HttpPort { get; set; }
            public int? HttpsPort { get; set; }
            public bool? UseInternalConverter { get; set; }
        }

        private readonly IBaseTorveRiaPlayer _player;
        private readonly Spec _new;
        private readonly Spec _old;

        public UpdateTorveRiaPlayerSettingsCommand(IBaseTorveRiaPlayer player, Spec spec)
        {
            _player = player;
            _new = spec;
            // The old values are taken when the command is built, not when it runs. Build the
            // command before changing the player, or undo restores the changed values.
            _old = new Spec
            {
                Header = player.Header,
                IpAddress = player.IpEndPoint?.Address,
                IpPort = player.IpEndPoint?.Port,
                Username = player.Username,
                Password = player.Password,
                Https = player.HTTPS,
                HttpPort = player.HTTPPORT,
                HttpsPort = player.HTTPSPORT,
                UseInternalConverter = player.UseInternalConverter,
            };
        }

        public override string CommandName { get; set; } = "Player settings";

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter) => Apply(_new);

        protected override void UnExecuteOverride(object parameter) => Apply(_old);

        private void Apply(Spec s)
        {
            if (s.Header != null) _player.Header = s.Header;
            // The endpoint is rebuilt when either part is given, and the missing part comes from
            // the current endpoint. For example, if only IpPort 8080 is given, the address is kept
            // and the port becomes 8080. With no current endpoint the fallbacks are loopback and
            // port 0.
            if (s.IpAddress != null || s.IpPort != null)
                _player.IpEndPoint = new IPEndPoint(s.IpAddress ?? _player.IpEndPoint?.Address ?? IPAddress.Loopback, s.IpPort ?? _player.IpEndPoint?.Port ?? 0);
            if (s.Username != null) _player.Username = s.Username;
            if (s.Password != null) _player.Password = s.Password;
            if (s.Https is bool https) _player.HTTPS = https;
            if (s.HttpPort is int hp) _player.HTTPPORT = hp;
            if (s.HttpsPort is int hsp) _player.HTTPSPORT = hsp;
            if (s.UseInternalConverter is bool uic) _player.UseInternalConverter = uic;
        }
    }

    /// <summary>Adds a converter to a player's outputs.</summary>
    public sealed class AddArtNetControllerCommand : GlobalUndoRelayCommand
    {
        private readonly TorveRiaPlayerViewModel _player;
        private readonly BaseArtNetConverterViewModel _converter;

        public AddArtNetControllerCommand(TorveRiaPlayerViewModel player, BaseArtNetConverterViewModel converter)
        {
            _player = player;
            _converter = converter;
        }

        public override string CommandName { get; set; } = "Add converter";

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            // The view model is pointed at its player before the converter joins the list.
            _converter.TorveRiaPlayerViewModel = _player;
            _player.TorveRiaPlayer.AddItem(_converter.ArtNodeOut);
        }

        protected override void UnExecuteOverride(object parameter) => _player.TorveRiaPlayer.Remove(_converter.ArtNodeOut);
    }

    /// <summary>Adds a converter at the project's root (not under a player).</summary>
    public sealed class AddStandaloneConverterCommand : GlobalUndoRelayCommand
    {
        private readonly IArtNetConverter _converter;
        private readonly IArtNetProjectData _data;

        public AddStandaloneConverterCommand(BaseArtNetConverterViewModel converter, IArtNetProjectData data)
        {
            _converter = converter.ArtNodeOut;
            _data = data;
        }

        public override string CommandName { get; set; } = "Add converter";

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter) => _data.AddStandaloneConverter(_converter);

        protected override void UnExecuteOverride(object parameter) => _data.RemoveStandaloneConverter(_converter);
    }

    /// <summary>Deletes a converter (standalone or a player's); the fixtures on its ports become unlinked.</summary>
    public sealed class DeleteConverterCommand : GlobalUndoRelayCommand
    {
        private readonly IArtNetConverter _converter;
        private readonly IBaseTorveRiaPlayer _owner;
        private readonly IArtNetProjectData _data;
        private PortFixtures _fixtures;
        private int _index;

        public DeleteConverterCommand(BaseArtNetConverterViewModel converter, IArtNetProjectData data)
        {
            _converter = converter.ArtNodeOut;
            _owner = converter.TorveRiaPlayerViewModel?.TorveRiaPlayer;
            _data = data;
        }

        public override string CommandName { get; set; } = "Delete converter";

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            // Taken on each execute, before any unlinking or removal, so that the fixtures on the
            // ports are still recorded.
            _fixtures = new PortFixtures(_converter.PortList);
            _fixtures.Unlink();
            // A converter with an owning player is removed from that player's list; one without is
            // removed from the root.
            if (_owner != null)
            {
                // The position is noted before removal, so undo can put the converter back in the
                // same place.
                _index = _owner.ArtNodeOutList.IndexOf(_converter);
                _owner.Remove(_converter);
            }
            else
            {
                _index = _data.IndexOfStandaloneConverter(_converter);
                _data.RemoveStandaloneConverter(_converter);
            }
        }

        protected override void UnExecuteOverride(object parameter)
        {
            // The player's list is clamped here; the root path relies on InsertStandaloneConverter
            // doing its own clamping.
            if (_owner != null) _owner.ArtNodeOutList.Insert(Math.Clamp(_index, 0, _owner.ArtNodeOutList.Count), _converter);
            else _data.InsertStandaloneConverter(_index, _converter);
            _fixtures.Restore();
        }
    }

    /// <summary>Moves a converter between the root and players (or within one), keeping its ports' fixtures.</summary>
    public sealed class MoveConverterCommand : GlobalUndoRelayCommand
    {
        private readonly IArtNetConverter _converter;
        private readonly BaseArtNetConverterViewModel _vm;
        private readonly TorveRiaPlayerViewModel _source;
        private readonly int _sourceIndex;
        private readonly TorveRiaPlayerViewModel _target;
        private readonly int _targetIndex;
        private readonly IArtNetProjectData _data;

        public MoveConverterCommand(IArtNetConverter converter, BaseArtNetConverterViewModel vm, TorveRiaPlayerViewModel source, int sourceIndex,
            TorveRiaPlayerViewModel target, int targetIndex, IArtNetProjectData data)
        {
            _converter = converter;
            _vm = vm;
            _source = source;
            _sourceIndex = sourceIndex;
            _target = target;
            _targetIndex = targetIndex;
            _data = data;
        }

        public override string CommandName { get; set; } = "Move converter";

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter) => Move(_source, _target, _targetIndex);

        protected override void UnExecuteOverride(object parameter) => Move(_target, _source, _sourceIndex);

        /// <summary>
        /// Removes the converter from its source, then inserts it at the target. For the root, the
        /// index counts the device tree's root rows, so the player count is subtracted. For
        /// example, with 2 players, root row 3 becomes standalone index 1. Undo calls this with
        /// source and target swapped.
        /// </summary>
        private void Move(TorveRiaPlayerViewModel from, TorveRiaPlayerViewModel to, int index)
        {
            if (from != null) from.TorveRiaPlayer.Remove(_converter);
            else _data.RemoveStandaloneConverter(_converter);
            // The root list of the device tree shows the players before the standalone converters.
            if (to != null) to.TorveRiaPlayer.ArtNodeOutList.Insert(Math.Clamp(index, 0, to.TorveRiaPlayer.ArtNodeOutList.Count), _converter);
            else _data.InsertStandaloneConverter(index - _data.TorveRiaPlayerCollection.Count(), _converter);
            // The view model follows the converter to its new owner, which is null when it moves
            // to the root.
            _vm.TorveRiaPlayerViewModel = to;
        }
    }
}
