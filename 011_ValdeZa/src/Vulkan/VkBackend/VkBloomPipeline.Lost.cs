// Lost pieces of VkBloomPipeline. The bloom GLSL sources are gone: the source constants below are empty, so
// every bloom shader fails to compile, Create leaves the pipelines null and the bloom reports itself
// unavailable (the same path as a failed compile: the frame is drawn without glow). The small types the
// other pieces use are written out.
using Silk.NET.Vulkan;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkBloomPipeline
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>One level of the glow chain: its image, view, memory, framebuffer and size.</summary>
    private struct BloomImage
    {
        public Image Image;
        public ImageView View;
        public DeviceMemory Memory;
        public Framebuffer Fb;
        public uint Width;
        public uint Height;
    }

    /// <summary>The fragment push block of every bloom pass: 16 floats.</summary>
    private struct PushBlock
    {
        public float TexelX, TexelY, SrcW, SrcH;
        public float P0, P1, P2, P3;
        public float Q0, Q1, Q2, Q3;
        public float R0, R1, R2, R3;
    }

    private enum BloomBlend
    {
        None,
        Add,
        Screen,
        ReplaceColorKeepAlpha
    }

    /// <summary>
    /// One glow layer: objects (the object band of the glow mask) or fixtures (the fixture band),
    /// each with its own size, threshold, intensity, blend and base colour.
    /// </summary>
    private readonly struct GlowLayer
    {
        public bool IsFixtures { get; init; }
        public float SizePercent { get; init; }
        public float Threshold { get; init; }
        public float Intensity { get; init; }
        public float StreakIntensityShare { get; init; }
        public BloomBlendMode Blend { get; init; }
        public float MaskMin { get; init; }
        public float MaskMax { get; init; }
        public float BaseR { get; init; }
        public float BaseG { get; init; }
        public float BaseB { get; init; }

        /// <summary>A base share of 0..1 packed for the shader; values outside clamp.</summary>
        public static float BaseOf(float share) => Math.Clamp(float.IsFinite(share) ? share : 0f, 0f, 1f);

        public static GlowLayer Objects(in BloomSettings s) => new()
        {
            IsFixtures = false,
            SizePercent = s.ObjectGlowSizePercent,
            Threshold = 0f,
            Intensity = s.ObjectGlowIntensity,
            StreakIntensityShare = 0f,
            Blend = s.ObjectGlowBlend,
            MaskMin = BloomMask.ObjectBandMin,
            MaskMax = BloomMask.ObjectBandMax,
        };

        public static GlowLayer Fixtures(in BloomSettings s) => new()
        {
            IsFixtures = true,
            SizePercent = s.SizePercent,
            Threshold = s.Threshold,
            Intensity = s.Intensity,
            StreakIntensityShare = s.StreaksActive ? s.StreakIntensity : 0f,
            Blend = s.Blend,
            MaskMin = BloomMask.FixtureBandMin,
            MaskMax = 1f,
            BaseR = BaseOf(s.FixtureBaseR),
            BaseG = BaseOf(s.FixtureBaseG),
            BaseB = BaseOf(s.FixtureBaseB),
        };
    }
}
