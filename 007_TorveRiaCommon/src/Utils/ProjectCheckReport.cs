/*
 * Holds the outcome of checking a project file and renders it either as a JSON object (ToJson) or
 * as an indented plain-text summary (ToText). Callers fill the load fields and the source
 * snapshot. When a save/reload copy was made, they also fill the roundtrip fields, and both
 * renderers emit that section only when RoundtripPath is set. Warnings are meant to go through
 * AddWarning, which normalises text with CleanWarning and drops duplicates. Once MaxWarnings
 * entries are held, it counts the overflow in the owner's WarningsDropped, which both renderers
 * show.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorveRia.Common.Utils
{
    /// <summary>
    /// Result of a project check: the identity and contents of the loaded project and
    /// optionally the same for a save/reload copy.
    /// </summary>
    public sealed class ProjectCheckReport
    {
        /// <summary>Maximum number of load warnings kept; the rest is counted, not stored.</summary>
        public const int MaxWarnings = 200;

        public string SourcePath { get; set; } = string.Empty;
        public string SourceVersion { get; set; } = string.Empty;
        /// <summary>
        /// Only reported. The text output turns it into a "pre-3.4 format, converted on load" note
        /// after the source version.
        /// </summary>
        public bool LegacyFormatConverted { get; set; }
        public bool Demo { get; set; }
        public string AppVersion { get; set; } = string.Empty;

        public string LoadStage { get; set; } = string.Empty;
        public long LoadMs { get; set; }
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>
        /// Incremented by AddWarning when an owner is passed and the list is already full. Written
        /// to JSON only when above zero.
        /// </summary>
        public int WarningsDropped { get; set; }

        /// <summary>
        /// Null when no snapshot was taken. Both renderers then skip the project section entirely.
        /// </summary>
        public ProjectCheckSnapshot? Source { get; set; }

        /// <summary>
        /// Non-null marks that a roundtrip was attempted. Every other roundtrip member is rendered
        /// only under that condition.
        /// </summary>
        public string? RoundtripPath { get; set; }
        /// <summary>
        /// Null means the save step did not run. JSON then omits "saved", and text shows "-".
        /// </summary>
        public bool? Saved { get; set; }
        public long SaveMs { get; set; }
        public bool? Reloaded { get; set; }
        public long ReloadMs { get; set; }
        /// <summary>
        /// Rendered in both outputs but never capped. ToText passes zero as the dropped count for
        /// it.
        /// </summary>
        public List<string> RoundtripDifferences { get; } = new List<string>();
        public ProjectCheckSnapshot? Copy { get; set; }
        public List<string> CopyWarnings { get; } = new List<string>();

        /// <summary>False would mean the source file was modified.</summary>
        public bool SourceUnchanged { get; set; } = true;

        /// <summary>0 = ok, other = failed.</summary>
        public int ExitCode { get; set; }

        /// <summary>Short error text when the project could not be loaded at all.</summary>
        public string Error { get; set; } = string.Empty;

        // --- JSON output -------------------------------------------------------------------

        public string ToJson()
        {
            using MemoryStream ms = new MemoryStream();
            using (Utf8JsonWriter w = new Utf8JsonWriter(ms, new JsonWriterOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }))
            {
                w.WriteStartObject();
                // "status" is derived only from ExitCode, so a non-empty Error with exit code 0
                // still reports "ok".
                w.WriteString("status", ExitCode == 0 ? "ok" : "error");
                w.WriteNumber("exitCode", ExitCode);
                w.WriteString("result", ProjectCheckExitCodes.Describe(ExitCode));
                // "error" is omitted rather than written empty, so consumers must treat a missing
                // key as no error.
                if (Error.Length > 0) w.WriteString("error", Error);
                w.WriteString("source", SourcePath);
                w.WriteString("sourceVersion", SourceVersion);
                w.WriteBoolean("legacyFormatConverted", LegacyFormatConverted);
                w.WriteBoolean("demo", Demo);
                w.WriteString("appVersion", AppVersion);
                w.WriteString("loadStage", LoadStage);
                w.WriteNumber("loadMs", LoadMs);
                w.WriteBoolean("sourceUnchanged", SourceUnchanged);
                WriteStrings(w, "warnings", Warnings);
                if (WarningsDropped > 0) w.WriteNumber("warningsDropped", WarningsDropped);
                if (Source != null) WriteSnapshot(w, "project", Source);

                // Inside "roundtrip", "saved" and "reloaded" disappear when their step did not
                // run, but the millisecond values are always written and stay 0 in that case.
                if (RoundtripPath != null)
                {
                    w.WriteStartObject("roundtrip");
                    w.WriteString("path", RoundtripPath);
                    if (Saved.HasValue) w.WriteBoolean("saved", Saved.Value);
                    w.WriteNumber("saveMs", SaveMs);
                    if (Reloaded.HasValue) w.WriteBoolean("reloaded", Reloaded.Value);
                    w.WriteNumber("reloadMs", ReloadMs);
                    WriteStrings(w, "differences", RoundtripDifferences);
                    WriteStrings(w, "warnings", CopyWarnings);
                    if (Copy != null) WriteSnapshot(w, "copy", Copy);
                    w.WriteEndObject();
                }

                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Always emits the array, even for an empty list, so these keys are present in every
        /// report.
        /// </summary>
        private static void WriteStrings(Utf8JsonWriter w, string name, IEnumerable<string> items)
        {
            w.WriteStartArray(name);
            foreach (string s in items) w.WriteStringValue(s);
            w.WriteEndArray();
        }

        /// <summary>
        /// Emits one object per snapshot. The per-scene array is followed by the totals.
        /// "objects3dByKind" becomes an object whose property names are the kind keys. The two
        /// issue lists use the same four-field shape via WriteIssues.
        /// </summary>
        private static void WriteSnapshot(Utf8JsonWriter w, string name, ProjectCheckSnapshot s)
        {
            w.WriteStartObject(name);
            w.WriteStartArray("scenes");
            foreach (var sc in s.Scenes)
            {
                w.WriteStartObject();
                w.WriteString("name", sc.Name);
                w.WriteNumber("layers", sc.Layers);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteNumber("layersTotal", s.TotalLayers);
            w.WriteNumber("fixtures", s.Fixtures);
            w.WriteNumber("patchElements", s.PatchElements);
            w.WriteNumber("objects3d", s.SceneObjects);
            w.WriteStartObject("objects3dByKind");
            foreach (var kv in s.SceneObjectKinds) w.WriteNumber(kv.Key, kv.Value);
            w.WriteEndObject();
            w.WriteNumber("skippedObjects3d", s.SkippedSceneObjects);
            // The skipped-kinds text is a single string, written only when non-empty, while the
            // skipped count is always present.
            if (s.SkippedSceneObjectKinds.Length > 0) w.WriteString("skippedObjects3dKinds", s.SkippedSceneObjectKinds);
            WriteIssues(w, "missingResources", s.MissingResources);
            WriteIssues(w, "effectProblems", s.EffectProblems);
            w.WriteEndObject();
        }

        private static void WriteIssues(Utf8JsonWriter w, string name, IEnumerable<ProjectCheckIssue> issues)
        {
            w.WriteStartArray(name);
            foreach (var i in issues)
            {
                w.WriteStartObject();
                w.WriteString("scene", i.Scene);
                w.WriteString("layer", i.Layer);
                w.WriteString("kind", i.Kind);
                w.WriteString("detail", i.Detail);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        // --- Text output ----------------------------------------------------------------------

        public string ToText()
        {
            StringBuilder sb = new StringBuilder();
            // Used only for the millisecond figures, so durations print without culture-specific
            // digit grouping.
            CultureInfo ic = CultureInfo.InvariantCulture;
            sb.AppendLine($"Project check: {SourcePath}");
            sb.AppendLine($"  Result:          {ProjectCheckExitCodes.Describe(ExitCode)} (exit code {ExitCode})");
            if (Error.Length > 0) sb.AppendLine($"  Error:           {Error}");
            // An unknown source version prints as "?". The legacy-conversion note and the demo
            // marker are appended to the same line.
            sb.AppendLine($"  Source version:  {(SourceVersion.Length > 0 ? SourceVersion : "?")}" +
                (LegacyFormatConverted ? " (pre-3.4 format, converted on load)" : string.Empty) + (Demo ? " [demo]" : string.Empty));
            sb.AppendLine($"  App version:     {AppVersion}");
            sb.AppendLine($"  Load stage:      {LoadStage} ({LoadMs.ToString(ic)} ms)");
            sb.AppendLine($"  Source file:     {(SourceUnchanged ? "unchanged" : "MODIFIED")}");

            // The source snapshot is printed in full. The copy further down gets only a one-line
            // count summary.
            if (Source != null) AppendSnapshot(sb, Source, "  ");

            AppendList(sb, "  Load warnings", Warnings, WarningsDropped);

            if (RoundtripPath != null)
            {
                sb.AppendLine($"  Roundtrip copy:  {RoundtripPath}");
                sb.AppendLine($"    Saved:         {Flag(Saved)} ({SaveMs.ToString(ic)} ms)");
                sb.AppendLine($"    Reloaded:      {Flag(Reloaded)} ({ReloadMs.ToString(ic)} ms)");
                // Counts only: individual missing resources and effect problems of the copy are
                // not listed, only how many there are.
                if (Copy != null) sb.AppendLine($"    Copy:          {Copy.Scenes.Count} scenes, {Copy.TotalLayers} layers, {Copy.Fixtures} fixtures, {Copy.SceneObjects} 3D objects, {Copy.MissingResources.Count} missing resources, {Copy.EffectProblems.Count} effect problems");
                AppendList(sb, "    Differences", RoundtripDifferences, 0);
                AppendList(sb, "    Copy load warnings", CopyWarnings, 0);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Maps the three states of a step outcome: null gives "-" (not run), true gives "yes", and
        /// false gives "NO" in capitals so failures stand out.
        /// </summary>
        private static string Flag(bool? value)
        {
            return value.HasValue ? (value.Value ? "yes" : "NO") : "-";
        }

        private static void AppendSnapshot(StringBuilder sb, ProjectCheckSnapshot s, string indent)
        {
            sb.AppendLine($"{indent}Scenes:          {s.Scenes.Count} ({s.TotalLayers} layers)");
            foreach (var sc in s.Scenes) sb.AppendLine($"{indent}  - {sc.Name}: {sc.Layers} layers");
            sb.AppendLine($"{indent}Fixtures:        {s.Fixtures} ({s.PatchElements} patch elements)");
            // Kinds are listed as "key xcount" pairs, e.g. "Light x3, Truss x2". The parenthesis
            // is left out when there are no kinds.
            sb.AppendLine($"{indent}3D objects:      {s.SceneObjects}" +
                (s.SceneObjectKinds.Count > 0 ? " (" + string.Join(", ", s.SceneObjectKinds.Select(kv => $"{kv.Key} x{kv.Value}")) + ")" : string.Empty));
            if (s.SkippedSceneObjects > 0) sb.AppendLine($"{indent}Skipped 3D:      {s.SkippedSceneObjects} ({s.SkippedSceneObjectKinds})");
            sb.AppendLine($"{indent}Missing resources: {s.MissingResources.Count}");
            foreach (var i in s.MissingResources) sb.AppendLine($"{indent}  - [{i.Kind}] scene \"{i.Scene}\", layer \"{i.Layer}\": {i.Detail}");
            sb.AppendLine($"{indent}Effect problems:   {s.EffectProblems.Count}");
            foreach (var i in s.EffectProblems) sb.AppendLine($"{indent}  - [{i.Kind}] scene \"{i.Scene}\", layer \"{i.Layer}\": {i.Detail}");
        }

        private static void AppendList(StringBuilder sb, string title, List<string> items, int dropped)
        {
            // Example: 200 stored items with 7 dropped print "Load warnings: 200 (+7 more not
            // shown)". Items always get a fixed six-space indent, whatever the title's indent.
            sb.AppendLine($"{title}: {items.Count}" + (dropped > 0 ? $" (+{dropped} more not shown)" : string.Empty));
            foreach (string s in items) sb.AppendLine($"      {s}");
        }

        /// <summary>Trims a (possibly multi-line, very long) exception message so a warning stays readable.</summary>
        public static string CleanWarning(string message)
        {
            // Any run of whitespace, including line breaks, becomes one space, so "Line1\r\n
            // Line2" gives "Line1 Line2". Results over 400 characters keep the first 400 plus an
            // ellipsis, 401 characters in all.
            if (string.IsNullOrEmpty(message)) return string.Empty;
            string flat = Regex.Replace(message, @"\s+", " ").Trim();
            return flat.Length > 400 ? flat.Substring(0, 400) + "…" : flat;
        }

        /// <summary>Adds a warning, deduplicating and capping the list.</summary>
        public static void AddWarning(List<string> list, string message, ProjectCheckReport? owner = null)
        {
            // The duplicate test runs on the cleaned text, so messages differing only in
            // whitespace collapse into one entry. It also runs before the cap test, so a repeat
            // arriving when the list is full is not counted as dropped. Without an owner, overflow
            // is discarded silently.
            string clean = CleanWarning(message);
            if (clean.Length == 0 || list.Contains(clean)) return;
            if (list.Count >= MaxWarnings)
            {
                if (owner != null) owner.WarningsDropped++;
                return;
            }
            list.Add(clean);
        }
    }
}
