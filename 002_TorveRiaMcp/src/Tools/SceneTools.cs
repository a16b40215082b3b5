/*
 * Exposes the 3D scene of the open project to MCP clients. The tools list objects, move elements
 * between the mapping and the scene, transform, rename and group objects, import models, and
 * control the camera and the view environment. Each tool passes a TierGate check and then hands
 * its arguments to ISceneActions, with omitted values kept as null, so the defaults named in the
 * descriptions are applied there rather than here. Objects are addressed by string session ids
 * such as 'scene:N' taken from scene_list_objects. Reading tools and the camera use the Read gate,
 * the environment setter uses Content, and every tool that changes scene objects uses
 * Infrastructure.
 */
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>
/// Marks the class as a holder of MCP tools. The class has no instance state, and each tool reads
/// the static Actions property.
/// </summary>
[McpServerToolType]
public sealed class SceneTools
{
    /// <summary>
    /// Resolved from the Prism container on every access, so each tool call asks the container
    /// afresh.
    /// </summary>
    static ISceneActions Actions => ContainerLocator.Container.Resolve<ISceneActions>();

    [McpServerTool(Name = "scene_summary"), Description(
        "3D scene overview: object counts by kind (fixtures and splines with how many are linked to patch " +
        "elements, folders, models, meshes, cameras), how many patch elements have no scene object yet, " +
        "bounds_m — the world box of the whole scene {min, max, size} in meters (Z is up), and the current " +
        "camera (eye/target in meters).")]
    public object Summary()
    {
        // Summary takes no arguments and only passes the Read gate. Its counts, bounds_m and
        // camera come entirely from ISceneActions.
        TierGate.Read();
        return Actions.Summary();
    }

    [McpServerTool(Name = "scene_list_objects"), Description(
        "Lists scene objects with session ids ('scene:N'): name, kind (fixture|spline|cloner|projection|camera|" +
        "mesh|model|led_screen|text|folder), position/rotation/scale, bounds_m — the object's world box " +
        "{min, max, size} in meters (models, meshes, splines; absent for point objects), element_guid of the " +
        "linked patch element, visibility, lock, folder. Use bounds_m of an imported model to place fixtures " +
        "on it. Paged by cursor/limit (default 200). Ids are valid only for this LightStream session — relist after the project is reopened.")]
    public object ListObjects(
        [Description("Optional kind filter (fixture, spline, folder, model, mesh, camera, …).")] string? kind = null,
        [Description("Start index (default 0).")] int? cursor = null,
        [Description("Page size 1..1000 (default 200).")] int? limit = null)
    {
        // cursor and limit stay nullable, so an omitted value reaches ListObjects as null. The
        // defaults of 0 and 200 and the 1..1000 page range are left to the action, since this
        // method neither fills nor checks them.
        TierGate.Read();
        return Actions.ListObjects(kind, cursor, limit);
    }

    [McpServerTool(Name = "scene_transfer_from_mapping"), Description(
        "Creates 3D scene objects for patch elements (fixtures and splines) that have none yet — the " +
        "'Transfer → 3D' of the viewport. element_guids: a list from mapping_list_fixtures, or " +
        "['all_untransferred'] (default). plane: 'xy' (floor, default), 'xz' (wall facing -Y) or 'yz' (side " +
        "wall). The mapping bounds are fitted into width_m × height_m (default: mapping extent × 10, as the " +
        "panel does); keep_aspect (default true) keeps proportions. One undo step; objects come back linked.")]
    public object TransferFromMapping(
        [Description("Element guids or ['all_untransferred'].")] string[]? element_guids = null,
        [Description("'xy' | 'xz' | 'yz'.")] string? plane = null,
        [Description("Target width in meters.")] double? width_m = null,
        [Description("Target height in meters.")] double? height_m = null,
        [Description("Keep the mapping's aspect ratio (default true).")] bool? keep_aspect = null)
    {
        // A null element_guids reaches the action as null, which the description treats like
        // ['all_untransferred']. plane, width_m, height_m and keep_aspect likewise arrive unset
        // when omitted, leaving the xy plane, the extent × 10 size and aspect keeping to the
        // action.
        TierGate.Infrastructure();
        return Actions.TransferFromMapping(element_guids, plane, width_m, height_m, keep_aspect);
    }

