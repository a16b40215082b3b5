/*
 * Request bodies for the MCP tools, bound from JSON by System.Text.Json through snake_case
 * JsonPropertyName names. They carry no behaviour. Almost every property is nullable, so a member
 * left out of the JSON stays null and can be told apart from an explicit false or 0; PatchItemSpec
 * is the exception, with Kind and FixtureRef initialised to defaults. Some specs nest others: the
 * scene transform and camera use XyzSpec, the model extras hold an array of group specs, and a
 * trigger holds a condition and an action.
 */
using TorveRia.Mcp.Hosting;
using LightStreamWPFControls.Commands;
using System;
using System.Text.Json.Serialization;

namespace TorveRia.Mcp.Actions;

/// <summary>
/// mapping_view_set (Mapping page display toggles; every field optional).
/// </summary>
public sealed class MappingViewSpec
{
    /// <summary>
    /// null here means the toggle was not sent; the same holds for each toggle below.
    /// </summary>
    [JsonPropertyName("show_fixtures")] public bool? ShowFixtures { get; set; }
    [JsonPropertyName("show_effects")] public bool? ShowEffects { get; set; }
    [JsonPropertyName("effects_on_fixtures_only")] public bool? EffectsOnFixturesOnly { get; set; }
    [JsonPropertyName("show_guide_layer")] public bool? ShowGuideLayer { get; set; }
    /// <summary>
    /// A plain double; nothing here limits its range.
    /// </summary>
    [JsonPropertyName("guide_layer_opacity")] public double? GuideLayerOpacity { get; set; }
    [JsonPropertyName("show_grid")] public bool? ShowGrid { get; set; }
    [JsonPropertyName("show_grid_numbers")] public bool? ShowGridNumbers { get; set; }
    [JsonPropertyName("show_fixture_numbers")] public bool? ShowFixtureNumbers { get; set; }
    [JsonPropertyName("show_fixture_universes")] public bool? ShowFixtureUniverses { get; set; }
    [JsonPropertyName("show_fixture_multiaddress")] public bool? ShowFixtureMultiaddress { get; set; }
    [JsonPropertyName("show_splines")] public bool? ShowSplines { get; set; }
    [JsonPropertyName("show_spline_start")] public bool? ShowSplineStart { get; set; }
    [JsonPropertyName("show_projections")] public bool? ShowProjections { get; set; }
    [JsonPropertyName("show_screens")] public bool? ShowScreens { get; set; }
    /// <summary>The mapping renderer overlay itself.</summary>
    [JsonPropertyName("overlay_visible")] public bool? OverlayVisible { get; set; }
}

/// <summary>
/// patch_item_set — one control or fixture (xy + optional points, kind, fixture_ref, pixel_count, name).
/// </summary>
public sealed class PatchItemSpec
{
    /// <summary>
    /// System.Text.Json only sets members present in the payload, so a body without "kind" keeps
    /// "single". MappingActions reports its element types as "single" and "spline".
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "single";

    /// <summary>
    /// Nullable; nothing here checks its length.
    /// </summary>
    [JsonPropertyName("xy")]
    public double[]? Xy { get; set; }

    /// <summary>
    /// Jagged array: each inner array is one point, and the number of values per point is not
    /// checked here.
    /// </summary>
    [JsonPropertyName("points")]
    public double[][]? Points { get; set; }

    /// <summary>
    /// Omitted, it stays an empty string; a JSON null sent explicitly is still assigned as null.
    /// </summary>
    [JsonPropertyName("fixture_ref")]
    public string FixtureRef { get; set; } = string.Empty;

    /// <summary>
    /// No range is checked here; the 1 to 10000 check lives in MappingActions.AddSpline.
    /// </summary>
    [JsonPropertyName("pixel_count")]
    public int? PixelCount { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }
}

/// <summary>
/// shape_geometry_set request body (xy + points).
/// </summary>
public sealed class GeometrySpec
{
    /// <summary>
    /// Same JSON names and shapes as the xy and points of PatchItemSpec.
    /// </summary>
    [JsonPropertyName("xy")]
    public double[]? Xy { get; set; }

    [JsonPropertyName("points")]
    public double[][]? Points { get; set; }
}

