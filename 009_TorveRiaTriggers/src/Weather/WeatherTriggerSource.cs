using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NLog;
using TorveRia.Common.Interfaces;

namespace TorveRia.Triggers.Weather;

/// <summary>
/// Weather in: polls the project's weather provider (its Provider when that is a URL, else <see cref="DefaultProviderUrl"/>)
/// or its CustomUrl every PollIntervalMinutes while PollingEnabled, and reports
/// each field whose value changed as a "WEATHER" event. With the provider, the addresses are those of
/// <see cref="WeatherFields"/> (numbers as double, metric units; sunrise and sunset as local "HH:mm"). With a
/// CustomUrl, the addresses and values come from CustomFields: the value at each Path, numbers times Scale plus
/// Offset. A failed poll is logged and tried again at the next interval.
/// </summary>
public sealed class WeatherTriggerSource : ITriggerSource
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>The provider's current-weather endpoint, unless the project's Provider names another.</summary>
    public const string DefaultProviderUrl = "https://api.openweathermap.org/data/2.5/weather";

    /// <summary>How often the project is looked at again while polling is off.</summary>
    private static readonly TimeSpan IdleCheck = TimeSpan.FromSeconds(10);

    /// <summary>The provider's payload path of each catalogue field.</summary>
    private static readonly (string Address, string Path)[] ProviderPaths =
    [
        (WeatherFields.Temperature, "main.temp"),
        (WeatherFields.FeelsLike, "main.feels_like"),
        (WeatherFields.Humidity, "main.humidity"),
        (WeatherFields.Pressure, "main.pressure"),
        (WeatherFields.WindSpeed, "wind.speed"),
        (WeatherFields.WindDeg, "wind.deg"),
        (WeatherFields.Clouds, "clouds.all"),
        (WeatherFields.Visibility, "visibility"),
        (WeatherFields.ConditionCode, "weather[0].id"),
        (WeatherFields.Condition, "weather[0].description"),
        (WeatherFields.ConditionMain, "weather[0].main"),
        (WeatherFields.Sunrise, "sys.sunrise"),
        (WeatherFields.Sunset, "sys.sunset"),
        (WeatherFields.City, "name"),
    ];

    private readonly Func<IWeatherProjectData?> _data;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Dictionary<string, object> _last = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="data">The weather settings of the current project; null while no project is loaded.</param>
    /// <param name="http">The client to use; a new one when null.</param>
    public WeatherTriggerSource(Func<IWeatherProjectData?> data, HttpClient? http = null)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _ownsHttp = http == null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public string SourceId => "WEATHER";

    public async IAsyncEnumerable<ITriggerEvent> ListenAsync([EnumeratorCancellation] CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var data = _data();
            var wait = IdleCheck;
            if (data is { PollingEnabled: true })
            {
                wait = TimeSpan.FromMinutes(Math.Max(1, data.PollIntervalMinutes));
                var now = DateTime.UtcNow;
                foreach (var (address, value) in await PollAsync(data, ct).ConfigureAwait(false))
                {
                    if (_last.TryGetValue(address, out var old) && Equals(old, value))
                        continue;
                    _last[address] = value;
                    yield return new TriggerEvent(now, SourceId, address, value);
                }
            }

            try
            {
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                yield break;
            }
        }
    }

    /// <summary>One request; no fields when it fails.</summary>
    private async Task<List<(string Address, object Value)>> PollAsync(IWeatherProjectData data, CancellationToken ct)
    {
        var fields = new List<(string, object)>();
        bool custom = !string.IsNullOrWhiteSpace(data.CustomUrl);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, custom ? data.CustomUrl : ProviderRequestUrl(data));
            if (custom)
                AddHeaders(request, data.CustomHeaders);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));

            if (custom)
            {
                foreach (var mapping in data.CustomFields)
                {
                    if (Find(json.RootElement, mapping.Path) is not { } e)
                        continue;
                    if (e.ValueKind == JsonValueKind.Number)
                        fields.Add((mapping.Address, e.GetDouble() * mapping.Scale + mapping.Offset));
                    else if (e.ValueKind != JsonValueKind.Null)
                        fields.Add((mapping.Address, e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText()));
                }
            }
            else
            {
                foreach (var (address, path) in ProviderPaths)
                {
                    if (Find(json.RootElement, path) is not { } e)
                        continue;
                    if (address is WeatherFields.Sunrise or WeatherFields.Sunset && e.ValueKind == JsonValueKind.Number)
                        fields.Add((address, DateTimeOffset.FromUnixTimeSeconds(e.GetInt64()).ToLocalTime()
                            .ToString("HH:mm", CultureInfo.InvariantCulture)));
                    else if (e.ValueKind == JsonValueKind.Number)
                        fields.Add((address, e.GetDouble()));
                    else if (e.ValueKind == JsonValueKind.String)
                        fields.Add((address, e.GetString()!));
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or JsonException
                                       or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            Log.Warn("Weather poll failed: {0}", ex.Message);
        }
        return fields;
    }

    /// <summary>By coordinates when the project has them, else by city; metric units.</summary>
    private string ProviderRequestUrl(IWeatherProjectData data)
    {
        var place = data.Latitude != 0 || data.Longitude != 0
            ? string.Create(CultureInfo.InvariantCulture, $"lat={data.Latitude}&lon={data.Longitude}")
            : "q=" + Uri.EscapeDataString(data.City ?? string.Empty);
        var provider = Uri.IsWellFormedUriString(data.Provider, UriKind.Absolute) ? data.Provider : DefaultProviderUrl;
        var separator = provider.Contains('?') ? "&" : "?";
        return $"{provider}{separator}{place}&appid={Uri.EscapeDataString(data.ApiKey ?? string.Empty)}&units=metric";
    }

    /// <summary>One "Name: value" header a line.</summary>
    private static void AddHeaders(HttpRequestMessage request, string? headers)
    {
        if (string.IsNullOrWhiteSpace(headers))
            return;
        foreach (var line in headers.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
                request.Headers.TryAddWithoutValidation(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
    }

    /// <summary>The element at a dot/bracket path such as "main.temp" or "weather[0].id"; null when absent.</summary>
    private static JsonElement? Find(JsonElement root, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        var current = root;
        foreach (var part in path.Replace("[", ".[").Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith('[') && part.EndsWith(']'))
            {
                if (current.ValueKind != JsonValueKind.Array
                    || !int.TryParse(part[1..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                    || index < 0 || index >= current.GetArrayLength())
                    return null;
                current = current[index];
            }
            else if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(part, out current))
                return null;
        }
        return current;
    }

    public ValueTask DisposeAsync()
    {
        if (_ownsHttp)
            _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