    [McpServerTool(Name = "scene_transfer_to_mapping"), Description(
        "Creates patch elements for 3D fixtures and splines that are not linked to the mapping yet — the " +
        "'Transfer → 2D' of the viewport. scene_ids: from scene_list_objects (folders expand to their content), " +
        "or ['all_untransferred'] (default). A spline that carries its own 'pixels' (set at model import) gets " +
        "that many; the rest get pixels_per_spline (default 100). spline_fixture_ref — the library type of a " +
        "spline's pixel, point_fixture_ref — of single fixtures. Layout on the field: use_camera=true draws the " +
        "objects as the current 3D camera sees them, fitted into the whole field (set the field size first so " +
        "that one pixel is about one cell); without it every spline becomes a vertical column, one cell apart, " +
        "scaled so that the longest fills the field height. New elements are unlinked from ports. One undo step.")]
    public object TransferToMapping(
        [Description("scene_ids or ['all_untransferred'].")] string[]? scene_ids = null,
        [Description("Pixels per spline without its own number (1..4096, default 100).")] int? pixels_per_spline = null,
        [Description("fixture_ref for single fixtures (default: the library's default spotlight).")] string? point_fixture_ref = null,
        [Description("true — lay out as the current 3D camera sees the objects; false (default) — columns.")] bool? use_camera = null,
        [Description("fixture_ref for the pixels of splines (default: the library's default pixel).")] string? spline_fixture_ref = null)
    {
        TierGate.Infrastructure();
        // Arguments go by position. point_fixture_ref and spline_fixture_ref are both string?, so
        // a reorder of either signature that swaps them would still compile and silently exchange
        // the two fixture types. The 1..4096 pixels_per_spline range is not checked here.
        return Actions.TransferToMapping(scene_ids, pixels_per_spline, point_fixture_ref, use_camera,
            spline_fixture_ref);
    }

    [McpServerTool(Name = "scene_set_transform"), Description(
        "Sets position (meters), rotation (degrees, the Euler triple of the Transformation panel) and/or scale " +
        "(percent of the object's baseline, 100 = as created) of scene objects. Only the axes you pass change. " +
        "position_m is ABSOLUTE — every listed object gets that coordinate; offset_m is RELATIVE — it is added to " +
        "each object's own position, so a whole group moves keeping its shape (one axis takes position_m or " +
        "offset_m, not both). Only the listed objects change, whatever is selected in the 3D view. Folders have " +
        "no transform. One undo step for the whole call.")]
    public object SetTransform(
        [Description("scene_ids from scene_list_objects.")] string[] scene_ids,
        [Description("{position_m?:{x?,y?,z?}, offset_m?:{x?,y?,z?}, rotation_deg?:{x?,y?,z?}, scale_percent?:{x?,y?,z?}}.")]
        SceneTransformSpec spec)
    {
        // The whole SceneTransformSpec goes to the action untouched. As the description defines
        // it, offset_m {x:1} moves objects at x=2 and x=5 to 3 and 6, while position_m {x:1} puts
        // both at 1. The one-of-the-two rule per axis is not checked in this method.
        TierGate.Infrastructure();
        return Actions.SetTransform(scene_ids, spec);
    }

    [McpServerTool(Name = "scene_delete_objects"), Description(
        "Deletes scene objects (folders with their content). Linked patch elements stay on the mapping. Undoable.")]
    public object DeleteObjects(
        [Description("scene_ids from scene_list_objects.")] string[] scene_ids)
    {
        // The ids array is passed as is, so empty, unknown or folder ids are handled by
        // DeleteObjects, including deleting a folder's content.
        TierGate.Infrastructure();
        return Actions.DeleteObjects(scene_ids);
    }

