/*
 * Two trigger actions that act on one fixture group's playback: on each run they fetch the group
 * playback service from Prism's global container, then either send it a transport verb or assign a
 * scene or playlist to the group. Each action writes itself as one colon-separated text line and
 * reports a summary. Both keep only read-only values, so Clone builds a new action from the same
 * values.
 */
using System.Globalization;
using Prism.Ioc;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Triggers;
using TorveRia.Triggers.Actions;

namespace NorraNia.Triggers.Actions
{
    /// <summary>
    /// A transport verb on one fixture group's playback. PlayWhileOn plays while the trigger's value is on and
    /// stops when it goes off.
    /// </summary>
    public sealed class GroupTransportAction(Guid targetId, GroupTransportVerb verb) : IGroupPlaybackAction
    {
        public Guid TargetId { get; } = targetId;

        public GroupTransportVerb Verb { get; } = verb;

        public GroupActionSummary Summary => new(Verb, GroupPlaybackKind.None, 0);

        public ValueTask ExecuteAsync(ITriggerEvent ev, CancellationToken ct)
        {
            // The service is looked up on every run rather than held, so the container must be set
            // up before the first trigger fires.
            var groups = ContainerLocator.Container.Resolve<IGroupPlaybackService>();
            switch (Verb)
            {
                case GroupTransportVerb.Play: groups.Play(TargetId); break;
                case GroupTransportVerb.Pause: groups.Pause(TargetId); break;
                case GroupTransportVerb.Stop: groups.Stop(TargetId); break;
                case GroupTransportVerb.TogglePlay: groups.TogglePlay(TargetId); break;
                case GroupTransportVerb.PlayWhileOn:
                    // Example: a value of "off", 0 or false stops the group, while "1", true or
                    // 0.5 plays it.
                    if (IsOn(ev.Value)) groups.Play(TargetId); else groups.Stop(TargetId);
                    break;
            }
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// A string counts as on unless it is blank, "0", "false" or "off" in any case. Other
        /// convertible values are on when their number is above zero, so -1 is off. Objects of any
        /// other kind count as on.
        /// </summary>
        private static bool IsOn(object? value) => value switch
        {
            null => false,
            bool b => b,
            string s => s.Trim() is { Length: > 0 } t && t != "0" && !t.Equals("false", StringComparison.OrdinalIgnoreCase)
                        && !t.Equals("off", StringComparison.OrdinalIgnoreCase),
            IConvertible c => c.ToDouble(CultureInfo.InvariantCulture) > 0,
            _ => true,
        };

        /// <summary>
        /// The N format writes the guid as 32 hex digits without hyphens, giving for example
        /// group:&lt;guid&gt;:Play.
        /// </summary>
        public string Serialize() => $"group:{TargetId:N}:{Verb}";

        public object Clone() => new GroupTransportAction(TargetId, Verb);
    }

    /// <summary>Lines up a scene or playlist on one fixture group (None clears the group).</summary>
    public sealed class GroupAssignAction(Guid targetId, GroupPlaybackKind kind, int itemId) : IGroupPlaybackAction
    {
        public Guid TargetId { get; } = targetId;

        public GroupPlaybackKind Kind { get; } = kind;

        public int ItemId { get; } = itemId;

        /// <summary>
        /// The verb is null here, which tells an assignment apart from a transport action;
        /// GroupTransportAction reports kind None and item 0 instead.
        /// </summary>
        public GroupActionSummary Summary => new(null, Kind, ItemId);

        public ValueTask ExecuteAsync(ITriggerEvent ev, CancellationToken ct)
        {
            ContainerLocator.Container.Resolve<IGroupPlaybackService>().Assign(TargetId, Kind, ItemId, true);
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// The invariant culture writes the item number without culture-specific formatting.
        /// </summary>
        public string Serialize() => $"assign:{TargetId:N}:{Kind}:{ItemId.ToString(CultureInfo.InvariantCulture)}";

        public object Clone() => new GroupAssignAction(TargetId, Kind, ItemId);
    }
}
