using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ISFLibrary;

/// <summary>
/// One exposed input from the ISF JSON block. Property names are the on-disk ISF keys.
/// Unknown keys (LS_*) land in <see cref="Extra"/> via JsonExtensionData, so every
/// other ISF consumer keeps parsing these files unchanged.
/// </summary>
public class ISFInput
{
    /// <summary>
    /// LABEL, NAME and TYPE bind by property name to the ISF keys of the same spelling; TYPE drives
    /// every type-gated LS_* reader below.
    /// </summary>
    public string? LABEL { get; set; }
    public string? NAME { get; set; }
    public string? TYPE { get; set; }

    /// <summary>
    /// DEFAULT is always a list once present: a bare scalar becomes a one-element list, so readers
    /// take element 0 for scalar types.
    /// </summary>
    [JsonProperty("DEFAULT")]
    [JsonConverter(typeof(SingleOrArrayConverter<string>))]
    public List<string>? DEFAULT { get; set; }

    /// <summary>
    /// MIN and MAX accept a scalar or an array; vector types (point2D, color) supply arrays and
    /// scalar types read element 0.
    /// </summary>
    [JsonProperty("MIN")]
    [JsonConverter(typeof(SingleOrArrayConverter<double>))]
    public List<double>? MIN { get; set; }

    [JsonProperty("MAX")]
    [JsonConverter(typeof(SingleOrArrayConverter<double>))]
    public List<double>? MAX { get; set; }

    /// <summary>Raw VALUES array (long/flags) — materialized in <see cref="GetOptions"/>.</summary>
    [JsonProperty("VALUES")]
    public JToken? ValuesToken { get; set; }

    /// <summary>Raw LABELS array (long/flags) — materialized in <see cref="GetOptions"/>.</summary>
    [JsonProperty("LABELS")]
    public JToken? LabelsToken { get; set; }

    /// <summary>Every unrecognized key. LS knobs are parsed from here by key.</summary>
    [JsonExtensionData]
    public IDictionary<string, JToken?>? Extra { get; set; }

    // ==================== LS extensions (read from Extra) ====================

    /// <summary>Raw <c>/</c>-separated display-group path; null = ungrouped.</summary>
    [JsonIgnore]
    public string? LsGroup => IsfJson.String(IsfJson.Get(Extra, "LS_GROUP"));

    /// <summary>
    /// Declared widget view: "dial" on float, "cards" on long/flags.
    /// Null = legacy/default appearance.
    /// </summary>
    [JsonIgnore]
    public string? LsView
    {
        get
        {
            // Trim and lower-case before matching, so " Dial " counts as "dial"; a token on the
            // wrong TYPE yields null, not an error.
            string? t = IsfJson.String(IsfJson.Get(Extra, "LS_VIEW"))?.Trim().ToLowerInvariant();
            // Only the styling tokens the type can't imply. Anything else reads as no preference.
            return (t, TYPE) switch
            {
                ("dial", "float") => t,
                ("cards", "long" or "flags") => t,
                _ => null
            };
        }
    }

    /// <summary>Host number formatting, e.g. "dB" or "°".</summary>
    [JsonIgnore]
    public string? LsUnit => IsfJson.String(IsfJson.Get(Extra, "LS_UNIT"));

    /// <summary>
    /// Dial step. Null when absent, non-numeric or &lt;= 0.
    /// </summary>
    [JsonIgnore]
    public double? LsStep
    {
        get
        {
            double? v = IsfJson.Number(IsfJson.Get(Extra, "LS_STEP"));
            // Zero, negative, non-finite or non-numeric steps all read as null, so callers never
            // divide by or loop on a non-positive step.
            return v is > 0 ? v : null;
        }
    }

    /// <summary>
    /// Author-declared range meaning. Null = unannotated.
    /// </summary>
    [JsonIgnore]
    public string? LsHint => IsfJson.String(IsfJson.Get(Extra, "LS_HINT"));

    /// <summary>
    /// Why an inert control is inert.
    /// </summary>
    [JsonIgnore]
    public string? LsWhy => IsfJson.String(IsfJson.Get(Extra, "LS_WHY"));

    /// <summary>
    /// Whether incoming values animate. Default true; only an explicit JSON false turns it off.
    /// </summary>
    [JsonIgnore]
    public bool LsAnim => !IsfJson.IsExplicitFalse(IsfJson.Get(Extra, "LS_ANIM"));

    /// <summary>Parameter linking. Default true; only an explicit JSON false turns it off.</summary>
    [JsonIgnore]
    public bool LsLink => !IsfJson.IsExplicitFalse(IsfJson.Get(Extra, "LS_LINK"));

