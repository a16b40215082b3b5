/*
 * Converts fixture specs into the fixture model and reads the model back in the same spec shape,
 * with lengths in metres outside and scene units inside. Validate reports structural problems as
 * messages without throwing. BuildMode and ApplyBeam do not reject bad values: they clamp them, or
 * skip them when they do not apply to the beam type, and they add a line to a caller-supplied
 * warnings list. Beam-type text is normalised by ParseBeamType on the way in and reported under
 * one name by BeamTypeName on the way out. Pan/tilt limits are stored as text parameters keyed by
 * ParametersType.
 */
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using NorraNia;
using NorraNia.Fixtures;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorveRia.Mcp.Rules
{
    /// <summary>
    /// Pure helpers for a fixture spec: validation, beam-type spelling, and build/describe of the
    /// modes, the beam and the pan/tilt sections.
    ///
    /// Lengths are given and reported in metres and are stored as scene units (1 m = 1000 units).
    /// </summary>
    public static class FixtureSpecRules
    {
        /// <summary>
        /// The value is scaled as a double before the decimal cast, so 1.5 m becomes 1500 units.
        /// </summary>
        public static decimal MetersToUnits(double meters) => (decimal)(meters * 1000d);

        /// <summary>
        /// This reverses MetersToUnits, so 2500 units reads back as 2.5 m.
        /// </summary>
        public static double UnitsToMeters(decimal units) => (double)units / 1000d;

        /// <summary>
        /// The structural problems with a spec. An empty list means the spec is writable.
        /// <paramref name="isCreate"/>: a fixture written from scratch needs its name and channels;
        /// patching an existing one does not.
        /// </summary>
        public static List<string> Validate(FixtureSpec? spec, bool isCreate)
        {
            var errors = new List<string>();
            // A null spec returns a single error at once, because none of the other checks can run
            // without it.
            if (spec is null) { errors.Add("spec is required"); return errors; }
            if (isCreate && string.IsNullOrWhiteSpace(spec.Name)) errors.Add("spec.name is required for a new fixture");

            // Pixels is optional, so it is checked only when given, and both axes must be at least
            // 1.
            if (spec.Pixels is { } p && (p.X < 1 || p.Y < 1))
                errors.Add("spec.pixels.x and spec.pixels.y must be >= 1");

            if (isCreate && (spec.Modes == null || spec.Modes.Count == 0))
                errors.Add("spec.modes must contain at least one mode with channels for a new fixture");

            if (spec.Modes is not null)
            {
                // Ids are compared case-insensitively, so 'Basic' and 'basic' count as a repeat.
                // Blank ids are skipped and never collide, because BuildMode builds them from the
                // ordinal.
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < spec.Modes.Count; i++)
                {
                    var m = spec.Modes[i];
                    // A null entry is reported and skipped, so the modes after it are still
                    // checked.
                    if (m is null) { errors.Add($"spec.modes[{i}] is null"); continue; }
                    if (m.Channels == null || m.Channels.Count == 0)
                        errors.Add($"spec.modes[{i}] has no channels");
                    if (!string.IsNullOrWhiteSpace(m.Id) && !ids.Add(m.Id!))
                        errors.Add($"spec.modes[{i}].id '{m.Id}' repeats");
                }
            }

            // Unknown type text is an error here, while ApplyBeam leaves the type unchanged for
            // the same text. The message names only the reported spellings, but ParseBeamType
            // accepts more.
            if (spec.Beam?.Type is not null && ParseBeamType(spec.Beam.Type) is null)
                errors.Add("spec.beam.type must be 'pixel', 'wallwasher' or 'spotlight'");

            return errors;
        }

        /// <summary>Parses a beam type out of its accepted spellings; null when it names none.</summary>
        public static RenderObjectType? ParseBeamType(string? text)
        {
            // The input is trimmed, lower-cased and stripped of hyphens, underscores and spaces
            // before matching, so 'Wall-Washer' and 'wall washer' both become 'wallwasher'. Null
            // is treated as empty and gives null.
            switch ((text ?? string.Empty).Trim().ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", ""))
            {
                case "pixel":
                case "led":
                case "dot":
                    return RenderObjectType.Pixel;
                // These spellings map to Strip, which BeamTypeName reports as 'wallwasher'.
                case "strip":
                case "bar":
                case "wallwasher":
                case "linear":
                    return RenderObjectType.Strip;
                case "spotlight":
                case "projector":
                case "spot":
                    return RenderObjectType.Light;
                default:
                    return null;
            }
        }

        /// <summary>The one short name a beam type is reported as.</summary>
        public static string BeamTypeName(RenderObjectType type) => type switch
        {
            RenderObjectType.Pixel => "pixel",
            RenderObjectType.Strip => "wallwasher",
            RenderObjectType.Light => "spotlight",
            _ => "gdtf",
        };

        /// <summary>Builds one mode out of its spec, clamping anything out of range and saying so.</summary>
        public static FixtureMode BuildMode(FixtureModeSpec spec, int pixelsX, int pixelsY, IList<string> warnings, int ordinal)
        {
            // A blank id or title falls back to the ordinal, so ordinal 2 gives 'mode2' and 'Mode
            // 2'.
            var mode = new FixtureMode
            {
                Id = string.IsNullOrWhiteSpace(spec.Id) ? $"mode{ordinal}" : spec.Id!.Trim(),
                Title = string.IsNullOrWhiteSpace(spec.Title) ? $"Mode {ordinal}" : spec.Title!.Trim(),
            };

            var channels = new List<Channel>();
            for (int i = 0; i < spec.Channels.Count; i++)
            {
                var c = spec.Channels[i];
                // Null channels are dropped without a warning, but i still counts them, so the i +
                // 1 in warnings matches the channel's position in the spec list.
                if (c is null) continue;

                // An unparseable type does not reject the channel: it becomes Other and a warning
                // is added.
                if (!ChannelTypeNames.TryParse(c.Type, out var type))
                {
                    type = NorraNia.Enums.ChannelType.Other;
                    warnings.Add($"mode '{mode.Title}' channel {i + 1}: unknown type '{c.Type}' -> 'other'");
                }

                // A missing pixel defaults to (1,1). A grid size below 1 is treated as 1, so with
                // pixelsX = 4 an x of 6 is warned about and clamped to 4, and with pixelsX = 0
                // every x becomes 1.
                int x = c.Pixel?.X ?? 1, y = c.Pixel?.Y ?? 1;
                if (x < 1 || x > Math.Max(1, pixelsX) || y < 1 || y > Math.Max(1, pixelsY))
                {
                    warnings.Add($"mode '{mode.Title}' channel {i + 1}: pixel ({x},{y}) is outside {pixelsX}x{pixelsY} -> clamped");
                    x = Math.Clamp(x, 1, Math.Max(1, pixelsX));
                    y = Math.Clamp(y, 1, Math.Max(1, pixelsY));
                }

                // Both bounds are forced into 0..255 and swapped if reversed, so Min 200 with Max
                // 50 gives lo 50 and hi 200. The default is then clamped into that range, so a
                // missing default becomes lo.
                int lo = Math.Clamp(c.Min ?? 0, 0, 255), hi = Math.Clamp(c.Max ?? 255, 0, 255);
                if (hi < lo) (lo, hi) = (hi, lo);

                // The title falls back to the type's name. Value ranges default to 0..255 and are
                // stored as invariant-culture strings, with no clamping or swapping, unlike the
                // channel's own min and max.
                var channel = new Channel
                {
                    id = type,
                    title = string.IsNullOrWhiteSpace(c.Title) ? ChannelTypeNames.NameOf(type) : c.Title!.Trim(),
                    x = x,
                    y = y,
                    min = lo,
                    max = hi,
                    def = Math.Clamp(c.Default ?? 0, lo, hi),
                    fix = c.Fixed ?? false,
                    values = (c.Values ?? new List<ChannelValueSpec>())
                        .Where(v => v is not null)
                        .Select(v => new ChannelValue
                        {
                            title = v!.Title ?? string.Empty,
                            min = (v.Min ?? 0).ToString(CultureInfo.InvariantCulture),
                            max = (v.Max ?? 255).ToString(CultureInfo.InvariantCulture),
                        })
                        .ToList(),
                };
                channels.Add(channel);
            }

            // The built channels replace the mode's channel array as a whole.
            mode.Channels = channels.ToArray();
            return mode;
        }

        /// <summary>
        /// Applies a beam spec onto a fixture's beam. Values that do not apply to the beam type are
        /// skipped with a warning; a GDTF beam keeps its length in <see cref="BeamSettings.GdtfBeamLength"/>.
        /// </summary>
        public static void ApplyBeam(BeamSettings beam, BeamSpec spec, IList<string> warnings)
        {
            // Type is applied first because every later branch depends on it. Text that does not
            // parse leaves the current type in place.
            if (spec.Type is not null)
                if (ParseBeamType(spec.Type) is { } type) beam.RenderObjectType = type;

            // The angle is clamped to 0..180, so 270 is stored as 180.
            if (spec.Angle is { } angle) beam.Angle = (decimal)Math.Clamp(angle, 0d, 180d);

            if (spec.LengthM is { } length)
            {
                var value = MetersToUnits(Math.Max(0, length));
                // The same length_m goes to a different field for each type: Height for Light,
                // Depth for Strip, and GdtfBeamLength for any other type. Pixel ignores it with a
                // warning, and a negative length becomes 0.
                switch (beam.RenderObjectType)
                {
                    case RenderObjectType.Light: beam.Height = value; break;
                    case RenderObjectType.Strip: beam.Depth = value; break;
                    case RenderObjectType.Pixel: warnings.Add("beam.length_m ignored: a pixel has no beam"); break;
                    default: beam.GdtfBeamLength = value; break;
                }
            }

            if (spec.WidthM is { } width)
            {
                // Only a Strip stores the width, in Length. Every other type warns and keeps its
                // current value.
                if (beam.RenderObjectType == RenderObjectType.Strip) beam.Length = MetersToUnits(Math.Max(0, width));
                else warnings.Add("beam.width_m applies to 'wallwasher' only — ignored");
            }

            if (spec.SourceRadiusM is { } radius)
            {
                var value = MetersToUnits(Math.Max(0, radius));
                // A Strip keeps its source size in SourceWidth. Every other type, Pixel included,
                // keeps it in SourceRadius, with no warning.
                if (beam.RenderObjectType == RenderObjectType.Strip) beam.SourceWidth = value;
                else beam.SourceRadius = value;
            }

            if (spec.FluxLm is { } flux)
            {
                if (beam.RenderObjectType == RenderObjectType.Pixel) warnings.Add("beam.flux_lm ignored: a pixel has no beam");
                else
                {
                    // Flux is rounded and capped at 1e6, so 1234.6 becomes 1235. Zero or a
                    // negative value stores 0. Any value given also clears LuminousFluxOff.
                    beam.LuminousFlux = flux > 0 ? (decimal)Math.Min(Math.Round(flux), 1e6) : 0m;
                    beam.LuminousFluxOff = false;
                }
            }

            // A positive kelvin value is rounded into 1000..20000, so 500 becomes 1000. Zero or a
            // negative value stores 0, which DescribeBeam reports as null.
            if (spec.ColorTemperatureK is { } kelvin)
            {
                if (beam.RenderObjectType == RenderObjectType.Pixel)
                    warnings.Add("beam.color_temperature_k ignored: a pixel has no beam");
                else
                    beam.ColorTemperature = kelvin > 0 ? (decimal)Math.Clamp(Math.Round(kelvin), 1000d, 20000d) : 0m;
            }
        }

        /// <summary>A fixture's beam in the same shape and units the beam spec uses.</summary>
        public static object DescribeBeam(BeamSettings beam)
        {
            // The length is read from the same per-type field ApplyBeam writes, so it comes back
            // in metres.
            double? length = beam.RenderObjectType switch
            {
                RenderObjectType.Light => UnitsToMeters(beam.Height),
                RenderObjectType.Strip => UnitsToMeters(beam.Depth),
                RenderObjectType.Pixel => null,
                _ => UnitsToMeters(beam.GdtfBeamLength),
            };

            // width_m is null unless the type is Strip, and zero flux or colour temperature reads
            // as null. source_radius_m is always a number, taken from SourceWidth for a Strip.
            return new
            {
                type = BeamTypeName(beam.RenderObjectType),
                angle = (double)beam.Angle,
                length_m = length,
                width_m = beam.RenderObjectType == RenderObjectType.Strip ? (double?)UnitsToMeters(beam.Length) : null,
                source_radius_m = beam.RenderObjectType == RenderObjectType.Strip ? UnitsToMeters(beam.SourceWidth) : UnitsToMeters(beam.SourceRadius),
                flux_lm = beam.LuminousFlux > 0 ? (double?)beam.LuminousFlux : null,
                color_temperature_k = beam.ColorTemperature > 0 ? (double?)beam.ColorTemperature : null,
            };
        }

        /// <summary>Writes pan/tilt min/max onto a fixture's parameter list, overwriting what is there.</summary>
        public static void ApplyPanTilt(List<FixtureParameter> parameters, PanTiltSpec spec)
        {
            void Set(ParametersType id, double? value)
            {
                // A missing spec value leaves the parameter unchanged. A given value is rounded to
                // a whole number and stored as invariant text, so -170.5 becomes '-170'. A
                // parameter is added when no entry with that id exists; otherwise only the first
                // match is updated.
                if (value is not { } v) return;
                var text = ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
                var existing = parameters.FirstOrDefault(x => x.id == id);
                if (existing is null) parameters.Add(new FixtureParameter { id = id, Value = text });
                else existing.Value = text;
            }

            Set(ParametersType.rangeOfPannMin, spec.PanMin);
            Set(ParametersType.rangeOfPannMax, spec.PanMax);
            Set(ParametersType.rangeOfTiltMin, spec.TiltMin);
            Set(ParametersType.rangeOfTiltMax, spec.TiltMax);
        }

        /// <summary>A fixture's pan/tilt window; null when the parameter list is missing or empty.</summary>
        public static object? DescribePanTilt(List<FixtureParameter>? parameters)
        {
            double? Read(ParametersType id)
            {
                var p = parameters?.FirstOrDefault(x => x.id == id);
                // A missing entry, or text that does not parse as an invariant-culture number,
                // reads as null for that field.
                return p is not null && double.TryParse(p.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
            }

            // A null or empty list gives null overall. A non-empty list without pan/tilt entries
            // gives an object whose four fields are all null.
            if (parameters is null || parameters.Count == 0) return null;
            return new
            {
                pan_min = Read(ParametersType.rangeOfPannMin),
                pan_max = Read(ParametersType.rangeOfPannMax),
                tilt_min = Read(ParametersType.rangeOfTiltMin),
                tilt_max = Read(ParametersType.rangeOfTiltMax),
            };
        }
    }
}
