/*
 * Publishes composition editing as MCP tools: listing and reading compositions, creating and
 * deleting them, and managing the effect layers on their timelines with their parameters,
 * keyframes, functions, masks, mattes and order. Every tool first calls a TierGate check, using
 * the read tier for the three query tools and the content tier for all that change something. All
 * tools but composition_list then forward their arguments to the ICompositionActions singleton;
 * composition_list alone reads the current project itself. composition_delete alone validates its
 * input before forwarding. Effects are addressed by their effect_id string, compositions by their
 * integer id.
 */
using System.ComponentModel;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

[McpServerToolType]
public sealed class CompositionTools
{
    /// <summary>
    /// Resolved on every access, not cached; the singleton registration makes each resolve return
    /// the same instance.
    /// </summary>
    static ICompositionActions Actions => ContainerLocator.Container.Resolve<ICompositionActions>();

    /// <summary>
    /// The Name is the tool name MCP clients call; the Description text is what they are shown.
    /// </summary>
    [McpServerTool(Name = "composition_list"),
     Description("Returns all compositions in the current project as {id, name} pairs. Use composition IDs with other composition_* tools.")]
    public object List(
        [Description("Maximum items to return (default 100, max 500).")] int? limit = null)
    {
        TierGate.Read();

        // Fetched per call, so a project opened or closed between calls is seen on the next one.
        var current = ContainerLocator.Container.Resolve<ICurrentLsProjectService>();
        var project = current.CurrentProject;
        // With no project open the result keeps the same {items, total} shape, just empty, so
        // callers need no special case.
        if (project is null)
            return new { items = Array.Empty<object>(), total = 0 };

        // A null limit becomes 100, values below 1 become 1 and values above 500 become 500; for
        // example limit 0 yields 1 item and limit 1000 yields 500.
        var take = Math.Clamp(limit ?? 100, 1, 500);
        var comps = project.ProjectMediaLibrary.MediaItemCompositions;
        // total counts every composition before Take, so a caller can tell the page was cut: with
        // 750 compositions and no limit the result has 100 items and total 750.
        var total = comps.Count;
        // Items come in the library's own order; the first take entries are returned, with ID and
        // Header exposed as id and name.
        var items = comps.Take(take)
                         .Select(c => new { id = c.ID, name = c.Header })
                         .ToList<object>();
        return new { items, total };
    }

    [McpServerTool(Name = "composition_get"),
     Description(
     "Returns full state of one composition: name, comments, and its effects (up to first 100). Each effect includes a stable effect_id usable with future composition_* / effect_* tools.")]
    public object Get(
        [Description("Composition ID from composition_list.")] int composition_id)
    {
        TierGate.Read();
        // Only the read tier is required, as for the other queries; the integer id is not checked
        // here.
        return Actions.Get(composition_id);
    }

    [McpServerTool(Name = "composition_add"),
     Description(
     "Creates a new empty composition. Returns its assigned id and uniquified name. The action goes through the undo stack — Ctrl+Z removes it.")]
    public object Add(
        [Description("Desired display name. Will be made unique within the project.")]
        string? name = null)
    {
        TierGate.Content();
        // A null name is forwarded as null; this method does no naming of its own.
        return Actions.Add(name);
    }

    [McpServerTool(Name = "composition_delete"),
     Description(
     "Deletes compositions by ID. Returns the count and IDs that were actually deleted (silently skips IDs that don't exist).")]
    public object Delete(
        [Description("Composition IDs to delete. Max 500 per call.")] int[] ids)
    {
        TierGate.Content();
        // The gate runs before the size check. A null array is let through and becomes an empty
        // one below; 500 ids pass, and 501 throw McpToolException before Delete is called.
        if (ids is not null && ids.Length > 500) throw new McpToolException("ids: max 500 per call");
        // Delete therefore never receives null.
        return Actions.Delete(ids ?? Array.Empty<int>());
    }

