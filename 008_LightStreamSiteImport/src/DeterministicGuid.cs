/*
 * Builds name-based version 5 UUIDs by hashing a fixed namespace plus a UTF-8 name with SHA-1. The
 * same panel, number or controller id therefore always yields the same GUID. The "tube",
 * "controller" and "scene" prefixes keep GUIDs for identical inputs distinct across kinds.
 */
using System.Security.Cryptography;
using System.Text;

namespace LightStreamSiteImport;

/// <summary>
/// UUID v5 по фиксированному пространству имён:
/// переимпорт даёт тот же GUID трубки и контроллера.
/// </summary>
public static class DeterministicGuid
{
    private static readonly Guid Namespace = Guid.Parse("7b1852be-5cbe-4b3a-9d51-7a1f0e6c2a10");

    public static Guid ForTube(string panelFullName, int number) =>
        Create($"tube|{panelFullName}|{number}");

    public static Guid ForController(string controllerId) =>
        Create($"controller|{controllerId}");

    public static Guid ForSceneItem(string panelFullName, int number) =>
        Create($"scene|{panelFullName}|{number}");

    public static Guid Create(string name)
    {
        var namespaceBytes = Namespace.ToByteArray();
        // .NET stores the first three GUID fields little-endian. This swap puts the namespace into
        // the big-endian order the hash is defined on, and the second swap converts the result
        // back.
        SwapGuidByteOrder(namespaceBytes);
        var nameBytes = Encoding.UTF8.GetBytes(name);
        var data = new byte[namespaceBytes.Length + nameBytes.Length];
        namespaceBytes.CopyTo(data, 0);
        nameBytes.CopyTo(data, namespaceBytes.Length);
        var hash = SHA1.HashData(data);
        var result = new byte[16];
        Array.Copy(hash, result, 16);
        // Forces version nibble 5 here and variant bits 10 on the next line. All other bits come
        // from the first 16 bytes of the SHA-1 hash.
        result[6] = (byte)((result[6] & 0x0F) | 0x50);
        result[8] = (byte)((result[8] & 0x3F) | 0x80);
        SwapGuidByteOrder(result);
        return new Guid(result);
    }

    private static void SwapGuidByteOrder(byte[] guid)
    {
        (guid[0], guid[3]) = (guid[3], guid[0]);
        (guid[1], guid[2]) = (guid[2], guid[1]);
        (guid[4], guid[5]) = (guid[5], guid[4]);
        (guid[6], guid[7]) = (guid[7], guid[6]);
    }
}