/// <summary>
/// shape_spline_settings_set — every field optional.
/// </summary>
public sealed class SplineSettingsSpec
{
    /// <summary>
    /// Each field is nullable, so a request can change a single spline setting.
    /// </summary>
    [JsonPropertyName("pixel_count")]
    public int? PixelCount { get; set; }

    [JsonPropertyName("snap_to_pixels")]
    public bool? SnapToPixels { get; set; }

    /// <summary>
    /// Passed as a string; no set of allowed names is defined here.
    /// </summary>
    [JsonPropertyName("distribution")]
    public string? Distribution { get; set; }

    /// <summary>
    /// The JSON name is "reversed", while ListFixtures reports the same spline flag under
    /// "reverse".
    /// </summary>
    [JsonPropertyName("reversed")]
    public bool? Reversed { get; set; }
}

/// <summary>
/// An x/y/z triple; every component optional.
/// </summary>
public sealed class XyzSpec
{
    /// <summary>
    /// Each component is separate, so a body such as {"y": 2} leaves X and Z null.
    /// </summary>
    [JsonPropertyName("x")] public double? X { get; set; }
    [JsonPropertyName("y")] public double? Y { get; set; }
    [JsonPropertyName("z")] public double? Z { get; set; }
}

/// <summary>
/// Scene object transform: position, offset, rotation and scale.
/// </summary>
public sealed class SceneTransformSpec
{
    /// <summary>
    /// Each part of the transform is its own nullable XyzSpec, so an omitted part is null as a
    /// whole, which differs from a part sent with null components.
    /// </summary>
    [JsonPropertyName("position_m")]
    public XyzSpec? PositionM { get; set; }

    [JsonPropertyName("offset_m")]
    public XyzSpec? OffsetM { get; set; }

    [JsonPropertyName("rotation_deg")]
    public XyzSpec? RotationDeg { get; set; }

    [JsonPropertyName("scale_percent")]
    public XyzSpec? ScalePercent { get; set; }
}

/// <summary>
/// Scene camera: a preset or an eye/target pair, optionally limited to some scenes.
/// </summary>
public sealed class SceneCameraSpec
{
    [JsonPropertyName("preset")]
    public string? Preset { get; set; }

    [JsonPropertyName("eye_m")]
    public XyzSpec? EyeM { get; set; }

    [JsonPropertyName("target_m")]
    public XyzSpec? TargetM { get; set; }

    /// <summary>
    /// null when the member is absent, but an empty array when [] is sent.
    /// </summary>
    [JsonPropertyName("scene_ids")]
    public string[]? SceneIds { get; set; }
}

/// <summary>
/// One fixture group of the object model extras.
/// </summary>
public sealed class ModelExtrasGroupSpec
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>"string" or "beam".</summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    /// <summary>
    /// Nullable, so an unsent flag stays distinct from false.
    /// </summary>
    [JsonPropertyName("import")]
    public bool? Import { get; set; }

    /// <summary>
    /// The same pair of density fields also sits on ModelExtrasSpec; nothing in these types links
    /// the two levels.
    /// </summary>
    [JsonPropertyName("pixels_per_spline")]
    public int? PixelsPerSpline { get; set; }

    [JsonPropertyName("pixels_per_meter")]
    public double? PixelsPerMeter { get; set; }

    [JsonPropertyName("beam")]
    public string? Beam { get; set; }
}

/// <summary>
/// The top-level object model extras: chain toggle, pivot centering, pixel densities and groups.
/// </summary>
public sealed class ModelExtrasSpec
{
    /// <summary>
    /// Nullable, so an unsent chain toggle stays distinct from false.
    /// </summary>
    [JsonPropertyName("chain")]
    public bool? Chain { get; set; }

    [JsonPropertyName("center_pivots")]
    public bool? CenterPivots { get; set; }

    [JsonPropertyName("pixels_per_spline")]
    public int? PixelsPerSpline { get; set; }

    [JsonPropertyName("pixels_per_meter")]
    public double? PixelsPerMeter { get; set; }

    /// <summary>
    /// Each array element is bound as a ModelExtrasGroupSpec; null when the member is absent.
    /// </summary>
    [JsonPropertyName("groups")]
    public ModelExtrasGroupSpec[]? Groups { get; set; }
}

