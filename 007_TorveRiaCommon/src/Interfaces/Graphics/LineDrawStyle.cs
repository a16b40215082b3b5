using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Line-draw mode for debug lines: depth test on or off, plus optional
/// distance-based alpha fade parameters.</summary>
public readonly struct LineDrawStyle
{
    /// <summary>
    /// Default leaves depth test off and the fade range 0/0, so these lines draw as an unfaded
    /// overlay over everything.
    /// </summary>
    public static readonly LineDrawStyle Overlay = default;

    /// <summary>
    /// The fade values default to 0, which leaves HasFade false; fadeEnd must exceed fadeStart for
    /// any fade to apply.
    /// </summary>
    public LineDrawStyle(bool depthTest, float fadeStart = 0f, float fadeEnd = 0f, float farAlpha = 0f, bool clearsBloomMask = false)
    {
        DepthTest = depthTest;
        FadeStart = fadeStart;
        FadeEnd = fadeEnd;
        FarAlpha = farAlpha;
        ClearsBloomMask = clearsBloomMask;
    }

    /// <summary>Whether drawing these lines clears the bloom mask.</summary>
    public bool ClearsBloomMask { get; }

    /// <summary>Depth test on (occluded by solids) or off (overlay).</summary>
    public bool DepthTest { get; }

    /// <summary>Distance at which the alpha fade starts. FadeEnd ≤ FadeStart
    /// (e.g. 0/0 — the default) disables the fade entirely.</summary>
    public float FadeStart { get; }

    /// <summary>See <see cref="FadeStart"/>.</summary>
    public float FadeEnd { get; }

    /// <summary>See <see cref="FadeStart"/>.</summary>
    public float FarAlpha { get; }

    /// <summary>True when the fade params are active.</summary>
    public bool HasFade => FadeEnd > FadeStart;
}

