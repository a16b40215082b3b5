/*
 * Contract for saveable scene environment settings. It covers background colour, intensity,
 * texture and offsets, camera clip planes and focal length, bloom and streak parameters, object
 * glow and fixture lighting. It also exposes read-only derived values and a ToBloomSettings
 * conversion that gathers the bloom fields.
 */
namespace TorveRia.Common.Interfaces
{
    using TorveRia.Common.Enums.Graphics;
    using TorveRia.Common.Interfaces.Graphics;

    using System.Drawing;

    public interface IEnvironmentSettings : ISaveLoad
    {
        /// <summary>
        /// Nullable, so null is a state separate from every colour. EffectiveSceneBackground is a
        /// read-only colour with no setter.
        /// </summary>
        public Color? SceneBackgroundOverride { get; set; }
        public Color EffectiveSceneBackground { get; }
        public double SceneBackgroundColor { get; set; }
        public double SceneObjectsColor { get; set; }
        public double SceneObjectsIntensity { get; set; }
        public Color SceneObjectsTint { get; set; }
        public Color FixtureBaseColor { get; set; }
        /// <summary>
        /// Returned as a named float tuple of R, G and B rather than as a Color.
        /// </summary>
        public (float R, float G, float B) EffectiveSceneObjectsMultiply { get; }

        public bool BackgroundEnable { get; set; }

        public int Rotation { get; set; }

        public string BackgroundTexturePath { get; set; }

        public double BackgroundOffsetX { get; set; }

        public double BackgroundOffsetY { get; set; }

        public double BackgroundIntensity { get; set; }

        /// <summary>
        /// The camera clip planes are decimals, while CameraFocalLength is a double.
        /// </summary>
        public decimal CameraFar { get; set; }

        public decimal CameraNear { get; set; }

        public double CameraFocalLength { get; set; }

        public bool BloomEnable { get; set; }
        public int BlurPasses { get; set; }
        public decimal BloomIntensity { get; set; }
        public decimal BloomThreshold { get; set; }
        public decimal BloomSize { get; set; }
        public BloomBlendMode BloomBlend { get; set; }

        public BloomShape BloomShape { get; set; }
        public int BloomStreakCount { get; set; }
        public decimal BloomStreakAngle { get; set; }
        public decimal BloomStreakLength { get; set; }
        public decimal BloomStreakIntensity { get; set; }
        public decimal BloomStreakThreshold { get; set; }
        public bool BloomStreakAuto { get; set; }
        public decimal BloomStreakLineStars { get; set; }
        public bool BloomLinear { get; set; }
        public bool ObjectGlowLinear { get; set; }

        public bool ObjectGlowEnable { get; set; }
        public decimal ObjectGlowIntensity { get; set; }
        public decimal ObjectGlowSize { get; set; }
        public BloomBlendMode ObjectGlowBlend { get; set; }

        public bool FixtureLightingEnabled { get; set; }
        /// <summary>
        /// Read-only, so callers cannot set it directly.
        /// </summary>
        public bool IsRealisticLighting { get; }
        public bool ShowBeams { get; set; }
        /// <summary>
        /// These three members have default bodies that return false or 0 and ignore assignments.
        /// An implementation that does not override them keeps no value for them.
        /// </summary>
        public bool FixturePixelsAsPoints { get => false; set {; } }
        public bool FixturePixelPointsTransparent { get => false; set {; } }
        public int FixtureRayCount { get => 0; set {; } }

        public decimal FixtureLightingIntensity { get; set; }

        public decimal FixtureLightingLegacyMix { get; set; }

        public decimal FixtureLightingSoftness { get; set; }

        public bool FixtureLightingPhysicalFalloff { get; set; }

        public bool ReflectFixtureGlow { get; set; }

        public decimal ReflectedFixtureBlur { get; set; }

        public BloomSettings ToBloomSettings();

        public void Reset();

        public void Resize();

        public void Dispose();
    }
}
