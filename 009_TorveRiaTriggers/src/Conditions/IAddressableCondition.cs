/*
 * Extends a condition with settable string source id and address.
 */
namespace TorveRia.Triggers.Conditions;

public interface IAddressableCondition : ICondition, System.ICloneable
{
    string SourceId { get; set; }
    string Address { get; set; }
}
