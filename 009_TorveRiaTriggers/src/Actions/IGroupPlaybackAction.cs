using System;

namespace TorveRia.Triggers.Actions;

/// <summary>Group-playback action (GE.6, KV-v2.1o.2 S2): keyframe/transport/tempo of one facade.</summary>
public interface IGroupPlaybackAction : IAction, ICloneable
{
    /// <summary>Target facade Id.</summary>
    Guid TargetId { get; }

    /// <summary>Human-readable description for the inspector/action list.</summary>
    GroupActionSummary Summary { get; }
}
