/*
 * Carries playback settings: a frame rate, a looping flag, and per-group cue file entries whose
 * keys match regardless of letter case.
 */
using System;
using System.Collections.Generic;

namespace LightStreamCuePlayer
{
    public sealed class CueTrack
    {
        public double FrameRate { get; init; } = 30.0;
        public bool Loop { get; init; } = true;
        public Dictionary<string, string> GroupCueFiles { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
