using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Задание на запекание освещения от приборов по набору точек, выполняемое порциями.
/// </summary>
public sealed class FixtureLightBakeJob
{
    /// <summary>
    /// Null arrays become empty, so all members are non-null after construction.
    /// </summary>
    public FixtureLightBakeJob(FixtureLightInstance[] fixtures, Vector4[] points, int pointCount)
    {
        Fixtures = fixtures ?? Array.Empty<FixtureLightInstance>();
        Points = points ?? Array.Empty<Vector4>();
        // Each point takes two Vector4 slots, so 10 vectors allow at most 5 points, and a negative
        // count becomes 0.
        PointCount = Math.Clamp(pointCount, 0, Points.Length / 2);
        // 16 entries per point; the long product prevents int overflow in the size.
        Entries = new uint[PointCount * 16L];
    }

    public FixtureLightInstance[] Fixtures { get; }

    public Vector4[] Points { get; }

    public int PointCount { get; }

    /// <summary>Результат: записи по точкам.</summary>
    public uint[] Entries { get; }

    /// <summary>Число обработанных точек.</summary>
    public int Done { get; set; }

    public int ChunkPoints { get; set; } = 8192;

    public double TargetChunkMs { get; set; } = 60d;

    public int ShadowSeeds { get; set; } = 4;

    public float HiddenReach { get; set; }

    /// <summary>Все точки обработаны.</summary>
    public bool IsComplete => Done >= PointCount;

    /// <summary>Описание последней проблемы при сборке.</summary>
    public string? LastProblem { get; set; }
}
