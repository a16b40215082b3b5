using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia;
using NorraNia.ArtNet;
using NorraNia.Devices;
using NorraNia.Devices.DMX_USB;
using NorraNia.Patch;
using TorveRiaWPFControls;
using TorveRiaWPFControls.ViewModel;
using LightStreamWPFControls.ViewModel;
using TorveRiaWPFControls.ViewModel.ArtNet;

namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// Id/element lookup over the CURRENT project for the mapping (dev_* device-type) actions.
    /// Element ids are the fixture's ElementGuid as "N" hex (32 chars, log-/restart-stable).
    /// </summary>
    internal static class PatchLookup
    {
        /// <summary>ids per batch mapping call.</summary>
        public const int MaxIdsPerCall = 500;

        /// <summary>
        /// The (single) patch device tree.
        /// </summary>
        public static FixturePatchViewModel PatchVm =>
            MainWindowViewModel.Instance?.FixturePatchViewModel
            ?? throw new McpToolException("FixturePatchViewModel not available (project not fully loaded?).");

        public static ILSProject Project(ICurrentLsProjectService svc) =>
            svc.CurrentProject ?? throw new McpToolException("No project loaded");

        /// <summary>The project's fixtures — root fixtures of the PatchTreeViewManager.</summary>
        public static List<BaseFixturePatchElement> RootElements(ILSProject project)
        {
            // The tree is copied into a list under the patch lock, so callers can iterate it after
            // the lock has been released.
            lock (project.Patch.LockObject)
            {
                return project.Patch.TreeViewManager.Root.Nodes
                    .Select(n => n.Tag as BaseFixturePatchElement)
                    .Where(el => el != null)
                    .Cast<BaseFixturePatchElement>()
                    .ToList();
            }
        }

        /// <summary>A fixture by ElementGuid REACHABLE FROM THE ROOTS of the tree — deliberately:
        /// after mapping_delete_fixture the engine keeps the deleted player in each standalone
        /// fixture's backing Tree.Fixtures/FixtureLookup, so a full-tree DFS must NOT resurrect it.</summary>
        public static BaseFixturePatchElement FindElement(ILSProject project, Guid guid)
        {
            lock (project.Patch.LockObject)
            {
                // Only direct children of Root are scanned. A deeper walk would also reach players
                // that were deleted but are still held in backing lists.
                foreach (var node in project.Patch.TreeViewManager.Root.Nodes)
                {
                    if (node.Tag is BaseFixturePatchElement el && el.ElementGuid == guid)
                        return el;
                }
            }
            return null;
        }

        public static BaseFixturePatchElement RequireElement(ILSProject project, string elementGuid)
        {
            if (string.IsNullOrWhiteSpace(elementGuid))
                throw new McpToolException("element_guid is required");
            if (!Guid.TryParse(elementGuid, out var guid))
                throw new McpToolException($"element_guid '{elementGuid}' is not a valid GUID");
            return FindElement(project, guid)
                ?? throw new McpToolException($"Fixture '{elementGuid}' not found. Use mapping_list_fixtures.");
        }

        /// <summary>
        /// Batch resolution: non-GUID tokens skipped (list-model lenient); unresolvable GUIDs are
        /// simply absent from the result — the caller reports misses from guids[].Length vs resolved.
        /// Single tree pass with a guid-to-index dictionary (O(tree + ids)) — used by the batch
        /// mapping actions, so the per-element FindElement scan (O(ids x tree)) would be quadratic
        /// for a max-size batch.
        /// </summary>
        public static List<BaseFixturePatchElement> ResolveElements(ILSProject project, string[] guids)
        {
            var result = new List<BaseFixturePatchElement>();
            if (guids == null || guids.Length == 0) return result;
            // The size check comes before any parsing. An oversized batch fails as a whole instead
            // of being partly resolved.
            if (guids.Length > MaxIdsPerCall)
                throw new McpToolException($"max {MaxIdsPerCall} ids per call");

            // Only the first index of each guid is kept. For input ["A","junk","B","A"], want
            // becomes {A:0, B:2}, so A is returned once, in its first position.
            var want = new Dictionary<Guid, int>(); // first index per guid (dups keep order, one slot)
            for (int i = 0; i < guids.Length; i++)
                if (Guid.TryParse(guids[i], out var g) && !want.ContainsKey(g))
                    want[g] = i;
            // Every token failed to parse, so the tree is not locked or walked at all.
            if (want.Count == 0) return result;

            // The array is sized to the input so that results come out in request order, not tree
            // order. Slots for skipped tokens, later duplicates and unresolved guids stay null and
            // are dropped below.
            var resolved = new BaseFixturePatchElement[guids.Length];
            lock (project.Patch.LockObject)
            {
                foreach (var node in project.Patch.TreeViewManager.Root.Nodes)
                {
                    // Only root nodes are matched, for the same reason as in FindElement: deleted
                    // players left in the backing fixture lists must not reappear.
                    if (node.Tag is BaseFixturePatchElement el && want.TryGetValue(el.ElementGuid, out int idx))
                        resolved[idx] = el;
                }
            }
            foreach (var el in resolved)
                if (el != null) result.Add(el);
            return result;
        }

        /// <summary>The tree nodes of the given fixtures (for SelectNode / MoveNode).</summary>
        public static List<Node> NodesOf(ILSProject project, IEnumerable<BaseFixturePatchElement> elements)
        {
            var result = new List<Node>();
            lock (project.Patch.LockObject)
            {
                foreach (var el in elements)
                {
                    // Elements without a node in the tree are silently left out, so the result can
                    // be shorter than the input.
                    var node = project.Patch.TreeViewManager.Find(el);
                    if (node != null) result.Add(node);
                }
            }
            return result;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. Guid.TryParse in RequireElement
        /// accepts this form back.
        /// </summary>
        public static string Id(BaseFixturePatchElement el) => el.ElementGuid.ToString("N");

        // ── Converters ───────────────

        public static string PlayerId(IBaseTorveRiaPlayer p) => DeviceIdScheme.Player(p.Uid);
        public static string ConverterId(IArtNetConverter c) => DeviceIdScheme.Converter(c.Uid);

        public static string NameOf(IArtNetConverter c) => c?.Header ?? string.Empty;

        /// <summary>Every converter in the project: (converter, owner player) — owner is null for a
        /// standalone converter.</summary>
        public static IEnumerable<(IArtNetConverter Converter, IBaseTorveRiaPlayer Owner)> AllConverters(ILSProject project)
        {
            // Player-owned converters are yielded before standalone ones. The first-match lookups
            // and the port listing in the error message depend on this order.
            foreach (var player in project.ArtNetProjectData.TorveRiaPlayerCollection)
                foreach (var c in player.ArtNodeOutList)
                    if (c != null) yield return (c, player);
            foreach (var c in project.ArtNetProjectData.StandaloneConverters)
                if (c != null) yield return (c, null);
        }

        /// <summary>A player by id (player:&lt;uid&gt; / player:&lt;index&gt;). Null when not found.</summary>
        public static IBaseTorveRiaPlayer FindPlayer(ILSProject project, string id)
        {
            var parsed = DeviceIdScheme.Parse(id);
            // Players are snapshotted into a list so that uid and index lookups see one consistent
            // ordering.
            var players = project.ArtNetProjectData.TorveRiaPlayerCollection.ToList();
            switch (parsed.Kind)
            {
                case DeviceIdKind.PlayerUid:
                    return players.FirstOrDefault(p => p.Uid == parsed.Uid);
                case DeviceIdKind.PlayerIndex:
                    // Only the upper bound is checked here. The index refers to the player's
                    // position in the collection at call time, so it changes if players are
                    // reordered.
                    return parsed.Index < players.Count ? players[parsed.Index] : null;
                default:
                    return null;
            }
        }

        public static IBaseTorveRiaPlayer RequirePlayer(ILSProject project, string id)
            => FindPlayer(project, id)
               ?? throw new McpToolException($"TorveRia player '{id}' not found. Use device_list.");

        /// <summary>A converter by id (conv:&lt;uid&gt;; a PlayerUid is accepted too). Null when not found.</summary>
        public static IArtNetConverter FindConverter(ILSProject project, string id)
        {
            var parsed = DeviceIdScheme.Parse(id);
            // A player-uid id is accepted as well, so a converter whose Uid equals a player's Uid
            // resolves through either prefix.
            if (parsed.Kind != DeviceIdKind.ConverterUid && parsed.Kind != DeviceIdKind.PlayerUid)
                return null;
            foreach (var (converter, _) in AllConverters(project))
                if (converter.Uid == parsed.Uid) return converter;
            return null;
        }

        public static IArtNetConverter RequireConverter(ILSProject project, string id)
            => FindConverter(project, id)
               ?? throw new McpToolException($"Converter '{id}' not found. Use device_list (ids look like 'conv:<uid>').");

        /// <summary>The player (or null for a standalone converter) a converter belongs to.</summary>
        public static IBaseTorveRiaPlayer OwnerOf(ILSProject project, IArtNetConverter converter)
            => AllConverters(project).FirstOrDefault(t => ReferenceEquals(t.Converter, converter)).Owner;

        /// <summary>The TorveRiaPlayerViewModel whose TorveRiaPlayer is the given one.</summary>
        public static TorveRiaPlayerViewModel RequirePlayerVm(IBaseTorveRiaPlayer player)
            => PatchVm.Items.OfType<TorveRiaPlayerViewModel>().FirstOrDefault(vm => ReferenceEquals(vm.TorveRiaPlayer, player))
               ?? throw new McpToolException("PlayerViewModel not found in the device tree.");

        /// <summary>The ArtNetControllerViewModel in the device tree wrapping the given converter
        /// Model; throws when none is found (e.g. for a player's built-in converter).</summary>
        public static ArtNetControllerViewModel RequireConverterVm(IArtNetConverter converter)
            => PatchDeviceTree.Converters(PatchVm.Items)
                   .OfType<ArtNetControllerViewModel>()
                   .FirstOrDefault(vm => ReferenceEquals(vm.ArtNodeOut, converter))
               ?? throw new McpToolException("Converter view-model not found (a player's built-in converter is configured through the player).");

        /// <summary>Any converter view-model in the device tree wrapping the given converter Model.</summary>
        public static BaseArtNetConverterViewModel RequireAnyConverterVm(IArtNetConverter converter)
            => PatchDeviceTree.Converters(PatchVm.Items)
                   .OfType<BaseArtNetConverterViewModel>()
                   .FirstOrDefault(vm => ReferenceEquals(vm.ArtNodeOut, converter))
               ?? throw new McpToolException("Converter view-model not found in the device tree.");

        // ── Ports (port_id = conv:<convUid>:<n>, n is 1-BASED within the converter;
        //    or dmx:<usbIdx>:<portIdx> for a USB port) ──

        /// <summary>Canonical port id for a converter's port: "conv:&lt;uid&gt;:&lt;n&gt;" (1-based, raw port
        /// node order) for a port owned by a converter, or "dmx:&lt;usbIdx&gt;:&lt;portIdx&gt;" for a
        /// USB-DMX FTDI port. Empty string when the port belongs to neither.
        /// Converter ownership is checked FIRST from the port's own Device reference.</summary>
        public static string PortId(IPhysicalPort port)
        {
            // 1) Owned by a converter — use the port's Device reference.
            if (port.Device is IArtNetConverter owner && owner.PortList != null)
            {
                // IndexOf gives a 0-based position and the id carries n = idx + 1. The third port
                // of a converter is therefore "conv:<uid>:3", which matches FindPort's idx = n -
                // 1.
                int idx = owner.PortList.IndexOf(port);
                if (idx >= 0) return DeviceIdScheme.ConverterPort(owner.Uid, idx + 1);
            }
            // 2) USB-DMX FTDI port
            var ftdis = NorraNia.LSEngine.Instance.DmxUsbService.GetDevices().OfType<DmxFtdi>().ToList();
            // The USB index u is the position within the DmxFtdi devices only, after other device
            // types are filtered out. FindPort must apply the same OfType filter for the ids to
            // round-trip.
            for (int u = 0; u < ftdis.Count; u++)
            {
                // A port that is not a DmxPort is looked up as null, which is found in no port
                // list, so the loop falls through to the empty-string result.
                int p = ftdis[u].Ports.IndexOf(port as DmxPort);
                if (p >= 0) return DeviceIdScheme.UsbDmxPort(u, p);
            }
            // Callers receive an empty string rather than an exception for a port owned by neither
            // a converter nor a USB device.
            return string.Empty;
        }

        /// <summary>Every port a player owns: each built-in converter's PortList in node order,
        /// flattened. idx is the 0-based flat index.</summary>
        public static IEnumerable<(IPhysicalPort Port, int Idx)> EnumeratePlayerPorts(IBaseTorveRiaPlayer player)
        {
            int idx = 0;
            // The flat index runs across all built-in converters in ArtNodeOutList order.
            // Reordering or skipping null converters shifts the indexes of every later port.
            foreach (var c in player.ArtNodeOutList)
                if (c?.PortList != null)
                    foreach (var p in c.PortList)
                        yield return (p, idx++);
        }

        /// <summary>A physical port by canonical id: "conv:&lt;uid&gt;:&lt;n&gt;" for a port owned by any
        /// converter (n is 1-based), a player flat-port id, or a USB-DMX port id. Null when not found.</summary>
        public static IPhysicalPort FindPort(ILSProject project, string portId)
        {
            var parsed = DeviceIdScheme.Parse(portId);
            switch (parsed.Kind)
            {
                case DeviceIdKind.ConverterPort:
                {
                    var converter = AllConverters(project).Select(t => t.Converter).FirstOrDefault(c => c.Uid == parsed.Uid);
                    if (converter?.PortList == null) return null;
                    // A PortIndex of 0 becomes -1 here and is rejected by the range check below,
                    // so "conv:<uid>:0" never resolves.
                    int idx = parsed.PortIndex - 1; // component is 1-BASED within the converter; 0-based internally
                    return idx >= 0 && idx < converter.PortList.Count ? converter.PortList[idx] : null;
                }
                case DeviceIdKind.PlayerFlatPort:
                {
                    var players = project.ArtNetProjectData.TorveRiaPlayerCollection.ToList();
                    if (parsed.Index >= players.Count) return null;
                    // Here PortIndex is the 0-based flat index from EnumeratePlayerPorts, unlike
                    // the 1-based n of converter port ids.
                    return EnumeratePlayerPorts(players[parsed.Index])
                        .Where(t => t.Idx == parsed.PortIndex)
                        .Select(t => t.Port)
                        .FirstOrDefault();
                }
                case DeviceIdKind.UsbDmxPort:
                {
                    var ftdis = NorraNia.LSEngine.Instance.DmxUsbService.GetDevices().OfType<DmxFtdi>().ToList();
                    if (parsed.Index >= ftdis.Count) return null;
                    var ports = ftdis[parsed.Index].Ports;
                    return parsed.PortIndex < ports.Count ? ports[parsed.PortIndex] : null;
                }
                default:
                    return null;
            }
        }

        /// <summary>Like <see cref="FindPort"/> for tools: throws McpToolException with a listing of
        /// the available converters and their port counts when not found.</summary>
        public static IPhysicalPort RequirePort(ILSProject project, string portId)
            => FindPort(project, portId) ?? throw new McpToolException(PortNotFoundMessage(project, portId));

        /// <summary>The PortViewModel wrapping a port; throws McpToolException when not found.</summary>
        public static IPortViewModel RequirePortVm(IPhysicalPort port)
            => PatchVm.Find(port)
               ?? throw new McpToolException("PortViewModel not found for the port.");

        /// <summary>"Port 'x' not found. Available ports …" — one line per converter with its port count.</summary>
        public static string PortNotFoundMessage(ILSProject project, string portId)
        {
            var sb = new StringBuilder();
            sb.Append($"Port '{portId}' not found. ");
            var converters = AllConverters(project).ToList();
            if (converters.Count == 0)
            {
                sb.Append("No converters exist. Create one with device_create_converter or mapping_add_torveria_player.");
                return sb.ToString();
            }
            sb.AppendLine("Available ports (port_id = conv:<uid>:<n>, n is 1-based):");
            foreach (var (converter, owner) in converters)
            {
                // A converter with a null PortList is listed with 0 ports rather than skipped.
                int n = converter.PortList?.Count ?? 0;
                string loc = owner == null ? "standalone" : $"in '{owner.Header}'";
                sb.AppendLine($"  {ConverterId(converter)} ({NameOf(converter)}, {loc}) — {n} ports");
            }
            // TrimEnd removes the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>One past the highest assigned 1-BASED LastUniverse1 across all ports of all
        /// converters; 0 when there are no ports. (LastUniverse1 == 0 == unassigned.)</summary>
        public static int NextFreeStartUniverse(ILSProject project)
        {
            // Starting below any real value makes the result 0 when no converter has ports. For
            // example, ports with LastUniverse1 values 0, 3 and 7 give max 7 and a result of 8.
            // Ports that are all unassigned (0) give 1.
            int max = -1;
            foreach (var (converter, _) in AllConverters(project))
                if (converter.PortList != null)
                    foreach (var port in converter.PortList)
                        max = Math.Max(max, port.LastUniverse1);
            // The result is one past the highest 1-based LastUniverse1. It is not the first gap,
            // so free universes below the maximum are never reused.
            return max + 1;
        }
    }
}