    [McpServerTool(Name = "scene_rename"), Description(
        "Renames a scene object or folder (name made unique like 'Cube.001' if taken). Undoable.")]
    public object Rename(
        [Description("scene_id.")] string scene_id,
        [Description("New name.")] string name)
    {
        // Only the requested name is sent. Making it unique, as in 'Cube.001', happens in the
        // action, so the final name may differ from the one passed.
        TierGate.Infrastructure();
        return Actions.Rename(scene_id, name);
    }

    [McpServerTool(Name = "scene_set_model_normals"), Description(
        "Shading normals of imported models — the 'Normals' row of the model panel and the 3D view's right-click " +
        "items (like Shade Smooth / Shade Auto Smooth / Shade Flat in Blender). mode: 'file' (normals stored in the file, default), " +
        "'smooth', 'flat' or 'auto' (smooth by angle: edges sharper than angle_deg stay sharp). angle_deg 0..180 " +
        "(30 by default) is kept for 'auto'. Recalculated in memory in the background; the model file is not " +
        "changed and the frame cost is zero. Animated models are skipped. One undo step for all models.")]
    public object SetModelNormals(
        [Description("scene_ids of imported models (kind 'model').")] string[] scene_ids,
        [Description("'file' | 'smooth' | 'flat' | 'auto'.")] string mode,
        [Description("Angle for 'auto' in degrees (0..180); omitted — the model keeps its own (30 by default).")]
        double? angle_deg = null)
    {
        // mode stays a raw string and angle_deg stays null when omitted, which the description
        // says keeps the model's own angle. Neither the four modes nor the 0..180 range is
        // validated in this method.
        TierGate.Infrastructure();
        return Actions.SetModelNormals(scene_ids, mode, angle_deg);
    }

    [McpServerTool(Name = "scene_create_folder"), Description(
        "Creates a folder in the Objects tree, optionally moving the given objects into it (Ctrl+G). " +
        "color: '#RRGGBB'. Undoable.")]
    public object CreateFolder(
        [Description("Folder name.")] string name,
        [Description("Objects to put into the folder (optional).")] string[]? scene_ids = null,
        [Description("Folder color '#RRGGBB' (optional).")] string? color = null)
    {
        // scene_ids and color are forwarded as null when absent, so a folder can be created empty.
        // The '#RRGGBB' color text is not parsed here.
        TierGate.Infrastructure();
        return Actions.CreateFolder(name, scene_ids, color);
    }

    [McpServerTool(Name = "scene_move_to_folder"), Description(
        "Moves scene objects into a folder (folder_id) or to the root ('root' / omitted). Undoable.")]
    public object MoveToFolder(
        [Description("scene_ids to move.")] string[] scene_ids,
        [Description("scene_id of a folder, or 'root'.")] string? folder_id = null)
    {
        // A null folder_id is forwarded unchanged. The description gives it the same meaning as
        // 'root'.
        TierGate.Infrastructure();
        return Actions.MoveToFolder(scene_ids, folder_id);
    }

    [McpServerTool(Name = "scene_import_model"), Description(
        "Imports a 3D model file (fbx, obj, usd/usda/usdc/usdz, glb/gltf, abc, 3ds…) into the scene without dialogs: " +
        "mode 'single' (one object, default) or 'split' (one object per submesh in a folder named after the file). " +
        "Heavy files take a while — progress shows in LightStream's corner panel. The result carries the model's " +
        "bounds_m (world box in meters) — where it stands and how big it is. Splines (light lines) and lights " +
        "(fixtures) drawn in an FBX or USD file come along as separate scene objects in their own folder, exactly " +
        "where the designer put them (content 'all', default; 'model' — mesh only; 'lights' — splines and lights " +
        "only). They are grouped by name without the trailing number ('Cable_01…12' → 'Cable'); the result lists " +
        "the groups with count and length_m. extras sets how many pixels each spline gets on " +
        "scene_transfer_to_mapping: pixels_per_meter (by each spline's own length) or pixels_per_spline, for all " +
        "groups or per group; chain merges segments that meet end to end. One undo step.")]
    public async Task<object> ImportModel(
        [Description("Absolute path of the model file on this PC.")] string path,
        [Description("'single' (default) | 'split'.")] string? mode = null,
        [Description("'all' (default: model + splines and lights of the file) | 'model' | 'lights'.")] string? content = null,
        [Description("{chain?, center_pivots?, pixels_per_meter?, pixels_per_spline?, groups?:[{name, kind?:'splines'|'lights', import?, pixels_per_meter?, pixels_per_spline?, beam?:'pixel'|'wallwasher'|'spotlight'}]}. Optional.")]
        ModelExtrasSpec? extras = null)
    {
        // The only async scene tool: it awaits ImportModelAsync with ConfigureAwait(false), so a
        // long import does not resume on the caller's context. mode, content and extras reach the
        // action as null when omitted, and the result object is returned unchanged.
        TierGate.Infrastructure();
        return await Actions.ImportModelAsync(path, mode, content, extras).ConfigureAwait(false);
    }

