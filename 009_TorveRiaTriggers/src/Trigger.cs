/*
 * Binds one condition to one action with logging and enabled flags. DeepClone clones both parts,
 * so copies share neither.
 */
using TorveRia.Triggers.Actions;
using TorveRia.Triggers.Conditions;

namespace TorveRia.Triggers;

public sealed record Trigger(IAddressableCondition Condition, IAction Action, bool LogToFile = false, bool Enabled = true) : ICloneable
{
    public Trigger DeepClone() =>
        this with
        {
            Condition = (IAddressableCondition)Condition.Clone(),
            Action = (IAction)Action.Clone()
        };

    object ICloneable.Clone() => DeepClone();
}
