/*
 * One observed signal: when, from which source and address, and its value.
 */
namespace TorveRia.Triggers;

public interface ITriggerEvent
{
	DateTime Timestamp { get; }
	string   SourceId  { get; }
	string   Address   { get; }
	  object?  Value     { get; }
}
