/*
 * Fills a Snapshot from the runtime's GC.GetGCMemoryInfo. Heap size, fragmentation, generation
 * sizes, memory load and pause percentage come from the latest collection of any kind, while the
 * index and pause of the last background and last full blocking collections come from their own
 * queries.
 */
using System;

namespace TorveRia.Common.Utils
{
    public static partial class GcHeapReport
    {
        /// <summary>Reads the current heap values from the runtime.</summary>
        public static Snapshot Capture()
        {
            GCMemoryInfo any = GC.GetGCMemoryInfo(GCKind.Any);
            // Each kind is queried on its own, so a later collection of another kind does not hide
            // these values.
            GCMemoryInfo background = GC.GetGCMemoryInfo(GCKind.Background);
            GCMemoryInfo blocking = GC.GetGCMemoryInfo(GCKind.FullBlocking);
            // The runtime orders the entries as generations 0, 1 and 2, then the large and pinned
            // object heaps, which matches the indexes 0 to 4 below.
            ReadOnlySpan<GCGenerationInfo> generations = any.GenerationInfo;
            return new Snapshot
            {
                HeapBytes = any.HeapSizeBytes,
                FragmentedBytes = any.FragmentedBytes,
                Gen0Bytes = SizeAfter(generations, 0),
                Gen1Bytes = SizeAfter(generations, 1),
                Gen2Bytes = SizeAfter(generations, 2),
                LohBytes = SizeAfter(generations, 3),
                PohBytes = SizeAfter(generations, 4),
                MemoryLoadBytes = any.MemoryLoadBytes,
                HighMemoryLoadThresholdBytes = any.HighMemoryLoadThresholdBytes,
                TotalAvailableMemoryBytes = any.TotalAvailableMemoryBytes,
                PauseTimePercentage = any.PauseTimePercentage,
                LastBackgroundIndex = background.Index,
                LastBackgroundPauseMs = SumPauses(background),
                LastBlockingIndex = blocking.Index,
                LastBlockingPauseMs = SumPauses(blocking),
            };
        }

        /// <summary>
        /// An index past the span's end reads as 0. For example, a three-entry span gives LohBytes
        /// and PohBytes of 0.
        /// </summary>
        private static long SizeAfter(ReadOnlySpan<GCGenerationInfo> generations, int index)
            => index < generations.Length ? generations[index].SizeAfterBytes : 0;
    }
}