    [McpServerTool(Name = "scene_camera_set"), Description(
        "Moves the 3D view camera: preset 'persp'|'top'|'bottom'|'front'|'back'|'left'|'right'|'fit' centered on the " +
        "whole scene or on scene_ids, or explicit eye_m/target_m in meters. The view must be perspective (NumPad 5). " +
        "Not undoable. Follow with verify_screenshot('scene').")]
    public object SetCamera(
        [Description("{preset?, eye_m?:{x,y,z}, target_m?:{x,y,z}, scene_ids?:[...]}.")] SceneCameraSpec spec)
    {
        // Camera moves use the Read gate, like the listing tools. The spec, with its preset, eye,
        // target or scene_ids, is forwarded whole.
        TierGate.Read();
        return Actions.SetCamera(spec);
    }

    [McpServerTool(Name = "scene_environment_get"), Description(
        "How the 3D view looks — the Environment tab (a project setting): background_color, objects_intensity and " +
        "objects_color (the light on models), fixture_base_color (the body of a fixture without signal), show_beams, " +
        "fixture_lighting (beams light the geometry they hit) with its intensity, base_light and softness, bloom with " +
        "intensity, size and threshold.")]
    public object GetEnvironment()
    {
        // Takes no arguments and uses the Read gate. The matching setter below uses the Content
        // gate instead.
        TierGate.Read();
        return Actions.GetEnvironment();
    }

    [McpServerTool(Name = "scene_environment_set"), Description(
        "Changes the look of the 3D view; pass only the fields to change. An imported model is nearly invisible on " +
        "verify_screenshot by default — a dark material on a near-black background, lit only by the camera lamp: " +
        "raise objects_intensity (0..10, default 1; 3..5 makes a model readable) or set a lighter background_color " +
        "('#RRGGBB'; 'theme' returns the theme's one). fixture_lighting=true makes spot and linear beams light the " +
        "walls they hit (fixture_lighting_intensity 0..10, base_light 0..1 — how much of the ordinary light stays, " +
        "fixture_lighting_softness 0..1); show_beams hides the drawn cones. fixture_base_color ('#RRGGBB') shows " +
        "where unlit fixtures stand. bloom, bloom_intensity (0..10), bloom_size_percent (0.01..30), bloom_threshold (0..1) — " +
        "the glow of lit fixtures. Applied at once; not an undo step — the answer carries the values before.")]
    public object SetEnvironment(
        [Description("{background_color?, objects_intensity?, objects_color?, fixture_base_color?, show_beams?, fixture_lighting?, fixture_lighting_intensity?, base_light?, fixture_lighting_softness?, bloom?, bloom_intensity?, bloom_size_percent?, bloom_threshold?}")]
        SceneEnvironmentSpec spec)
    {
        // Uses the Content gate rather than Infrastructure. The spec is forwarded whole, so
        // keeping unset fields unchanged and the ranges in the description (0..10, 0..1, 0.01..30)
        // are left to SetEnvironment.
        TierGate.Content();
        return Actions.SetEnvironment(spec);
    }
}
