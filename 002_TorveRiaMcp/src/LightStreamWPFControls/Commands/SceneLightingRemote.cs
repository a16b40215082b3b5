/*
 * Reads and changes the 3D scene lighting held in the current project's EnvironmentSettings,
 * returning its state as an anonymous object with snake_case member names. Each change builds a
 * new SceneLighting from the current one with a with expression, so values not named stay as they
 * were. It then hands the old and new state, together with the fixture-lighting switch, to a
 * ValueChangeCommand run through the global command manager as one undo step. Invalid input raises
 * McpToolException with a message listing what is accepted.
 */
using System;
using NorraNia;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Permissions;

namespace LightStreamWPFControls.Commands
{
    /// <summary>
    /// The lighting of the 3D view as the remote clients (MCP, web) drive it: read the state, apply a
    /// preset, set single values. The state lives in the project's environment settings; every change is
    /// one undo step. The renderer that shows it is not part of this build.
    /// </summary>
    public static class SceneLightingRemote
    {
        public static object Read()
        {
            var env = Environment();
            return Describe(env.Lighting, env.FixtureLightingEnabled);
        }

        public static object ApplyPreset(string preset)
        {
            var env = Environment();
            var current = env.Lighting;
            // The preset name is trimmed and lower-cased, so " Night " works; null or any other
            // name throws. Fields a preset does not list, such as ProceduralSky and
            // AmbientOcclusion, keep their current values.
            var next = (preset ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "evening" => current with
                {
                    Realistic = true, SceneLightingEnabled = true, Preset = "evening", Source = "sun", SunElevationDeg = 4,
                    SunAzimuthDeg = 285, SunIntensity = 1.2, SkyIntensity = 0.35, PlaceAndTime = true, TimeOfDayH = 20.5,
                    ToneMapping = "aces", ExposureEv = 0.7, Fog = true, Shadows = true
                },
                "night" => current with
                {
                    Realistic = true, SceneLightingEnabled = true, Preset = "night", Source = "moon", SunElevationDeg = 30,
                    SunAzimuthDeg = 160, SunIntensity = 0.12, SkyIntensity = 0.05, PlaceAndTime = true, TimeOfDayH = 23.5,
                    ToneMapping = "aces", ExposureEv = 2.0, Fog = false, Shadows = true
                },
                _ => throw new McpToolException("preset must be 'evening' or 'night'")
            };

            // A preset leaves the fixture-lighting switch as it is, and the undo step is named
            // after the preset.
            Apply(env, next, env.FixtureLightingEnabled, "Lighting preset " + next.Preset);
            return Read();
        }

        /// <summary>Changes the given values (null = keep); numbers are clamped to their ranges.</summary>
        public static object Set(string mode, bool? sceneLighting, string source, double? sunElevationDeg, double? sunAzimuthDeg,
            double? sunIntensity, double? skyIntensity, bool? placeAndTime, double? timeOfDayH, string toneMapping,
            double? exposureEv, bool? fog, bool? proceduralSky, bool? fixtureLighting)
        {
            var env = Environment();
            var l = env.Lighting;
            // Any Set call clears Preset, even one that changes nothing else. Azimuth wraps into
            // 0..360 instead of clamping: -30 becomes 330 and 725 becomes 5, while NaN or an
            // infinity keeps the current value.
            var next = l with
            {
                Preset = null,
                Realistic = mode is null ? l.Realistic : Pick(mode, "mode", "standard", "realistic") == "realistic",
                SceneLightingEnabled = sceneLighting ?? l.SceneLightingEnabled,
                Source = source is null ? l.Source : Pick(source, "source", "sun", "moon", "none"),
                SunElevationDeg = Clamp(sunElevationDeg, l.SunElevationDeg, -90, 90),
                SunAzimuthDeg = sunAzimuthDeg is { } az && double.IsFinite(az) ? (az % 360 + 360) % 360 : l.SunAzimuthDeg,
                SunIntensity = Clamp(sunIntensity, l.SunIntensity, 0, 100),
                SkyIntensity = Clamp(skyIntensity, l.SkyIntensity, 0, 100),
                PlaceAndTime = placeAndTime ?? l.PlaceAndTime,
                TimeOfDayH = Clamp(timeOfDayH, l.TimeOfDayH, 0, 24),
                ToneMapping = toneMapping is null ? l.ToneMapping : Pick(toneMapping, "tone_mapping", "none", "aces", "agx"),
                ExposureEv = Clamp(exposureEv, l.ExposureEv, -10, 10),
                Fog = fog ?? l.Fog,
                ProceduralSky = proceduralSky ?? l.ProceduralSky
            };

            Apply(env, next, fixtureLighting ?? env.FixtureLightingEnabled, "Lighting");
            return Read();
        }

