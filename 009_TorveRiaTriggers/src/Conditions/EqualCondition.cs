using System.Text.Json;

namespace TorveRia.Triggers.Conditions;

/// <summary>Trigger that fires when the event's <see cref="ITriggerEvent.Value"/> matches the expected one.</summary>
public sealed record EqualCondition(string SourceId, string Address, string Value) : IAddressableCondition
{
    public string SourceId { get; set; } = SourceId;

    public string Address { get; set; } = Address;

    /// <summary>
    /// Matching compares text, so a numeric value must be written exactly as the event's ToString
    /// produces it, for example "1" and not "1.0".
    /// </summary>
    public string Value { get; set; } = Value;

    /// <summary>Test if an event matches</summary>
    public bool Match(ITriggerEvent ev)
    {
        // 1) First ensure it's the same entity being updated
        if (ev.SourceId != SourceId || ev.Address != Address)
            return false;

        // 2) Get the updated value
        var val = ev.Value?.ToString();

        // 3) Simple equality check
        bool result = val == Value;

        // A null event value never equals a non-null Value.
        return result;
    }

    /// <summary>Serialize condition to string</summary>
    public string Serialize() => JsonSerializer.Serialize(
        new ConditionDto("equal", JsonDocument.Parse(
            JsonSerializer.Serialize(new { SourceId, Address, Value })).RootElement));

    object ICloneable.Clone() => this with { };
}
