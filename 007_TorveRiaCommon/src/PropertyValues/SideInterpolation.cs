namespace TorveRia.Common.PropertyValues;

/// <summary>
/// How a key frame's curve leaves (out) or enters (in) the key. Stored by name.
/// </summary>
public enum SideInterpolation
{
    Linear,
    Hold,
    Ease,
    Bezier,
}
