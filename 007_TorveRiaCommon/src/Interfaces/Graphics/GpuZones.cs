namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// The one place a pass asks for a GPU zone. Without a profiler hooked in, Begin
/// returns <see cref="Disabled"/> and End does nothing.
/// </summary>
public static class GpuZones
{
    /// <summary>Disabled is no token at all, so the close skips the bookkeeping.</summary>
    public const int Disabled = -2;

    /// <summary>
    /// Setting this to null turns every zone into a no-op.
    /// </summary>
    public static IGpuZoneProfiler Profiler { get; set; }

    public static int Begin(string label) => Profiler?.BeginZone(label) ?? Disabled;

    public static void End(int token)
    {
        // Tokens other than Disabled are passed through as given; only Disabled is skipped.
        if (token != Disabled) Profiler?.EndZone(token);
    }
}
