/*
 * Holds the scene environment as plain properties and round-trips them through XML by reflection:
 * every public read-write property except SceneBackgroundOverride and Lighting becomes an
 * attribute on one <Environment> element, and the SceneLighting record becomes a nested <Lighting>
 * element. Format and Parse turn values into invariant-culture text and back, with colours as
 * #AARRGGBB hex. Reset copies that same reflected set from a newly constructed instance, so the
 * property initializers serve as the defaults. ToBloomSettings converts the decimal bloom and glow
 * fields into a float BloomSettings value.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Graphics;

namespace NorraNia
{
    /// <summary>
    /// The Environment tab of the 3D scene: background, object shading, fixture light and glow, and the
    /// lighting of the view (<see cref="Lighting"/>). Saved with the project as one XML element whose
    /// attributes are the property names.
    /// </summary>
    public class EnvironmentSettings : IEnvironmentSettings
    {
        /// <summary>The background the theme gives when no override is set.</summary>
        public static readonly Color ThemeBackground = Color.FromArgb(255, 32, 32, 32);

        /// <summary>
        /// Null means no override, so EffectiveSceneBackground falls back to ThemeBackground; it
        /// sits outside the reflected set and is written only when it has a value.
        /// </summary>
        public Color? SceneBackgroundOverride { get; set; }
        public Color EffectiveSceneBackground => SceneBackgroundOverride ?? ThemeBackground;
        public double SceneBackgroundColor { get; set; }
        public double SceneObjectsColor { get; set; } = 1;
        public double SceneObjectsIntensity { get; set; } = 1;
        public Color SceneObjectsTint { get; set; } = Color.White;
        public Color FixtureBaseColor { get; set; } = Color.FromArgb(255, 40, 40, 40);

        public (float R, float G, float B) EffectiveSceneObjectsMultiply
        {
            get
            {
                // Colour and intensity multiply into one factor applied to each tint channel, e.g.
                // SceneObjectsColor 0.5 and intensity 1 with tint (255, 128, 0) gives (0.5, about
                // 0.251, 0); the defaults with a white tint give (1, 1, 1).
                float k = (float)(SceneObjectsColor * SceneObjectsIntensity);
                return (SceneObjectsTint.R / 255f * k, SceneObjectsTint.G / 255f * k, SceneObjectsTint.B / 255f * k);
            }
        }

        public bool BackgroundEnable { get; set; }
        public int Rotation { get; set; }
        public string BackgroundTexturePath { get; set; } = string.Empty;
        public double BackgroundOffsetX { get; set; }
        public double BackgroundOffsetY { get; set; }
        public double BackgroundIntensity { get; set; } = 1;
        public decimal CameraFar { get; set; } = 1000000;
        public decimal CameraNear { get; set; } = 10;
        public double CameraFocalLength { get; set; } = 35;

        public bool BloomEnable { get; set; } = BloomSettings.DefaultEnabled;
        public int BlurPasses { get; set; } = 4;
        public decimal BloomIntensity { get; set; } = (decimal)BloomSettings.DefaultIntensity;
        public decimal BloomThreshold { get; set; } = (decimal)BloomSettings.DefaultThreshold;
        public decimal BloomSize { get; set; } = (decimal)BloomSettings.DefaultSizePercent;
        public BloomBlendMode BloomBlend { get; set; } = BloomSettings.DefaultBlend;
        public BloomShape BloomShape { get; set; } = BloomSettings.DefaultShape;
        public int BloomStreakCount { get; set; } = BloomSettings.DefaultStreakCount;
        public decimal BloomStreakAngle { get; set; } = (decimal)BloomSettings.DefaultStreakAngle;
        public decimal BloomStreakLength { get; set; } = (decimal)BloomSettings.DefaultStreakLength;
        public decimal BloomStreakIntensity { get; set; } = (decimal)BloomSettings.DefaultStreakIntensity;
        public decimal BloomStreakThreshold { get; set; } = (decimal)BloomSettings.DefaultStreakThreshold;
        public bool BloomStreakAuto { get; set; } = BloomSettings.DefaultStreakAuto;
        public decimal BloomStreakLineStars { get; set; } = (decimal)BloomSettings.DefaultStreakLineStars;
        public bool BloomLinear { get; set; } = BloomSettings.DefaultLinear;
        public bool ObjectGlowLinear { get; set; } = BloomSettings.DefaultObjectGlowLinear;
        public bool ObjectGlowEnable { get; set; } = BloomSettings.DefaultObjectGlowEnabled;
        public decimal ObjectGlowIntensity { get; set; } = (decimal)BloomSettings.DefaultObjectGlowIntensity;
        public decimal ObjectGlowSize { get; set; } = (decimal)BloomSettings.DefaultObjectGlowSizePercent;
        public BloomBlendMode ObjectGlowBlend { get; set; } = BloomSettings.DefaultObjectGlowBlend;

        public bool FixtureLightingEnabled { get; set; }
        /// <summary>
        /// Read-only, so it is not stored; it only reflects Lighting.Realistic.
        /// </summary>
        public bool IsRealisticLighting => Lighting.Realistic;
        public bool ShowBeams { get; set; } = true;
        public decimal FixtureLightingIntensity { get; set; } = 1;
        public decimal FixtureLightingLegacyMix { get; set; } = 0.5m;
        public decimal FixtureLightingSoftness { get; set; } = 0.5m;
        public bool FixtureLightingPhysicalFalloff { get; set; }
        public bool ReflectFixtureGlow { get; set; }
        public decimal ReflectedFixtureBlur { get; set; }

        /// <summary>Sun, sky, tone mapping and fog of the 3D view (scene_lighting_*).</summary>
        public SceneLighting Lighting { get; set; } = new SceneLighting();

        /// <summary>
        /// Starts from BloomSettings.Default and overwrites it field by field; decimals become
        /// floats, and the fixture base colour goes from bytes to the 0..1 range.
        /// </summary>
        public BloomSettings ToBloomSettings()
        {
            var s = BloomSettings.Default;
            s.Enabled = BloomEnable;
            s.Intensity = (float)BloomIntensity;
            s.Threshold = (float)BloomThreshold;
            s.SizePercent = (float)BloomSize;
            s.Blend = BloomBlend;
            s.Shape = BloomShape;
            s.StreakCount = BloomStreakCount;
            s.StreakAngleDegrees = (float)BloomStreakAngle;
            s.StreakLengthPercent = (float)BloomStreakLength;
            s.StreakIntensity = (float)BloomStreakIntensity;
            s.StreakThreshold = (float)BloomStreakThreshold;
            s.StreakAuto = BloomStreakAuto;
            s.StreakLineStars = (float)BloomStreakLineStars;
            s.Linear = BloomLinear;
            s.ObjectGlowLinear = ObjectGlowLinear;
            s.ObjectGlowEnabled = ObjectGlowEnable;
            s.ObjectGlowIntensity = (float)ObjectGlowIntensity;
            s.ObjectGlowSizePercent = (float)ObjectGlowSize;
            s.ObjectGlowBlend = ObjectGlowBlend;
            // E.g. the default channel value 40 becomes 40 / 255, about 0.157.
            s.FixtureBaseR = FixtureBaseColor.R / 255f;
            s.FixtureBaseG = FixtureBaseColor.G / 255f;
            s.FixtureBaseB = FixtureBaseColor.B / 255f;
            return s;
        }

        public void Reset()
        {
            var defaults = new EnvironmentSettings();
            // A fresh instance supplies the initializer values, so a changed default only has to
            // be edited in the initializer.
            foreach (var p in Stored()) p.SetValue(this, p.GetValue(defaults));
            // The override and Lighting are reset on their own because Stored() leaves both out.
            SceneBackgroundOverride = null;
            Lighting = new SceneLighting();
        }

        public void Resize()
        {
        }

        public void Dispose()
        {
        }

        // ------------------------------------------------------------------ XML

        private static PropertyInfo[] Stored() => typeof(EnvironmentSettings).GetProperties()
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                        && p.Name != nameof(SceneBackgroundOverride) && p.Name != nameof(Lighting))
            .ToArray();

        /// <summary>
        /// Attribute names are the property names, so renaming a property means files saved before
        /// the rename no longer load that value: HasAttribute fails and the property keeps its
        /// current value.
        /// </summary>
        public void SaveToXml(XmlDocument document, XmlNode node)
        {
            var element = document.CreateElement("Environment");
            foreach (var p in Stored()) element.SetAttribute(p.Name, Format(p.GetValue(this)));
            // Written only when set; LoadFromXml treats a missing attribute as no override.
            if (SceneBackgroundOverride is { } background) element.SetAttribute(nameof(SceneBackgroundOverride), Format(background));
            var lighting = document.CreateElement("Lighting");
            // Init-only properties count as writable here; null values such as an unset Preset are
            // left out and come back as the record's own default.
            foreach (var p in typeof(SceneLighting).GetProperties().Where(p => p.CanWrite))
                if (p.GetValue(Lighting) is { } value) lighting.SetAttribute(p.Name, Format(value));
            element.AppendChild(lighting);
            node.AppendChild(element);
        }

        /// <summary>
        /// Accepts either the &lt;Environment&gt; element itself or a parent that holds one, and
        /// returns without changes when neither is found.
        /// </summary>
        public void LoadFromXml(XmlDocument document, XmlNode node)
        {
            var element = node as XmlElement;
            // A null node gives a null element here, and the null-conditional call below keeps it
            // null, so the method returns at the next check.
            if (element?.Name != "Environment") element = node?.SelectSingleNode("Environment") as XmlElement;
            if (element is null) return;

            foreach (var p in Stored())
                if (element.HasAttribute(p.Name)) p.SetValue(this, Parse(element.GetAttribute(p.Name), p.PropertyType));
            SceneBackgroundOverride = element.HasAttribute(nameof(SceneBackgroundOverride))
                ? (Color)Parse(element.GetAttribute(nameof(SceneBackgroundOverride)), typeof(Color)) : null;

            // Lighting is rebuilt from a fresh record, so any attribute missing from <Lighting>
            // takes the record's initializer value, not the previous Lighting value.
            var lighting = new SceneLighting();
            if (element.SelectSingleNode("Lighting") is XmlElement l)
                foreach (var p in typeof(SceneLighting).GetProperties().Where(p => p.CanWrite && l.HasAttribute(p.Name)))
                    p.SetValue(lighting, Parse(l.GetAttribute(p.Name), Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
            Lighting = lighting;
        }

        /// <summary>
        /// Colours become #AARRGGBB hex, e.g. the opaque theme grey (32, 32, 32) is "#FF202020".
        /// Numbers and enums go through IFormattable with the invariant culture, so 0.5 stays "0.5"
        /// in any locale. A bool is not IFormattable and becomes "True" or "False", which
        /// Convert.ChangeType reads back.
        /// </summary>
        private static string Format(object value) => value switch
        {
            Color c => "#" + c.A.ToString("X2") + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? string.Empty
        };

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            // Hex parsing into an int reads all eight digits as the ARGB bits, so "#FF202020"
            // parses to a negative int that FromArgb still splits into alpha 255 and grey 32.
            if (type == typeof(Color)) return Color.FromArgb(int.Parse(text.TrimStart('#'), NumberStyles.HexNumber));
            // Enums are parsed by the name Format wrote.
            if (type.IsEnum) return Enum.Parse(type, text);
            // Covers bool, int, double and decimal, parsed with the invariant culture to match
            // Format.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The lighting of the 3D view: 'standard' (the camera lamp) or 'realistic' (sun or moon, sky, tone
    /// mapping, fog). A record, so one state can be kept for undo and compared as a whole.
    /// </summary>
    public sealed record SceneLighting
    {
        /// <summary>
        /// These initializers are the values LoadFromXml uses for any attribute missing from the
        /// saved &lt;Lighting&gt; element.
        /// </summary>
        public bool Realistic { get; init; }
        public bool SceneLightingEnabled { get; init; } = true;
        /// <summary>evening, night, or null once a value was set by hand.</summary>
        public string Preset { get; init; }
        /// <summary>sun, moon or none.</summary>
        public string Source { get; init; } = "sun";
        public double SunElevationDeg { get; init; } = 35;
        /// <summary>From north towards east.</summary>
        public double SunAzimuthDeg { get; init; } = 135;
        public double SunIntensity { get; init; } = 1;
        public double SkyIntensity { get; init; } = 1;
        public bool PlaceAndTime { get; init; }
        public double TimeOfDayH { get; init; } = 12;
        /// <summary>none, aces or agx.</summary>
        public string ToneMapping { get; init; } = "aces";
        public double ExposureEv { get; init; }
        public bool Fog { get; init; }
        public bool ProceduralSky { get; init; } = true;
        public bool Shadows { get; init; } = true;
        public bool AmbientOcclusion { get; init; } = true;
    }
}