    [McpServerTool(Name = "composition_add_effect"),
     Description(
     "Adds an effect to a composition's timeline. Returns the new effect_id. Use 'effect_key' values from effects_list_categories: a built-in effect (e.g. 'Text', 'Color', 'Atom3D', 'Volumetric3D') or an effect of the ISF library — its code 'isf:<guid>' or its exact name. A library effect is added as a tile of the Effects window adds it: sized to the mapping field, named after the effect. Effect spans the full project timeline by default. One undo step.")]
    public object AddEffect(
        [Description("Target composition ID.")] int composition_id,
        [Description("'code' from effects_list_categories: a built-in name or 'isf:<guid>'.")] string effect_key)
    {
        TierGate.Content();
        // effect_key goes through untouched, whether it is a built-in name, an 'isf:' code or a
        // library name; this method does not tell them apart.
        return Actions.AddEffect(composition_id, effect_key);
    }

    [McpServerTool(Name = "composition_remove_effect"),
     Description(
     "Removes an effect (TimelineEffectItem) from its composition by the stable effect_id returned from composition_add_effect or composition_get. Undoable via Ctrl+Z.")]
    public object RemoveEffect(
        [Description("Stable effect_id (GUID).")] string effect_id)
    {
        TierGate.Content();
        // Takes only the effect_id, with no composition id, so the action has to locate the owning
        // composition from the id alone.
        return Actions.RemoveEffect(effect_id);
    }

    [McpServerTool(Name = "composition_get_effect_params"),
     Description(
     "Lists all leaf parameters of an effect: key, name, value type (double/int/bool/string/Vector2d/...), current value, mode, and whether it accepts keyframes. Use 'key' values with composition_set_effect_param. For a 2D layer the list also carries its TRANSFORM (group 'transform'): transform.pos, transform.rot, transform.scl, transform.anc, transform.size, transform.tile, transform.off — each with a hint of its units and a read_only flag. A GRADIENT (the Gradient effect, gradient knobs of library effects) comes as value_type 'gradient' with its stops [{pos, color}] and the names of the built-in presets.")]
    public object GetEffectParams(
        [Description("Stable effect_id (GUID).")] string effect_id)
    {
        TierGate.Read();
        // A read-tier query; per the tool descriptions, its keys are what SetEffectParam,
        // SetParamMode, AddKeyframe, RemoveKeyframes and SetFunction expect as param_key.
        return Actions.GetEffectParams(effect_id);
    }

    [McpServerTool(Name = "composition_set_effect_param"),
     Description(
     "Sets a single leaf parameter on an effect. The value is converted to the parameter's runtime type. Supported value types: bool, int, double, float, string, Vector2d ([x,y]), Vector3d ([x,y,z]), Vector4 / color (#RRGGBB[AA] or [r,g,b[,a]] in 0..1), Size ([w,h]), gradient (a preset name such as 'fire', a string 'FF0000,00FF00@0.3,0000FF', an array of colors ['#FF0000','#0000FF'] or an array of stops [{pos 0..1, color '#RRGGBB'}], 2..32 stops). Use composition_get_effect_params to see each param's value_type. The layer transform is set the same way with the 'transform.' keys: transform.pos [x,y] (field cells, where the anchor stands), transform.rot (degrees), transform.scl [x,y] (percent), transform.anc [x,y] (texture pixels), transform.size [w,h] (texture pixels; read-only for pictures, video and captures), transform.tile, transform.off. Layers locked to the field (Volumetric 3D, Projection) have no editable transform. Undoable.")]
    public object SetEffectParam(
        [Description("Stable effect_id (GUID).")] string effect_id,
        [Description("Parameter key from composition_get_effect_params.")] string param_key,
        [Description("New value. Format depends on the parameter's value_type.")]
        object value)
    {
        // value is typed object so any JSON shape (number, string, array or object) can arrive; no
        // conversion happens in this method, and it is forwarded to SetEffectParam as received.
        TierGate.Content();
        return Actions.SetEffectParam(effect_id, param_key, value);
    }

    [McpServerTool(Name = "composition_set_duration"),
     Description(
     "Sets a composition's overall timeline duration in seconds. Effect TimeStart/TimeEnd are not auto-resized. Undoable.")]
    public object SetDuration(
        [Description("Composition ID.")] int composition_id,
        [Description("New duration in seconds (must be positive).")] double seconds)
    {
        TierGate.Content();
        // seconds is forwarded as given, zero or negative included; the positive-only rule in the
        // description is not applied in this method.
        return Actions.SetDuration(composition_id, seconds);
    }

