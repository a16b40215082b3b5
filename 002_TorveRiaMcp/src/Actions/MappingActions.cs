/*
 * Carries out mapping tool operations on the loaded project: library search, adding single
 * fixtures and two-point splines, listing, deleting, retyping and renaming patch elements, listing
 * Art-Net players and USB-DMX devices with their ports, assigning fixtures to ports, and managing
 * players and converters. Every public method runs its work inside the dispatcher's InvokeMapping,
 * checks its arguments first, throws McpToolException on bad input or missing objects, and returns
 * an anonymous result object. Project changes go through commands run by
 * GlobalCommands.CommandsManager. Player and port ids are positions produced by
 * EnumerateArtnetPorts and EnumerateUsbDmxPorts and are shared by listing, resolving and error
 * text, so an id holds only while device order is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia;
using NorraNia.Commands;
using NorraNia.Devices.DMX_USB;
using NorraNia.Factories;
using NorraNia.Fixtures;
using NorraNia.Models;
using NorraNia.Patch;
using TorveRiaWPFControls;
using TorveRiaWPFControls.Commands;
using TorveRiaWPFControls.ViewModel;
using LightStreamWPFControls.ViewModel;
using NorraNia.ArtNet;
using TorveRiaWPFControls.ViewModel.ArtNet;
using OpenTK.Mathematics;
using Prism.Ioc;

namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// Implementation of <see cref="IMappingActions"/> that works on the in-memory
    /// project data through undoable commands.
    /// 
    /// Capabilities split:
    /// • GetFixtureLibrary: offline library read → list of fixture types
    /// • AddSpline: construct spline → GlobalCommands.CommandsManager.Execute(AddSingleFixtureCommand)
    /// • AddSingleFixture: construct single → GlobalCommands.CommandsManager.Execute(AddSingleFixtureCommand)
    /// • ListFixtures: walk ILSProject.Patch.TreeViewManager
    /// • DeleteFixtures: resolve nodes → GlobalCommands.CommandsManager.Execute(DeleteFixturesCommand)
    /// </summary>
    public sealed class MappingActions : IMappingActions
    {
        /// <summary>
        /// Every public method passes its whole body to InvokeMapping and returns what that lambda
        /// returns.
        /// </summary>
        private readonly IMcpDispatcher _dispatcher;
        /// <summary>
        /// Read on each call through ResolveProject rather than cached, so the current project is
        /// looked up at the time of each tool call.
        /// </summary>
        private readonly ICurrentLsProjectService _projectSvc;
        /// <summary>
        /// Offline fixture library, used for lookup by GUID in ResolveFixture, for the full listing
        /// in GetFixtureLibrary and for manufacturer titles.
        /// </summary>
        private readonly IOfflineLibrary _library;
        /// <summary>
        /// Builds the add, delete, drag-to-port and delete-player commands; the rename, retype,
        /// add-player, add-converter and player-settings commands are constructed directly with
        /// new.
        /// </summary>
        private readonly ICommandFactory _commandFactory;

        public MappingActions(
            IMcpDispatcher dispatcher,
            ICurrentLsProjectService projectSvc,
            IOfflineLibrary library,
            ICommandFactory commandFactory)
        {
            _dispatcher = dispatcher;
            _projectSvc = projectSvc;
            _library    = library;
            _commandFactory  = commandFactory;
        }

        #region Library

        /// <summary>
        /// Matches the query as a case-insensitive substring of either the fixture header or its
        /// manufacturer title and returns the first matches together with the total match count.
        /// There is no offset, so only the first page is returned; total tells the caller how many
        /// matched in all.
        /// </summary>
        public object GetFixtureLibrary(string query, int? limit)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                // Examples: limit null gives 100, 0 gives 1, 1000 gives 500.
                int max = Math.Clamp(limit ?? 100, 1, 500);
                FastObservableCollection<IFixture> source = _library.GetAllFixtures();

                IEnumerable<IFixture> filtered = source;
                if (!string.IsNullOrWhiteSpace(query))
                {
                    string q = query.Trim();
                    // The query is trimmed before matching. ManufacturerName returns an empty
                    // string rather than null, so Contains can be called on its result directly.
                    filtered = source.Where(f =>
                        (f.Header != null && f.Header.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                        ManufacturerName(f).Contains(q, StringComparison.OrdinalIgnoreCase));
                }

                // Materialising once lets total and the page come from one pass; otherwise the
                // Where, including a manufacturer lookup per fixture, would run a second time.
                var materialized = filtered.ToList();
                var page = materialized
                    .Take(max)
                    .Select(f => new
                    {
                        guid = f.guid.ToString("N"),
                        header = f.Header ?? string.Empty,
                        manufacturerName = ManufacturerName(f)
                    })
                    .ToList();

                return new
                {
                    fixtures = page,
                    total = materialized.Count
                };
            });
        }

        #endregion

        #region Add

        /// <summary>
        /// Builds a straight two-point spline from start to end carrying pixelCount fixtures, binds
        /// the chosen library fixture, and only then adds it through a command. All validation and
        /// fixture lookup happen before anything is constructed, so a rejected request leaves the
        /// project untouched.
        /// </summary>
        public object AddSpline(double[] startXy, double[] endXy, string fixtureRef, int pixelCount)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                ValidateXy(startXy, "startXy");
                ValidateXy(endXy,   "endXy");
                // Inclusive range: 1 and 10000 are accepted, 0 and 10001 are rejected.
                if (pixelCount < 1 || pixelCount > 10000)
                    throw new McpToolException("pixelCount must be between 1 and 10000", "pixelCount");

                var fixture = ResolveFixture(fixtureRef);

                // Only the first three values are read; a missing third value becomes z = 0.0 and
                // anything past the third is ignored.
                var start = new Vector3d(startXy[0], startXy[1], startXy.Length > 2 ? startXy[2] : 0.0);
                var end   = new Vector3d(endXy[0],   endXy[1],   endXy.Length   > 2 ? endXy[2]   : 0.0);

                var spline = new FixturePatchSpline(new[] { start, end }, createFixtures: true, numFixtures: pixelCount)
                {
                    // If the library fixture has no header, string concatenation with null leaves
                    // the name as just "Spline-".
                    Header = "Spline-" + fixture.Header
                };
                spline.Transform.Position = start;

                // Pin the user-selected fixture.
                spline.SetFixture(fixture, pinManual: true);

                // Walk through existing spline lifecycle: init per-pixel fixtures + control point chain.
                spline.InitializeFixtures();
                spline.UpdateControlPoints(spline.Spline);

                // The element is handed to the command fully built; it joins the project only when
                // Execute runs.
                var cmd = _commandFactory.CreateAddSingleFixture(spline, updateListValues: true); // WPF command accepts BaseFixturePatchElement
                GlobalCommands.CommandsManager.Execute(cmd);

                // Coordinates are echoed after z defaulting, so a two-value input comes back with
                // 0 as its third value. The elementGuid is the id that ListFixtures reports and
                // that DeleteFixtures, SetFixturesType, RenameFixture and AssignFixturesToPort
                // accept.
                return new
                {
                    elementGuid = spline.ElementGuid.ToString("N"),
                    type = "spline",
                    pixelCount = pixelCount,
                    fixtureRef = fixtureRef,
                    start = new[] { start.X, start.Y, start.Z },
                    end   = new[] { end.X,   end.Y,   end.Z }
                };
            });
        }

        /// <summary>
        /// Same flow as AddSpline but for one FixturePatch: validate, resolve the library fixture,
        /// place it and add it through the add command.
        /// </summary>
        public object AddSingleFixture(double[] xy, string fixtureRef)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                ValidateXy(xy, "xy");

                var fixture = ResolveFixture(fixtureRef);

                var single = new FixturePatch();
                single.SetFixture(fixture, pinManual: true);
                single.Transform.Position = new Vector3d(xy[0], xy[1], xy.Length > 2 ? xy[2] : 0.0);
                // Falls back to "Fixture" when the library fixture has no header.
                single.Header = fixture.Header ?? "Fixture";

                var cmd = _commandFactory.CreateAddSingleFixture(single, updateListValues: true);
                GlobalCommands.CommandsManager.Execute(cmd);

                return new
                {
                    elementGuid = single.ElementGuid.ToString("N"),
                    type = "single",
                    fixtureRef = fixtureRef,
                    position = new[] { single.Transform.Position.X, single.Transform.Position.Y, single.Transform.Position.Z }
                };
            });
        }

        #endregion

        #region Inventory + Destroy

        /// <summary>
        /// Snapshots the top-level patch elements, optionally filters them by fixture type header,
        /// pages the result with an offset cursor, and describes each element with its geometry,
        /// spline settings, port assignment and group ids.
        /// </summary>
        public object ListFixtures(string typeFilter, int? cursor, int? limit)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                var project = ResolveProject();
                // limit is clamped to 1..500 with a default of 100; a missing or negative cursor
                // becomes 0.
                int max = Math.Clamp(limit ?? 100, 1, 500);
                int off = Math.Max(cursor ?? 0, 0);

                // Enumerate BaseFixturePatchElement subclasses.
                List<BaseFixturePatchElement> all;
                // Only the snapshot of Root's direct children happens under Patch.LockObject; the
                // filtering, group map and per-element reads below run outside the lock. Nodes
                // whose Tag is not a BaseFixturePatchElement are dropped.
                lock (project.Patch.LockObject)
                {
                    all = project.Patch.TreeViewManager.Root.Nodes
                        .Select(n => n.Tag as BaseFixturePatchElement)
                        .Where(el => el != null)
                        .Cast<BaseFixturePatchElement>()
                        .ToList();
                }

                IEnumerable<BaseFixturePatchElement> filtered = all;
                if (!string.IsNullOrWhiteSpace(typeFilter))
                {
                    string need = typeFilter.Trim();
                    // The filter matches the fixture type's header, not the element's own name;
                    // when a filter is given, elements without a fixture or fixture header are
                    // excluded.
                    filtered = all.Where(el =>
                        el.Fixture?.Header != null &&
                        el.Fixture.Header.Contains(need, StringComparison.OrdinalIgnoreCase));
                }

                var materialized = filtered.ToList();

                // Build mapping: element → list of group ids containing it.
                var groupsByElement = new Dictionary<BaseFixturePatchElement, List<string>>();
                // Built over all groups rather than just the page's elements; entries in Groups
                // that are not GroupFixture are ignored, and an element in several groups collects
                // every group id.
                foreach (GroupFixture g in project.GroupFixturesManager.Groups.OfType<GroupFixture>())
                {
                    foreach (BaseFixturePatchElement el in g.Fixtures)
                    {
                        if (!groupsByElement.TryGetValue(el, out var lst))
                            groupsByElement[el] = lst = new List<string>();
                        lst.Add(g.Id.ToString("N"));
                    }
                }

                // Example: with 250 matches, cursor 200 and limit 100, Skip and Take yield items
                // 200 to 249, so the page holds 50 entries.
                var page = materialized
                    .Skip(off)
                    .Take(max)
                    .Select(el =>
                    {
                        // BaseFixturePatchElement exposes ElementGuid + GetWorldBoundsXY.
                        el.GetWorldBoundsXY(out double minX, out double minY, out double maxX, out double maxY);

                        // Anything that is not a FixturePatchSpline is reported as "single" with a
                        // pixel count of 1.
                        bool isSpline   = el is FixturePatchSpline;
                        string type     = isSpline ? "spline" : "single";
                        // A spline whose FixturePatches list is null reports 0 pixels.
                        int pixelCount  = isSpline ? (((FixturePatchSpline)el).FixturePatches?.Count ?? 0) : 1;

                        // distribution, snapToPixels, reverse and splinePoints are null for single
                        // fixtures, so they appear as nulls in the result.
                        string distName = isSpline
                            ? SplineSettingsRules.DistributionName(((FixturePatchSpline)el).DistributionType)
                            : null;

                        bool? snapToPixels = isSpline ? ((FixturePatchSpline)el).SnapToPixels : null;
                        bool? reverse      = isSpline ? ((FixturePatchSpline)el).Spline?.Reverse : null;

                        double[] bbox = new[] { minX, minY, maxX, maxY };
                        // position comes from Transform.Position and holds only X and Y, whereas
                        // splinePoints use each control point's WorldPosition.
                        double[] posAbs = new[] { el.Transform.Position.X, el.Transform.Position.Y };

                        var splineWorldPoints = isSpline
                            ? ((FixturePatchSpline)el).ControlPoints?.Select(p =>
                                  new[] { p.Transform.WorldPosition.X, p.Transform.WorldPosition.Y }).ToList()
                            : null;

                        // Port id, universe and address are filled only when the element has a
                        // Port; all three are null for an unpatched element.
                        string portId    = el.Port != null ? PatchLookup.PortId(el.Port) : null;
                        int?   universe  = el.Port != null ? el.StartUniverse : null;
                        int?   address   = el.Port != null ? el.StartAddress  : null;

                        // null, not an empty list, when the element belongs to no group.
                        IEnumerable<string> groupIds = groupsByElement.TryGetValue(el, out var ids) ? ids : null;

                        return new
                        {
                            elementGuid  = el.ElementGuid.ToString("N"),
                            header       = el.Header ?? string.Empty,
                            fixtureHeader = el.Fixture?.Header ?? string.Empty,
                            fixtureGuid  = el.Fixture?.guid.ToString("N"),
                            type         = type,
                            pixelCount   = pixelCount,
                            distribution = distName,
                            snapToPixels = snapToPixels,
                            reverse      = reverse,
                            position     = posAbs,
                            bbox         = bbox,
                            splinePoints = splineWorldPoints,
                            portId       = portId,
                            universe     = universe,
                            address      = address,
                            groupIds     = groupIds
                        };
                    })
                    .ToList();

                // Continuing the example, 200 + 50 is not below 250, so nextCursor is null; with
                // 400 matches it would be 250.
                int? nextCursor = (off + page.Count) < materialized.Count ? off + page.Count : null;
                return new
                {
                    fixtures = page,
                    total = materialized.Count,
                    nextCursor = nextCursor
                };
            });
        }

        /// <summary>
        /// Deletes the elements whose GUIDs resolve and returns how many nodes were actually
        /// deleted, not how many ids were sent.
        /// </summary>
        public object DeleteFixtures(string[] elementGuids)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                // Returns before ResolveProject, so an empty request succeeds even with no project
                // loaded.
                if (elementGuids == null || elementGuids.Length == 0) return new { deleted = 0 };
                // More than 500 ids is rejected as a whole; nothing is deleted.
                if (elementGuids.Length > 500)
                    throw new McpToolException("max 500 ids per call", "elementGuids");

                var project = ResolveProject();

                var nodes = ResolveNodesByGuid(project, elementGuids);
                // When no id resolves, no command is executed.
                if (nodes.Count == 0) return new { deleted = 0 };

                var cmd = _commandFactory.CreateDeleteFixtures(nodes); // takes IEnumerable<Node>
                GlobalCommands.CommandsManager.Execute(cmd);

                return new { deleted = nodes.Count };
            });
        }

        /// <summary>
        /// Rebinds each resolved element to one library fixture type through a single
        /// SetFixtureTypeCommand. Malformed or unknown GUIDs are skipped silently; the element scan
        /// here runs without the patch lock that ResolveNodesByGuid takes.
        /// </summary>
        public object SetFixturesType(string[] elementGuids, string fixtureRef)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                // The cast to object gives the lambda one return type: the anonymous types {
                // rebound } and { rebound, fixtureRef } differ, so without it the lambda's returns
                // would not share a type.
                if (elementGuids == null || elementGuids.Length == 0) return (object)new { rebound = 0 };
                if (elementGuids.Length > 500)
                    throw new McpToolException("max 500 ids per call", "elementGuids");

                var project = ResolveProject();
                // The fixture is resolved before the ids are scanned, so an invalid fixtureRef
                // throws even if none of the element ids would match.
                var fixture = ResolveFixture(fixtureRef);

                var elements = new List<BaseFixturePatchElement>();
                foreach (string guid in elementGuids)
                {
                    if (!Guid.TryParse(guid, out var g)) continue;
                    var el = FindElementByGuid(project, g);
                    if (el != null) elements.Add(el);
                }
                if (elements.Count == 0) return new { rebound = 0 };

                var cmd = new SetFixtureTypeCommand(elements, fixture, project.ProjectFixtureLibrary);
                GlobalCommands.CommandsManager.Execute(cmd);

                // rebound counts the elements found, which can be fewer than the ids sent.
                return new { rebound = elements.Count, fixtureRef };
            });
        }

        /// <summary>
        /// Renames one element through SetNameCommand. newName is checked before elementGuid, so a
        /// request missing both reports the name error; whitespace-only names are rejected, but a
        /// name is not trimmed.
        /// </summary>
        public object RenameFixture(string elementGuid, string newName)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                if (string.IsNullOrWhiteSpace(newName))
                    throw new McpToolException("newName is required", "newName");
                if (string.IsNullOrWhiteSpace(elementGuid))
                    throw new McpToolException("elementGuid is required", "elementGuid");
                if (!Guid.TryParse(elementGuid, out var g))
                    throw new McpToolException($"elementGuid '{elementGuid}' is not a valid GUID", "elementGuid");

                var project = ResolveProject();
                var element = FindElementByGuid(project, g)
                              ?? throw new McpToolException($"Fixture '{elementGuid}' not found");

                // The element must implement INamedObject; any other concrete type is reported by
                // name in the error.
                var named = element as INamedObject;
                if (named == null)
                    throw new McpToolException($"Fixture '{elementGuid}' is not renameable (concrete type {element.GetType().Name})");

                var cmd = new SetNameCommand(named, newName);
                GlobalCommands.CommandsManager.Execute(cmd);

                // header is read back from the object after Execute rather than echoing newName.
                return new { elementGuid = elementGuid, header = named.Header };
            });
        }

        #endregion

        #region Patch

        /// <summary>
        /// Lists Art-Net players from the project and FTDI USB-DMX devices from the engine, each
        /// with its ports. deviceIndex is the position in the respective list and port ids are
        /// built in the same "protocol:device:port" form that ResolvePortFromId parses.
        /// </summary>
        public object ListDevices()
        {
            return _dispatcher.InvokeMapping(() =>
            {
                var project = ResolveProject();

                var artnet = project.ArtNetProjectData.TorveRiaPlayerCollection
                    .Select((player, di) => new
                    {
                        type = "artnet",
                        deviceIndex = di,
                        deviceId = $"artnet:{di}",
                        name = (player as INamedObject)?.Header ?? $"Player {di}",
                        ports = EnumerateArtnetPorts(player)
                            .Select(p => new
                            {
                                portId = $"artnet:{di}:{p.Index}",
                                shortName = p.Port.ShortName ?? string.Empty,
                                universe = p.Port.StartUniverse1,
                                fixtureCount = p.Port.FixturesList?.Count ?? 0
                            })
                            .ToList()
                    })
                    .Cast<object>()
                    .ToList();

                // USB devices come from the engine-wide DmxUsbService, not from the project, and
                // only DmxFtdi devices are kept; usbdmx indexes are positions in that filtered
                // list, the same filter used by ResolvePortFromId and BuildPortNotFoundMessage, so
                // the indexes agree.
                var usbdmx = LSEngine.Instance.DmxUsbService.GetDevices()
                    .OfType<DmxFtdi>()
                    .Select((dev, di) => new
                    {
                        type = "usbdmx",
                        deviceIndex = di,
                        deviceId = $"usbdmx:{di}",
                        name = (dev as INamedObject)?.Header ?? $"USB-DMX {di}",
                        ports = EnumerateUsbDmxPorts(dev)
                            .Select(p => new
                            {
                                portId = $"usbdmx:{di}:{p.Index}",
                                shortName = p.Port.ShortName ?? string.Empty,
                                universe = p.Port.StartUniverse1,
                                fixtureCount = p.Port.FixturesList?.Count ?? 0
                            })
                            .ToList()
                    })
                    .Cast<object>()
                    .ToList();

                // 0 when the main window, patch view model or its list is not available.
                int unassignedCount = MainWindowViewModel.Instance?
                    .FixturePatchViewModel?.UnlinkFixtures?.Count ?? 0;

                return new
                {
                    artnetPlayers = artnet,
                    usbDmxDevices = usbdmx,
                    unassignedFixtureCount = unassignedCount
                };
            });
        }

        /// <summary>
        /// Moves the resolved elements onto one port by running the same drag-and-drop command the
        /// patch view uses. Element GUIDs are mapped to elements and then to their view models; any
        /// that are malformed, unknown or without a view model are skipped.
        /// </summary>
        public object AssignFixturesToPort(string[] elementGuids, string portId)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                // The cast to object gives the lambda one return type, as { assigned } and {
                // assigned, portId } are different anonymous types.
                if (elementGuids == null || elementGuids.Length == 0) return (object)new { assigned = 0 };
                if (elementGuids.Length > 500)
                    throw new McpToolException("max 500 ids per call", "elementGuids");
                if (string.IsNullOrWhiteSpace(portId))
                    throw new McpToolException("port_id is required", "portId");

                var project = ResolveProject();
                // On failure the error text lists every available port id so the caller can retry
                // with a valid one.
                var port = ResolvePortFromId(project, portId)
                           ?? throw new McpToolException(BuildPortNotFoundMessage(project, portId));

                var vm = MainWindowViewModel.Instance?.FixturePatchViewModel
                         ?? throw new McpToolException("FixturePatchViewModel not available (project not fully loaded?).");

                var portVm = vm.Find(port)
                             ?? throw new McpToolException($"PortViewModel for '{portId}' not found.");

                var ids = new List<IBasePatchElementViewModel>();
                foreach (string guid in elementGuids)
                {
                    if (!Guid.TryParse(guid, out var g)) continue;
                    var el = FindElementByGuid(project, g);
                    if (el == null) continue;
                    var evm = vm.Find(el);
                    if (evm != null) ids.Add(evm);
                }
                if (ids.Count == 0) return new { assigned = 0 };

                // Taken before Execute, so it is the port's fixture count prior to this
                // assignment; a null list counts as 0.
                int beforeCount = portVm.Fixtures?.Count ?? 0;
                var cmd = _commandFactory.CreateDragDropFixturesToPort(ids, beforeCount, portVm);
                GlobalCommands.CommandsManager.Execute(cmd);

                return new { assigned = ids.Count, portId };
            });
        }

        /// <summary>
        /// Creates a player through factories resolved from the container, gives it a unique header
        /// and an optional IP, adds it with AddTorveRiaPlayerCommand, then opens and selects its
        /// view model.
        /// </summary>
        public object AddTorveRiaPlayer(string name, string ip)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                var project = ResolveProject();

                var factory = ContainerLocator.Container.Resolve<IArtNetFactory>();
                var viewModelFactory = ContainerLocator.Container.Resolve<IControllerViewModelFactory>();

                var newPlayer = factory.CreateTorveRiaPlayer();

                // Apply name uniqueness against existing players (header collision).
                var existing = project.ArtNetProjectData.TorveRiaPlayerCollection
                    .Cast<INamedObject>()
                    .ToList();
                // A blank name falls back to the default player name from preferences;
                // GetUniqueName then compares it against the existing players' headers.
                var desired = string.IsNullOrWhiteSpace(name)
                    ? NorraNia.Global.Preferences.TorveRiaPlayerName
                    : name;
                ((INamedObject)newPlayer).Header = HeaderHelper.GetUniqueName(existing, desired);

                if (!string.IsNullOrWhiteSpace(ip))
                {
                    if (!IPAddress.TryParse(ip, out var ipAddr))
                        throw new McpToolException($"ip '{ip}' is not a valid IPv4/IPv6 address", "ip");
                    // Keeps the port of the endpoint the factory created, or 0 if there was none.
                    // An invalid address throws before any command runs, so no player is added.
                    newPlayer.IpEndPoint = new IPEndPoint(ipAddr, newPlayer.IpEndPoint?.Port ?? 0);
                }

                var playerVm = viewModelFactory.CreateTorveRiaPlayerViewModel(newPlayer);
                var cmd = new AddTorveRiaPlayerCommand(playerVm, project.ArtNetProjectData);
                GlobalCommands.CommandsManager.Execute(cmd);

                // Open and select the new player.
                playerVm.IsOpen = true;
                playerVm.SelectCommand?.Execute(null);

                // Read after Execute, so the index is the position the command gave the new player
                // and matches the "artnet:{n}" form ResolvePlayerByDeviceId accepts.
                int deviceIdx = project.ArtNetProjectData.TorveRiaPlayerCollection
                    .ToList().IndexOf(newPlayer);

                return new
                {
                    deviceId = $"artnet:{deviceIdx}",
                    name = ((INamedObject)newPlayer).Header,
                    playerGuid = newPlayer.Uid.ToString("N"),
                    ip = newPlayer.IpEndPoint?.Address?.ToString() ?? string.Empty
                };
            });
        }

        /// <summary>
        /// Copies the optional settings into the command's Spec and applies them with one
        /// UpdateTorveRiaPlayerSettingsCommand; the response is read back from the player after
        /// Execute.
        /// </summary>
        public object UpdatePlayerSettings(string deviceId, PlayerSettingsSpec spec)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                if (string.IsNullOrWhiteSpace(deviceId))
                    throw new McpToolException("device_id is required", "deviceId");
                if (spec == null)
                    throw new McpToolException("spec is required", "spec");

                var project = ResolveProject();
                var player = ResolvePlayerByDeviceId(project, deviceId)
                             ?? throw new McpToolException($"TorveRia player '{deviceId}' not found. Use mapping_list_devices.");

                // Name maps to Header; fields not sent are passed on as null.
                var cmdSpec = new NorraNia.Commands.UpdateTorveRiaPlayerSettingsCommand.Spec
                {
                    Header = spec.Name,
                    Username = spec.Username,
                    Password = spec.Password,
                    Https = spec.Https,
                    HttpPort = spec.HttpPort,
                    HttpsPort = spec.HttpsPort,
                    UseInternalConverter = spec.UseInternalConverter,
                    IpPort = spec.IpPort
                };

                // The IP is set only when non-blank and is parsed before the command runs, so an
                // invalid address rejects the whole update.
                if (!string.IsNullOrWhiteSpace(spec.Ip))
                {
                    if (!IPAddress.TryParse(spec.Ip, out var ip))
                        throw new McpToolException($"ip '{spec.Ip}' is not a valid IPv4/IPv6 address", "spec");
                    cmdSpec.IpAddress = ip;
                }

                var cmd = new NorraNia.Commands.UpdateTorveRiaPlayerSettingsCommand(player, cmdSpec);
                GlobalCommands.CommandsManager.Execute(cmd);

                return new
                {
                    deviceId = deviceId,
                    name     = (player as INamedObject)?.Header,
                    ip       = player.IpEndPoint?.Address?.ToString() ?? string.Empty,
                    port     = player.IpEndPoint?.Port ?? 0,
                    https    = player.HTTPS,
                    httpPort = player.HTTPPORT,
                    httpsPort = player.HTTPSPORT,
                    useInternalConverter = player.UseInternalConverter,
                    username = player.Username
                };
            });
        }

        /// <summary>
        /// Finds the player's view model in FixturePatchViewModel.Items by reference and deletes it
        /// through the factory command. Players after it move down one position, so "artnet:{n}"
        /// ids returned earlier then point at different players.
        /// </summary>
        public object DeletePlayer(string deviceId)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                if (string.IsNullOrWhiteSpace(deviceId))
                    throw new McpToolException("device_id is required", "deviceId");

                var project = ResolveProject();
                var player = ResolvePlayerByDeviceId(project, deviceId)
                             ?? throw new McpToolException($"TorveRia player '{deviceId}' not found. Use mapping_list_devices.");

                var vm = MainWindowViewModel.Instance?.FixturePatchViewModel
                         ?? throw new McpToolException("FixturePatchViewModel not available");

                var playerVm = vm.Items
                    .OfType<TorveRiaPlayerViewModel>()
                    .FirstOrDefault(p => ReferenceEquals(p.TorveRiaPlayer, player))
                    ?? throw new McpToolException($"PlayerViewModel for '{deviceId}' not found in FixturePatchViewModel.Items");

                var cmd = _commandFactory.CreateDeleteTorveRiaPlayer(playerVm);
                GlobalCommands.CommandsManager.Execute(cmd);

                // The name is read from the player object still held after deletion.
                return new { deleted = true, deviceId = deviceId, name = (player as INamedObject)?.Header ?? string.Empty };
            });
        }

        /// <summary>
        /// Creates a converter with portsCount ports, attaches it to the player's view model with
        /// AddArtNetControllerCommand, and reports the port ids assumed to belong to it.
        /// </summary>
        public object AddArtNetConverter(string playerDeviceId, int portsCount)
        {
            return _dispatcher.InvokeMapping(() =>
            {
                if (string.IsNullOrWhiteSpace(playerDeviceId))
                    throw new McpToolException("player_device_id is required", "playerDeviceId");
                // Inclusive range: 1 and 256 are accepted.
                if (portsCount < 1 || portsCount > 256)
                    throw new McpToolException("ports_count must be between 1 and 256", "portsCount");

                var project = ResolveProject();
                var player = ResolvePlayerByDeviceId(project, playerDeviceId)
                             ?? throw new McpToolException($"TorveRia player '{playerDeviceId}' not found.");

                var vm = MainWindowViewModel.Instance?.FixturePatchViewModel
                         ?? throw new McpToolException("FixturePatchViewModel not available");

                var playerVm = vm.Items
                    .OfType<TorveRiaPlayerViewModel>()
                    .FirstOrDefault(p => ReferenceEquals(p.TorveRiaPlayer, player))
                    ?? throw new McpToolException($"PlayerViewModel for '{playerDeviceId}' not found.");

                var factory = ContainerLocator.Container.Resolve<IArtNetFactory>();
                var viewModelFactory = ContainerLocator.Container.Resolve<IControllerViewModelFactory>();

                var converter = factory.CreateArtNetConverter(portsCount);
                var converterVm = viewModelFactory.CreateBaseArtNetConverterViewModel(playerVm, converter);

                var cmd = new AddArtNetControllerCommand(playerVm, converterVm);
                GlobalCommands.CommandsManager.Execute(cmd);

                var allPorts = EnumerateArtnetPorts(player).ToList();
                // The new ports are taken to be the last portsCount entries of the flat
                // enumeration. Example: a player with 4 ports gains a 2-port converter, allPorts
                // has 6 entries, offset is 4, and the ids are artnet:d:4 and artnet:d:5.
                int offset = allPorts.Count - portsCount;
                int deviceIdx = project.ArtNetProjectData.TorveRiaPlayerCollection.ToList().IndexOf(player);

                return new
                {
                    playerDeviceId = playerDeviceId,
                    converterAdded = true,
                    portsCount = portsCount,
                    newPortIds = Enumerable.Range(offset, portsCount)
                                           .Select(i => $"artnet:{deviceIdx}:{i}")
                                           .ToList(),
                    totalPortsNow = allPorts.Count
                };
            });
        }

        #endregion

        #region helpers

        /// <summary>
        /// Turns fixture_ref into a concrete library Fixture: it must be a non-blank GUID found in
        /// the offline library, and the found object must be a Fixture.
        /// </summary>
        private Fixture ResolveFixture(string fixtureRef)
        {
            if (string.IsNullOrWhiteSpace(fixtureRef))
                throw new McpToolException("fixture_ref is required", "fixtureRef");
            if (!Guid.TryParse(fixtureRef, out var g))
                throw new McpToolException($"fixture_ref '{fixtureRef}' is not a valid GUID. Use values from mapping_get_fixture_library.", "fixtureRef");

            // Return the concrete `Fixture` class (not just the `IFixture` interface).
            var f = _library.Get(g) ?? throw new McpToolException($"Fixture '{fixtureRef}' not found in offline library. Use mapping_get_fixture_library to discover available types.");
            if (f is not Fixture concrete)
                throw new McpToolException($"Fixture '{fixtureRef}' has unexpected concrete type {f.GetType().Name}.");
            return concrete;
        }

        /// <summary>
        /// Every action that touches the project starts here; with no project loaded it throws "No
        /// project loaded".
        /// </summary>
        private ILSProject ResolveProject()
        {
            return _projectSvc.CurrentProject
                   ?? throw new McpToolException("No project loaded");
        }

        /// <summary>
        /// Resolve a list of Node references by element GUID.
        /// </summary>
        private static List<Node> ResolveNodesByGuid(ILSProject project, string[] guids)
        {
            var result = new List<Node>();
            // Both FindElementByGuid and TreeViewManager.Find walk the patch tree while the lock
            // is held. Malformed or unknown GUIDs are skipped, so the result can be shorter than
            // the input.
            lock (project.Patch.LockObject)
            {
                foreach (string guid in guids)
                {
                    if (!Guid.TryParse(guid, out var g)) continue;
                    var el = FindElementByGuid(project, g);
                    if (el == null) continue;
                    // Resolve back to the Node via TreeViewManager.Find — DeleteFixturesCommand
                    // takes `IEnumerable<Node>`.
                    var node = project.Patch.TreeViewManager.Find(el);
                    if (node != null) result.Add(node);
                }
            }
            return result;
        }

        /// <summary>
        /// Walk the project tree and return the first <see cref="BaseFixturePatchElement"/>
        /// whose <c>ElementGuid</c> matches. Returns null if not found.
        /// </summary>
        private static BaseFixturePatchElement FindElementByGuid(ILSProject project, Guid guid)
        {
            // A linear scan over Root's direct children only, returning the first match; resolving
            // k ids this way costs k passes over the list.
            foreach (Node node in project.Patch.TreeViewManager.Root.Nodes)
            {
                if (node.Tag is BaseFixturePatchElement el && el.ElementGuid == guid)
                    return el;
            }
            return null;
        }

        /// <summary>
        /// Enumerate ArtNet ports across all controllers in a player.
        /// Returns a flat sequence with sequential index across controllers.
        /// </summary>
        private static IEnumerable<(IPhysicalPort Port, int Index)> EnumerateArtnetPorts(IBaseTorveRiaPlayer player)
        {
            // The index keeps counting across controllers. Example: controller A with 4 ports and
            // B with 2 gives A's ports 0 to 3 and B's ports 4 and 5. Null controllers and null
            // port lists are skipped without using an index. This is a lazy iterator, so each
            // enumeration walks the lists again.
            int idx = 0;
            foreach (var controller in player.ArtNodeOutList)
            {
                if (controller?.PortList == null) continue;
                foreach (var port in controller.PortList)
                    yield return (port, idx++);
            }
        }

        private static IEnumerable<(IPhysicalPort Port, int Index)> EnumerateUsbDmxPorts(DmxFtdi device)
        {
            // USB-DMX ports are numbered from 0 per device, in the order of device.Ports.
            int idx = 0;
            foreach (DmxPort port in device.Ports)
                yield return (port, idx++);
        }

        /// <summary>
        /// Resolve a player by device id ("artnet:{n}" or "artnet:{uid}"), by string GUID (Uid), or null otherwise.
        /// </summary>
        private static IBaseTorveRiaPlayer ResolvePlayerByDeviceId(ILSProject project, string deviceId)
        {
            var players = project.ArtNetProjectData.TorveRiaPlayerCollection.ToList();

            // The prefix check ignores case, so "ArtNet:0" also matches.
            if (deviceId.StartsWith("artnet:", StringComparison.OrdinalIgnoreCase))
            {
                string tail = deviceId.Substring("artnet:".Length);
                // A numeric tail is tried first. An out-of-range number falls through to the GUID
                // parse, which fails for a plain number, so "artnet:7" with 3 players gives null.
                if (int.TryParse(tail, out int idx) && idx >= 0 && idx < players.Count)
                    return players[idx];
                if (Guid.TryParse(tail, out var uidFromArtnet))
                    return players.FirstOrDefault(p => p.Uid == uidFromArtnet);
                return null;
            }

            // Otherwise treat as GUID (Uid).
            if (Guid.TryParse(deviceId, out var uid))
                return players.FirstOrDefault(p => p.Uid == uid);
            // Anything that is neither "artnet:..." nor a GUID gives null.
            return null;
        }

        /// <summary>
        /// Build the helpful error message listing all available port-ids for retry.
        /// </summary>
        private static string BuildPortNotFoundMessage(ILSProject project, string portId)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"Port '{portId}' not found. ");

            var players = project.ArtNetProjectData.TorveRiaPlayerCollection.ToList();
            // With no players the message ends here, so USB-DMX devices are not listed in that
            // case.
            if (players.Count == 0)
            {
                sb.Append("No TorveRia players exist. ");
                sb.Append("Use mapping_add_torveria_player to create one first.");
                return sb.ToString();
            }

            sb.AppendLine("Available ports:");
            for (int di = 0; di < players.Count; di++)
            {
                var name = (players[di] as INamedObject)?.Header ?? $"player {di}";
                int count = EnumerateArtnetPorts(players[di]).Count();
                if (count == 0)
                    sb.AppendLine($"  artnet:{di} ({name}) — 0 ports");
                else
                    sb.AppendLine($"  artnet:{di} ({name}) — {count} ports: artnet:{di}:0..artnet:{di}:{count - 1}");
            }

            // USB-DMX devices as well.
            var usbDevices = LSEngine.Instance.DmxUsbService.GetDevices().OfType<DmxFtdi>().ToList();
            for (int di = 0; di < usbDevices.Count; di++)
            {
                var name = (usbDevices[di] as INamedObject)?.Header ?? $"usb-dmx {di}";
                int count = EnumerateUsbDmxPorts(usbDevices[di]).Count();
                // USB-DMX entries give only the count, not a port id range.
                sb.AppendLine($"  usbdmx:{di} ({name}) — {count} ports");
            }

            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Parse a port ID like "artnet:0:1" or "usbdmx:0:1" and resolve it to the matching
        /// IPhysicalPort. Returns null on any parse failure or port-not-found.
        /// </summary>
        private static IPhysicalPort ResolvePortFromId(ILSProject project, string portId)
        {
            // Format: "{protocol}:{deviceIndex}:{portIdx}"
            var parts = portId.Split(':');
            // Exactly three colon-separated parts are needed; "artnet:0" or an id with extra
            // colons gives null.
            if (parts.Length != 3) return null;

            // Lower-casing makes the protocol match without regard to case.
            string protocol = parts[0].ToLowerInvariant();
            if (!int.TryParse(parts[1], out int deviceIdx)) return null;
            if (!int.TryParse(parts[2], out int portIdx))   return null;

            switch (protocol)
            {
                case "artnet":
                    var players = project.ArtNetProjectData.TorveRiaPlayerCollection.ToList();
                    if (deviceIdx < 0 || deviceIdx >= players.Count) return null;
                    // Looks the port up by its enumerated index, so the meaning of portIdx matches
                    // ListDevices; an index with no port, including a negative one, gives null.
                    return EnumerateArtnetPorts(players[deviceIdx])
                        .Where(t => t.Index == portIdx)
                        .Select(t => t.Port)
                        .FirstOrDefault();

                case "usbdmx":
                    var devices = LSEngine.Instance.DmxUsbService.GetDevices().OfType<DmxFtdi>().ToList();
                    if (deviceIdx < 0 || deviceIdx >= devices.Count) return null;
                    return EnumerateUsbDmxPorts(devices[deviceIdx])
                        .Where(t => t.Index == portIdx)
                        .Select(t => t.Port)
                        .FirstOrDefault();
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string, never null, when the fixture has no manufacturer id, the
        /// manufacturer is not found, or it has no title.
        /// </summary>
        private string ManufacturerName(IFixture f)
        {
            int? mfkId = f.manufacturer;
            if (!mfkId.HasValue) return string.Empty;
            var m = _library.GetManufacturer(mfkId.Value);
            return m?.title ?? string.Empty;
        }

        /// <summary>
        /// Needs at least two values; callers read a third as z and ignore anything past it.
        /// </summary>
        private static void ValidateXy(double[] xy, string name)
        {
            if (xy == null || xy.Length < 2)
                throw new McpToolException($"{name} must be a [x, y] (or [x, y, z]) array of doubles", name);
        }

        #endregion
    }
}
