/*
 * Picks the paste target as the first non-null property marked as selected, in the order the
 * sequence gives. It returns null when the sequence is null or nothing is selected.
 */
using System.Collections.Generic;

namespace TorveRia.Common.PropertyValues;

public static class KeyFramePasteTargetRule
{
    public static IPropertyValueBase Choose(
        IEnumerable<IPropertyValueBase> properties)
    {
        if (properties == null)
            return null;

        foreach (IPropertyValueBase property in properties)
        {
            if (property != null && property.IsSelected)
                return property;
        }

        return null;
    }
}
