
namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Helper with shared logic to assign / clear a PropertyValue function
/// </summary>
public static class PropertyFunctionSupport
{
    public static bool IsSupported (IPropertyValueBase property)
    {
        // Only double properties can take a function.
        return property is PropertyValue<double>;
    }

    public static bool TryAssign (IPropertyValueBase property, PropertyValueFunction function)
    {
        // Returns false without changing anything when the function is null or the property is not
        // a double property.
        if (function == null || property is not PropertyValue<double> p) return false;

        if (property is DoublePropertyValue dp)
        {
            // A function on a DoublePropertyValue inherits that property's limits so its output
            // fits the same range.
            function.Minimum = dp.Minimum;
            function.Maximum = dp.Maximum;
        }

        p.FunctionValue = function;
        p.Mode = PropertyValueMode.IsFunction;
        return true;
    }

    /// <summary>
    /// Clear function and restore Normal
    /// </summary>
    /// <param name="property"></param>
    public static void Clear (IPropertyValueBase property)
    {
        if (property == null) return;

        if (property is PropertyValue<double> p)
        {
            p.FunctionValue = null;
        }
        // Mode is reset to Normal for every non-null property, even those that cannot hold a
        // function.
        property.Mode = PropertyValueMode.Normal;
    }
}
