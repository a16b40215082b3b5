/*
 * Maps each camera sensor format to its physical height and width in millimetres, turns stored
 * integers back into formats, and lists every selectable format. TorveRia has no arm in either
 * switch, so it falls to the default arms: 35 mm high and 0 wide.
 */
namespace TorveRia.Common.Graphics;

/// <summary>
/// Physical camera sensor sizes.
/// </summary>
public static class CameraSensorFormats
{
    /// <summary>
    /// New cameras start as FullFrame, while unknown stored values fall back to TorveRia.
    /// </summary>
    public const CameraSensorFormat NewCameraDefault = CameraSensorFormat.FullFrame;

    /// <summary>Sensor height in millimetres.</summary>
    public static double HeightMm(CameraSensorFormat format) => format switch
    {
        CameraSensorFormat.FullFrame => 24,
        CameraSensorFormat.Super35 => 18.66,
        CameraSensorFormat.ApsC => 15.6,
        CameraSensorFormat.MicroFourThirds => 13,
        CameraSensorFormat.Imax70 => 52.63,
        _ => 35,
    };

    /// <summary>Sensor width in millimetres; 0 for a format without a fixed width.</summary>
    public static double WidthMm(CameraSensorFormat format) => format switch
    {
        CameraSensorFormat.FullFrame => 36,
        CameraSensorFormat.Super35 => 24.89,
        CameraSensorFormat.ApsC => 23.6,
        CameraSensorFormat.MicroFourThirds => 17.3,
        CameraSensorFormat.Imax70 => 70.41,
        _ => 0,
    };

    /// <summary>
    /// Any integer that is not a defined member, such as a negative number, becomes TorveRia
    /// instead of an unnamed enum value.
    /// </summary>
    public static CameraSensorFormat FromInt(int value)
        => Enum.IsDefined(typeof(CameraSensorFormat), value) ? (CameraSensorFormat)value : CameraSensorFormat.TorveRia;

    /// <summary>
    /// TorveRia comes first here, ahead of the physical formats.
    /// </summary>
    public static readonly CameraSensorFormat[] All =
    [
        CameraSensorFormat.TorveRia,
        CameraSensorFormat.FullFrame,
        CameraSensorFormat.Super35,
        CameraSensorFormat.ApsC,
        CameraSensorFormat.MicroFourThirds,
        CameraSensorFormat.Imax70,
    ];
}
