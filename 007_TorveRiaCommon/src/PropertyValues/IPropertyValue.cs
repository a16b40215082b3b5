using System;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// A property value of a known type that can be found by its GUID and set.
/// </summary>
public interface IPropertyValue<T>
{
    Guid GUID { get; }

    void Set(T value);
}
