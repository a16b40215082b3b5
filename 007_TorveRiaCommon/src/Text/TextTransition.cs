using System.Collections.Concurrent;
using System.Diagnostics;

namespace TorveRia.Common.Text
{
    /// <summary>A resolved transition: one effect at one duration and scope.
    /// Duration 0 or Effect None accept the text change instantly.</summary>
    public sealed record TextTransition(TextTransitionEffect Effect, int DurationMs, TextTransitionScope Scope)
    {
        /// <summary>The default animation length.</summary>
        public const int DefaultDurationMs = 500;

        /// <summary>Lower bound on accepted animation durations - anything shorter
        /// is indistinguishable from a hard cut.</summary>
        public const int MinDurationMs = 50;

        /// <summary>Upper bound on accepted animation durations.</summary>
        public const int MaxDurationMs = 10000;

        /// <summary>The transition that accepts text changes instantly - what a
        /// surface gets when nothing authored a transition for it.</summary>
        public static TextTransition None { get; } = new TextTransition(TextTransitionEffect.None, DefaultDurationMs, TextTransitionScope.ChangedChars);

        /// <summary>True when the transition animates anything at all: a real
        /// effect and a positive duration.</summary>
        public bool IsActive => Effect != TextTransitionEffect.None && DurationMs > 0;

        /// <summary>Clamps an authored duration into the accepted range
        /// ([<see cref="MinDurationMs"/>..<see cref="MaxDurationMs"/>]).</summary>
        public static int ClampDuration(int ms)
        {
            return Math.Clamp(ms, MinDurationMs, MaxDurationMs);
        }
    }

    /// <summary>The unchanged prefix and suffix of a text change - the runs a
    /// scoped transition holds still while the middle animates.</summary>
    public readonly record struct TextTransitionSplit(int Prefix, int Suffix)
    {
        /// <summary>The unchanged leading run of <paramref name="text"/>.</summary>
        public string PrefixOf(string text)
        {
            // Prefix and Suffix must fit within the text that was split. A text other than the
            // from or to passed to Of can throw ArgumentOutOfRangeException.
            return text.Substring(0, Prefix);
        }

        /// <summary>The unchanged trailing run of <paramref name="text"/>.</summary>
        public string SuffixOf(string text)
        {
            return text.Substring(text.Length - Suffix);
        }

        /// <summary>The changed run of <paramref name="text"/>.</summary>
        public string MiddleOf(string text)
        {
            // The middle length is never negative for the split's own texts, because Of keeps
            // Prefix + Suffix within the shorter length.
            return text.Substring(Prefix, text.Length - Prefix - Suffix);
        }

        /// <summary>Splits a text change for the given scope:
        /// <see cref="TextTransitionScope.ChangedChars"/> keeps the common prefix
        /// and suffix;
        /// <see cref="TextTransitionScope.ChangedNumber"/> extends the changed run
        /// to the number around it;
        /// <see cref="TextTransitionScope.WholeText"/> keeps nothing.</summary>
        public static TextTransitionSplit Of(string from, string to, TextTransitionScope scope)
        {
            from ??= string.Empty;
            to ??= string.Empty;

            if (scope == TextTransitionScope.WholeText)
                return new TextTransitionSplit(0, 0);

            // Both scans stay within the shorter text, so an empty side yields a (0, 0) split.
            int limit = Math.Min(from.Length, to.Length);

            int prefix = 0;
            while (prefix < limit && from[prefix] == to[prefix])
                prefix++;

            int suffix = 0;
            // The suffix scan stops at limit - prefix so prefix and suffix never overlap. For
            // "aaa" to "aaaa" the prefix is 3 and the suffix 0, leaving "a" as the middle of the
            // new text only.
            while (suffix < limit - prefix && from[from.Length - 1 - suffix] == to[to.Length - 1 - suffix])
                suffix++;

            if (scope == TextTransitionScope.ChangedNumber)
            {
                // Identical texts have no middle to grow.
                bool hasMiddle = from.Length - prefix - suffix > 0 || to.Length - prefix - suffix > 0;

                // The number check reads the new text. For "Cue 12" to "Cue 13" the prefix of 5
                // shrinks to 4, so all of "13" animates rather than just the last digit.
                while (prefix > 0 && hasMiddle && IsNumberChar(to[prefix - 1]))
                    prefix--;
                // to[to.Length - suffix] is the first character of the kept suffix. Growing into a
                // following number works the same way the prefix does.
                while (suffix > 0 && hasMiddle && IsNumberChar(to[to.Length - suffix]))
                    suffix--;
            }

            return new TextTransitionSplit(prefix, suffix);
        }

        private static bool IsNumberChar(char c)
        {
            // Separators count as part of a number, so "1,000.5" animates as one run. A space or
            // minus sign ends the run.
            return char.IsDigit(c) || c == '.' || c == ',';
        }
    }

    /// <summary>Carries a transition from the authored change to the source
    /// sample that publishes the new text. Hints are kept per target: the code
    /// that performs a change posts the transition right before applying it, and
    /// the sample that publishes the same text for the same target claims it.</summary>
    
    // Hint lifetime: legitimately short - the pair arrives in consecutive
    // dispatches. The age window drops a hint a change never collected, so an
    // edit that bypassed the generic sample pipeline cannot pair with a much
    // later, unrelated update.
    public static class TextTransitionHints
    {
        private static readonly ConcurrentDictionary<Guid, Entry> Pending = new ConcurrentDictionary<Guid, Entry>();
        /// <summary>
        /// The window is five seconds, measured in Stopwatch ticks so it is independent of the
        /// timer resolution.
        /// </summary>
        private static readonly long MaxAgeTicks = Stopwatch.Frequency * 5L;

        private readonly record struct Entry(string Text, TextTransition Transition, long Stamp);

        /// <summary>Records the transition to use for the next source sample that
        /// publishes target <paramref name="propertyId"/> with text equal to
        /// <paramref name="text"/> - the rendered new value. Posting an inactive
        /// transition clears anything pending.</summary>
        public static void Post(Guid propertyId, string text, TextTransition transition)
        {
            // An inactive transition clears the entry rather than being stored, so TryTake only
            // ever returns active transitions.
            if (transition == null || !transition.IsActive)
            {
                Pending.TryRemove(propertyId, out _);
                return;
            }

            // At most one hint is kept per target. A second post before a claim replaces the
            // first.
            Pending[propertyId] = new Entry(text ?? string.Empty, transition, Stopwatch.GetTimestamp());
        }

        /// <summary>Claims the transition posted for target
        /// <paramref name="propertyId"/>, but only when the hint's text matches
        /// <paramref name="text"/>; anything else - no hint, a different text, a
        /// stale entry - yields <see cref="TextTransition.None"/> with a false
        /// return.</summary>
        public static bool TryTake(Guid propertyId, string text, out TextTransition transition)
        {
            transition = TextTransition.None;

            if (!Pending.TryGetValue(propertyId, out Entry entry))
                return false;

            // A mismatching text leaves the hint in place, so an unrelated sample arriving first
            // does not consume it.
            if (!string.Equals(entry.Text, text ?? string.Empty, StringComparison.Ordinal))
                return false;

            // A stale hint is removed before the age check, so an expired entry is dropped the
            // first time its text is matched and is never claimed.
            Pending.TryRemove(propertyId, out _);

            if (Stopwatch.GetTimestamp() - entry.Stamp > MaxAgeTicks)
                return false;

            transition = entry.Transition;
            return true;
        }

        /// <summary>Drops all pending hints - test-only restore between cases.</summary>
        internal static void ClearForTests()
        {
            Pending.Clear();
        }
    }
}
