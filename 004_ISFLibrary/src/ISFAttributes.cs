using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace ISFLibrary
{
    // JSON metadata at the top of .fs
    public class ISFAttributes
    {
        /// <summary>
        /// Holds an explicitly assigned LS_AUDIO; the flag lets an assigned null still override the
        /// raw JSON value.
        /// </summary>
        private string _lsAudio;
        private bool _lsAudioSet;

        public string DESCRIPTION { get; set; }
        public string CREDIT { get; set; }
        public string ISFVSN { get; set; }
        public string VSN { get; set; }
        public string[] CATEGORIES { get; set; }
        public ISFInput[] INPUTS { get; set; }
        public ISFPass[] PASSES { get; set; }

        [JsonIgnore]
        public string LS_AUDIO
        {
            get
            {
                // Until a setter call, the value comes from LsAudioRaw, so a number or boolean
                // under LS_AUDIO reads as a string, and an object or array reads as null.
                if (!_lsAudioSet)
                {
                    // Any scalar JSON value is read back as its invariant string form.
                    return LsAudioRaw is JValue jv && jv.Value != null
                        ? System.Convert.ToString(jv.Value, System.Globalization.CultureInfo.InvariantCulture)
                        : null;
                }
                return _lsAudio;
            }
            set
            {
                _lsAudio = value;
                _lsAudioSet = true;
            }
        }

        /// <summary>
        /// LS_AUDIO is bound as a raw token because it may not be a string; the string view above
        /// is JsonIgnore so the key is not bound twice.
        /// </summary>
        [JsonProperty("LS_AUDIO")]
        public JToken LsAudioRaw { get; set; }
        public string LS_SPEED { get; set; }
        public string LS_OUTPUT { get; set; }
        public string LS_TITLE { get; set; }
        public string LS_MASKS { get; set; }    
        /// <summary>
        /// Keys without a matching property land here, which is where LS_GROUPS, LS_WARN, LS_THUMB,
        /// LS_LOOP and LS_HITS are read from.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; } // Preserve unknown keys

        /// LS_GROUPS — visual parameter grouping. Shape, e.g.:
        ///   LS_GROUPS : { "energy" : { OPEN : true } }
        [JsonIgnore]
        public IReadOnlyDictionary<string, IsfGroupInfo> LsGroups
        {
            // Rebuilt from Extra on every read, so edits to Extra show up without caching, and
            // each call allocates a new dictionary.
            get
            {
                var result = new Dictionary<string, IsfGroupInfo>(System.StringComparer.Ordinal);
                if (IsfJson.Get(Extra, "LS_GROUPS") is not JObject groups) return result;

                foreach (var g in groups.Properties())
                {
                    // Group names are reduced to their primary part and then to a key; names that
                    // reduce to an empty key are skipped, and a later duplicate key replaces an
                    // earlier one.
                    var key = IsfGroupPath.Key(IsfGroupPath.Primary(g.Name));
                    if (key.Length == 0 || g.Value is not JObject def) continue;

                    var info = new IsfGroupInfo();
                    // Only a JSON boolean sets Open; a string such as "true" leaves the default.
                    if (def["OPEN"] is { Type: JTokenType.Boolean } open)
                        info.Open = open.Value<bool>();
                    result[key] = info;
                }
                return result;
            }
        }

        /// LS_WARN — conditional warnings rendered in the UI. Each entry has a TEXT and an
        /// optional IF condition.
        [JsonIgnore]
        public IReadOnlyList<IsfWarning> LsWarn
        {
            get
            {
                var result = new List<IsfWarning>();
                if (IsfJson.Get(Extra, "LS_WARN") is not JArray warns) return result;

                foreach (var item in warns)
                {
                    if (item is not JObject w) continue;
                    var text = IsfJson.String(w["TEXT"]);
                    // Entries with missing, non-string or blank TEXT are dropped, so every
                    // returned warning has visible text.
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    result.Add(new IsfWarning
                    {
                        Condition = w["IF"] as JObject,     // absent IF = unconditional
                        RawText = text,
                    });
                }
                return result;
            }
        }

        /// Carrier for LS_THUMB — the thumbnail section, or null when it is not an object.
        [JsonIgnore]
        public JToken LsThumb
        {
            get
            {
                return IsfJson.Get(Extra, "LS_THUMB") is JObject thumb ? thumb : null;
            }
        }

        /// LS_LOOP — the loop formula compiled from the LS_LOOP key.
        [JsonIgnore]
        public IsfLoopFormula LsLoop =>
            IsfLoopFormula.Compile(IsfJson.Get(Extra, "LS_LOOP"));

        /// True when LS_MASKS is "all" or any input is of type "mask".
        public bool UsesMasks()
        {
            // Surrounding whitespace and case are ignored for "all", while the input TYPE check
            // below is exact and case-sensitive.
            if (!string.IsNullOrWhiteSpace(LS_MASKS) &&
                LS_MASKS.Trim().Equals("all", System.StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (var input in INPUTS ?? System.Array.Empty<ISFInput>())
            {
                if (!string.Equals(input?.TYPE, "mask", System.StringComparison.Ordinal))
                    continue;
                return true;
            }
            return false;
        }

        /// True only when the extension key LS_HITS is the boolean true.
        public bool UsesHits()
        {
            // A string "true" or the number 1 does not count; only a JSON boolean true does.
            var v = IsfJson.Get(Extra, "LS_HITS");
            return v is JValue { Type: JTokenType.Boolean } jv && jv.Value<bool>();
        }

        /// True when any declared input is an audio input.
        public bool UsesAudioInputs()
        {
            foreach (var input in INPUTS ?? System.Array.Empty<ISFInput>())
                if (IsfInputTypes.IsAudio(input?.TYPE)) return true;
            return false;
        }

        public ISFInput FindUnknownInput()
        {
            foreach (var input in INPUTS ?? System.Array.Empty<ISFInput>())
            {
                // Null entries are skipped, so null means every non-null input has a known type.
                if (input != null && !IsfInputTypes.IsKnown(input.TYPE))
                    return input;
            }
            return null;
        }

        /// LS_AUDIO as a runtime mode. Unknown tokens are None. Untagged shaders answer
        /// "required" when hits or audio inputs exist.
        public LsAudioMode GetAudioMode()
        {
            // When the tag is absent or blank, the mode is inferred: hits or audio inputs make
            // audio required.
            if (string.IsNullOrWhiteSpace(LS_AUDIO))
                return (UsesHits() || UsesAudioInputs())
                    ? LsAudioMode.Required : LsAudioMode.None;

            var raw = LS_AUDIO.Trim();
            if (raw.Equals("optional", System.StringComparison.OrdinalIgnoreCase))
                return LsAudioMode.Optional;
            if (raw.Equals("required", System.StringComparison.OrdinalIgnoreCase))
                return LsAudioMode.Required;
            // A present but unrecognised tag gives None and is not inferred from hits or inputs.
            return LsAudioMode.None;
        }

        /// LS_OUTPUT as an output mode. Anything other than "rgbwww" is Default.
        public LsOutputMode GetOutputMode()
        {
            if (string.IsNullOrWhiteSpace(LS_OUTPUT))
                return LsOutputMode.Default;

            if (LS_OUTPUT.Trim().Equals("rgbwww", System.StringComparison.OrdinalIgnoreCase))
                return LsOutputMode.RgbWww;

            return LsOutputMode.Default;
        }

        public void NormalizeAudioTag()
        {
            if (string.IsNullOrWhiteSpace(LS_AUDIO))
            {
                // Setting null here also marks LS_AUDIO as assigned, so the getter stops falling
                // back to LsAudioRaw.
                LS_AUDIO = null;
                return;
            }
            LS_AUDIO = LS_AUDIO.Trim();
        }

        public void NormalizeOutputTag()
        {
            if (string.IsNullOrWhiteSpace(LS_OUTPUT))
            {
                LS_OUTPUT = null;
                return;
            }
            LS_OUTPUT = LS_OUTPUT.Trim();
        }

        public string[] GetCategories()
        {
            // The stored array itself is returned, not a copy.
            if (CATEGORIES == null || CATEGORIES.Length == 0)
                return System.Array.Empty<string>();
            return CATEGORIES;
        }

        // True when CATEGORIES contains the given tag (case-insensitive).
        public bool HasCategory(string category)
        {
            if (CATEGORIES == null || CATEGORIES.Length == 0 || string.IsNullOrEmpty(category))
                return false;
            foreach (var c in CATEGORIES)
            {
                if (string.Equals(c, category, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