/// <summary>
/// "Environment" controls applied to the 3D viewport. Every field optional.
/// </summary>
public sealed class SceneEnvironmentSpec
{
    /// <summary>Background color.</summary>
    [JsonPropertyName("background_color")]
    public string? BackgroundColor { get; set; }

    /// <summary>Fixture/beam emissive intensity.</summary>
    [JsonPropertyName("objects_intensity")]
    public double? ObjectsIntensity { get; set; }

    /// <summary>Fixture/beam emissive tint.</summary>
    [JsonPropertyName("objects_color")]
    public string? ObjectsColor { get; set; }

    /// <summary>Fixed color for fixtures that have no presented mapping pixel color.</summary>
    [JsonPropertyName("fixture_base_color")]
    public string? FixtureBaseColor { get; set; }

    /// <summary>Draw effect-fixture beam geometry in the 3D scene.</summary>
    [JsonPropertyName("show_beams")]
    public bool? ShowBeams { get; set; }

    /// <summary>Let emissive fixtures light the rest of the 3D scene.</summary>
    [JsonPropertyName("fixture_lighting")]
    public bool? FixtureLighting { get; set; }

    /// <summary>Fixture lighting intensity.</summary>
    [JsonPropertyName("fixture_lighting_intensity")]
    public double? FixtureLightingIntensity { get; set; }

    /// <summary>Base ambient light.</summary>
    [JsonPropertyName("base_light")]
    public double? BaseLight { get; set; }

    /// <summary>Fixture lighting softness.</summary>
    [JsonPropertyName("fixture_lighting_softness")]
    public double? FixtureLightingSoftness { get; set; }

    /// <summary>Bloom on/off.</summary>
    [JsonPropertyName("bloom")]
    public bool? Bloom { get; set; }

    /// <summary>Bloom intensity.</summary>
    [JsonPropertyName("bloom_intensity")]
    public double? BloomIntensity { get; set; }

    /// <summary>Bloom size as percent.</summary>
    [JsonPropertyName("bloom_size_percent")]
    public double? BloomSizePercent { get; set; }

    /// <summary>Bloom brightness threshold.</summary>
    [JsonPropertyName("bloom_threshold")]
    public double? BloomThreshold { get; set; }
}

/// <summary>
/// system_setup_set startup (Preferences view sections).
/// </summary>
public sealed class StartupSpec
{
    /// <summary>
    /// Each startup option is nullable so a request can change any subset.
    /// </summary>
    [JsonPropertyName("run_on_windows_start")]
    public bool? RunOnWindowsStart { get; set; }

    [JsonPropertyName("open_project_on_startup")]
    public bool? OpenProjectOnStartup { get; set; }

    /// <summary>
    /// A plain string; it is not checked to be an existing file here.
    /// </summary>
    [JsonPropertyName("project_filename")]
    public string? ProjectFilename { get; set; }

    [JsonPropertyName("start_scheduler_on_startup")]
    public bool? StartSchedulerOnStartup { get; set; }

    [JsonPropertyName("enable_artnet_on_startup")]
    public bool? EnableArtNetOnStartup { get; set; }

    /// <summary>Hide the application interface while auto-loading the project file.</summary>
    [JsonPropertyName("hide_ui_on_auto_load")]
    public bool? HideUiOnAutoLoadFile { get; set; }

    [JsonPropertyName("autoplay_timeline_on_project_open")]
    public bool? AutoPlayTimelineOnProjectOpen { get; set; }

    [JsonPropertyName("autosave_enabled")]
    public bool? AutosaveEnabled { get; set; }

    /// <summary>
    /// Minutes as an integer; no range is checked here.
    /// </summary>
    [JsonPropertyName("autosave_interval_minutes")]
    public int? AutosaveIntervalMinutes { get; set; }

    [JsonPropertyName("autosave_keep_count")]
    public int? AutosaveKeepCount { get; set; }

    [JsonPropertyName("previous_keep_count")]
    public int? PreviousKeepCount { get; set; }

    /// <summary>
    /// Whole gigabytes; no range is checked here.
    /// </summary>
    [JsonPropertyName("backup_folder_limit_gb")]
    public int? BackupFolderLimitGb { get; set; }

