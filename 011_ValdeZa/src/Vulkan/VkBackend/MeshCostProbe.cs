using TorveRia.Common.Graphics;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Measures what each scene feature costs on the GPU: while enabled (LS_MESH_COST_PROBE=1), one
/// frame in every <see cref="CurrentEveryFrames"/> drops one <see cref="MeshCostPart"/> in turn, and
/// the time of the measured passes in that frame is compared with the frames that drop nothing.
/// Code that draws a part asks <see cref="Drop"/> whether to keep it.
/// </summary>
internal static class MeshCostProbe
{
    public static bool Enabled { get; set; } = Environment.GetEnvironmentVariable("LS_MESH_COST_PROBE") == "1";

    /// <summary>One probe frame in this many.</summary>
    public static int CurrentEveryFrames { get; set; } = 8;

    /// <summary>Changes whenever the probe is restarted, so every viewport's series starts afresh.</summary>
    public static int Generation { get; private set; }

    /// <summary>The passes whose time counts as the scene's mesh cost.</summary>
    public static readonly string[] MeasuredLabels = { "глубина + свет (отложенный)", "свет в дымке ½", "отражения ½" };

    /// <summary>Every part that can be dropped.</summary>
    public static readonly MeshCostPart[] Parts = Enum.GetValues<MeshCostPart>().Where(p => p != MeshCostPart.None).ToArray();

    [ThreadStatic] private static MeshCostPart _open;
    [ThreadStatic] private static bool _openUsed;

    public static void Restart() => Generation++;

    /// <summary>Starts a frame that drops <paramref name="part"/> (None drops nothing).</summary>
    public static void Open(MeshCostPart part, string key)
    {
        _open = part;
        _openUsed = false;
    }

    /// <summary>Ends the frame; true when the dropped part was actually asked for (so the frame shows its cost).</summary>
    public static bool Close()
    {
        bool used = _openUsed;
        _open = MeshCostPart.None;
        _openUsed = false;
        return used;
    }

    /// <summary><paramref name="on"/>, unless this frame drops <paramref name="part"/>.</summary>
    public static bool Drop(MeshCostPart part, bool on)
    {
        if (part == MeshCostPart.None || _open != part) return on;
        if (on) _openUsed = true;
        return false;
    }
}

/// <summary>One viewport's probe frames: which part each frame drops, and the measured times.</summary>
internal sealed class MeshCostProbeSeries
{
    private const int MaxSamples = 64;
    private readonly Queue<double> _baseline = new();
    private readonly Dictionary<MeshCostPart, List<double>> _dropped = new();
    private int _generation = -1;
    private long _frame;
    private int _next;

    public bool SawMeasured { get; private set; }

    public void SyncRun(int generation)
    {
        if (generation == _generation) return;
        _generation = generation;
        _baseline.Clear();
        _dropped.Clear();
        _frame = 0;
        _next = 0;
        SawMeasured = false;
    }

    /// <summary>The part the next frame drops: one part in turn every <paramref name="everyFrames"/> frames, else None.</summary>
    public MeshCostPart NextFrame(bool enabled, int everyFrames)
    {
        _frame++;
        if (!enabled || everyFrames <= 0 || MeshCostProbe.Parts.Length == 0 || _frame % everyFrames != 0) return MeshCostPart.None;
        var part = MeshCostProbe.Parts[_next];
        _next = (_next + 1) % MeshCostProbe.Parts.Length;
        return part;
    }

    /// <summary>Records a finished frame; a frame without a measurement or whose part was never drawn is left out.</summary>
    public void Report(MeshCostPart part, bool partActive, double? measuredMs)
    {
        if (measuredMs is not double ms) return;
        SawMeasured = true;
        if (part == MeshCostPart.None)
        {
            _baseline.Enqueue(ms);
            if (_baseline.Count > MaxSamples) _baseline.Dequeue();
            return;
        }
        if (!partActive) return;
        if (!_dropped.TryGetValue(part, out var list)) _dropped[part] = list = new List<double>();
        list.Add(ms);
        if (list.Count > MaxSamples) list.RemoveAt(0);
    }

    /// <summary>Frames measured so far, baseline and dropped.</summary>
    public int SampleCount => _baseline.Count + _dropped.Values.Sum(l => l.Count);

    /// <summary>"part: median ms" for every part with samples, or null when there is none.</summary>
    public string? FormatSummary()
    {
        var parts = MeshCostProbe.Parts.Select(p => (p, cost: MedianCost(p))).Where(x => !double.IsNaN(x.cost))
            .Select(x => $"{x.p}: {x.cost:F2} ms").ToList();
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    public double MeanBaseline(MeshCostPart part) => _baseline.Count == 0 ? double.NaN : _baseline.Average();

    /// <summary>The median saving of dropping <paramref name="part"/> against the baseline mean; NaN without samples.</summary>
    public double MedianCost(MeshCostPart part)
    {
        if (_baseline.Count == 0 || !_dropped.TryGetValue(part, out var list) || list.Count == 0) return double.NaN;
        double mean = _baseline.Average();
        var costs = list.Select(ms => mean - ms).OrderBy(c => c).ToArray();
        int mid = costs.Length / 2;
        return costs.Length % 2 == 1 ? costs[mid] : (costs[mid - 1] + costs[mid]) / 2;
    }
}

/// <summary>Helpers of the lighting debug read-outs.</summary>
internal static class LightingDebugView
{
    /// <summary>The G-buffer stores metres; the scene is in millimetres.</summary>
    public const float GBufferSceneUnitsPerStored = 1000f;

    /// <summary>Exponential smoothing: moves <paramref name="previous"/> by <paramref name="factor"/> of the way to <paramref name="value"/>.</summary>
    public static double Smooth(double previous, double value, double factor) => previous + (value - previous) * factor;
}

/// <summary>Turns a frame's timestamp marks into per-pass times.</summary>
internal static class ViewportZoneMath
{
    /// <summary>
    /// Each mark closes the span since the previous mark (the frame start for the first) and
    /// gives it to its label; boundary marks only start a new span. Marks whose timestamp did not
    /// land are skipped, and the next span starts at the last landed one.
    /// </summary>
    public static List<(string Pass, double Ms)> Passes(ulong start, List<(string Label, ulong Value, bool Available)> marks,
        ulong mask, double nsPerTick)
    {
        var passes = new List<(string Pass, double Ms)>();
        ulong previous = start;
        foreach (var (label, value, available) in marks)
        {
            if (!available) continue;
            if (label != VkSwapchainManager.BoundaryLabel)
            {
                double ms = GpuZoneMath.DeltaMs(previous, value, mask, nsPerTick);
                if (ms >= 0) VkSwapchainManager.AddPass(passes, label, ms);
            }
            previous = value;
        }
        return passes;
    }
}
