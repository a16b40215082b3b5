namespace TorveRia.Common.Enums;

/// <summary>
/// One axis of a 2D vector property, as a trigger drives it. Stored by name in saved triggers.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum Vector2dComponent
{
    X,
    Y
}
