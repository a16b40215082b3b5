using System;
using System.ComponentModel;
using System.Reflection;
using System.Resources;

namespace TorveRia.Common.Translate;

/// <summary>
/// A description read from a resource table: <c>resourceType</c> is a generated Resources class
/// (its static ResourceManager), <c>resourceKey</c> the string's name. A missing string shows the key.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class LocalizedDescriptionAttribute : DescriptionAttribute
{
    private readonly string _resourceKey;
    private readonly ResourceManager _resourceManager;

    public LocalizedDescriptionAttribute(string resourceKey, Type resourceType)
    {
        _resourceKey = resourceKey;
        _resourceManager = resourceType?
            .GetProperty("ResourceManager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?
            .GetValue(null) as ResourceManager;
    }

    public override string Description => _resourceManager?.GetString(_resourceKey) ?? _resourceKey;
}