/// <summary>
/// Per-mesh-draw material params: reflection tier, LED screen, lit windows, specular,
/// alpha cutout, interior mapping and material maps, packed into shader values.
/// <see cref="None"/> leaves a mesh untouched.
/// </summary>
public readonly struct MeshGlassParams
{
    /// <summary>
    /// Default has Mode 0, no maps and no windows; the packed values then give zero reflectivity
    /// and zero flags, and the room style reads as 0 rather than the -1 initializer, because
    /// default skips field initializers.
    /// </summary>
    public static readonly MeshGlassParams None = default;

    public MeshGlassParams(int mode, float reflectivity, float fresnel, bool tint, float envIntensity, float envRoughness, float sceneRoughness, float fixtureBoost, int debug = 0)
    {
        Mode = mode;
        Reflectivity = reflectivity;
        Fresnel = fresnel;
        Tint = tint;
        EnvIntensity = envIntensity;
        EnvRoughness = envRoughness;
        SceneRoughness = sceneRoughness;
        FixtureBoost = fixtureBoost;
        Debug = debug;
    }

    public int Mode { get; }

    public float Reflectivity { get; }

    public float Fresnel { get; }

    public bool Tint { get; }

    public float EnvIntensity { get; }

    public float EnvRoughness { get; }

    public float SceneRoughness { get; }

    public float FixtureBoost { get; }

    public int Debug { get; }

    public float WindowLitShare { get; init; }

    public float WindowGlow { get; init; }

    public float WindowWarmth { get; init; }

    public bool IsLedScreen { get; init; }

    public float LedPixelGrid { get; init; }

    public float LedGlowAlpha { get; init; }

    /// <summary>
    /// A negative return marks an LED screen in the slot that otherwise carries Fresnel, e.g. grid
    /// 0.5 gives -1.5; the result is always ≤ -1, so it cannot clash with a non-negative Fresnel.
    /// </summary>
    public float PackedLedScreen(bool illumination)
    {
        if (IsLedScreen && illumination)
        {
            return -(1f + System.Math.Clamp(LedPixelGrid, 0f, 1f));
        }
        return Fresnel;
    }

    /// <summary>
    /// The same slot carries the glow alpha on LED screens and FixtureBoost otherwise; both
    /// conditions must match PackedLedScreen so the shader reads the two slots together.
    /// </summary>
    public float PackedLedGlow(bool illumination)
    {
        if (IsLedScreen && illumination)
        {
            return LedGlowAlpha;
        }
        return FixtureBoost;
    }

    public int WindowSeed { get; init; }

    public const int VertexWindowSeed = 4096;

    /// <summary>Packed window encoding: the clamped seed plus the lit share (below 1).</summary>
    public float PackedWindowShare => WindowLitShare > 0.001f ? System.Math.Clamp(WindowSeed, 0, VertexWindowSeed) + System.Math.Min(WindowLitShare, 0.999f) : 0f;

    /// <summary>
    /// -1 means no room style; the other fields on this line default to zero.
    /// </summary>
    public int WindowRoomStyle { get; init; } = -1;

    /// <summary>
    /// Warmth sits in 0..1; a room style adds 2 for style 0 and 4 for style 1 or above, e.g. warmth
    /// 0.3 with style 1 gives 4.3.
    /// </summary>
    public float PackedWindowWarmth => System.Math.Clamp(WindowWarmth, 0f, 1f) + (WindowRoomStyle >= 0 ? 2f + 2f * System.Math.Min(WindowRoomStyle, 1) : 0f);

    public bool HasWindows => WindowLitShare > 0.001f && WindowGlow > 0.001f;

    public MeshGlassParams WithWindows(float share, float glow, float warmth, int seed = 0, int roomStyle = -1) => this with
    {
        WindowLitShare = share,
        WindowGlow = glow,
        WindowWarmth = warmth,
        WindowSeed = seed,
        WindowRoomStyle = roomStyle,
    };

    public bool Specular { get; init; }

    public float Roughness { get; init; }

    public float Metallic { get; init; }

    public float SpecularReflectivity { get; init; }

    /// <summary>A copy with specular enabled and the given roughness, metallic and reflectivity.</summary>
    public MeshGlassParams WithSpecular(float roughness, float metallic = 0f, float reflectivity = 1f) => this with
    {
        Specular = true,
        Roughness = roughness,
        Metallic = metallic,
        SpecularReflectivity = reflectivity,
    };

    public float PackedReflectivity
    {
        get
        {
            // A reflection mode takes precedence, and Reflectivity is then returned unclamped; the
            // specular reflectivity applies only when Mode ≤ 0.
            if (Mode > 0)
                return Reflectivity;
            if (!Specular)
                return 0f;
            return System.Math.Clamp(SpecularReflectivity, 0f, 1f);
        }
    }

    public float PackedMetallic => Specular ? System.Math.Clamp(Metallic, 0f, 1f) : 0f;

    /// <summary>
    /// Roughness 0..1 maps to 0.25..0.75, so an enabled specular never packs to 0, which stands for
    /// specular off.
    /// </summary>
    public float PackedSpecular => Specular ? 0.25f + 0.5f * System.Math.Clamp(Roughness, 0f, 1f) : 0f;

    public bool AlphaCutout { get; init; }

    public bool AlphaOnly { get; init; }

    /// <summary>
    /// Codes: 0 untextured, 1 textured, 2 textured with cutout, 3 cutout with AlphaOnly; AlphaOnly
    /// has no effect without AlphaCutout.
    /// </summary>
    public float PackedTextureMode(bool hasTexture)
    {
        if (hasTexture)
        {
            if (AlphaCutout)
            {
                if (!AlphaOnly)
                {
                    return 2f;
                }
                return 3f;
            }
            return 1f;
        }
        return 0f;
    }

    public int InteriorTextureId { get; init; }

    public float InteriorDepth { get; init; }

    public int InteriorTilesU { get; init; }

    public int InteriorTilesV { get; init; }

    public float InteriorBrightness { get; init; }

    public bool InteriorEmissive { get; init; }

    public bool InteriorBySize { get; init; }

    public float InteriorWindowSize { get; init; }

    public bool HasInterior => InteriorTextureId != 0;

    /// <summary>
    /// Always ≤ -2, so the sign marks interior data. Flags step by 4 and depth is clamped to
    /// 0.05..3, so 1 + depth stays below the next step; e.g. emissive with depth 1 gives -(1 + 4 +
    /// 1) = -6.
    /// </summary>
    public float PackedInteriorFlags => -(1f + ((InteriorEmissive ? 1 : 0) | (InteriorBySize ? 2 : 0)) * 4f + System.Math.Clamp(InteriorDepth, 0.05f, 3f));

    /// <summary>
    /// By size the value is the window size, at least 0.001; otherwise the tiles pack as U*256 + V
    /// with each kept to 1..64, e.g. 4x2 gives 1026.
    /// </summary>
    public float PackedInteriorLayout => InteriorBySize ? System.Math.Max(InteriorWindowSize, 0.001f) : System.Math.Clamp(InteriorTilesU, 1, 64) * 256f + System.Math.Clamp(InteriorTilesV, 1, 64);

    public MeshGlassParams WithInterior(int textureId, float depth, int tilesU, int tilesV, float brightness, bool emissive, bool bySize, float windowSizeUnits) => this with
    {
        InteriorTextureId = textureId,
        InteriorDepth = depth,
        InteriorTilesU = tilesU,
        InteriorTilesV = tilesV,
        InteriorBrightness = brightness,
        InteriorEmissive = emissive,
        InteriorBySize = bySize,
        InteriorWindowSize = windowSizeUnits,
    };

    /// <summary>Mode &gt; 0 with a non-negligible reflectivity.</summary>
    public bool IsActive => Mode > 0 && Reflectivity > 0.001f;

    /// <summary>True when active and the mode is 2 or higher.</summary>
    public bool NeedsSceneProbe => IsActive && Mode >= 2;

    /// <summary>
    /// Bits 0-1 hold Mode, bit 2 Tint, bits 3-4 Debug, bits 5-17 the map flags, and bits 18-19 the
    /// no-reflect flags. Every part is clamped to its own bits, so the sum acts as a bitwise OR and
    /// stays below 2^24, which a float holds exactly.
    /// </summary>
    public float PackedFlags => System.Math.Clamp(Mode, 0, 3) + (Tint ? 4f : 0f) + System.Math.Clamp(Debug, 0, 3) * 8f + PackedMapFlags + (NoReflectGlow ? NoReflectGlowBit : 0f) + (NoReflectPixels ? NoReflectPixelsBit : 0f);

    /// <summary>
    /// Bit 18 of <see cref="PackedFlags"/>.
    /// </summary>
    public bool NoReflectGlow { get; init; }

    public const float NoReflectGlowBit = 262144f;

    /// <summary>Bit 19 of <see cref="PackedFlags"/>.</summary>
    public bool NoReflectPixels { get; init; }

    public const float NoReflectPixelsBit = 524288f;

    public int NormalTextureId { get; init; }

    public float NormalStrength { get; init; }

    public bool NormalGreenDown { get; init; }

    // Normal strength quantized in steps of 1/8 to a 0..15 code; a non-finite strength reads as 1.
    public static int NormalStrengthCode(float strength) => System.Math.Clamp((int)MathF.Round((float.IsFinite(strength) ? strength : 1f) * 8f) - 1, 0, 15);

    public int OrmTextureId { get; init; }

    public bool HasNormalMap => NormalTextureId != 0;

    public bool HasOrmMap => OrmTextureId != 0;

    public int EmissionTextureId { get; init; }

    // Emission strength quantized in steps of 1/4 to a 0..15 code; a non-finite strength reads as 1.
    public float EmissionStrength { get; init; }

    public bool OrmAmbientOcclusion { get; init; }

    public bool HasEmissionMap => EmissionTextureId != 0;

    /// <summary>
    /// Steps of 1/4 less one: strength 1 gives code 3, and 4 or more saturates at 15.
    /// </summary>
    public static int EmissionStrengthCode(float strength) => System.Math.Clamp((int)MathF.Round((float.IsFinite(strength) ? strength : 1f) * 4f) - 1, 0, 15);

    /// <summary>
    /// Map encoding: bit 5 normal present, bit 6 ORM present, bit 7 normalGreenDown,
    /// bits 8-11 normal strength code, bit 12 ORM ambient occlusion, bit 13 emission present,
    /// bits 14-17 emission strength code.
    /// </summary>
    public float PackedMapFlags => (HasNormalMap ? 32f + (NormalGreenDown ? 128f : 0f) + NormalStrengthCode(NormalStrength) * 256f : 0f) + (HasOrmMap ? 64f + (OrmAmbientOcclusion ? 4096f : 0f) : 0f) + (HasEmissionMap ? 8192f + EmissionStrengthCode(EmissionStrength) * 16384f : 0f);

    public MeshGlassParams WithEmission(int emissionTextureId, float emissionStrength, bool ormAmbientOcclusion) => this with
    {
        EmissionTextureId = emissionTextureId,
        EmissionStrength = emissionStrength,
        OrmAmbientOcclusion = ormAmbientOcclusion,
    };

    /// <summary>
    /// A copy with the normal map and ORM map settings replaced; every other field is carried over.
    /// </summary>
    public MeshGlassParams WithMaps(int normalTextureId, float normalStrength, bool normalGreenDown, int ormTextureId) => this with
    {
        NormalTextureId = normalTextureId,
        NormalStrength = normalStrength,
        NormalGreenDown = normalGreenDown,
        OrmTextureId = ormTextureId,
    };
}

