/*
 * Records Count consecutive universes from StartUniverse for one port of one converter.
 */
namespace TorveRia.Mcp.Rules;

public readonly record struct PortUniverseRange(
    string PortId, string ConverterId, int StartUniverse, int Count);
