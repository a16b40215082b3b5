using System.Collections.Generic;

namespace NorraNia.Devices.ArtNet
{
    /// <summary>
    /// The Art-Net sender's per-second statistics over the last <see cref="Capacity"/> seconds,
    /// oldest first. The sender calls <see cref="Record"/> once a second.
    /// </summary>
    public static class ArtNetSendHistory
    {
        public const int Capacity = 600;

        private static readonly Queue<Sample> Samples = new Queue<Sample>(Capacity);

        /// <summary>One second of sending.</summary>
        /// <param name="TimeMs">When the second ended (Environment.TickCount64).</param>
        /// <param name="Ticks">Send cycles run in that second.</param>
        /// <param name="Skipped">Send cycles skipped because the sender was late.</param>
        /// <param name="Universes">Datagrams sent.</param>
        /// <param name="Bytes">Bytes sent.</param>
        /// <param name="TargetFps">The send rate aimed at.</param>
        public readonly record struct Sample(long TimeMs, int Ticks, int Skipped, int Universes, long Bytes, int TargetFps);

        public static void Record(Sample sample)
        {
            lock (Samples)
            {
                if (Samples.Count == Capacity) Samples.Dequeue();
                Samples.Enqueue(sample);
            }
        }

        public static IReadOnlyList<Sample> Snapshot()
        {
            lock (Samples)
                return Samples.ToArray();
        }
    }
}