    [McpServerTool(Name = "composition_set_param_mode"),
     Description(
     "Switches a parameter between 'Normal' (static value), 'IsSpline' (driven by keyframes), and 'IsFunction' (driven by a math function). Mostly used to enable/disable animation. composition_add_keyframe auto-enables IsSpline when needed, so you usually don't need this tool unless toggling animation off.")]
    public object SetParamMode(
        [Description("Stable effect_id (GUID).")] string effect_id,
        [Description("Parameter key.")] string param_key,
        [Description("'Normal', 'IsSpline', or 'IsFunction'.")] string mode)
    {
        TierGate.Content();
        // mode is passed as the raw string; matching it to Normal, IsSpline or IsFunction is not
        // done here.
        return Actions.SetParamMode(effect_id, param_key, mode);
    }

    [McpServerTool(Name = "composition_add_keyframe"),
     Description(
     "Adds a keyframe at the given time_sec with the given value to a parameter. If the parameter is in Normal mode, animation is auto-enabled (mode → IsSpline) and bundled into a single undo step. Value type must match the parameter's value_type — see composition_get_effect_params and composition_set_effect_param for the supported formats. The 'transform.' keys (position, rotation, scale, anchor) animate the same way; transform.size does not.")]
    public object AddKeyframe(
        [Description("Stable effect_id (GUID).")] string effect_id,
        [Description("Parameter key.")] string param_key,
        [Description("Keyframe time in seconds (relative to composition start).")] double time_sec,
        [Description("Keyframe value. Same format as composition_set_effect_param.")]
        object value)
    {
        TierGate.Content();
        // time_sec and value reach AddKeyframe unchanged; the same object-typed value formats as
        // composition_set_effect_param apply.
        return Actions.AddKeyframe(effect_id, param_key, time_sec, value);
    }

    [McpServerTool(Name = "composition_rename"),
     Description(
     "Renames a composition (the tree-visible label). Undoable.")]
    public object Rename(
        [Description("Composition ID.")] int composition_id,
        [Description("New display name.")] string name)
    {
        TierGate.Content();
        // name is declared non-nullable, but that annotation is not enforced at run time and no
        // check happens here.
        return Actions.Rename(composition_id, name);
    }

    [McpServerTool(Name = "composition_rename_effect"),
     Description(
     "Renames an effect's timeline label (what shows in the composition tree). The effect's underlying type-display name is left unchanged so composition_get_effect_params still reports the correct type.")]
    public object RenameEffect(
        [Description("Stable effect_id (GUID).")] string effect_id,
        [Description("New display name.")] string name)
    {
        TierGate.Content();
        // Same pass-through shape as Rename, but keyed by effect_id instead of the composition id.
        return Actions.RenameEffect(effect_id, name);
    }

    [McpServerTool(Name = "composition_set_layer"),
     Description(
     "Layer-level settings of an effect in one undoable step; pass only the fields to change: name, enabled (the eye), locked, time_start_sec / time_end_sec, opacity_percent (0..100), blend_mode (normal, multiply, screen, add, overlay, soft_light, hard_light, difference, lighten, darken, color_dodge, color_burn, mask, luma_mask ... — see composition_get), color (hex tag of the row).")]
    public object SetLayer(
        [Description("Stable effect_id (GUID).")] string effect_id,
        [Description("{name?, enabled?, locked?, time_start_sec?, time_end_sec?, opacity_percent?, blend_mode?, color?}")]
        LayerSpec spec)
    {
        TierGate.Content();
        // spec is the sparse LayerSpec; which of its fields count as passed is decided by
        // SetLayer, not here.
        return Actions.SetLayer(effect_id, spec);
    }

    [McpServerTool(Name = "composition_set_layer_groups"),
     Description(
     "Fixture-group masks of a layer: group_ids (from fixture_group_list) replaces the set of groups the layer is cut by (empty array = none); enabled switches the masks on/off (the first assigned group switches them on). Undoable.")]
    public object SetLayerGroups(
        [Description("Stable effect_id (GUID).")] string effect_id,
        [Description("Group ids; null keeps the current set.")] string[]? group_ids = null,
        [Description("Mask master switch; null keeps it.")] bool? enabled = null)
    {
        TierGate.Content();
        // Both optional arguments keep their null, which the description defines as keep-current;
        // a null group_ids is distinct from an empty array, which clears the set.
        return Actions.SetLayerGroups(effect_id, group_ids, enabled);
    }

