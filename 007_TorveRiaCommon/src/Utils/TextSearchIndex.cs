/*
 * Provides a case-insensitive substring search over items, each paired with a display text. The
 * constructor builds parallel arrays of items, texts and folded keys. Hits scans the keys and
 * caches the last folded query with its hit indices. Find and Suggest both go through Hits, so a
 * query that extends the previous one only rechecks the earlier hits instead of scanning every
 * key.
 */
using System;
using System.Collections.Generic;

namespace TorveRia.Common.Utils
{
    public sealed class TextSearchIndex<T> where T : class
    {
        /// <summary>
        /// These three arrays are parallel: index i in each describes the same entry. Hits returns
        /// indices into all three.
        /// </summary>
        readonly T[] _items;
        readonly string[] _texts;
        readonly string[] _keys;

        string _lastKey;
        int[] _lastHits = Array.Empty<int>();

        public TextSearchIndex(IEnumerable<KeyValuePair<T, string>> entries)
        {
            var items = new List<T>();
            var texts = new List<string>();
            var keys = new List<string>();

            foreach (var entry in entries)
            {
                // Entries with a null item or a null or empty text are skipped, so Count can be
                // lower than the number of entries passed in. A repeated item is kept as a
                // separate entry.
                if (entry.Key == null || string.IsNullOrEmpty(entry.Value))
                    continue;

                items.Add(entry.Key);
                texts.Add(entry.Value);
                keys.Add(Fold(entry.Value));
            }

            _items = items.ToArray();
            _texts = texts.ToArray();
            _keys = keys.ToArray();
        }

        public int Count => _items.Length;

        public static string Fold(string text) => (text ?? string.Empty).Trim().ToUpperInvariant();

        int[] Hits(string query)
        {
            var folded = Fold(query);
            // An empty or whitespace-only query matches nothing and leaves the cache unchanged.
            if (folded.Length == 0)
                return Array.Empty<int>();
            if (_lastKey != null && folded == _lastKey)
                return _lastHits;

            int[] hits;
            // If the new key contains the previous one, every match must already be among
            // _lastHits. For example, after "ab", the query "abc" rechecks only the hits for "AB".
            if (_lastKey != null && _lastKey.Length > 0 && folded.Contains(_lastKey, StringComparison.Ordinal))
            {
                var narrowed = new List<int>(_lastHits.Length);
                foreach (var i in _lastHits)
                    if (_keys[i].Contains(folded, StringComparison.Ordinal))
                        narrowed.Add(i);
                hits = narrowed.ToArray();
            }
            else
            {
                var all = new List<int>();
                for (var i = 0; i < _keys.Length; i++)
                    if (_keys[i].Contains(folded, StringComparison.Ordinal))
                        all.Add(i);
                hits = all.ToArray();
            }

            _lastKey = folded;
            _lastHits = hits;
            return hits;
        }

        public HashSet<T> Find(string query)
        {
            var hits = Hits(query);
            // Reference equality means an item matched through several entries appears once.
            // Distinct items that are Equals-equal are still kept apart.
            var result = new HashSet<T>(hits.Length, ReferenceEqualityComparer.Instance);
            foreach (var i in hits)
                result.Add(_items[i]);
            return result;
        }

        /// <summary>
        /// Returns up to max distinct texts, compared case-insensitively. Texts whose key starts
        /// with the query come first, then other matches in index order. For example, with max 2,
        /// the query "bar" and hits "Bar", "Abar", "Barn", the result is "Bar", "Barn". A max of 0
        /// or less returns an empty list.
        /// </summary>
        public IReadOnlyList<string> Suggest(string query, int max)
        {
            var hits = Hits(query);
            var folded = Fold(query);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var primary = new List<string>();
            var overflow = new List<string>();

            foreach (var i in hits)
            {
                if (primary.Count >= max)
                    break;
                var text = _texts[i];
                if (!seen.Add(text))
                    continue;
                if (_keys[i].StartsWith(folded, StringComparison.Ordinal))
                    primary.Add(text);
                else if (overflow.Count < max)
                    overflow.Add(text);
            }

            foreach (var text in overflow)
            {
                if (primary.Count >= max)
                    break;
                primary.Add(text);
            }

            return primary;
        }
    }
}
