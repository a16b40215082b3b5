/*
 * Converts between types and the type names stored in XML. Listed primitive and OpenTK vector
 * types use short aliases, and any other type uses "FullName, AssemblyName". ResolveSafeType
 * reverses this by checking the aliases, then Type.GetType, then every loaded assembly. It returns
 * null when none of these finds the type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Helper to save/get safe types of PropertyValue to be assigned in XML
/// </summary>
public static class PropertyTypeHelper
{
    private static readonly Dictionary<string, Type> _primitive = new()
    {
        ["bool"] = typeof(bool),
        ["byte"] = typeof(byte),
        ["sbyte"] = typeof(sbyte),
        ["short"] = typeof(short),
        ["ushort"] = typeof(ushort),
        ["int"] = typeof(int),
        ["uint"] = typeof(uint),
        ["long"] = typeof(long),
        ["ulong"] = typeof(ulong),
        ["float"] = typeof(float),
        ["double"] = typeof(double),
        ["decimal"] = typeof(decimal),
        ["string"] = typeof(string),

        ["vec2"] = typeof(Vector2),
        ["vec3"] = typeof(Vector3),
        ["vec2d"] = typeof(Vector2d),
        ["vec3d"] = typeof(Vector3d),
        ["vec4"] = typeof(Vector4),
        ["vec4d"] = typeof(Vector4d)
    };

    public static string GetSafeTypeName (Type t)
    {
        // Linear search by value. The default KeyValuePair has a null Value, which marks "not
        // found".
        var kv = _primitive.FirstOrDefault(p => p.Value == t);
        if (kv.Value != null) return kv.Key;

        return t.FullName + ", " + t.Assembly.GetName().Name;
    }

    public static Type ResolveSafeType (string name)
    {
        if (_primitive.TryGetValue(name, out var tp)) return tp;

        var direct = Type.GetType(name, throwOnError: false);
        if (direct != null) return direct;

        // "My.Ns.Type, MyAsm" becomes "My.Ns.Type", which is then searched for in every loaded
        // assembly; the first match wins.
        var fullName = name.Split(',')[0].Trim();
        return AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType(fullName, throwOnError: false))
            .FirstOrDefault(type => type != null);
    }
}
