/*
 * Reads and changes the lighting of the 3D view through three MCP tools. Each calls TierGate first
 * and then ILightingActions from the Prism container. Get is read-tier, while applying a preset
 * and setting fields are content-tier, and each of those forms one undo step. Because Set takes a
 * partial spec, a typical sequence is Get, then Set with only the fields to change, then a
 * screenshot check.
 */
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>The lighting of the 3D view.</summary>
[McpServerToolType]
public sealed class LightingTools
{
    /// <summary>
    /// Resolved on each access; no lighting state is held in this class.
    /// </summary>
    private static ILightingActions Actions => ContainerLocator.Container.Resolve<ILightingActions>();

    [McpServerTool(Name = "scene_lighting_get")]
    [Description("Current lighting of the 3D view: mode ('standard' = old camera lamp, 'realistic'), which preset is active (evening|night or null), the sun/moon (source, elevation and azimuth in degrees, azimuth from north towards east, intensity, color), sky and ground, 'place_and_time' (sun computed from the terrain location and time_of_day_h), tone mapping and exposure, fog, procedural sky, shadows, AO and 'light from fixtures'.")]
    public object Get()
    {
        TierGate.Read();
        return Actions.Get();
    }

    [McpServerTool(Name = "scene_lighting_preset")]
    [Description("Applies a lighting preset of the 3D view: 'evening' or 'night' (there is no daylight — only sunset, night and dawn). Sets realistic mode, sun or moon, sky, exposure, fog, shadows and the time of day (with place_and_time on), and the windows of the OSM terrain follow. One undo step. Follow with verify_screenshot('scene').")]
    public object Preset([Description("'evening' | 'night'.")] string preset)
    {
        TierGate.Content();
        // The preset name is forwarded as given; matching it against 'evening' or 'night' happens
        // in the action.
        return Actions.ApplyPreset(preset);
    }

    [McpServerTool(Name = "scene_lighting_set")]
    [Description("Changes lighting of the 3D view; only passed fields change. mode 'standard'|'realistic'; source 'sun'|'moon'|'none'; sun_elevation_deg −90..90; sun_azimuth_deg 0..360 (from north to east); place_and_time + time_of_day_h 0..24 compute the sun from the terrain location instead; tone_mapping 'none'|'aces'|'agx'; exposure_ev; fog; procedural_sky; fixture_lighting (light from fixtures on meshes). Values are clamped by the model. One undo step. Returns the new state.")]
    public object Set([Description("{mode?, scene_lighting?, source?, sun_elevation_deg?, sun_azimuth_deg?, sun_intensity?, sky_intensity?, place_and_time?, time_of_day_h?, tone_mapping?, exposure_ev?, fog?, procedural_sky?, fixture_lighting?}.")] SceneLightingSpec spec)
    {
        TierGate.Content();
        // Fields left null in the spec stay unchanged. Clamping, such as keeping elevation within
        // −90..90, is done by the model, not here.
        return Actions.Set(spec);
    }
}