        private static void Apply(EnvironmentSettings env, SceneLighting next, bool fixtureLighting, string name)
        {
            // Both sides are captured as (lighting, fixture switch) tuples. The setter unpacks
            // whichever tuple it receives and writes both values, so a single undo step covers
            // both.
            var before = (env.Lighting, env.FixtureLightingEnabled);
            var after = (next, fixtureLighting);
            GlobalCommands.CommandsManager.Execute(new ValueChangeCommand(v =>
            {
                var (lighting, fixtures) = ((SceneLighting, bool))v;
                env.Lighting = lighting;
                env.FixtureLightingEnabled = fixtures;
            }, before, after, name));
        }

        /// <summary>
        /// Throws when there is no current project, no scene, no environment settings, or settings
        /// of another type.
        /// </summary>
        private static EnvironmentSettings Environment() =>
            ContainerLocator.Container.Resolve<ICurrentLsProjectService>().CurrentProject?.Scene?.EnvironmentSettings as EnvironmentSettings
            ?? throw new McpToolException("The project has no 3D scene environment.");

        private static string Pick(string value, string name, params string[] allowed)
        {
            var key = value.Trim().ToLowerInvariant();
            // Returns the normalised key, so the stored value is lower-case; otherwise the message
            // lists the allowed words.
            return Array.IndexOf(allowed, key) >= 0 ? key
                : throw new McpToolException($"{name} must be one of: {string.Join(", ", allowed)}");
        }

        /// <summary>
        /// A null, NaN or infinite value keeps the current one; any other value is clamped, so an
        /// elevation of 120 stores 90.
        /// </summary>
        private static double Clamp(double? value, double current, double min, double max) =>
            value is { } v && double.IsFinite(v) ? Math.Clamp(v, min, max) : current;

        /// <summary>
        /// sun_color is derived, not stored: the moon source gets one fixed colour, a sun below 10
        /// degrees elevation a second, and any other state a third.
        /// </summary>
        private static object Describe(SceneLighting l, bool fixtureLighting) => new
        {
            mode = l.Realistic ? "realistic" : "standard",
            scene_lighting = l.SceneLightingEnabled,
            preset = l.Preset,
            source = l.Source,
            sun_elevation_deg = l.SunElevationDeg,
            sun_azimuth_deg = l.SunAzimuthDeg,
            sun_intensity = l.SunIntensity,
            sun_color = l.Source == "moon" ? "#B4C8FF" : l.SunElevationDeg < 10 ? "#FFB070" : "#FFF4E0",
            sky_intensity = l.SkyIntensity,
            place_and_time = l.PlaceAndTime,
            time_of_day_h = l.TimeOfDayH,
            tone_mapping = l.ToneMapping,
            exposure_ev = l.ExposureEv,
            fog = l.Fog,
            procedural_sky = l.ProceduralSky,
            shadows = l.Shadows,
            ambient_occlusion = l.AmbientOcclusion,
            fixture_lighting = fixtureLighting
        };
    }
}
