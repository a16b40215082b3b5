namespace TorveRia.Common.Enums;

/// <summary>
/// One channel of an RGBW color, as a trigger or web slider drives it. Stored by name in saved triggers.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum ColorChannel
{
    Red,
    Green,
    Blue,
    White
}
