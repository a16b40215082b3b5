using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// One probe pass in work, which the ray tracing library works through in chunks so a
/// single frame stays inside the timeout the driver gives the GPU.
///
/// Every ray writes its own texel from its own data: (probe centre, 1) and (texel
/// direction, 0), so the chunk size changes nothing in the bake.
/// </summary>
public sealed class ReflectionProbeBakeJob
{
    public ReflectionProbeBakeJob(FixtureLightInstance[] fixtures, ReflectionProbeVolume[] probes)
    {
        Fixtures = fixtures ?? Array.Empty<FixtureLightInstance>();
        Probes   = probes   ?? Array.Empty<ReflectionProbeVolume>();

        const int tileTexels = ReflectionProbeRules.FaceSize * ReflectionProbeRules.FaceSize;

        // 16384 texels a face, 98304 points a probe; 32 probes give about 3.1 million.
        PointCount = Probes.Length * 6 * tileTexels;

        // One pass, no multi sample, so the directions can be built here once.
        Points = new Vector4[PointCount * 2];
        // Each point is two vectors, origin then direction, matching the Points layout that k
        // indexes by two.
        Colors = new float[PointCount * 4];

        int k = 0;

        for (int p = 0; p < Probes.Length; p++)
        for (int f = 0; f < 6; f++)
        for (int j = 0; j < ReflectionProbeRules.FaceSize; j++)
        for (int i = 0; i < ReflectionProbeRules.FaceSize; i++, k++)
        {
            // The w of 1 marks a position and 0 a direction.
            Points[k * 2]     = new Vector4(Probes[p].Center, 1f);
            Points[k * 2 + 1] = new Vector4(ReflectionProbeRules.TexelDirection(f, i, j), 0f);
        }
    }

    public FixtureLightInstance[] Fixtures { get; }
    public ReflectionProbeVolume[] Probes { get; }

    /// <summary>Set here, read by the ray trace library, chunk by chunk.</summary>
    public int ChunkPoints
    {
        get;
        set;
    } = 16384;

    public double TargetChunkMs
    {
        get;
        set;
    } = 60.0;

    public Vector4[] Points { get; }
    public int PointCount { get; }

    /// <summary>
    /// Overwritten in place, four floats per point.
    /// </summary>
    public float[] Colors { get; }

    public int Done { get; set; }

    /// <summary>
    /// What the setups were given, copied into the shape the ray trace library reads.
    /// </summary>
    public Vector3 LampMultiply { get; set; } = Vector3.One;

    public float FixtureIntensity { get; set; } = 1f;

    public float LegacyMix { get; set; } = 1f;

    /// <summary>
    /// Done counts points, not chunks, so it is compared with PointCount directly.
    /// </summary>
    public bool IsComplete => Done >= PointCount;

    /// <summary>The ray trace library's word back, only when it gives up rather than waits.</summary>
    public string? LastProblem { get; set; }
}

/// <summary>
/// A finished bake, what the renderer holds onto between bakes.
///
/// The records are the part the shader reads, levels are what it filters.
/// </summary>
public sealed class BakedReflectionProbes
{
    public BakedReflectionProbes(ReflectionProbeVolume[] probes, ushort[][] levels)
    {
        Probes  = probes ?? Array.Empty<ReflectionProbeVolume>();
        Levels  = levels ?? Array.Empty<ushort[]>();
        // Packed from the stored array, so records hold at most MaxProbes even when more probes
        // are kept.
        Records = ReflectionProbeRules.PackRecords(Probes);
    }

    public ReflectionProbeVolume[] Probes { get; }

    /// <summary>
    /// Mip level 0 downwards, one array a level. 16 bit rgba, at level 0 index ((probe * 6 + face)
    /// * 128 + j) * 128 + i, times 4 for the channel.
    /// </summary>
    public ushort[][] Levels { get; }

    public float[] Records { get; }

    /// <summary>
    /// Counts every probe, including any past MaxProbes that the records leave out.
    /// </summary>
    public int Layers => Probes.Length * 6;

    /// <summary>Resident cost of the levels in bytes.</summary>
    public long GpuBytes
    {
        get
        {
            long b = 0;

            // Two bytes for each half float element.
            foreach (var l in Levels) b += (long)l.Length * 2;

            return b;
        }
    }
}