/// <summary>
/// A (first, count) index range into an existing uploaded mesh. Two shapes: the single-range
/// form (<c>List == null</c>) and the <see cref="MeshIndexRangeList"/> form, which describes
/// several segments for one multi-draw call.
/// </summary>
public readonly struct MeshIndexRange
{
    public readonly int First;
    public readonly int Count;
    public readonly MeshIndexRangeList List;

    public MeshIndexRange(int first, int count)
    {
        First = first;
        Count = count;
        List = null;
    }

    public MeshIndexRange(MeshIndexRangeList list)
    {
        List = list;
        if (list == null || list.Length == 0)
        {
            First = 0;
            Count = 0;
        }
        else
        {
            // Span gives the bounding range, so First/Count can include gaps between segments;
            // TotalIndices, not Count, gives the number actually drawn.
            list.Span(out First, out int end);
            Count = end - First;
        }
    }

    /// <summary>True when neither form is set — the whole mesh draws.</summary>
    public bool IsWhole => Count <= 0 && List == null;

    /// <summary>How many indices this range draws (all of them when neither form is set).</summary>
    public int DrawnIndexCount(int meshIndexCount) => List != null ? List.TotalIndices : (IsWhole ? meshIndexCount : Count);

    /// <summary>Resolve to (first, count). False when the resolved range falls outside
    /// <paramref name="indexCount"/>.</summary>
    public bool TryResolve(int indexCount, out int first, out int count)
    {
        if (List != null)
        {
            first = First;
            count = Count;
            // Each segment is checked on its own; First/Count are only the bounding span.
            return List.Length > 0 && List.FitsIn(indexCount);
        }
        if (IsWhole)
        {
            first = 0;
            count = indexCount;
            return indexCount > 0;
        }
        first = First;
        count = Count;
        // Checking in long keeps First + Count from wrapping past int.MaxValue.
        return First >= 0 && (long)First + Count <= indexCount;
    }
}

