/*
 * Publishes the Art-Net device tree as MCP tools. They list players, converters, ports and network
 * adapters, and they create, change, delete and move converters and ports. Listing tools ask
 * TierGate for the read tier, and everything that alters the tree asks for the infrastructure
 * tier, a different gate from the content tier the composition and calendar tools use. Each method
 * then forwards to the IDeviceActions singleton, so the ids it takes are the strings device_list
 * returns.
 */
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

[McpServerToolType]
public sealed class DeviceTools
{
    /// <summary>
    /// Resolved per access from the container; the class keeps no instance state, so the tool
    /// object itself carries nothing between calls.
    /// </summary>
    static IDeviceActions Actions => ContainerLocator.Container.Resolve<IDeviceActions>();

    [McpServerTool(Name = "device_list"),
     Description(
     "Lists the device tree with stable ids: players ('player:<uid>') with their converters, standalone converters ('conv:<uid>'), every port ('conv:<uid>:<n>', n is 1-based) with mode, universes and fixture count, and USB-DMX devices. Call this before any patch_*/device_* tool that takes an id. Legacy 'artnet:i'/'artnet:i:p' ids from mapping_list_devices are still accepted everywhere.")]
    public object List()
    {
        TierGate.Read();
        // Takes no arguments; its ids feed every other method here.
        return Actions.List();
    }

    [McpServerTool(Name = "device_create_converter"),
     Description(
     "Creates an Art-Net converter: inside a player (player_id) or standalone (player_id omitted / 'root'). spec.model picks a TorveRia product with a fixed port count — 'converter2' (2 ports), 'converter6' (6), 'converter8lite' (8) — or 'custom' with spec.port_count (1..256). Other spec fields (ip, send_mode, protocol, start_universe, universes_per_port, nic…) are optional; start_universe defaults to the next free one. One undoable step. Returns the converter with its port_ids.")]
    public object CreateConverter(
        [Description("Sparse settings: {name?, model?, port_count?, ip?, udp_port?, send_mode?:'unicast'|'broadcast', protocol?:'artnet'|'sacn', start_universe?, universes_per_port?:1..4, visible?, send_empty_ports?, nic?:'project'|<mac>}.")]
        ConverterSpec spec,
        [Description("Owner player_id, or omit for a standalone converter.")]
        string? player_id = null)
    {
        TierGate.Infrastructure();
        // The tool puts spec first and player_id second, but the action takes them the other way
        // round. A null player_id is forwarded as null, which the description treats as a
        // standalone converter.
        return Actions.CreateConverter(player_id, spec);
    }

    [McpServerTool(Name = "device_update_converter"),
     Description(
     "Changes converter settings — only the spec fields you pass. Changing model/port_count adds or removes ports (fixtures of removed ports become unlinked); changing start_universe shifts the fixtures' universes with it. One undoable step. Not for a player's built-in converter (use mapping_update_player_settings).")]
    public object UpdateConverter(
        [Description("converter_id from device_list.")] string converter_id,
        [Description("Sparse settings, same shape as in device_create_converter.")]
        ConverterSpec spec)
    {
        TierGate.Infrastructure();
        // converter_id is not parsed here; both the current ids and the legacy 'artnet:' forms the
        // description mentions reach UpdateConverter as the same raw string.
        return Actions.UpdateConverter(converter_id, spec);
    }

    [McpServerTool(Name = "device_delete_converter"),
     Description(
     "Deletes a converter (inside a player or standalone). Its fixtures become unlinked. Undoable.")]
    public object DeleteConverter(
        [Description("converter_id from device_list.")] string converter_id)
    {
        TierGate.Infrastructure();
        // Only the id is passed; unlinking the converter's fixtures is not done in this method.
        return Actions.DeleteConverter(converter_id);
    }

    [McpServerTool(Name = "device_move_converter"),
     Description(
     "Moves a converter into a player (target = player_id) or out to the root as standalone (target = 'root'). Fixtures and their patch travel with it. Undoable.")]
    public object MoveConverter(
        [Description("converter_id from device_list.")] string converter_id,
        [Description("player_id or 'root'.")] string target,
        [Description("Optional 0-based position in the target list (default: end).")]
        int? index = null)
    {
        TierGate.Infrastructure();
        // index stays null when omitted, and 'root' is just a string value of target; neither is
        // interpreted in this method.
        return Actions.MoveConverter(converter_id, target, index);
    }

    [McpServerTool(Name = "device_update_port"),
     Description(
     "Sets a port's mode ('dmx' or 'rs485' — RS485 ports carry no fixtures; switching unpatches them) and, on a player's built-in converter, a per-port universe override (clear_universe_override returns the port to sequential numbering). Undoable.")]
    public object UpdatePort(
        [Description("port_id from device_list.")] string port_id,
        [Description("{mode?:'dmx'|'rs485', universe_override?:<int>, clear_universe_override?:true}.")]
        PortSpec spec)
    {
        TierGate.Infrastructure();
        // PortSpec can carry both universe_override and clear_universe_override; how a conflicting
        // pair is resolved is not decided here.
        return Actions.UpdatePort(port_id, spec);
    }

    [McpServerTool(Name = "device_list_network_adapters"),
     Description(
     "Lists the PC's network cards (name, ip, mac, link_up) and which one is the project's default for Art-Net. Use the mac as spec.nic in device_update_converter.")]
    public object ListNetworkAdapters()
    {
        TierGate.Read();
        // A read-tier query, even though its mac values feed the infrastructure-tier converter
        // tools.
        return Actions.ListNetworkAdapters();
    }
}
