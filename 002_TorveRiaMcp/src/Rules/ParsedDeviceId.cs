/*
 * Record struct holding the parts of a parsed device id.
 */
namespace TorveRia.Mcp.Rules;

public readonly record struct ParsedDeviceId(DeviceIdKind Kind, Guid Uid, int Index, int PortIndex);
