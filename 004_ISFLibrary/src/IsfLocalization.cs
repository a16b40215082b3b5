/*
 * Resolves multilingual text of the form "@key=value|key=value" to a single value, while text that
 * does not start with "@" after trimming passes through unchanged. Every public method parses the
 * same way: SplitUnescaped cuts the body on unescaped "|", SplitFirstUnescaped cuts each part at
 * its first unescaped "=", and Unescape decodes the value. Entries with an empty key or value are
 * skipped. Localize builds a case-insensitive dictionary and picks a value in this order: the
 * culture candidates from GetLangCandidates, then "en", then the first valid entry. The other
 * methods expose the first value, all values, one exact key, or the whole dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ISFLibrary
{
    public static class IsfLocalization
    {
        /// <summary>
        /// Uses the thread's current UI culture as the preferred language.
        /// </summary>
        public static string Localize(string raw)
        {
            return Localize(raw, CultureInfo.CurrentUICulture);
        }

        public static string Localize(string raw, CultureInfo ui)
        {
            // Null becomes an empty string, but whitespace-only input is returned as it is,
            // untrimmed.
            if (string.IsNullOrWhiteSpace(raw))
                return raw ?? string.Empty;

            raw = raw.Trim();
            if (!raw.StartsWith("@", StringComparison.Ordinal))
                return raw;

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var body = raw.Substring(1);
            string? firstValue = null;

            foreach (var part in SplitUnescaped(body, '|'))
            {
                var kv = SplitFirstUnescaped(part, '=');
                if (kv == null)
                    continue;

                var key = kv.Value.key.Trim();
                // The key arrives already decoded from SplitFirstUnescaped, while the value is
                // still escaped and is decoded here before trimming.
                var value = Unescape(kv.Value.value).Trim();
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                    continue;

                // A repeated key keeps its last value in the dictionary, whereas firstValue keeps
                // the first valid value seen.
                dict[key] = value;
                if (firstValue == null)
                    firstValue = value;
            }

            // Reached when no part has an unescaped "=", so "@hello" yields "hello"; TrimStart
            // strips every leading "@".
            if (dict.Count == 0)
                return raw.TrimStart('@');

            // For "de-AT" the candidates are "de-AT", "de" and then "de" again from the two-letter
            // name; Distinct drops the repeat so each key is tried once.
            foreach (var cand in GetLangCandidates(ui).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (dict.TryGetValue(cand, out var v))
                    return v;
            }

            if (dict.TryGetValue("en", out var en))
                return en;

            return firstValue ?? raw.TrimStart('@');
        }

        /// <summary>
        /// Falls back when the localized text is blank, and returns "?" when the fallback is blank
        /// too, so the result is never empty.
        /// </summary>
        public static string LocalizeNonEmpty(string? raw, CultureInfo ui, string fallback)
        {
            var est = Localize(raw ?? string.Empty, ui);
            if (!string.IsNullOrWhiteSpace(est))
                return est;
            if (!string.IsNullOrWhiteSpace(fallback))
                return fallback;
            return "?";
        }

        public static string Primary(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;
            raw = raw.Trim();
            if (!raw.StartsWith("@", StringComparison.Ordinal))
                return raw;

            foreach (var part in SplitUnescaped(raw.Substring(1), '|'))
            {
                var kv = SplitFirstUnescaped(part, '=');
                if (kv == null)
                    continue;

                var v = Unescape(kv.Value.value).Trim();
                if (!string.IsNullOrEmpty(kv.Value.key.Trim()) && !string.IsNullOrEmpty(v))
                    return v;
            }
            return raw.TrimStart('@');
        }

        /// <summary>
        /// Plain text becomes a single-element list, and blank input gives an empty list. Values
        /// keep source order and duplicates are not removed.
        /// </summary>
        public static IReadOnlyList<string> Variants(string? raw)
        {
            var res = new List<string>();
            if (string.IsNullOrWhiteSpace(raw))
                return res;

            raw = raw.Trim();
            if (!raw.StartsWith("@", StringComparison.Ordinal))
            {
                res.Add(raw);
                return res;
            }

            foreach (var part in SplitUnescaped(raw.Substring(1), '|'))
            {
                var kv = SplitFirstUnescaped(part, '=');
                if (kv == null)
                    continue;

                var v = Unescape(kv.Value.value).Trim();
                if (!string.IsNullOrEmpty(kv.Value.key.Trim()) && !string.IsNullOrEmpty(v))
                    res.Add(v);
            }
            return res;
        }

        /// <summary>
        /// Only applies to "@" strings, so plain text gives null. Unlike Localize, the first
        /// matching key with a non-empty value wins.
        /// </summary>
        public static string? Exact(string? raw, string lang)
        {
            if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(lang))
                return null;

            raw = raw.Trim();
            if (!raw.StartsWith("@", StringComparison.Ordinal))
                return null;

            foreach (var part in SplitUnescaped(raw.Substring(1), '|'))
            {
                var kv = SplitFirstUnescaped(part, '=');
                if (kv == null)
                    continue;

                if (!string.Equals(kv.Value.key.Trim(), lang, StringComparison.OrdinalIgnoreCase))
                    continue;

                var v = Unescape(kv.Value.value).Trim();
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
            return null;
        }

        /// <summary>
        /// Builds the same dictionary as Localize, but returns null rather than an empty dictionary
        /// when nothing valid is found.
        /// </summary>
        public static IReadOnlyDictionary<string, string>? Entries(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            raw = raw!.Trim();
            if (!raw!.StartsWith("@", StringComparison.Ordinal))
                return null;

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in SplitUnescaped(raw.Substring(1), '|'))
            {
                var kv = SplitFirstUnescaped(part, '=');
                if (kv == null)
                    continue;
                var key = kv.Value.key.Trim();
                var value = Unescape(kv.Value.value).Trim();
                if (key.Length == 0 || value.Length == 0)
                    continue;
                dict[key] = value;
            }
            return dict.Count > 0 ? dict : null;
        }

        /// <summary>
        /// Yields the culture name and each parent's name, then Chinese script tags, then the
        /// two-letter ISO name; duplicates are possible and are removed by the caller.
        /// </summary>
        private static IEnumerable<string> GetLangCandidates(CultureInfo ui)
        {
            // The invariant culture is its own parent, so stopping there keeps the loop finite.
            for (var c = ui; c != null && !ReferenceEquals(c, CultureInfo.InvariantCulture); c = c.Parent)
            {
                if (!string.IsNullOrWhiteSpace(c.Name))
                    yield return c.Name;
            }

            var name = (ui.Name ?? "").ToLowerInvariant();
            // For example "zh-TW" yields "zh-Hant" and then "zh", while "zh-SG" yields "zh-Hans"
            // and then "zh".
            if (name.StartsWith("zh"))
            {
                if (name.Contains("-cn") || name.Contains("-sg"))
                    yield return "zh-Hans";
                if (name.Contains("-tw") || name.Contains("-hk") || name.Contains("-mo"))
                    yield return "zh-Hant";
                yield return "zh";
            }

            if (!string.IsNullOrWhiteSpace(ui.TwoLetterISOLanguageName))
                yield return ui.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// A backslash protects the next character from splitting, and the backslash itself is
        /// kept here for the later decoding. A trailing lone backslash is kept. There is always
        /// one more part than there are unescaped separators, so "" yields one empty part.
        /// </summary>
        private static IEnumerable<string> SplitUnescaped(string s, char sep)
        {
            var sb = new StringBuilder();
            bool esc = false;
            foreach (var ch in s)
            {
                if (esc)
                {
                    sb.Append(ch);
                    esc = false;
                    continue;
                }
                if (ch == '\\')
                {
                    sb.Append(ch);
                    esc = true;
                    continue;
                }
                if (ch == sep)
                {
                    yield return sb.ToString();
                    sb.Clear();
                    continue;
                }
                sb.Append(ch);
            }
            yield return sb.ToString();
        }

        /// <summary>
        /// Returns null when there is no unescaped separator. The key has its escapes decoded,
        /// while the value is the raw remainder: "a\=b=c\|d" gives key "a=b" and value "c\|d".
        /// </summary>
        private static (string key, string value)? SplitFirstUnescaped(string s, char sep)
        {
            var sb = new StringBuilder();
            bool esc = false;
            for (int i = 0; i < s.Length; i++)
            {
                var ch = s[i];
                if (esc)
                {
                    sb.Append(ch);
                    esc = false;
                    continue;
                }
                if (ch == '\\')
                {
                    esc = true;
                    continue;
                }
                if (ch == sep)
                {
                    var key = sb.ToString();
                    var val = s.Substring(i + 1);
                    return (key, val);
                }
                sb.Append(ch);
            }
            return null;
        }

        /// <summary>
        /// Each backslash is dropped and the character after it is kept literally, so "c\|d"
        /// becomes "c|d" and "\\" becomes "\".
        /// </summary>
        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            bool esc = false;
            foreach (var ch in s)
            {
                if (esc) { sb.Append(ch); esc = false; continue; }
                if (ch == '\\') { esc = true; continue; }
                sb.Append(ch);
            }
            // A lone trailing backslash has nothing to escape and is kept as a literal.
            if (esc) sb.Append('\\');
            return sb.ToString();
        }
    }
}
