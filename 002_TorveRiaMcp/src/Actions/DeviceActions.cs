/*
 * Exposes device tools over the current lighting project: it lists players, Art-Net converters,
 * USB-DMX devices and network adapters, and creates, updates, deletes and moves converters and
 * changes converter port settings. Every public method runs its body through the dispatcher's
 * InvokeMapping, finds the project through PatchLookup and returns an anonymous object for the
 * caller to serialize. Changes go through GlobalCommands.CommandsManager, and multi-step changes
 * sit inside BeginBatch, ending with EndBatch on success or CancelBatch if any step throws. Most
 * input checks throw McpToolException before any command runs. Parse helpers turn loose text into
 * enums, and the matching Name helpers turn enums back into the same lowercase words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Commands;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia;
using NorraNia.ArtNet;
using NorraNia.Commands;
using NorraNia.Devices.ArtNet;
using NorraNia.Devices.DMX_USB;
using NorraNia.Factories;
using NorraNia.IO;
using TorveRiaWPFControls;
using LightStreamWPFControls.Commands;
using TorveRiaWPFControls.ViewModel;
using TorveRiaWPFControls.ViewModel.ArtNet;
using Prism.Ioc;

namespace TorveRia.Mcp.Actions;

public sealed class DeviceActions : IDeviceActions
{
    /// <summary>
    /// Runs each tool body; every public method wraps its work in InvokeMapping on this dispatcher.
    /// </summary>
    private readonly IMcpDispatcher _dispatcher;
    /// <summary>
    /// Source of the currently loaded project, passed to PatchLookup.Project at the start of each
    /// operation.
    /// </summary>
    private readonly ICurrentLsProjectService _projectSvc;
    /// <summary>
    /// Builds the add, delete, move and drag-drop commands that the command manager executes.
    /// </summary>
    private readonly ICommandFactory _commandFactory;

    /// <summary>
    /// Assigned as the ESTA manufacturer code in CreateConverter, but only when the model is not
    /// Custom; custom converters keep whatever code the factory gave them.
    /// </summary>
    private const int DeviceVisualsEsta = 6155;

    public DeviceActions(IMcpDispatcher dispatcher, ICurrentLsProjectService projectSvc, ICommandFactory commandFactory)
    {
        _dispatcher = dispatcher;
        _projectSvc = projectSvc;
        _commandFactory = commandFactory;
    }

    /// <summary>
    /// Builds a read-only snapshot. A player's position in the collection becomes its legacy index,
    /// and each of its converters gets that index so legacy port ids can be computed. Standalone
    /// converters get -1. USB-DMX ids come from the device's position among the DmxFtdi devices in
    /// GetDevices, so they follow the order the service returns.
    /// </summary>
    public object List() => _dispatcher.InvokeMapping(() =>
    {
        var project = PatchLookup.Project(_projectSvc);

        var players = project.ArtNetProjectData.TorveRiaPlayerCollection
            .Select((player, di) => new
            {
                id = PatchLookup.PlayerId(player),
                index = DeviceIdScheme.LegacyPlayer(di),
                name = player.Header ?? string.Empty,
                model = PlayerModelName(player.PlayerVersion),
                ip = player.IpEndPoint?.Address?.ToString(),
                useInternalConverter = player.UseInternalConverter,
                converters = player.ArtNodeOutList
                    .Where(c => c != null)
                    .Select(c => DescribeConverter(c, player, di))
                    .ToList()
            })
            .ToList();

        var standalone = project.ArtNetProjectData.StandaloneConverters
            .Where(c => c != null)
            .Select(c => DescribeConverter(c, null, -1))
            .ToList();

        var usbDmx = LSEngine.Instance.DmxUsbService.GetDevices().OfType<DmxFtdi>()
            .Select((dev, di) => new
            {
                id = $"usbdmx:{di}",
                name = dev.Header ?? $"USB-DMX {di}",
                ports = dev.Ports.Select((p, pi) => new
                {
                    id = DeviceIdScheme.UsbDmxPort(di, pi),
                    number = pi + 1,
                    name = p.ShortName ?? string.Empty,
                    startUniverse = p.StartUniverse1,
                    fixtureCount = p.FixturesList?.Count ?? 0
                }).ToList()
            })
            .ToList();

        // Counts fixtures in the patch view model's unlinked list; a null list counts as 0.
        int unassignedFixtures = PatchLookup.PatchVm.UnlinkFixtures?.Count ?? 0;

        return new
        {
            players,
            standaloneConverters = standalone,
            usbDmxDevices = usbDmx,
            unassignedFixtureCount = unassignedFixtures,
            note = "player_id = 'player:<uid>', converter_id = 'conv:<uid>', port_id = 'conv:<uid>:<n>' (n is 1-based). Legacy 'artnet:i' / 'artnet:i:p' ids are still accepted."
        };
    });

    /// <summary>
    /// Flattens one converter and its ports into an anonymous object. owner is null and ownerIndex
    /// is -1 for standalone converters; then playerId and each port's legacy portId are null.
    /// </summary>
    private static object DescribeConverter(IArtNetConverter c, IBaseTorveRiaPlayer? owner, int ownerIndex)
    {
        bool internalConverter = c is ArtNetConverterInternal;

        // first-global-port offset of this converter within its player (legacy arithmetic only)
        var ports = new List<object>();
        // Sums the port counts of the converters that come before c in its owner's list. Example:
        // the owner holds A (4 ports), B (2 ports), then c, so firstGlobalPort is 6 and c's second
        // port (pi 1) gets legacy port index 7.
        int firstGlobalPort = 0;
        if (owner != null)
        {
            foreach (var other in owner.ArtNodeOutList)
            {
                // Stops at c itself by reference. A null entry before c adds 0 ports.
                if (ReferenceEquals(other, c)) break;
                firstGlobalPort += other?.PortList?.Count ?? 0;
            }
        }

        // A null PortList gives an empty ports array and a portCount of 0.
        if (c.PortList is not null)
        {
            for (int pi = 0; pi < c.PortList.Count; pi++)
            {
                var port = c.PortList[pi];
                ports.Add(new
                {
                    id = DeviceIdScheme.ConverterPort(c.Uid, pi + 1),
                    portId = owner != null ? DeviceIdScheme.LegacyPlayerPort(ownerIndex, firstGlobalPort + pi) : null,
                    number = pi + 1,
                    name = port.ShortName ?? string.Empty,
                    mode = PortModeName(port.PortMode),
                    startUniverse = port.StartUniverse1,
                    lastUniverse = port.LastUniverse1,
                    universeOverride = (port as ArtNetPhysicalPort)?.UniverseOverride,
                    fixtureCount = port.FixturesList?.Count ?? 0,
                    lastAddress = port.LastAddress.Address,
                    lastUniverse0 = port.LastAddress.Universe
                });
            }
        }

        return new
        {
            id = PatchLookup.ConverterId(c),
            name = PatchLookup.NameOf(c),
            playerId = owner != null ? PatchLookup.PlayerId(owner) : null,
            inSegment = internalConverter,
            model = ModelName(c.ConverterModel),
            portCount = c.PortList?.Count ?? 0,
            universeCount = c.UniverseCount,
            startUniverse = c.StartUniverse,
            protocol = ProtocolName(c.EthernetProtocol),
            sendMode = SendModeName(c.BroadcastMode),
            ip = c.IPUnicast?.ToString(),
            udpPort = c.Port,
            mac = c.Mac,
            nic = c.UseCustomNetworkInterface ? c.PhysicalAddress?.ToString() : "project",
            visible = c.Visible,
            sendEmptyPorts = c.SendEmptyPorts,
            subnetWarning = string.IsNullOrEmpty(c.SubnetWarning) ? null : c.SubnetWarning,
            ports
        };
    }

    /// <summary>
    /// Model, port count, name and destination are all set before the add command runs, so the new
    /// converter enters the project fully configured in one batch.
    /// </summary>
    public object CreateConverter(string? playerId, ConverterSpec? spec)
    {
        return _dispatcher.InvokeMapping(() =>
        {
            // A null spec means a custom converter with one port and the default name.
            spec ??= new ConverterSpec();

            var project = PatchLookup.Project(_projectSvc);

            // resolve the model and the port count BEFORE creating anything: the factory
            // sizes the PortList at creation
            var model = ParseModel(spec.Model) ?? TorveRiaConverterModel.Custom;
            // Fixed models take their own port count. Custom clamps the request to 1..256 and
            // defaults to 1: port_count 300 becomes 256, and 0 becomes 1.
            int portCount = NorraNia.Devices.ArtNet.ConverterModelDetection.HasFixedPortCount(model)
                ? NorraNia.Devices.ArtNet.ConverterModelDetection.PortCountOf(model)
                : Math.Clamp(spec.PortCount ?? 1, 1, 256);

            // An explicit count that conflicts with a fixed model is rejected instead of being
            // ignored; a count equal to the model's own count is accepted.
            if (spec.PortCount is int requested
                && NorraNia.Devices.ArtNet.ConverterModelDetection.HasFixedPortCount(model)
                && requested != portCount)
            {
                throw new McpToolException($"model '{spec.Model}' has a fixed port count of {portCount}; omit port_count or use model 'custom'.");
            }

            var patchVm = PatchLookup.PatchVm;
            // Both factories are resolved from the Prism container at call time, not injected.
            var artNetFactory = Prism.Ioc.ContainerLocator.Container.Resolve<IArtNetFactory>();
            var vmFactory = Prism.Ioc.ContainerLocator.Container.Resolve<IControllerViewModelFactory>();

            var converter = artNetFactory.CreateArtNetConverter(portCount);
            converter.ConverterModel = model;

            if (model != TorveRiaConverterModel.Custom)
                converter.EstaManufacturerCode = DeviceVisualsEsta;

            IBaseTorveRiaPlayer? player = null;
            TorveRiaPlayerViewModel? playerVm = null;
            // A null, blank or "root" playerId creates a standalone converter; otherwise the
            // player and its view model are looked up by id.
            if (!string.IsNullOrWhiteSpace(playerId) && !playerId.Equals("root", StringComparison.OrdinalIgnoreCase))
            {
                player = PatchLookup.RequirePlayer(project, playerId);
                playerVm = PatchLookup.RequirePlayerVm(player);
            }

            // Names that must not clash: the items already inside the player, or, at root level,
            // the converter view models that belong to no player.
            var existing = playerVm != null
                ? playerVm.Items.OfType<INamedObject>().ToList()
                : patchVm.Items.OfType<BaseArtNetConverterViewModel>()
                    .Where(c => c.TorveRiaPlayerViewModel == null)
                    .Cast<INamedObject>()
                    .ToList();

            // Uses the trimmed spec name if it is not empty, otherwise the factory's header or
            // "Converter", then makes it unique among those siblings. Because the name is set
            // here, ToSettings is told not to add it again.
            converter.Header = HeaderHelper.GetUniqueName(existing, spec.Name?.Trim() is { Length: > 0 } n ? n : (converter.Header ?? "Converter"));

            // free unicast destination + the first free block of universes
            var (ip, startUniverse) = patchVm.GetIpAddressAndStartUniverseStandalone();
            converter.IPUnicast = ip;
            // Takes the larger of the patch view model's suggested start universe and
            // PatchLookup's next free one.
            converter.StartUniverse = Math.Max(startUniverse, PatchLookup.NextFreeStartUniverse(project));

            // The view model is built before any command runs, so the add command receives a ready
            // controller.
            var controllerVm = vmFactory.CreateArtNetControllerViewModel(playerVm, converter);
            controllerVm.IsOpen = true;

            var converterSettings = ToSettings(spec, nameAlreadyApplied: true);

            var manager = GlobalCommands.CommandsManager;
            manager.BeginBatch("mcp: create converter");
            bool success = false;
            try
            {
                // Converters inside a player are added with AddArtNetControllerCommand; root-level
                // ones use the factory's standalone add command.
                if (playerVm != null)
                    manager.Execute(new AddArtNetControllerCommand(playerVm, controllerVm));
                else
                    manager.Execute(_commandFactory.CreateAddStandaloneConverter(controllerVm));

                // Spec settings run as a second command in the same batch, and only when the spec
                // set at least one field.
                if (!converterSettings.IsEmpty)
                    manager.Execute(new ConverterSettingsCommand(controllerVm, converterSettings));

                success = true;
            }
            finally
            {
                // EndBatch only when every step returned; an exception leaves success false, and
                // the batch is cancelled before the exception propagates.
                if (success) manager.EndBatch(); else manager.CancelBatch();
            }

            // The owner's index is recomputed from its position in the player collection, so the
            // legacy port ids in the reply match those from List.
            var ownerOfConverter = player != null ? project.ArtNetProjectData.TorveRiaPlayerCollection.ToList().IndexOf(player) : -1;
            return new { created = true, converter = DescribeConverter(converter, player, ownerOfConverter) };
        });
    }

    public object UpdateConverter(string converterId, ConverterSpec spec)
    {
        return _dispatcher.InvokeMapping(() =>
        {
            if (spec == null) throw new McpToolException("spec is required");

            var project = PatchLookup.Project(_projectSvc);
            var converter = PatchLookup.RequireConverter(project, converterId);

            // Built-in converters are refused here; their ports are changed through UpdatePort.
            if (converter is ArtNetConverterInternal)
                throw new McpToolException("This is a player's built-in converter: its ports are set by the player model (mapping_update_player_settings) and device_update_port.");

            var vm = PatchLookup.RequireConverterVm(converter);
            var modelChange = ParseModel(spec.Model);
            var converterSettings = ToSettings(spec, nameAlreadyApplied: false);

            // A port_count of 0 or below counts as not given, not as an error.
            bool portCountChange = spec.PortCount is > 0;
            // The check uses the model that will be in place afterwards. Example: a converter6
            // with model "custom" and port_count 12 passes, while port_count alone on a converter6
            // is rejected.
            if (portCountChange && (modelChange ?? converter.ConverterModel) != TorveRiaConverterModel.Custom)
                throw new McpToolException("port_count can be changed on the 'custom' model only; fixed models set it themselves.");
            if (portCountChange && spec.PortCount is int pc && (pc < 1 || pc > 256))
                throw new McpToolException("port_count must be 1..256");
            // Refuses a spec that would change nothing, so a batch is never opened for an empty
            // update.
            if (modelChange == null && converterSettings.IsEmpty && !portCountChange)
                throw new McpToolException("spec has no fields to apply");

            var manager = GlobalCommands.CommandsManager;
            manager.BeginBatch("mcp: update converter");
            bool success = false;
            try
            {
                // The model is assigned straight onto the view model inside the batch, not through
                // manager.Execute, and only when it actually differs.
                if (modelChange is { } m && m != converter.ConverterModel)
                    vm.Model = m;

                // Resizes only when the requested count differs from the current one; the callback
                // passed to the command does nothing.
                if (portCountChange && spec.PortCount != (converter.PortList?.Count ?? 0))
                {
                    manager.Execute(new ChangeDeviceModelCommand(
                        _ => { }, new[] { vm }, spec.PortCount!.Value, _commandFactory));
                }

                if (!converterSettings.IsEmpty)
                    manager.Execute(new ConverterSettingsCommand(vm, converterSettings));

                success = true;
            }
            finally
            {
                if (success) manager.EndBatch(); else manager.CancelBatch();
            }

            // The owner is looked up after the batch, so the reply reflects the converter's state
            // after the update.
            var owner = PatchLookup.OwnerOf(project, converter);
            var ownerIndex = owner != null ? project.ArtNetProjectData.TorveRiaPlayerCollection.ToList().IndexOf(owner) : -1;
            return new { updated = true, converter = DescribeConverter(converter, owner, ownerIndex) };
        });
    }

    public object DeleteConverter(string converterId)
    {
        return _dispatcher.InvokeMapping(() =>
        {
            var project = PatchLookup.Project(_projectSvc);
            var converter = PatchLookup.RequireConverter(project, converterId);

            if (converter is ArtNetConverterInternal)
                throw new McpToolException("A player's built-in converter cannot be deleted; delete the player or turn use_internal_converter off.");

            var vm = PatchLookup.RequireAnyConverterVm(converter);
            // Fixtures on the converter's ports are counted before the delete command runs and are
            // returned as unassignedFixtures.
            int unassigned = converter.PortList?.Sum(p => p.FixturesList?.Count ?? 0) ?? 0;

            // The delete command is chosen by whether the view model belongs to a player; it runs
            // as a single command without a batch.
            var command = vm.TorveRiaPlayerViewModel != null
                ? _commandFactory.CreateDeleteArtNetController(vm)
                : _commandFactory.CreateDeleteStandaloneConverter(vm);

            GlobalCommands.CommandsManager.Execute(command);

            return new { deleted = true, converterId, unassignedFixtures = unassigned };
        });
    }

    public object MoveConverter(string converterId, string target, int? index)
    {
        return _dispatcher.InvokeMapping(() =>
        {
            if (string.IsNullOrWhiteSpace(target))
                throw new McpToolException("target is required ('root' or a player_id)");

            var project = PatchLookup.Project(_projectSvc);
            var converter = PatchLookup.RequireConverter(project, converterId);

            if (converter is ArtNetConverterInternal)
                throw new McpToolException("A player's built-in converter cannot be moved.");

            var patchVm = PatchLookup.PatchVm;
            var vm = PatchLookup.RequireAnyConverterVm(converter);
            TorveRiaPlayerViewModel? targetPlayer = null;
            if (!target.Equals("root", StringComparison.OrdinalIgnoreCase))
            {
                targetPlayer = PatchLookup.RequirePlayerVm(PatchLookup.RequirePlayer(project, target));
            }

            var sourcePlayer = vm.TorveRiaPlayerViewModel;
            // The source index is the view model's position in its current container, either its
            // player or the patch root.
            int sourceIndex = sourcePlayer != null ? sourcePlayer.Items.IndexOf(vm) : patchVm.Items.IndexOf(vm);
            int targetCount = targetPlayer != null ? targetPlayer.Items.Count : patchVm.Items.Count;
            // A missing index appends at the end; any other index is clamped to 0..count.
            int targetIndex = Math.Clamp(index ?? targetCount, 0, targetCount);
            // In a same-container move to a later slot, removing the item first shifts later items
            // down by one. Example: [A,B,C], moving A to index 3 gives 2, the last slot. Moving B
            // to index 2 gives 1, its own slot, which is reported as no move.
            if (ReferenceEquals(sourcePlayer, targetPlayer) && sourceIndex >= 0 && sourceIndex < targetIndex)
                targetIndex--;

            if (ReferenceEquals(sourcePlayer, targetPlayer) && sourceIndex == targetIndex)
                return new { moved = false, reason = "already there" };

            var move = _commandFactory.CreateMoveConverter(converter, vm, sourcePlayer, sourceIndex, targetPlayer, targetIndex);
            GlobalCommands.CommandsManager.Execute(move);

            // The cast gives both return paths of the lambda the same type, object.
            return (object)new { moved = true, converterId, playerId = targetPlayer != null ? PatchLookup.PlayerId(targetPlayer.TorveRiaPlayer) : null, index = targetIndex };
        });
    }

    public object UpdatePort(string portId, PortSpec spec)
    {
        return _dispatcher.InvokeMapping(() =>
        {
            if (spec == null) throw new McpToolException("spec is required");

            var project = PatchLookup.Project(_projectSvc);
            var port = PatchLookup.RequirePort(project, portId);

            // Only Art-Net physical ports on a converter have mode and universe-override settings.
            if (port is not ArtNetPhysicalPort artPort || port.Device is not IArtNetConverter)
                throw new McpToolException("Only Art-Net converter ports have mode and universe override.");

            PhysicalPortMode? mode = spec.Mode != null ? ParsePortMode(spec.Mode) : null;
            bool clearOverride = spec.ClearUniverseOverride == true;
            if (spec.UniverseOverride is int u && (u < 0 || u >= 32768))
                throw new McpToolException("universe_override must be 0..32767");
            if (mode == null && spec.UniverseOverride == null && !clearOverride)
                throw new McpToolException("spec has no fields to apply");
            // Setting an override is limited to built-in converter ports; clearing one is not
            // checked here.
            if (spec.UniverseOverride != null && port.Device is not ArtNetConverterInternal)
                throw new McpToolException("universe_override exists only on a player's built-in converter ports; use device_update_converter start_universe for others.");
            var converter = (IArtNetConverter)port.Device;
            var converterVm = PatchLookup.RequireAnyConverterVm(converter);
            var portVm = PatchLookup.RequirePortVm(port);

            var manager = GlobalCommands.CommandsManager;
            manager.BeginBatch("mcp: port settings");
            bool success = false;
            int fixturesMoved = 0;
            try
            {
                // switching a port to RS unlinks its fixtures first
                if (mode == PhysicalPortMode.Rs485 &&
                    portVm.Fixtures?.Count > 0)
                {
                    var items = portVm.Fixtures.ToList();
                    manager.Execute(_commandFactory.CreateDragDropFixturesToPort(
                        items, PatchLookup.PatchVm.UnlinkFixtures?.Count ?? 0, null));
                    fixturesMoved = items.Count;
                }

                // a command without effect is not executed
                var settingsCommand = new PortSettingsCommand(converterVm, portVm, mode, spec.UniverseOverride, clearOverride);

                // The command is built first and executed only if HasEffect2 reports a change, so
                // a spec that matches the current state adds nothing to the batch.
                if (settingsCommand.HasEffect2)
                    manager.Execute(settingsCommand);

                success = true;
            }
            finally
            {
                if (success) manager.EndBatch(); else manager.CancelBatch();
            }

            // Values are read back from the port after the batch, so they show the state that was
            // actually applied.
            return new
            {
                portId = PatchLookup.PortId(port),
                mode = PortModeName(artPort.PortMode),
                startUniverse = artPort.StartUniverse1,
                universeOverride = artPort.UniverseOverride,
                fixturesMoved
            };
        });
    }

    public object ListNetworkAdapters()
    {
        return _dispatcher.InvokeMapping(() =>
        {
            var engine = LSEngine.Instance.ArtNetEngine;
            var defaultMac = engine.DefaultPhysicalAddress?.ToString();

            // isLinkUp is null for adapters that are not NetworkDevice. The project default is
            // matched by comparing MAC strings.
            var adapters = engine.NetworkDevicesList.Select(d => new
            {
                name = d.Name,
                ip = d.IPAddr?.ToString(),
                mac = d.PhysicalAddress?.ToString(),
                description = d.Info,
                isLinkUp = (d as NetworkDevice)?.IsLinkUp,
                isProjectDefault = d.PhysicalAddress?.ToString() == defaultMac
            }).ToList();

            return new
            {
                adapters,
                projectDefaultMac = defaultMac,
                useOsDefaultRouting = engine.SendViaOsRouting,
                note = "Use 'nic' = mac in device_update_converter to pin a converter to a card; 'project' returns it to the project default. The project default card is a program setting (settings tools)."
            };
        });
    }

    /// <summary>
    /// Builds a sparse settings object: each field is set only when the spec gives it and it passes
    /// its range check, so IsEmpty shows whether there is anything to apply. Visible and
    /// SendEmptyPorts are copied as they are.
    /// </summary>
    private static ConverterSettings ToSettings(ConverterSpec spec, bool nameAlreadyApplied)
    {
        var settings = new ConverterSettings();

        if (!nameAlreadyApplied && !string.IsNullOrWhiteSpace(spec.Name))
            settings.Name = spec.Name!.Trim();

        if (spec.Ip != null)
        {
            if (!IPAddress.TryParse(spec.Ip.Trim(), out var ip))
                throw new McpToolException($"ip '{spec.Ip}' is not a valid IPv4 address");
            settings.Ip = ip;
        }

        if (spec.UdpPort is int udp)
        {
            if (udp < 1 || udp > 65535)
                throw new McpToolException("udp_port must be 1..65535");
            settings.Port = udp;
        }

        if (spec.SendMode != null)
            settings.SendMode = ParseSendMode(spec.SendMode);

        if (spec.Protocol != null)
            settings.Protocol = ParseProtocol(spec.Protocol);

        if (spec.StartUniverse is int start)
        {
            if (start < 0 || start >= 32768)
                throw new McpToolException("start_universe must be 0..32767");
            settings.StartUniverse = start;
        }

        if (spec.UniversesPerPort is int upp)
        {
            if (upp < 1 || upp > 4)
                throw new McpToolException("universes_per_port must be 1..4");
            settings.UniversesPerPort = upp;
        }

        settings.Visible = spec.Visible;
        settings.SendEmptyPorts = spec.SendEmptyPorts;

        if (spec.Nic != null)
        {
            var raw = spec.Nic.Trim();
            // "project" or a value that is empty after trimming returns the converter to the
            // project's default card; any other text must parse as a MAC.
            if (raw.Equals("project", StringComparison.OrdinalIgnoreCase) || raw.Length == 0)
            {
                settings.UseCustomNic = false;
            }
            else
            {
                settings.UseCustomNic = true;
                settings.Nic = ParseMac(raw);
            }
        }

        return settings;
    }

    internal static PhysicalAddress ParseMac(string text)
    {
        // Strips colon, dash and space separators and uppercases the text before
        // PhysicalAddress.Parse. Example: "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF".
        var hex = text.Replace(":", "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
        try
        {
            return PhysicalAddress.Parse(hex);
        }
        catch (FormatException)
        {
            // The format error is turned into a tool error that points the caller to the adapter
            // list.
            throw new McpToolException($"nic '{text}' is not a MAC address (use device_list_network_adapters)");
        }
    }

    internal static TorveRiaConverterModel? ParseModel(string? text)
    {
        // Null or blank means no model was given; callers then keep the current model or fall back
        // to Custom.
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Lowercases the text and removes spaces, underscores and hyphens before matching, so
        // "Converter 8-Lite" becomes "converter8lite". Bare digits such as "6" are also accepted.
        return text.Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "") switch
        {
            "custom" or "customconverter" => TorveRiaConverterModel.Custom,
            "converter2" or "2" => TorveRiaConverterModel.Converter2,
            "converter6" or "6" => TorveRiaConverterModel.Converter6,
            "converter8" or "converter8lite" or "8lite" or "8" => TorveRiaConverterModel.Converter8Lite,
            _ => throw new McpToolException($"model '{text}' is unknown: use converter2 | converter6 | converter8lite | custom")
        };
    }

    /// <summary>
    /// Any model outside the three named ones is reported as "custom".
    /// </summary>
    internal static string ModelName(TorveRiaConverterModel model) => model switch
    {
        TorveRiaConverterModel.Converter2 => "converter2",
        TorveRiaConverterModel.Converter6 => "converter6",
        TorveRiaConverterModel.Converter8Lite => "converter8lite",
        _ => "custom"
    };

    internal static ArtNetInSendReceiveType ParseSendMode(string text) =>
        text.Trim().ToLowerInvariant() switch
        {
            "unicast" => ArtNetInSendReceiveType.Unicast,
            "broadcast" => ArtNetInSendReceiveType.Broadcast,
            _ => throw new McpToolException($"send_mode '{text}' is unknown: use unicast | broadcast")
        };

    /// <summary>
    /// Any mode other than Unicast is reported as "broadcast".
    /// </summary>
    internal static string SendModeName(ArtNetInSendReceiveType mode) =>
        mode == ArtNetInSendReceiveType.Unicast ? "unicast" : "broadcast";

    /// <summary>
    /// Dots are not stripped here, so "e1.31" is matched literally.
    /// </summary>
    internal static EthernetProtocol ParseProtocol(string text) =>
        text.Trim().ToLowerInvariant() switch
        {
            "artnet" or "art-net" => EthernetProtocol.ArtNet,
            "sacn" or "e1.31" => EthernetProtocol.sACN,
            _ => throw new McpToolException($"protocol '{text}' is unknown: use artnet | sacn")
        };

    internal static string ProtocolName(EthernetProtocol p) =>
        p == EthernetProtocol.sACN ? "sacn" : "artnet";

    internal static PhysicalPortMode ParsePortMode(string text) =>
        text.Trim().ToLowerInvariant() switch
        {
            "dmx" => PhysicalPortMode.Dmx,
            "rs485" or "rs-485" => PhysicalPortMode.Rs485,
            _ => throw new McpToolException($"mode '{text}' is unknown: use dmx | rs485")
        };

    /// <summary>
    /// Anything other than Rs485 is reported as "dmx".
    /// </summary>
    internal static string PortModeName(PhysicalPortMode mode) =>
        mode == PhysicalPortMode.Rs485 ? "rs485" : "dmx";

    /// <summary>
    /// Versions other than V1 and V2 fall back to their lowercased enum name.
    /// </summary>
    internal static string PlayerModelName(TorveRiaPlayerVersion v) => v switch
    {
        TorveRiaPlayerVersion.V1 => "playerv1",
        TorveRiaPlayerVersion.V2 => "playerv2",
        _ => v.ToString().ToLowerInvariant()
    };
}
