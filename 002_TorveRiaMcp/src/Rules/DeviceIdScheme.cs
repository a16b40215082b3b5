/*
 * Builds device ids as a prefix and parts joined by colons, and Parse reads any such string back
 * into a ParsedDeviceId of kind, GUID, index and port. Fields a kind does not use are left as
 * Guid.Empty or -1. Parse accepts more than the builders produce: it trims the id, matches words
 * case-insensitively and takes a bare GUID in any format Guid.TryParse reads. Input it cannot read
 * comes back as Unknown instead of throwing.
 */
using System;
using System.Globalization;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Pure building and parsing of device ids.
/// </summary>
public static class DeviceIdScheme
{
    public const string UnlinkPortId = "unlink";
    public const string RootId = "root";

    /// <summary>
    /// The "N" format writes 32 hex digits with no hyphens or braces, so the GUID holds no colon
    /// and Parse can split the id cleanly on ':'.
    /// </summary>
    public static string Player(Guid uid) => "player:" + uid.ToString("N");

    public static string Converter(Guid uid) => "conv:" + uid.ToString("N");

    public static string ConverterPort(Guid uid, int portNumber)
        => "conv:" + uid.ToString("N") + ":" + portNumber.ToString(CultureInfo.InvariantCulture);

    public static string UsbDmxPort(int deviceIndex, int portIndex)
        => "usbdmx:" + deviceIndex.ToString(CultureInfo.InvariantCulture) + ":" + portIndex.ToString(CultureInfo.InvariantCulture);

    public static string LegacyPlayer(int index) => "artnet:" + index.ToString(CultureInfo.InvariantCulture);

    public static string LegacyPlayerPort(int index, int flatPort)
        => "artnet:" + index.ToString(CultureInfo.InvariantCulture)
            + ":" + flatPort.ToString(CultureInfo.InvariantCulture);

    public static ParsedDeviceId Parse(string? id)
    {
        // A null, empty or blank id is Unknown, not an exception.
        if (string.IsNullOrWhiteSpace(id))
            return new ParsedDeviceId(DeviceIdKind.Unknown, Guid.Empty, -1, -1);

        string s = id.Trim();
        if (s.Equals(UnlinkPortId, StringComparison.OrdinalIgnoreCase))
            return new ParsedDeviceId(DeviceIdKind.Unlink, Guid.Empty, -1, -1);
        if (s.Equals(RootId, StringComparison.OrdinalIgnoreCase))
            return new ParsedDeviceId(DeviceIdKind.Root, Guid.Empty, -1, -1);

        // This is checked before splitting, so a GUID with no prefix is read as a player uid.
        if (Guid.TryParse(s, out Guid bare))
            return new ParsedDeviceId(DeviceIdKind.PlayerUid, bare, -1, -1);

        string[] parts = s.Split(':');
        // Split always returns at least one element, so parts[0] exists even for an id with no
        // colon.
        string prefix = parts[0].ToLowerInvariant();

        switch (prefix)
        {
            case "player":
                if (parts.Length == 2 && Guid.TryParse(parts[1], out Guid playerUid))
                    return new ParsedDeviceId(DeviceIdKind.PlayerUid, playerUid, -1, -1);
                break;

            case "conv":
                if (parts.Length >= 2 && Guid.TryParse(parts[1], out Guid convUid))
                {
                    if (parts.Length == 2)
                        return new ParsedDeviceId(DeviceIdKind.ConverterUid, convUid, -1, -1);
                    // Converter ports start at 1, so "conv:<uid>:0" falls through to Unknown,
                    // while usbdmx and artnet numbers start at 0.
                    if (parts.Length == 3 && TryInt(parts[2], out int port) && port >= 1)
                        return new ParsedDeviceId(DeviceIdKind.ConverterPort, convUid, -1, port);
                }
                break;

            // The numeric index is tried before the GUID, so "artnet:5" is PlayerIndex 5, and
            // "artnet:2:7" is PlayerFlatPort with index 2 and port 7.
            case "artnet":
                if (parts.Length == 2
                    && TryInt(parts[1], out int lastArtNetId)
                    && lastArtNetId >= 0)
                    return new ParsedDeviceId(DeviceIdKind.PlayerIndex, Guid.Empty, lastArtNetId, -1);
                if (parts.Length == 2 && Guid.TryParse(parts[1], out Guid legacyUid))
                    return new ParsedDeviceId(DeviceIdKind.PlayerUid, legacyUid, -1, -1);
                if (parts.Length == 3
                    && TryInt(parts[1], out int legacyWire)
                    && TryInt(parts[2], out int legacyFlat)
                    && legacyWire >= 0
                    && legacyFlat >= 0)
                    return new ParsedDeviceId(DeviceIdKind.PlayerFlatPort, Guid.Empty, legacyWire, legacyFlat);
                break;

            case "usbdmx":
                if (parts.Length == 3
                    && TryInt(parts[1], out int usbIdx)
                    && TryInt(parts[2], out int usbPort)
                    && usbIdx >= 0
                    && usbPort >= 0)
                    return new ParsedDeviceId(DeviceIdKind.UsbDmxPort, Guid.Empty, usbIdx, usbPort);
                break;
        }

        return new ParsedDeviceId(DeviceIdKind.Unknown, Guid.Empty, -1, -1);
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, so "-3" parses here
    /// and is then rejected by the callers' range checks.
    /// </summary>
    private static bool TryInt(string s, out int value)
        => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
}