/// <summary>
/// An ordered set of (first, count) index segments for ONE multi-draw call. <see cref="Add"/>
/// coalesces a range that continues the previous one.
/// </summary>
public sealed class MeshIndexRangeList
{
    private int[] _first = new int[64];

    private int[] _count = new int[64];

    public int Length { get; private set; }

    public int TotalIndices { get; private set; }

    public int FirstAt(int i) => _first[i];

    public int CountAt(int i) => _count[i];

    public void Clear()
    {
        Length = 0;
        TotalIndices = 0;
        // GPU bookkeeping resets with the ranges, so a reused list drops command records tied to
        // its old contents.
        GpuTicket = 0;
        GpuFirstCommand = 0;
        GpuCommandCount = 0;
    }

    /// <summary>
    /// Opaque GPU command-region bookkeeping; reset by <see cref="Clear"/>.
    /// </summary>
    public int GpuTicket { get; private set; }

    public int GpuFirstCommand { get; private set; }

    public int GpuCommandCount { get; private set; }

    public void SetGpuCommands(int ticket, int firstCommand, int commandCount)
    {
        GpuTicket = ticket;
        GpuFirstCommand = firstCommand;
        GpuCommandCount = commandCount;
    }

    public void Add(int first, int count)
    {
        if (count <= 0)
        {
            return;
        }
        // Counted before coalescing, so merged and new segments both add to the total.
        TotalIndices += count;
        int n = Length;
        // A range starting exactly where the last ended extends it, so a contiguous run costs one
        // draw command.
        if (n > 0 && _first[n - 1] + _count[n - 1] == first)
        {
            _count[n - 1] += count;
            return;
        }
        if (n == _first.Length)
        {
            // The capacity doubles from 64, and both arrays grow together so their indices stay
            // aligned.
            Array.Resize(ref _first, n * 2);
            Array.Resize(ref _count, n * 2);
        }
        _first[n] = first;
        _count[n] = count;
        Length = n + 1;
    }

    /// <summary>Span [first, end) covering every range; (0, 0) when empty.</summary>
    public void Span(out int first, out int end)
    {
        first = int.MaxValue;
        end = 0;
        for (int i = 0; i < Length; i++)
        {
            if (_first[i] < first)
            {
                first = _first[i];
            }
            int e = _first[i] + _count[i];
            if (e > end)
            {
                end = e;
            }
        }
        if (Length == 0)
        {
            first = 0;
        }
    }

    public bool FitsIn(int indexCount)
    {
        for (int i = 0; i < Length; i++)
        {
            if (_first[i] < 0 || _first[i] + (long)_count[i] > indexCount)
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// A content-stamped view of CPU mesh data for upload: vertex and index pointers with their
/// counts. This type owns no resource.
/// </summary>
public readonly struct NativeMeshUpload
{
    public readonly long ContentStamp;

    public readonly nint Vertices;

    public readonly int VertexCount;

    public readonly nint Indices;

    public readonly int IndexCount;

    public NativeMeshUpload(long contentStamp, nint vertices, int vertexCount, nint indices, int indexCount)
    {
        ContentStamp = contentStamp;
        Vertices = vertices;
        VertexCount = vertexCount;
        Indices = indices;
        IndexCount = indexCount;
    }
}
