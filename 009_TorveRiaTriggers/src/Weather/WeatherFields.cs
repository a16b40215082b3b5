/*
 * Names the known weather addresses and lists their metadata in All, where text fields carry a 0
 * to 0 range and a blank unit. Find matches an address against All ignoring case and returns null
 * for null, empty or unknown addresses. IsText builds on Find and treats any unknown address as
 * text, so only the listed numeric fields report false.
 */
namespace TorveRia.Triggers.Weather;

public static class WeatherFields
{
    /// <summary>
    /// These strings are the addresses stored in WeatherField.Address. Find compares them ignoring
    /// case, so "Temperature" also finds the temperature entry.
    /// </summary>
    public const string Temperature = "temperature";
    public const string FeelsLike = "feels_like";
    public const string Humidity = "humidity";
    public const string Pressure = "pressure";
    public const string WindSpeed = "wind_speed";
    public const string WindDeg = "wind_deg";
    public const string Clouds = "clouds";
    public const string Visibility = "visibility";
    /// <summary>
    /// ConditionCode is numeric while Condition and ConditionMain are text, so IsText gives false
    /// for the first and true for the other two.
    /// </summary>
    public const string ConditionCode = "condition_code";
    public const string Condition = "condition";
    public const string ConditionMain = "condition_main";
    public const string Sunrise = "sunrise";
    public const string Sunset = "sunset";
    public const string City = "city";


    /// <summary>Well-known weather fields used by weather sources</summary>
    public static readonly IReadOnlyList<WeatherField> All = new WeatherField[]
    {
        new(Temperature,    Unit:"°C", Min:-50,   Max:50,   IsText:false),
        new(FeelsLike,      Unit:"°C", Min:-50,   Max:50,   IsText:false),
        new(Humidity,       Unit:"%",  Min:0,     Max:100,  IsText:false),
        new(Pressure,       Unit:"hPa",Min:900,   Max:1100, IsText:false),
        new(WindSpeed,      Unit:"m/s",Min:0,     Max:40,   IsText:false),
        new(WindDeg,        Unit:"°",  Min:0,     Max:360,  IsText:false),
        new(Clouds,         Unit:"%",  Min:0,     Max:100,  IsText:false),
        new(Visibility,     Unit:"m",  Min:0,     Max:10000,IsText:false),
        new(ConditionCode,  Unit:"",   Min:200,   Max:804,  IsText:false),

        new(Condition,      Unit:"",   Min:0, Max:0, IsText:true),
        new(ConditionMain,  Unit:"",   Min:0, Max:0, IsText:true),
        new(Sunrise,        Unit:"",   Min:0, Max:0, IsText:true),
        new(Sunset,         Unit:"",   Min:0, Max:0, IsText:true),
        new(City,           Unit:"",   Min:0, Max:0, IsText:true)
    };


    /// <summary>Lookup WeatherField by address string</summary>
    public static WeatherField? Find(string address) =>
        string.IsNullOrEmpty(address) ? null : All.FirstOrDefault(f => string.Equals(f.Address, address, StringComparison.OrdinalIgnoreCase));

    /// <summary>Return IsText flag for address if field known</summary>
    public static bool IsText(string address) => Find(address)?.IsText ?? true;
}
