using TorveRia.Common.Enums;

namespace TorveRia.Triggers.Actions;

/// <summary>Designer-facing summary of a <see cref="ControlGroupActionPlaceholder"/>.</summary>
/// <param name="Verb">The group transport verb, or null if the action is not a transport action.</param>
/// <param name="AssignKind">What kind of playback item the group action is assigned to.</param>
/// <param name="AssignItemId">The id of the assigned item.</param>
public readonly record struct GroupActionSummary(GroupTransportVerb? Verb,
    GroupPlaybackKind AssignKind, int AssignItemId);
