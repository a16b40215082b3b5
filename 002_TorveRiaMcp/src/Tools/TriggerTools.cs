using System.ComponentModel;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Actions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>
/// Triggers of the project: a condition on a live input — DMX, MIDI, ModBus,
/// weather, OSC, a web control — and an action: setting an effect property or a
/// global control, making text, launching or stopping a scene, controlling a
/// group. Changes are saved into the project at once and are not undo steps.
/// Indexes shift after a delete, so relist.
/// </summary>
[McpServerToolType]
public sealed class TriggerTools
{
    /// <summary>
    /// Resolved from the container on every call, like the other tool classes.
    /// </summary>
    static ITriggerActions Actions => ContainerLocator.Container.Resolve<ITriggerActions>();

    [McpServerTool(Name = "trigger_list"), Description(
        "All triggers of the project with their index, condition (source, address, kind, value/min/max) and action " +
        "(kind, target property with effect_id + param_key where known, output settings, scene or group), plus the " +
        "allowed sources, condition kinds and action kinds. Indexes shift after a delete.")]
    public object List()
    {
        // Trigger indexes are positions, so the list must be read again after any delete before
        // using an index.
        TierGate.Read();
        return Actions.List();
    }

    [McpServerTool(Name = "trigger_create"), Description(
        "Creates a trigger. condition: source (ARTNET, MIDI, MODBUS, WEATHER, OSC, WEB:Slider, WEB:Color, WEB:Button, " +
        "WEB:ToggleButton, WEB:Text), address (DMX 'universe.channel' as the editor shows it, MIDI note/CC, ModBus " +
        "register, weather field such as temperature, OSC path; web controls get an address automatically), kind: " +
        "change | equals (value) | range (min, max) | above (min) | below (max). action: kind set_property " +
        "(effect_id + param_key, or global_control 'brightness', with output_type input | constant | scaled | " +
        "map_range | toggle | pulse and the matching fields), set_text (template with {value}), play_scene / pause_scene / " +
        "stop_scene (scene_id), group_transport (group_id, verb play | pause | stop | toggle | play_while_on), " +
        "group_assign (group_id, assign_kind, item_id). A web-control trigger publishes a new control on the web panel. " +
        "Saved into the project at once; not an undo step.")]
    public object Create(
        [Description("{condition: {source, address, kind, value?, min?, max?}, action: {kind, ...}, enabled?, log_to_file?}")]
        TriggerSpec spec)
    {
        // Trigger changes are saved into the project at once and are not undo steps; a web-control
        // trigger also publishes a new control on the web panel.
        TierGate.Content();
        return Actions.Create(spec);
    }

    [McpServerTool(Name = "trigger_update"), Description(
        "Changes a trigger by its index from trigger_list: pass only what changes — condition, action, enabled, " +
        "log_to_file. A condition without source/address keeps the current ones.")]
    public object Update(
        [Description("Index from trigger_list.")] int index,
        [Description("{condition?, action?, enabled?, log_to_file?}")]
        TriggerSpec spec)
    {
        TierGate.Content();
        // A condition passed without source or address keeps the current ones; only the fields
        // passed change.
        return Actions.Update(index, spec);
    }

    [McpServerTool(Name = "trigger_delete"), Description(
        "Deletes triggers by index (from trigger_list). Not an undo step.")]
    public object Delete(
        [Description("Indexes to delete.")] int[] indexes)
    {
        // Deleting shifts the indexes of every later trigger.
        TierGate.Content();
        return Actions.Delete(indexes);
    }
}