    /// <summary>Raw JSON-true intent only.</summary>
    [JsonIgnore]
    public bool LsAudio
    {
        get
        {
            // Only a JSON boolean counts; the string "true" or the number 1 leaves this false, and
            // "idle" is handled separately.
            JToken? t = IsfJson.Get(Extra, "LS_AUDIO");
            return t?.Type == JTokenType.Boolean && t.Value<bool>();
        }
    }

    /// <summary>
    /// JSON-explicit false — authored audio opt-out.
    /// </summary>
    [JsonIgnore]
    public bool LsAudioExplicitFalse
    {
        get
        {
            JToken? t = IsfJson.Get(Extra, "LS_AUDIO");
            return t?.Type == JTokenType.Boolean && !t.Value<bool>();
        }
    }

    /// <summary>LS_AUDIO "idle" (any case, surrounding whitespace ignored).</summary>
    [JsonIgnore]
    public bool LsAudioIdle =>
        IsfJson.String(IsfJson.Get(Extra, "LS_AUDIO"))?.Trim()
            .Equals("idle", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Set by code rather than JSON and ignored by serialization, so they never round-trip into the
    /// ISF file.
    /// </summary>
    [JsonIgnore] public bool SoundByCode { get; set; }
    [JsonIgnore] public bool SilentModeByCode { get; set; }

    /// <summary>
    /// LS_AUDIO_OFF: a JSON boolean (1/0) or a finite number. Otherwise the DEFAULT for
    /// long, 0 clamped into [MIN, MAX] for float/int, else 0.
    /// </summary>
    [JsonIgnore]
    public double LsAudioOff
    {
        get
        {
            JToken? x = IsfJson.Get(Extra, "LS_AUDIO_OFF");
            // A boolean maps to 1 or 0 so bool inputs can declare their silent value directly.
            if (x?.Type == JTokenType.Boolean) return x.Value<bool>() ? 1 : 0;
            if (IsfJson.Number(x) is double n) return n;
            double d, lo, hi;
            switch (TYPE)
            {
                case "long":
                    // A long falls back to its DEFAULT; an unparsable or missing DEFAULT gives 0.
                    return double.TryParse(DEFAULT?.FirstOrDefault(), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out d)
                        ? d : 0;
                case "float" or "int":
                    lo = (MIN?.Count > 0 ? MIN[0] : double.NegativeInfinity);
                    hi = (MAX?.Count > 0 ? MAX[0] : double.PositiveInfinity);
                    // 0 clamped into the range: MIN 0.2, MAX 1 gives 0.2; MIN -1, MAX 1 gives 0.
                    // An inverted range (MIN 2, MAX 1) gives 0 instead of a clamp.
                    return !(lo > hi) ? Math.Min(Math.Max(0, lo), hi) : 0;
                default: return 0;
            }
        }
    }

    /// <summary>Raw LS_ENABLE_IF condition object; null when absent or not an object.</summary>
    [JsonIgnore]
    public JToken? LsEnableIf => IsfJson.Get(Extra, "LS_ENABLE_IF") as JObject;

    /// <summary>
    /// LS_THUMB is kept only when it is a JSON object; any other shape reads as null.
    /// </summary>
    [JsonIgnore]
    public JToken? LsThumb => IsfJson.Get(Extra, "LS_THUMB") as JObject;

    /// <summary>
    /// LS_NONE sentinel, read on "long" rows only.
    /// </summary>
    [JsonIgnore]
    public int? LsNone => TYPE == "long" ? IsfJson.Int(IsfJson.Get(Extra, "LS_NONE")) : null;
    /// <summary>LS_EMPTY: label of the empty option.</summary>
    [JsonIgnore]
    public string? LsEmpty => IsfJson.String(IsfJson.Get(Extra, "LS_EMPTY"));

    /// <summary>
    /// Flags-only: LS_MAX when it is an integer &gt; 0, else null.
    /// </summary>
    [JsonIgnore]
    public int? LsMax => TYPE == "flags" && IsfJson.Int(IsfJson.Get(Extra, "LS_MAX")) is > 0 and var v ? v : null;

    /// <summary>Flags-only: trimmed LS_MAX_SHARED key, null when empty.</summary>
    [JsonIgnore]
    public string? LsMaxShared => TYPE == "flags"
        ? (IsfJson.String(IsfJson.Get(Extra, "LS_MAX_SHARED"))?.Trim() is { Length: > 0 } s ? s : null)
        : null;

    /// <summary>
    /// Random-pool policy. Two-number array = bounds of a range (either order);
    /// explicit <c>false</c> = excluded. Anything else = the default policy.
    /// </summary>
    [JsonIgnore]
    public IsfRandom LsRandom
    {
        get
        {
            JToken? t = IsfJson.Get(Extra, "LS_RANDOM");
            // Explicit false excludes the input from the random pool entirely; other non-array
            // values fall through to the default.
            if (IsfJson.IsExplicitFalse(t)) return new IsfRandom(false, null, null);
            // Only a two-element array whose entries are both finite numbers gives bounds; [1, 0]
            // and [0, 1] give the same range.
            if (t is JArray { Count: 2 } a
                && IsfJson.Number(a[0]) is double lo
                && IsfJson.Number(a[1]) is double hi)
                return new IsfRandom(true, Math.Min(lo, hi), Math.Max(lo, hi));   // any order
            return IsfRandom.Default;
        }
    }

    /// <summary>
    /// The discrete choices (long/flags), from LS_OPTIONS when it is a nonempty array,
    /// else from VALUES with LABELS in parallel. Entries without a usable id are skipped;
    /// an id is offered at most once.
    /// </summary>
    public IReadOnlyList<IsfOption> GetOptions()
        => _options ??= BuildOptions();
    /// <summary>
    /// Cached on first call; later changes to Extra, VALUES or LABELS are not reflected.
    /// </summary>
    private IReadOnlyList<IsfOption>? _options;

    private IReadOnlyList<IsfOption> BuildOptions()
    {
        var list = new List<IsfOption>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Any TYPE other than "flags" is treated as long here, so ids must be integers.
        bool isLong = TYPE != "flags";
        // An empty LS_OPTIONS array does not override VALUES; only a non-empty one does.
        if (IsfJson.Get(Extra, "LS_OPTIONS") is JArray declared && declared.Count > 0)
        {
            foreach (JToken opt in declared)
            {
                // Non-object entries are skipped without shifting anything, since ids come from
                // each entry itself.
                if (opt is not JObject o) continue;
                JToken? idToken = o["ID"];
                string? rawLabel = IsfJson.String(o["LABEL"]);
                string? rawHint = IsfJson.String(o["HINT"]);
                JToken? lsThumb = o["THUMB"] as JObject;
                Be(idToken, rawLabel, rawHint, lsThumb);
            }
        }
        else if (ValuesToken is JArray values)
        {
            JArray? labels = LabelsToken as JArray;
            for (int i = 0; i < values.Count; i++)
                Be(values[i], labels is { } && i < labels.Count ? IsfJson.String(labels[i]) : null, null, null);
        }
        return list;

        void Be(JToken? idToken, string? rawLabel, string? rawHint, JToken? thumb)
        {
            string? id;
            int? intId = null;
            // Long ids must be integral within int range: 2.0 becomes "2", 2.5 is skipped. The
            // canonical text makes "2" and 2 the same id.
            if (isLong) { if ((intId = IsfJson.Int(idToken)) is not { } li) return; id = li.ToString(CultureInfo.InvariantCulture); }
            else { id = IsfJson.String(idToken)?.Trim(); if (string.IsNullOrEmpty(id) || id.IndexOfAny([',', ';']) >= 0) return; }
            // The first occurrence of an id wins; later duplicates, with their labels, are
            // dropped.
            if (!seen.Add(id)) return;
            // Checked after the dedupe, so duplicates do not use up the flags cap; options past it
            // are dropped, which keeps ToMask's bit indexes within an int.
            if (!isLong && list.Count >= IsfFlags.MaxOptions) return;
            list.Add(new IsfOption(id, intId, rawLabel ?? id, rawHint, thumb));
        }
    }
}

/// <summary>
/// Lets a key hold either a single value or an array, always producing a List&lt;T&gt;. The
/// converter is read-only.
/// </summary>
internal class SingleOrArrayConverter<T> : JsonConverter
{
    public override bool CanConvert(Type objectType)
        => objectType == typeof(List<T>);

    public override object? ReadJson(JsonReader reader, Type objectType,
        object? existingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);

        if (token.Type == JTokenType.Array)
        {
            // String lists keep nested containers as compact JSON text.
            if (typeof(T) == typeof(string))
            {
                var raw = new List<T>();
                foreach (var item in token)
                    raw.Add((T)(object)(item is JContainer c
                        ? c.ToString(Formatting.None) : item.ToObject<string>())!);
                return raw;
            }
            return token.ToObject<List<T>>();
        }

        // A lone object or array given for a string list becomes one element of compact JSON text.
        if (typeof(T) == typeof(string) && token is JContainer ctr)
            return new List<T> { (T)(object)ctr.ToString(Formatting.None) };
        return new List<T> { token.ToObject<T>()! };
    }

    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        => throw new NotSupportedException();
}
