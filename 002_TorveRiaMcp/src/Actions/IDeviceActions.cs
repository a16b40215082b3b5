/*
 * Declares device operations: listing, creating, updating, deleting and moving converters under a
 * player, updating ports, and listing network adapters.
 */
namespace TorveRia.Mcp.Actions;

public interface IDeviceActions
{
    object List();
    object CreateConverter(string playerId, ConverterSpec spec);
    object UpdateConverter(string converterId, ConverterSpec spec);
    object DeleteConverter(string converterId);
    object MoveConverter(string converterId, string target, int? index);
    object UpdatePort(string portId, PortSpec spec);
    object ListNetworkAdapters();
}