    [JsonPropertyName("autosave_before_export")]
    public bool? AutosaveBeforeExport { get; set; }

    [JsonPropertyName("backup_use_custom_folder")]
    public bool? BackupUseCustomFolder { get; set; }

    [JsonPropertyName("backup_custom_folder")]
    public string? BackupCustomFolder { get; set; }

    [JsonPropertyName("show_fps")]
    public bool? ShowFps { get; set; }
}

/// <summary>
/// system_setup_set artnet / webserver / timecode (Preferences view sections).
/// </summary>
public sealed class ArtNetSpec
{
    /// <summary>
    /// Nullable, so leaving it out is distinct from disabling Art-Net.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }

    /// <summary>Art-Net physical address.</summary>
    [JsonPropertyName("physical_address")]
    public string? PhysicalAddress { get; set; }

    /// <summary>
    /// An integer rate; no bounds are checked here.
    /// </summary>
    [JsonPropertyName("fps")]
    public int? Fps { get; set; }

    /// <summary>
    /// An integer count; no bounds are checked here.
    /// </summary>
    [JsonPropertyName("send_workers")]
    public int? SendWorkers { get; set; }

    [JsonPropertyName("send_via_os_routing")]
    public bool? SendViaOsRouting { get; set; }

    [JsonPropertyName("sync")]
    public bool? Sync { get; set; }

    [JsonPropertyName("dont_touch_automatically")]
    public bool? DontTouchAutomatically { get; set; }
}

/// <summary>
/// Web server section of the same preferences request; every field optional.
/// </summary>
public sealed class WebServerSpec
{
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }

    /// <summary>
    /// A plain integer; no port range is checked here.
    /// </summary>
    [JsonPropertyName("port")]
    public int? Port { get; set; }

    [JsonPropertyName("allow_http")]
    public bool? AllowHttp { get; set; }
}

/// <summary>
/// timecode_set request body (all fields optional).
/// </summary>
public sealed class TimecodeSpec
{
    [JsonPropertyName("all_interfaces")]
    public bool? AllInterfaces { get; set; }

    /// <summary>
    /// A plain string, not parsed here.
    /// </summary>
    [JsonPropertyName("physical_address")]
    public string? PhysicalAddress { get; set; }

    [JsonPropertyName("output_enabled")]
    public bool? OutputEnabled { get; set; }

    [JsonPropertyName("ltc_device")]
    public string? LtcDevice { get; set; }

    /// <summary>
    /// An integer channel; no range is checked here.
    /// </summary>
    [JsonPropertyName("ltc_channel")]
    public int? LtcChannel { get; set; }
}

/// <summary>
/// osc_set request body (all fields optional).
/// </summary>
public sealed class OscSpec
{
    /// <summary>
    /// Nullable, so leaving it out is distinct from disabling OSC.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }

    [JsonPropertyName("input_port")]
    public int? InputPort { get; set; }

    [JsonPropertyName("feedback_port")]
    public int? FeedbackPort { get; set; }

    /// <summary>
    /// Kept as a string; unlike the player IP handling in MappingActions, nothing here parses it as
    /// an IPAddress.
    /// </summary>
    [JsonPropertyName("feedback_ip")]
    public string? FeedbackIp { get; set; }

    [JsonPropertyName("auto_ip")]
    public bool? AutoIp { get; set; }
}

/// <summary>
/// system_setup_set location (Preferences view section).
/// </summary>
public sealed class LocationSpec
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("address")]
    public string? Address { get; set; }

    /// <summary>
    /// A plain double; nothing here limits it to valid latitude or longitude ranges.
    /// </summary>
    [JsonPropertyName("latitude")]
    public double? Latitude { get; set; }

    [JsonPropertyName("longitude")]
    public double? Longitude { get; set; }
}

/// <summary>
/// system_setup_set cache / misc (Preferences view sections).
/// </summary>
public sealed class CacheSpec
{
    [JsonPropertyName("cache_video_sequence")]
    public bool? CacheVideoSequence { get; set; }

    /// <summary>
    /// An integer frame count; no range is checked here.
    /// </summary>
    [JsonPropertyName("cached_frames")]
    public int? CachedFrames { get; set; }

    [JsonPropertyName("limit_gb")]
    public int? LimitGb { get; set; }
}

