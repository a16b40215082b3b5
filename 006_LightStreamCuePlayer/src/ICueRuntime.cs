/*
 * Defines what a cue playback engine exposes: loading compositions, patches and cues, switching
 * groups on or off, stopping or blacking out all output, and rendering frames for a given time.
 * Callers query loaded content and per-group playback state as read-only collections.
 */
using System;
using System.Collections.Generic;

namespace LightStreamCuePlayer
{
    public interface ICueRuntime
    {
        void LoadComposition(string compositionId, CueTrack cueTrack);
        void SetPatch(string json);
        void ClearPatch();

        void LoadCue(string cueId, string path, double frameRate, bool loop);
        bool UnloadCue(string cueId);
        void UnloadAllCues();

        /// <summary>
        /// Fade durations are optional, and passing null leaves the fade behaviour to the
        /// implementation.
        /// </summary>
        void GroupOn(string groupId, TimeSpan? fadeIn = null);
        void GroupOff(string groupId, TimeSpan? fadeOut = null);
        void PlayCueOnGroup(string groupId, string cueId, TimeSpan? fadeIn = null, TimeSpan? fadeOut = null);

        void StopAll(TimeSpan? fadeOut = null);
        void SetBlackout(bool enabled);
        bool IsBlackout { get; }

        IReadOnlyDictionary<int, byte[]> RenderFrame(DateTime now);
        IReadOnlyList<CueCompositionInfo> GetLoadedCompositions();
        IReadOnlyList<LoadedCueInfo> GetLoadedCues();
        bool IsGroupPlaying(string groupId);
        IReadOnlyList<GroupPlaybackState> GetPlaybackState();
    }
}
