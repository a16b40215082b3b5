/*
 * Playback control for targets addressed by Guid. Each target can be played, paused, toggled,
 * stopped, renamed and given a brightness. An item of a given kind can be assigned to a target.
 * Stop-all, blackout and a groups-mode switch act beyond a single target.
 */
using System;
using System.Collections.Generic;
using TorveRia.Common.Enums;

namespace TorveRia.Common.Interfaces
{
    public interface IGroupPlaybackService
    {
        bool IsGroupsMode { get; set; }
        bool Blackout { get; set; }

        IReadOnlyList<GroupPlaybackSnapshot> Snapshot();

        IReadOnlyList<GroupPlaybackOption> Options();

        int Stamp { get; }

        void Play(Guid targetId);
        void Pause(Guid targetId);
        void TogglePlay(Guid targetId);
        void Stop(Guid targetId);

        void StopAll();

        void SetBrightness(Guid targetId, float brightness);

        bool Rename(Guid targetId, string name);

        void Assign(Guid targetId, GroupPlaybackKind kind, int itemId, bool autoPlay = true);

        /// <summary>
        /// The return type is nullable, so there may be no thumbnail for a given kind and item id.
        /// </summary>
        byte[]? Thumbnail(GroupPlaybackKind kind, int itemId);
    }
}
