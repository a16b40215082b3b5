using TorveRia.Common.PropertyValues;
using TorveRia.Triggers.Actions;

namespace NorraNia.Triggers.Actions
{
    /// <summary>
    /// Makes the trigger action that drives a property from a trigger source: the value of the source's address
    /// goes to the property (text properties get a text action with a template).
    /// </summary>
    public static class PropertyTriggerFactory
    {
        public static IAction CreateAction(string sourceId, string address, IPropertyValueBase target)
        {
            ArgumentNullException.ThrowIfNull(target);
            return new SetPropertyValueActionPlaceholder(target.GUID) { PropertyKey = target.Key };
        }

        public static SetPropertyValueTextActionPlaceholder CreateTextAction(string sourceId, IPropertyValueBase target)
        {
            ArgumentNullException.ThrowIfNull(target);
            return new SetPropertyValueTextActionPlaceholder(target.GUID);
        }
    }
}