    [McpServerTool(Name = "composition_set_track_matte"),
     Description(
     "Track matte of a layer: source_effect_id — another layer of the same composition used as a stencil (it stops rendering on its own), null/empty clears it; matte_mode: alpha, alpha_inverted, luma, luma_inverted. Undoable.")]
    public object SetTrackMatte(
        [Description("Stable effect_id (GUID).")] string effect_id,
        [Description("Effect id of the stencil layer, or null to clear.")] string? source_effect_id = null,
        [Description("alpha | alpha_inverted | luma | luma_inverted")] string? matte_mode = null)
    {
        TierGate.Content();
        // A null or empty source_effect_id is forwarded as is; per the description that clears the
        // matte.
        return Actions.SetTrackMatte(effect_id, source_effect_id, matte_mode);
    }

    [McpServerTool(Name = "composition_reorder_layers"),
     Description(
     "Puts the listed top-level layers first (top of the stack), in the given order; the other layers keep their order below. Layers inside folders are refused. Returns the resulting order. Undoable.")]
    public object ReorderLayers(
        [Description("Composition id.")] int composition_id,
        [Description("Effect ids, top first.")] string[] effect_ids)
    {
        TierGate.Content();
        // effect_ids is forwarded unchanged, null or empty included; the ordering rules live in
        // ReorderLayers.
        return Actions.ReorderLayers(composition_id, effect_ids);
    }

    [McpServerTool(Name = "composition_duplicate_layer"),
     Description(
     "Clones a layer with all its parameters, keyframes and masks right after itself (Ctrl+D), count copies (1..50). Returns the new effect ids. One undo step.")]
    public object Duplicate(
        [Description("Stable effect_id (GUID).")] string effect_id,
        [Description("Copies to make (default 1).")] int count = 1)
    {
        TierGate.Content();
        // count arrives with its default of 1 when omitted; the 1..50 range is not checked here.
        return Actions.Duplicate(effect_id, count);
    }

    [McpServerTool(Name = "composition_remove_keyframes"),
     Description(
     "Deletes the keyframes of a parameter between from_sec and to_sec (inclusive; omit both to delete them all). The parameter keeps its current value and mode. Undoable.")]
    public object RemoveKeyframes(
        [Description("Stable effect_id (GUID).")] string effect_id,
        [Description("Parameter key from composition_get_effect_params.")] string param_key,
        [Description("Start of the range in seconds (optional).")] double? from_sec = null,
        [Description("End of the range in seconds (optional).")] double? to_sec = null)
    {
        TierGate.Content();
        // from_sec and to_sec are independent nullables; both null means the whole parameter per
        // the description, and either one alone is forwarded with null for the other bound.
        return Actions.RemoveKeyframes(effect_id, param_key, from_sec, to_sec);
    }

    [McpServerTool(Name = "composition_set_function"),
     Description(
     "Drives a numeric parameter by a function instead of keyframes: type sin | line | pulse | noise with period_sec, min/max (default: the parameter's own range), time_offset (0..1 of the period), offset_y, ease_in/ease_out (sin, 0..100), impulse/interval (pulse), frequency (noise), two_way (line). type 'none' or a null spec clears the function and returns the parameter to a plain value. Undoable.")]
    public object SetFunction(
        [Description("Stable effect_id (GUID).")] string effect_id,
        [Description("Parameter key from composition_get_effect_params.")] string param_key,
        [Description("{type, period_sec?, min?, max?, time_offset?, offset_y?, ease_in?, ease_out?, impulse?, interval?, frequency?, two_way?} or null")]
        FunctionSpec? spec = null)
    {
        TierGate.Content();
        // A null spec is a valid call here and, per the description, clears the function just as a
        // spec whose type is 'none' does.
        return Actions.SetFunction(effect_id, param_key, spec);
    }
}
