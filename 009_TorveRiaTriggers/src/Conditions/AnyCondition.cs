using System.Text.Json;

namespace TorveRia.Triggers.Conditions;

/// <summary>Trigger that fires on any update of a specific source id and address.</summary>
public sealed record AnyCondition(string SourceId, string Address) : IAddressableCondition
{
    /// <summary>
    /// Settable so an editor can retarget the condition after it is created.
    /// </summary>
    public string SourceId { get; set; } = SourceId;

    public string Address { get; set; } = Address;

    /// <summary>Test if an event matches</summary>
    public bool Match(ITriggerEvent ev) => ev.SourceId == SourceId && ev.Address == Address;

    /// <summary>
    /// Writes the bare record with no type tag, unlike EqualCondition, which wraps its data in a
    /// ConditionDto.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(this);

    object ICloneable.Clone() => this with { };
}
