using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

public readonly struct RayTracedInstance(
    long contentStamp,
    Matrix4 world,
    Vector3 kd,
    RayTracedInstanceFlags flags,
    float emissiveStrength = 1f,
    int textureId          = 0,
    Vector2 uvOffset = default,
    Vector2 uvTile   = default,
    nint vertices    = 0,
    int vertexCount  = 0,
    nint indices     = 0,
    int indexCount   = 0)
{
    // In bytes: small enough that build or refit is a few microseconds, the count that
    // needs the scratch heaps becomes dozens.
    public const int SmallMeshBytes = 4096;

    // Geometry in the content shared-memory pool, both zero to use the shared quad.
    private readonly nint           vertices    = vertices;
    /// <summary>
    /// Counts are in elements of the pool, and a count of zero on either side makes HasGeometry
    /// false even when the pointer is set.
    /// </summary>
    private readonly int            vertexCount = vertexCount;
    private readonly nint           indices     = indices;
    private readonly int            indexCount  = indexCount;

    /// <summary>
    /// These five are set only through init accessors, so a default instance has zero trace
    /// indices, null LODs, seed zero and an empty box.
    /// </summary>
    private readonly int                 traceIndexCount;
    private readonly ShadowGeometryLod[] shadowLods;
    private readonly int                 windowSeed;
    private readonly Vector3             boundsMin;
    private readonly Vector3             boundsMax;

    public nint Vertices    => vertices;
    public int  VertexCount => vertexCount;
    public nint Indices     => indices;
    public int  IndexCount  => indexCount;

    /// <summary>
    /// The instance carries its own geometry in the content pool rather than sharing the
    /// quad. Every geometry field is required.
    /// </summary>
    public bool HasGeometry => Vertices != nint.Zero && Indices != nint.Zero && VertexCount > 0 && IndexCount >= 3;

    // The content revision the instance was built from; zero when there is none.
    public long ContentStamp => contentStamp;

    // TraceIndexCount, how many indices of this mesh the ray traversal and the shadow map
    // actually read. Zero means the full list.
    public int TraceIndexCount
    {
        // Read raw here; pass it through IndexCountIn before use, which turns zero or an out of
        // range value into the full list.
        get => traceIndexCount;
        init => traceIndexCount = value;
    }

    // Shadow map LODs, ordered from the finest down.
    public ShadowGeometryLod[] ShadowLods
    {
        // Null when never set, so callers must treat a missing array the same as no LODs.
        get => shadowLods;
        init => shadowLods = value;
    }

    // The index count a trace uses out of a mesh's indices, the shorter of the two, a
    // whole number of triangles.
    public static int IndexCountIn(int entryIndexCount, int traceIndexCount)
    {
        // Below one triangle or at least the whole list falls back to the full count, e.g. (300,
        // 0) gives 300 and (300, 400) gives 300.
        if (traceIndexCount < 3 || traceIndexCount >= entryIndexCount) return entryIndexCount;

        // Rounds down to whole triangles, e.g. (300, 100) gives 99.
        return traceIndexCount - traceIndexCount % 3;
    }

    public Matrix4 World             { get; } = world;
    public Vector3 Kd                { get; } = kd;
    public int     TextureId         { get; } = textureId;
    public Vector2 UvOffset          { get; } = uvOffset;

    // Zero tiles once, in the constructor, so every caller meets one share that is valid.
    public Vector2 UvTile { get; } = uvTile == default ? Vector2.One : uvTile;
    /// <summary>
    /// Bit 3 and bits 8 to 31 carry the window glow written by RayTracedWindowGlow.Pack, so other
    /// flags must stay below bit 8 apart from bit 3.
    /// </summary>
    public RayTracedInstanceFlags Flags          { get; } = flags;

    public float EmissiveStrength { get; } = emissiveStrength;

    // A per-building offset added to the window grid, which moves the stops with where the
    // building is; zero gives a free building its default stops of its own.
    public int WindowSeed
    {
        get => windowSeed;
        init => windowSeed = value;
    }

    // Local bounds of the mesh. Empty boxes mean the mesh has none.
    public Vector3 BoundsMin
    {
        get => boundsMin;
        init => boundsMin = value;
    }

    public Vector3 BoundsMax
    {
        get => boundsMax;
        init => boundsMax = value;
    }

    /// <summary>
    /// Every axis must be ordered and at least one must have extent, so a default all-zero box and
    /// a single point both count as no bounds.
    /// </summary>
    public bool HasBounds => BoundsMax.X >= BoundsMin.X && BoundsMax.Y >= BoundsMin.Y && BoundsMax.Z >= BoundsMin.Z
                             && (BoundsMax.X > BoundsMin.X || BoundsMax.Y > BoundsMin.Y || BoundsMax.Z > BoundsMin.Z);
}
