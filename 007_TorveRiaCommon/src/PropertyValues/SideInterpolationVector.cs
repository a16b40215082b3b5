namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Факторы касательных сегмента. Касательная = (вектор от ключа к соседу) × фактор.
/// Также чтение и запись <see cref="SideInterpolation" /> в XML.
/// </summary>
public static class SideInterpolationVector
{
    /// <summary>Фактор 1/3 — линейная касательная в сторону соседа.</summary>
    private const double Third = 1d / 3d;
    
    /// <summary>
    /// New keys start as Linear, which gives the tangent factor of 1/3 toward the neighbour.
    /// </summary>
    public const SideInterpolation NewKey = SideInterpolation.Linear;
    
    /// <summary>
    /// One Hold side is enough to turn the whole segment into a step.
    /// </summary>
    public static bool IsHold(SideInterpolation leftOut, SideInterpolation rightIn)
        => leftOut == SideInterpolation.Hold || rightIn == SideInterpolation.Hold;
    
    /// <summary> Фактор исходящего вектора. </summary>
    public static double OutFactor(SideInterpolation side, double handle) => side switch
    {
        SideInterpolation.Linear => Third,
        SideInterpolation.Ease => 0,
        _ => handle
    };

    /// <summary> Фактор входящего вектора; знак минус — ведёт назад к предыдущему ключу. </summary>
    public static double InFactor(SideInterpolation side, double handle) => side switch
    {
        SideInterpolation.Linear => -Third,
        SideInterpolation.Ease => 0,
        _ => handle
    };

    /// <summary>
    /// Any value not listed here, including Bezier, is written as "Bezier".
    /// </summary>
    public static string ToXml(SideInterpolation side) => side switch
    {
        SideInterpolation.Linear => nameof(SideInterpolation.Linear),
        SideInterpolation.Ease => nameof(SideInterpolation.Ease),
        SideInterpolation.Hold => nameof(SideInterpolation.Hold),
        _ => nameof(SideInterpolation.Bezier)
    };

    /// <summary>
    /// Both the names and the digits "1", "2", "3" are accepted on read. Anything else, null
    /// included, reads as Bezier, so bad text is not an error.
    /// </summary>
    public static SideInterpolation FromXml(string? text) => text switch
    {
        nameof(SideInterpolation.Linear) or "1" => SideInterpolation.Linear,
        nameof(SideInterpolation.Ease) or "2" => SideInterpolation.Ease,
        nameof(SideInterpolation.Hold) or "3" => SideInterpolation.Hold,
        _ => SideInterpolation.Bezier
    };

}
