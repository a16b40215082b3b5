/*
 * Exposes the shared localized description attribute in this namespace, passing the resource key
 * and resource type to it unchanged.
 */
using System;

namespace ValdeZa.Translate;

public class LocalizedDescriptionAttribute : TorveRia.Common.Translate.LocalizedDescriptionAttribute
{
    public LocalizedDescriptionAttribute(string resourceKey, Type resourceType)
        : base(resourceKey, resourceType)
    {
    }
}
