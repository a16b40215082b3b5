/*
 * Turns GC heap figures into log text. Describe takes a Snapshot from Capture and hands it to
 * Format, which builds one long line. DescribeFullGc builds a shorter line from a snapshot the
 * caller supplies. Both methods share the Percent helper and the IsMemoryLoadHigh test, and print
 * every number with invariant culture.
 */
using System;
using System.Globalization;
using System.Text;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.Utils
{
    /// <summary>Builds the one-line GC heap description for the log. The line holds the generation sizes, fragmentation,
    /// memory load against the high-load threshold and GC pause time. It also names the last background and blocking
    /// full collections.</summary>
    public static partial class GcHeapReport
    {
        /// <summary>Heap values captured for one report.</summary>
        public readonly struct Snapshot
        {
            public long HeapBytes { get; init; }
            public long FragmentedBytes { get; init; }
            public long Gen0Bytes { get; init; }
            public long Gen1Bytes { get; init; }
            public long Gen2Bytes { get; init; }
            public long LohBytes { get; init; }
            public long PohBytes { get; init; }
            public long MemoryLoadBytes { get; init; }
            public long HighMemoryLoadThresholdBytes { get; init; }
            public long TotalAvailableMemoryBytes { get; init; }
            public double PauseTimePercentage { get; init; }
            /// <summary>
            /// An index of zero or below means no such collection has happened yet, and AppendGc
            /// prints "none" for it.
            /// </summary>
            public long LastBackgroundIndex { get; init; }
            public double LastBackgroundPauseMs { get; init; }
            public long LastBlockingIndex { get; init; }
            public double LastBlockingPauseMs { get; init; }
        }

        /// <summary>
        /// Bytes per mebibyte, so a byte count divided by it gives MB: 10,485,760 / Mb = 10.
        /// </summary>
        private const double Mb = 1024.0 * 1024.0;

        private static double SumPauses(GCMemoryInfo info)
        {
            double ms = 0;
            foreach (TimeSpan p in info.PauseDurations) ms += p.TotalMilliseconds;
            return ms;
        }

        /// <summary>Description of the current heap.</summary>
        public static string Describe()
        {
            Snapshot s = Capture();
            return Format(in s);
        }

        public static string Format(in Snapshot s)
        {
            // Invariant culture keeps the decimal point as '.' whatever the machine locale, so the
            // log parses the same everywhere.
            CultureInfo c = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder(256);
            // F0 rounds each size to whole MB: a 1,887,437-byte gen0 (about 1.8 MB) prints as "2".
            sb.Append("GC heap: ")
              .Append((s.HeapBytes / Mb).ToString("F0", c)).Append("MB (gen0 ").Append((s.Gen0Bytes / Mb).ToString("F0", c))
              .Append(", gen1 ").Append((s.Gen1Bytes / Mb).ToString("F0", c))
              .Append(", gen2 ").Append((s.Gen2Bytes / Mb).ToString("F0", c))
              .Append(", LOH ").Append((s.LohBytes / Mb).ToString("F0", c))
              .Append(", POH ").Append((s.PohBytes / Mb).ToString("F0", c))
              .Append(", fragmented ").Append((s.FragmentedBytes / Mb).ToString("F0", c)).Append("MB)");
            // Load and threshold are shown as a share of total available memory, and the total is
            // shown in GiB: 8 GiB of 16 GiB prints "50% of 16.0GB".
            sb.Append(" | memory load ").Append(Percent(s.MemoryLoadBytes, s.TotalAvailableMemoryBytes))
              .Append(" of ").Append((s.TotalAvailableMemoryBytes / (1024.0 * 1024.0 * 1024.0)).ToString("F1", c)).Append("GB")
              .Append(" (high ").Append(Percent(s.HighMemoryLoadThresholdBytes, s.TotalAvailableMemoryBytes)).Append(")");
            // The percentage is printed as given, to one decimal place, with no further scaling.
            sb.Append(" | GC pause time ").Append(s.PauseTimePercentage.ToString("F1", c)).Append('%');
            sb.Append(" | last background gen2 ");
            AppendGc(sb, s.LastBackgroundIndex, s.LastBackgroundPauseMs, c);
            sb.Append("; last blocking full ");
            AppendGc(sb, s.LastBlockingIndex, s.LastBlockingPauseMs, c);
            // The warning suffix is added only when a threshold is known and has been reached.
            if (IsMemoryLoadHigh(in s))
                sb.Append(" | HIGH MEMORY LOAD: GC runs full collections more often, each one walks the whole heap");
            return sb.ToString();
        }

        /// <summary>Short context line for a full garbage collection: heap size, gen2 and LOH sizes and memory load.</summary>
        public static string DescribeFullGc(in Snapshot s)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "full GC on "
                + (s.HeapBytes / Mb).ToString("F0", c) + "MB heap (gen2 "
                + (s.Gen2Bytes / Mb).ToString("F0", c) + "MB, LOH "
                + (s.LohBytes / Mb).ToString("F0", c) + "MB), memory load "
                + Percent(s.MemoryLoadBytes, s.TotalAvailableMemoryBytes)
                + (IsMemoryLoadHigh(in s) ? " (HIGH)" : "");
        }

        /// <summary>
        /// A threshold of zero or below counts as unknown, so the result is then false: load 15 GB
        /// with threshold 14 GB gives true, and with threshold 0 it gives false.
        /// </summary>
        public static bool IsMemoryLoadHigh(in Snapshot s)
            => s.HighMemoryLoadThresholdBytes > 0 && s.MemoryLoadBytes >= s.HighMemoryLoadThresholdBytes;

        private static void AppendGc(StringBuilder sb, long index, double pauseMs, CultureInfo c)
        {
            if (index <= 0) { sb.Append("none"); return; }
            sb.Append('#').Append(index.ToString(c)).Append(" pause ").Append(pauseMs.ToString("F0", c)).Append("ms");
        }

        /// <summary>
        /// Multiplying by 100.0 first moves the sum into double, avoiding integer division, so 3 of
        /// 4 gives "75%"; a total of zero or below gives "?".
        /// </summary>
        private static string Percent(long part, long total)
            => total > 0 ? (100.0 * part / total).ToString("F0", CultureInfo.InvariantCulture) + "%" : "?";
    }
}
