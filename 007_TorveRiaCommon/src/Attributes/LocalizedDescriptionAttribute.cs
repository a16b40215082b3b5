using System;

namespace TorveRia.Common.Attributes;

/// <summary>
/// The shared localized-description attribute under the name the calendar and enum files use.
/// </summary>
public class LocalizedDescriptionAttribute : TorveRia.Common.Translate.LocalizedDescriptionAttribute
{
    public LocalizedDescriptionAttribute(string resourceKey, Type resourceType)
        : base(resourceKey, resourceType)
    {
    }
}
