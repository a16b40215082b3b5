/*
 * An immutable record of one update: when it happened, which source and address changed, and the
 * new value that conditions match against.
 */
namespace TorveRia.Triggers;

public class TriggerEvent : ITriggerEvent
{
    public TriggerEvent(DateTime timestamp, string sourceId, string address, object? value)
    {
        Timestamp = timestamp;
        SourceId = sourceId;
        Address = address;
        Value = value;
    }

    public DateTime Timestamp { get; }

    public string SourceId { get; }

    public string Address { get; }

    public object? Value { get; }
}