/// <summary>
/// Miscellaneous preferences section; every field optional.
/// </summary>
public sealed class MiscSpec
{
    [JsonPropertyName("render_fps")]
    public int? RenderFps { get; set; }

    [JsonPropertyName("auto_patching")]
    public bool? AutoPatching { get; set; }

    /// <summary>
    /// An integer; no minimum or maximum is applied here.
    /// </summary>
    [JsonPropertyName("undo_steps")]
    public int? UndoSteps { get; set; }

    [JsonPropertyName("mapping_patch_cache_threshold")]
    public int? MappingPatchCacheThreshold { get; set; }
}

/// <summary>
/// trigger_set request body: condition, action, enabled and log_to_file.
/// </summary>
public sealed class TriggerSpec
{
    /// <summary>
    /// Condition and action are nested objects and are each null when left out.
    /// </summary>
    [JsonPropertyName("condition")]
    public TriggerConditionSpec? Condition { get; set; }

    [JsonPropertyName("action")]
    public TriggerActionSpec? Action { get; set; }

    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }

    [JsonPropertyName("log_to_file")]
    public bool? LogToFile { get; set; }
}

/// <summary>
/// Trigger condition: source, address and kind as strings, plus a string value and an optional
/// numeric min/max range.
/// </summary>
public sealed class TriggerConditionSpec
{
    [JsonPropertyName("source")]
    public string? Source { get; set; }

    [JsonPropertyName("address")]
    public string? Address { get; set; }

    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    /// <summary>
    /// Kept as a string whatever the kind, so numeric and text values arrive in the same field.
    /// </summary>
    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>
    /// Both bounds are nullable, so one side of the range can be left open in the request.
    /// </summary>
    [JsonPropertyName("min")]
    public double? Min { get; set; }

    [JsonPropertyName("max")]
    public double? Max { get; set; }
}

/// <summary>
/// One flat type holds the fields for every action; nothing here ties a field to a particular Kind,
/// so which fields are read depends on the code that consumes it.
/// </summary>
public sealed class TriggerActionSpec
{
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [JsonPropertyName("effect_id")]
    public string? EffectId { get; set; }

    [JsonPropertyName("param_key")]
    public string? ParamKey { get; set; }

    [JsonPropertyName("global_control")]
    public string? GlobalControl { get; set; }

    [JsonPropertyName("property_id")]
    public string? PropertyId { get; set; }

    [JsonPropertyName("output_type")]
    public string? OutputType { get; set; }

    [JsonPropertyName("constant")]
    public string? Constant { get; set; }

    /// <summary>
    /// Two ranges, in_min/in_max and out_min/out_max, each bound independently; nothing here checks
    /// that min is below max.
    /// </summary>
    [JsonPropertyName("in_min")]
    public double? InMin { get; set; }

    [JsonPropertyName("in_max")]
    public double? InMax { get; set; }

    [JsonPropertyName("out_min")]
    public double? OutMin { get; set; }

    [JsonPropertyName("out_max")]
    public double? OutMax { get; set; }

    [JsonPropertyName("scale")]
    public double? Scale { get; set; }

    [JsonPropertyName("invert")]
    public bool? Invert { get; set; }

    [JsonPropertyName("on_value")]
    public string? OnValue { get; set; }

    [JsonPropertyName("off_value")]
    public string? OffValue { get; set; }

    /// <summary>
    /// Milliseconds as an integer, while smoothing below is in seconds as a double.
    /// </summary>
    [JsonPropertyName("pulse_ms")]
    public int? PulseMs { get; set; }

    [JsonPropertyName("smoothing_seconds")]
    public double? SmoothingSeconds { get; set; }

    [JsonPropertyName("template")]
    public string? Template { get; set; }

    /// <summary>
    /// SceneId and ItemId are integers, whereas GroupId is a string.
    /// </summary>
    [JsonPropertyName("scene_id")]
    public int? SceneId { get; set; }

    [JsonPropertyName("group_id")]
    public string? GroupId { get; set; }

    [JsonPropertyName("verb")]
    public string? Verb { get; set; }

    [JsonPropertyName("assign_kind")]
    public string? AssignKind { get; set; }

    [JsonPropertyName("item_id")]
    public int? ItemId { get; set; }
}
