using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Hosting;
using LightStreamWPFControls.Commands;

namespace TorveRia.Mcp.Actions;

/// <summary>
/// Record equality compares PreviewPng by reference, so two results holding equal image bytes in
/// different arrays are not equal.
/// </summary>
public sealed record ScreenshotResult(string Path, byte[] PreviewPng, int PreviewWidth, int PreviewHeight);

/// <summary>
/// UI lighting actions. Thin wrapper over the
/// <see cref="SceneLightingRemote"/> API (scene_lighting_set/preset/get) — every call
/// marshals onto the WPF UI thread via the dispatcher.
/// </summary>
public sealed class LightingActions : ILightingActions
{
    /// <summary>
    /// Every call goes through this dispatcher, so scene lighting is only read or changed on the
    /// thread it hands the work to.
    /// </summary>
    private readonly IMcpDispatcher _dispatcher;

    public LightingActions(IMcpDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <summary>scene_lighting_get: full snapshot.</summary>
    public object Get() => _dispatcher.Invoke<object>(SceneLightingRemote.Read);

    /// <summary>scene_lighting_preset: apply a named preset, return the updated snapshot.</summary>
    public object ApplyPreset(string preset)
        => _dispatcher.Invoke<object>(() => SceneLightingRemote.ApplyPreset(preset));

    /// <summary>scene_lighting_set: set knobs/mode, return the updated snapshot.</summary>
    public object Set(SceneLightingSpec spec)
    {
        // A missing request body becomes an all-null spec, so Set is still called, with every
        // argument null, instead of throwing on the field reads below.
        spec ??= new SceneLightingSpec();
        // The arguments are positional and must follow Set's parameter order. Many are double? or
        // bool?, so a swap such as elevation for azimuth still compiles and silently sets the
        // wrong value.
        return _dispatcher.Invoke<object>(() => SceneLightingRemote.Set(
            spec.mode,
            spec.scene_lighting,
            spec.source,
            spec.sun_elevation_deg,
            spec.sun_azimuth_deg,
            spec.sun_intensity,
            spec.sky_intensity,
            spec.place_and_time,
            spec.time_of_day_h,
            spec.tone_mapping,
            spec.exposure_ev,
            spec.fog,
            spec.procedural_sky,
            spec.fixture_lighting));
    }
}

/// <summary>
/// scene_lighting_set request: all fields are optional; a field that is not sent is passed on as null.
/// </summary>
public sealed class SceneLightingSpec
{
    /// <summary>
    /// These names have no JsonPropertyName attribute, so the snake_case property names are
    /// themselves the wire names. Renaming a property changes the request contract.
    /// </summary>
    public string? mode { get; set; }
    public bool? scene_lighting { get; set; }
    public string? source { get; set; }
    public double? sun_elevation_deg { get; set; }
    public double? sun_azimuth_deg { get; set; }
    public double? sun_intensity { get; set; }
    public double? sky_intensity { get; set; }
    public bool? place_and_time { get; set; }
    public double? time_of_day_h { get; set; }
    public string? tone_mapping { get; set; }
    public double? exposure_ev { get; set; }
    public bool? fog { get; set; }
    public bool? procedural_sky { get; set; }
    public bool? fixture_lighting { get; set; }
}

/// <summary>player_settings_set — mirrors the player Settings sheet fields.</summary>
public sealed class PlayerSettingsSpec
{
    /// <summary>
    /// PascalCase with no attributes: the wire names are these property names unless the serializer
    /// options map them, unlike the snake_case sibling specs.
    /// </summary>
    public string? Name { get; set; }
    public string? Ip { get; set; }
    public int? IpPort { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool? Https { get; set; }
    public int? HttpPort { get; set; }
    public int? HttpsPort { get; set; }
    public bool? UseInternalConverter { get; set; }
}
