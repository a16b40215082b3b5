/*
 * Describes one weather value: address, unit, bounds, and text or numeric kind.
 */
namespace TorveRia.Triggers.Weather;

public sealed record WeatherField(string Address, string Unit, double Min, double Max, bool IsText)
{
    public bool IsNumeric => !IsText;
}
