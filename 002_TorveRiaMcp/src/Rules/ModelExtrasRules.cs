using System;
using System.Collections.Generic;
using System.Linq;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Rules
{
    /// <summary>
    /// Pure rules for the Model "extras": splines and lights as their own kinds, named
    /// splines and lights groups. No UI-dependent code here, so it unit-tests without WPF.
    ///
    /// Naming a group that is not there, or giving pixel counts to a group of lights, is refused
    /// here, and errors list what the file actually has.
    /// </summary>
    public static class ModelExtrasRules
    {
        /// <summary>Accepted content values. "mesh" and "geometry" are other wordings for the model.</summary>
        public const string ContentAll = "all";
        /// <summary>
        /// "mesh" and "geometry" map to this value in ParseContent.
        /// </summary>
        public const string ContentModel = "model";
        public const string ContentLights = "lights";

        /// <summary>
        /// The ceiling for pixels per meter.
        /// </summary>
        public const double MaxPixelsPerMeter = 1000.0;

        /// <summary>
        /// The inclusive upper bound for pixels_per_spline, with 1 as the lowest.
        /// </summary>
        public const int MaxPixelsPerSpline = 4096;

        /// <summary>
        /// content: "all" (the default), "model", or "lights".
        /// Anything else is refused rather than guessed at.
        /// </summary>
        public static string ParseContent(string? text)
        {
            // A null value defaults to "all", and an empty or blank string also falls through to
            // all.
            switch ((text ?? ContentAll).Trim().ToLowerInvariant())
            {
                case "all":
                case "both":
                case "model_and_lights":
                case "":
                    return ContentAll;
                case "mesh":
                case ContentModel:
                case "geometry":
                    return ContentModel;
                case "lights":
                case "extras":
                case "splines":
                case "splines_and_lights":
                    return ContentLights;
                default:
                    throw new McpToolException(
                        "content must be 'all' (model + splines and lights), 'model' or 'lights'");
            }
        }

        /// <summary>
        /// groups[].kind accepts singular and plural wordings of splines and lights.
        /// kind is what lets a name be told apart from another kind: a file can hold splines and
        /// lights groups with the same name.
        /// </summary>
        public static bool? ParseKind(string? text)
        {
            // No kind (null) means the name may match a group of either kind.
            if (string.IsNullOrWhiteSpace(text)) return null;
            switch (text.Trim().ToLowerInvariant())
            {
                case "spline":
                case "splines":
                case "line":
                case "lines":
                    // false means splines and true means lights, which matches the Lights flag on
                    // file groups.
                    return false;
                case "lights":
                case "fixture":
                case "light":
                case "fixtures":
                    return true;
                default:
                    throw new McpToolException("groups[].kind must be 'splines' or 'lights'");
            }
        }

        /// <summary>
        /// Gives the plural wording used in error messages and in Describe.
        /// </summary>
        public static string KindName(bool lights) => lights ? ContentLights : "splines";

        /// <summary>
        /// Validate an extras spec against what the file contains
        /// (each group's name and whether it is a group of lights).
        /// Errors name the problem and list the file, since a misnamed group is the common one.
        /// </summary>
        public static void Validate(ModelExtrasSpec? spec, IReadOnlyList<(string Name, bool Lights)> fileGroups)
        {
            // The top-level pixel settings are checked even when no groups are given.
            if (spec == null) return;
            CheckPixels(spec.PixelsPerSpline, spec.PixelsPerMeter, "extras");
            if (spec.Groups == null) return;
            foreach (var g in spec.Groups)
            {
                if (g == null || string.IsNullOrWhiteSpace(g.Name))
                    throw new McpToolException("extras.groups[].name is required");
                bool? kind = ParseKind(g.Kind);
                // Names compare trimmed and case-insensitively. A name may match several groups
                // when no kind is given.
                var matches = fileGroups
                    .Where(f => string.Equals(f.Name, g.Name.Trim(), StringComparison.OrdinalIgnoreCase)
                                && (!kind.HasValue || f.Lights == kind.Value))
                    .ToList();
                // The error lists every group in the file, because a misspelled name is the usual
                // cause.
                if (matches.Count == 0)
                    throw new McpToolException(
                        $"The file has no group '{g.Name}'" + (kind.HasValue ? $" of kind '{KindName(kind.Value)}'" : "")
                        + ". Groups in the file: " + Describe(fileGroups));
                string where = $"extras.groups['{g.Name}']";
                CheckPixels(g.PixelsPerSpline, g.PixelsPerMeter, where);
                // pixels apply to splines: refuse them on a name that matches only groups of lights.
                if ((g.PixelsPerSpline.HasValue || g.PixelsPerMeter.HasValue)
                    && matches.All(m => m.Lights))
                    throw new McpToolException(
                        $"{where}: pixel counts apply to splines; '{g.Name}' is a group of lights");
                if (g.Beam != null && FixtureSpecRules.ParseBeamType(g.Beam) == null)
                    throw new McpToolException($"{where}.beam must be 'pixel', 'wallwasher' or 'spotlight'");
            }
        }

        private static void CheckPixels(int? perSpline, double? perMeter, string where)
        {
            // The two pixel settings exclude each other, and that is checked before either range.
            if (perSpline.HasValue && perMeter.HasValue)
                throw new McpToolException($"{where}: pixels_per_spline and pixels_per_meter cannot be combined: pass one of them");
            if (perSpline.HasValue && (perSpline.Value < 1 || perSpline.Value > MaxPixelsPerSpline))
                throw new McpToolException($"{where}.pixels_per_spline must be 1..{MaxPixelsPerSpline}");
            // The negated comparisons make NaN fail both tests, so NaN is refused. Infinity fails
            // the upper bound.
            if (perMeter.HasValue && (!(perMeter.Value > 0) || !(perMeter.Value <= MaxPixelsPerMeter)))
                throw new McpToolException($"{where}.pixels_per_meter must be above 0 and at most {MaxPixelsPerMeter}");
        }

        public static string Describe(IReadOnlyList<(string Name, bool Lights)> fileGroups) =>
            fileGroups.Count == 0
                ? "none"
                : string.Join(", ", fileGroups.Select(f => $"'{f.Name}' ({KindName(f.Lights)})"));
    }
}
