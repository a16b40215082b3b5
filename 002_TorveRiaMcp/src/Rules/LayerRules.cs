/*
 * Translates the names a tool caller passes for blend mode, track matte mode and property function
 * type into engine values and back, using three name/value tables that are searched in order. It
 * also checks time ranges, percents, effect reordering and keyframe windows. Each parser first
 * runs the shared Normalize step, so case, surrounding spaces, hyphens and inner spaces do not
 * matter. Each refusal of an unknown name is an McpToolException whose message lists the accepted
 * names, so a caller can correct itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorveRia.Common;
using TorveRia.Common.PropertyValues;
using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Rules
{
    /// <summary>
    /// Pure knowledge, no UI: the names and ranges of the layer rules an editor applies.
    /// </summary>
    public static class LayerRules
    {
        /// <summary>
        /// Blend modes, by caption, with their EffectLayer value.
        /// </summary>
        private static readonly (string Name, BlendModes Value)[] Blend =
        {
            ("normal",           BlendModes.Normal),
            ("multiply",         BlendModes.Multiply),
            ("overlay",          BlendModes.Overlay),
            ("difference",       BlendModes.Difference),
            ("screen",           BlendModes.Screen),
            ("lighten",          BlendModes.Lighten),
            ("color_burn",       BlendModes.ColorBurn),
            ("color_dodge",      BlendModes.ColorDodge),
            ("vivid_light",      BlendModes.VividLight),
            ("linear_light",     BlendModes.LinearLight),
            ("linear_burn",      BlendModes.LinearBurn),
            ("linear_dodge",     BlendModes.LinearDodge),
            ("hard_mix",         BlendModes.HardMix),
            ("dissolve",         BlendModes.Dissolve),
            ("darken",           BlendModes.Darken),
            ("darker_color",     BlendModes.DarkerColor),
            ("add",              BlendModes.Add),
            ("soft_light",       BlendModes.SoftLight),
            ("hard_light",       BlendModes.HardLight),
            ("pin_light",        BlendModes.PinLight),
            ("exclusion",        BlendModes.Exclusion),
            ("subtract",         BlendModes.Subtract),
            ("divide",           BlendModes.Divide),
            ("hue",              BlendModes.Hue),
            ("saturation",       BlendModes.Saturation),
            ("color",            BlendModes.Color),
            ("luminosity",       BlendModes.Luminosity),
            ("lighter_color",    BlendModes.LighterColor),
            ("mask",             BlendModes.Mask),
            ("mask_inverse",     BlendModes.MaskInverse),
            ("luma_mask",        BlendModes.LumaMask),
            ("luma_mask_inverse",BlendModes.LumaMaskInverse),
        };

        /// <summary>The names accepted for blend_mode, in the order a list should show them.</summary>
        public static IReadOnlyList<string> BlendModeNames => Blend.Select(b => b.Name).ToList();

        /// <summary>
        /// Scans Blend in order after normalizing, so " Color-Burn " becomes "color_burn" and
        /// returns BlendModes.ColorBurn.
        /// </summary>
        public static BlendModes ParseBlendMode(string? name)
        {
            string key = Normalize(name);
            foreach (var (blendName, blendMode) in Blend)
            {
                if (blendName == key)
                    return blendMode;
            }

            // Reached only when no caption matches; a blank name never gets here because Normalize
            // throws "name is required" first.
            throw new McpToolException($"blend_mode must be one of: {string.Join(", ", BlendModeNames)}");
        }

        public static string BlendModeName(BlendModes mode)
        {
            foreach (var (name, value) in Blend)
            {
                if (value == mode)
                    return name;
            }

            // Modes absent from Blend are printed as their integer, so any value still gets text,
            // though ParseBlendMode will not accept that number back.
            return ((int)mode).ToString();
        }

        /// <summary>
        /// The track matte is a plain integer on the layer, not an enum.
        /// </summary>
        private static readonly (string Name, int Value)[] Matte =
        {
            ("alpha",          0),
            ("alpha_inverted", 1),
            ("luma",           2),
            ("luma_inverted",  3),
        };

        public static int ParseMatteMode(string? name)
        {
            string key = Normalize(name);
            foreach (var (matteName, matteValue) in Matte)
            {
                if (matteName == key)
                    return matteValue;
            }

            throw new McpToolException($"matte_mode must be one of: {string.Join(", ", Matte.Select(m => m.Name))}");
        }

        /// <summary>
        /// With no match FirstOrDefault yields the default tuple, whose Name is null, so ?? falls
        /// back to the number: 7 gives "7".
        /// </summary>
        public static string MatteModeName(int value) =>
            Matte.FirstOrDefault(m => m.Value == value).Name ?? value.ToString();

        private static readonly (string Name, PropertyFunctionType Value)[] Functions =
        {
            ("sin",   PropertyFunctionType.Sin),
            ("line",  PropertyFunctionType.Line),
            ("pulse", PropertyFunctionType.Pulse),
            ("noise", PropertyFunctionType.Noise),
        };

        public static PropertyFunctionType ParseFunctionType(string? name)
        {
            string key = Normalize(name);
            foreach (var (functionName, functionType) in Functions)
            {
                if (functionName == key)
                    return functionType;
            }

            throw new McpToolException($"function type must be one of: {string.Join(", ", Functions.Select(f => f.Name))}");
        }

        /// <summary>
        /// Uses the same default-tuple fallback as MatteModeName and prints the enum's integer when
        /// Functions has no entry.
        /// </summary>
        public static string FunctionTypeName(PropertyFunctionType type) =>
            Functions.FirstOrDefault(f => f.Value == type).Name ?? ((int)type).ToString();

        /// <summary>
        /// A time span from optional seconds, defaulting to the clip's own bounds, and required not to invert.
        /// </summary>
        public static (TimeSpan Start, TimeSpan End) ResolveTimeRange(double? startSec, double? endSec,
            TimeSpan currentStart, TimeSpan currentEnd)
        {
            // A missing bound keeps the clip's current one, so only the given side changes; a kept
            // start of 2 s with endSec 1.5 then fails the order check below.
            TimeSpan start = startSec.HasValue ? TimeSpan.FromSeconds(startSec.Value) : currentStart;
            TimeSpan end = endSec.HasValue ? TimeSpan.FromSeconds(endSec.Value) : currentEnd;
            // Only start is checked for sign, because end must then exceed it and so is positive
            // too.
            if (start < TimeSpan.Zero)
                throw new McpToolException("time_start_sec cannot be negative");
            // Equal bounds are refused, so a range always has nonzero length.
            if (end <= start)
                throw new McpToolException("time_end_sec must be greater than time_start_sec");
            return (start, end);
        }

        /// <summary>
        /// Percent values are kept within 0 to 100.
        /// </summary>
        public static double ClampPercent(double value)
        {
            // NaN is refused because Math.Clamp would pass it through; infinities are not refused
            // and clamp to 0 or 100.
            if (double.IsNaN(value))
                throw new McpToolException("percent must be a number");
            return Math.Clamp(value, 0, 100);
        }

        /// <summary>
        /// The named ids, in the given order, then the rest in their current order.
        /// Unlisted ids are kept, never dropped.
        /// </summary>
        public static IReadOnlyList<string> Reorder(IReadOnlyList<string> current, IReadOnlyList<string> first)
        {
            // An empty list is an error rather than a no-op.
            if (first == null || first.Count == 0)
                throw new McpToolException("effect_ids is required");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in first)
            {
                // Each listed id must already be among current, compared with default ordinal
                // string equality.
                if (!current.Contains(id))
                    throw new McpToolException($"'{id}' is not a layer of this parent");
                // seen both catches repeats and drives the filter that appends the unlisted ids
                // below.
                if (!seen.Add(id))
                    throw new McpToolException($"'{id}' is listed twice");
            }
            // Current [a, b, c, d] with first [c, a] gives [c, a, b, d].
            return first.Concat(current.Where(id => !seen.Contains(id))).ToList();
        }

        /// <summary>
        /// The keyframes inside a time range, still in the given order.
        /// Bounds are inclusive and nulls are open-ended.
        /// </summary>
        public static IEnumerable<IKeyFrameBase> KeyFramesIn(
            IEnumerable<IKeyFrameBase> keys, double? fromSec, double? toSec)
        {
            // Because this method is an iterator, this check and its exception run only when the
            // result is first enumerated, not at the call.
            if (fromSec.HasValue && toSec.HasValue && toSec < fromSec)
                throw new McpToolException("to_sec must not be less than from_sec");
            // Widens both bounds by one nanosecond so that keys meant to sit exactly on a bound
            // but carrying rounding error from the seconds conversion are still included.
            const double tolerance = 1e-9;
            foreach (var key in keys)
            {
                double sec = key.Time.TotalSeconds;
                if (fromSec.HasValue && sec < fromSec.Value - tolerance) continue;
                if (toSec.HasValue && sec > toSec.Value + tolerance) continue;
                yield return key;
            }
        }

        /// <summary>
        /// Shared by the three parsers; a null or blank name is refused here with a generic message
        /// before any table lookup.
        /// </summary>
        private static string Normalize(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new McpToolException("name is required");
            // "Linear Light", "linear-light" and " LINEAR_LIGHT " all become "linear_light".
            return name.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        }
    }
}
