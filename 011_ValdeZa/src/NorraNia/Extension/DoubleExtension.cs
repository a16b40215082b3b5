/*
 * Adds a double extension that tests the value against NaN and both infinities.
 */
namespace NorraNia.Extension
{
    public static class DoubleExtension
    {
        public static bool IsNanOrInfinity(this double value)
        {
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }
    }
}
