namespace TorveRia.Web.Services;

/// <summary>
/// The one place that decides which sensor reading is "the CPU temperature" and which is "the GPU
/// temperature".
///
/// <list type="bullet">
///   <item><b>CPU: the hottest <i>sensor</i> is not the chip's temperature.</b> A
///   <c>CPU Distance to TjMax</c> sensor counts <i>down</i> from the chip's thermal limit, so it
///   is never taken. The chip's own package / Tctl / Tdie reading is preferred, then
///   <c>Core Max</c>, then the warmest per-core or per-CCD reading.</item>
///   <item><b>GPU:</b> the warmest of the sensors labelled <c>GPU Core</c> or <c>GPU</c>.</item>
/// </list>
/// </summary>
internal static class TemperatureSensorSelection
{
    /// <summary>
    /// The chip's own package / Tctl / Tdie reading when present; otherwise <c>Core Max</c>;
    /// otherwise the warmest per-core or per-CCD reading. Never the "Distance to TjMax" sensor,
    /// which is an inverted limit, not a temperature. Only values above 0 and up to 150 count,
    /// which also screens out the bogus 255 / negative readings a firmware gap produces.
    /// </summary>
    public static double? Cpu(IEnumerable<(string Name, double? Value)> sensors)
    {
        (double? Value, int Rank)[] ranked = sensors
            .Where(x => Valid(x.Value))
            .Select(x => (x.Value, Rank: CpuRank(x.Name)))
            .Where(x => x.Rank < int.MaxValue)
            .ToArray();
        // No sensor survived the range and name filters, which also covers an empty input; the
        // caller gets no reading rather than zero.
        if (ranked.Length == 0) return null;

        // Only the best rank present is considered, so a lone package reading of 60 beats a
        // per-core reading of 90.
        int best = ranked.Min(x => x.Rank);
        // Within one rank the warmest wins; with per-core readings 55, 71 and 63 the result is 71.
        return ranked.Where(x => x.Rank == best).Max(x => x.Value);
    }

    /// <summary>
    /// The warmest valid reading among the sensors labelled <c>GPU Core</c> or <c>GPU</c>, or
    /// <c>null</c> when there is none.
    /// </summary>
    public static double? Gpu(IEnumerable<(string Name, double? Value)> sensors) =>
        sensors
            .Where(x => Valid(x.Value)
                        && (x.Name.Equals("GPU Core", StringComparison.OrdinalIgnoreCase)
                            || x.Name.Equals("GPU", StringComparison.OrdinalIgnoreCase)))
            .Select(x => x.Value)
            .Max();

    /// <summary>
    /// Excludes null, zero, negatives, NaN, infinities and anything above 150, so 255 never reaches
    /// either selection.
    /// </summary>
    private static bool Valid(double? value) =>
        value is { } v && v is > 0 and <= 150 && double.IsFinite(value!.Value);

    /// <summary>
    /// How accurately a CPU sensor names the chip's own temperature. Lower wins;
    /// <see cref="int.MaxValue"/> means the sensor is not taken at all.
    /// </summary>
    private static int CpuRank(string name)
    {
        // Tested before every other rule, so a name containing "Distance" is dropped even when it
        // would also match a later pattern.
        if (name.Contains("Distance", StringComparison.OrdinalIgnoreCase)) return int.MaxValue;   // inverted limit
        if (name.Equals("CPU Package", StringComparison.OrdinalIgnoreCase)
         || name.Equals("Core (Tdie)", StringComparison.OrdinalIgnoreCase)
         || name.Equals("Core (Tctl/Tdie)", StringComparison.OrdinalIgnoreCase)) return 0;          // the chip's own reading
        if (name.Equals("Core Max", StringComparison.OrdinalIgnoreCase)) return 1;                  // hottest core
        if (name.StartsWith("CPU Core", StringComparison.OrdinalIgnoreCase)
         || name.StartsWith("Core #", StringComparison.OrdinalIgnoreCase)
         || (name.StartsWith("CCD", StringComparison.OrdinalIgnoreCase)
             && name.EndsWith("(Tdie)", StringComparison.OrdinalIgnoreCase))) return 2;             // per-core / per-CCD

        // Any name no rule recognises is dropped, not ranked last.
        return int.MaxValue;
    }
}
