/*
 * Contract for a condition that tests events and serializes itself.
 */
namespace TorveRia.Triggers.Conditions;

public interface ICondition : System.ICloneable
{
    bool Match(ITriggerEvent ev);
    string Serialize();
}
