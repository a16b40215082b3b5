/*
 * Wraps an edit of one Art-Net converter's settings as an undoable command. The constructor
 * captures the converter's current values with Snapshot into _old, Execute applies the requested
 * _new values, and UnExecute applies _old. Apply writes only the fields that are set and that
 * differ from the output node's present value. The writes go through the view model's setters,
 * apart from a physical address that matches no known network device, which is written to the node
 * itself. Once the command is disposed, CanExecute reports false, and execute and undo both call
 * ThrowIfDisposed before doing anything.
 */
using TorveRia.Common;
using TorveRia.Common.Enums;
using NorraNia;
using NorraNia.ArtNet;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace TorveRia.Mcp.Commands
{
	/// <summary>
	/// Editable subset of a converter's state. Null = leave untouched; a non-null value is applied.
	/// </summary>
	public sealed class ConverterSettings
	{
		public string Name { get; set; }

		public IPAddress Ip { get; set; }

		public int? Port { get; set; }

		public ArtNetInSendReceiveType? SendMode { get; set; }

		public EthernetProtocol? Protocol { get; set; }

		public int? StartUniverse { get; set; }

		public int? UniversesPerPort { get; set; }

		public bool? Visible { get; set; }

		public bool? SendEmptyPorts { get; set; }

		public bool? UseCustomNic { get; set; }

		public PhysicalAddress Nic { get; set; }

		/// <summary>
		/// True when every property is null; applying such an instance changes nothing.
		/// </summary>
		public bool IsEmpty =>
			Name == null && Ip == null && Port == null && SendMode == null && Protocol == null &&
			StartUniverse == null && UniversesPerPort == null && Visible == null && SendEmptyPorts == null &&
			UseCustomNic == null && Nic == null;
	}

	public sealed class ConverterSettingsCommand : GlobalUndoRelayCommand
	{
		private readonly ArtNetControllerViewModel _vm;
		private readonly ConverterSettings _old;
		private readonly ConverterSettings _new;
		private bool _disposed;

		public override string CommandName { get; set; } = "mcp: converter settings";

		public ConverterSettingsCommand(ArtNetControllerViewModel vm, ConverterSettings settings)
		{
			_vm = vm ?? throw new ArgumentNullException(nameof(vm));
			_new = settings ?? throw new ArgumentNullException(nameof(settings));
			// The snapshot is taken here, at construction, so undo restores the values from when
			// the command was built rather than from when it was first executed.
			_old = Snapshot(vm);
		}

		/// <summary>Current values of the undoable fields of a converter.</summary>
		public static ConverterSettings Snapshot(ArtNetControllerViewModel vm)
		{
			var artNode = vm.ArtNodeOut;
			// Every field is filled, so an undo through Apply restores all of them. The exception
			// is Nic, which is recorded only while a custom interface is in use and is otherwise
			// null.
			return new ConverterSettings
			{
				Name = vm.Header,
				Ip = artNode.IPUnicast,
				Port = artNode.Port,
				SendMode = artNode.BroadcastMode,
				Protocol = artNode.EthernetProtocol,
				StartUniverse = artNode.StartUniverse,
				UniversesPerPort = artNode.UniverseCount,
				Visible = artNode.Visible,
				SendEmptyPorts = artNode.SendEmptyPorts,
				UseCustomNic = artNode.UseCustomNetworkInterface,
				Nic = artNode.UseCustomNetworkInterface ? artNode.PhysicalAddress : null
			};
		}

		public override bool CanExecute(object parameter) => !_disposed;

		protected override void ExecuteOverride(object parameter)
		{
			ThrowIfDisposed();
			Apply(_new);
		}

		protected override void UnExecuteOverride(object parameter)
		{
			ThrowIfDisposed();
			Apply(_old);
		}

		private void Apply(ConverterSettings s)
		{
			var artNode = _vm.ArtNodeOut;
			// Each field is compared with the node's current value first, so values that already
			// match are never written again.
			if (s.Name != null && s.Name != _vm.Header)
				_vm.Header = s.Name;
			if (s.Protocol is EthernetProtocol protocol && protocol != artNode.EthernetProtocol)
				_vm.EthernetProtocol = protocol;
			if (s.SendMode is ArtNetInSendReceiveType mode && mode != artNode.BroadcastMode)
				_vm.BroadcastMode = mode == ArtNetInSendReceiveType.Broadcast;
			if (s.Ip != null && !Equals(s.Ip, artNode.IPUnicast))
				_vm.IpUnicast = s.Ip;
			if (s.Port is int port && port != artNode.Port)
				_vm.Port = port;
			if (s.UniversesPerPort is int universes && universes != artNode.UniverseCount)
				_vm.UniverseCount = universes;
			if (s.StartUniverse is int start && start != artNode.StartUniverse)
				_vm.StartUniverse = start;
			if (s.Visible is bool visible && visible != artNode.Visible)
				_vm.Visible = visible;
			if (s.SendEmptyPorts is bool send && send != artNode.SendEmptyPorts)
				_vm.SendEmptyPorts = send;
			// When UseCustomNic is null, Nic is ignored even if it is set.
			if (s.UseCustomNic is bool custom)
			{
				if (custom)
				{
					if (s.Nic != null)
					{
						// Prefer a known network device with a matching physical address; otherwise
						// pin the physical address on the converter directly.
						var nic = LSEngine.Instance.ArtNetEngine.NetworkDevicesList
							.OfType<NetworkDevice>()
							.FirstOrDefault(d => d.PhysicalAddress?.ToString() == s.Nic.ToString());
						if (nic != null)
						{
							_vm.UseCustomNetworkInterface = true;
							_vm.SelectedNetworkDevice = nic;
						}
						else
						{
							// Custom mode is switched off while the address is written to the node
							// and switched back on afterwards, so it ends enabled with the pinned
							// address.
							_vm.UseCustomNetworkInterface = false;
							artNode.PhysicalAddress = s.Nic;
							_vm.UseCustomNetworkInterface = true;
						}
					}
					else
					{
						// With no address given, custom mode is only enabled, and whatever device
						// or address is already selected stays in place.
						_vm.UseCustomNetworkInterface = true;
					}
				}
				else
				{
					_vm.UseCustomNetworkInterface = false;
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			// After this flag is set, CanExecute returns false for the rest of the command's life.
			_disposed = true;
			base.Dispose(disposing);
		}
	}
}
