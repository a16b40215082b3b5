/*
 * Exposes bulk patch editing as MCP tools: batch and grid creation, moving, per-element geometry,
 * spline settings, port routing, DMX addressing and port autopatch. Every method calls
 * TierGate.Infrastructure and then forwards its arguments unchanged to IPatchActions, resolved
 * from the Prism container on each call, returning that action's object. Several C# and action
 * names differ: AddBatch calls AddFixturesBatch, Move calls MoveFixtures, SetGeometry calls
 * SetFixtureGeometry, UpdateSpline calls UpdateSplines and MoveToPort calls MoveFixturesToPort.
 * When tracing a call, keep the MCP tool name, the method and the action apart. Limits such as 500
 * items appear in descriptions but are not checked in this class.
 */
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>
/// Управление патчем: пакетное создание, сетка, перемещение, геометрия, настройки сплайнов,
/// роутинг по портам, адреса DMX, перепатчивание порта. Каждый вызов — один шаг Ctrl+Z.
/// </summary>
[McpServerToolType]
public sealed class PatchTools
{
    /// <summary>
    /// The service is resolved anew on every access, so this class keeps no reference to it between
    /// tool calls.
    /// </summary>
    private static IPatchActions Actions => ContainerLocator.Container.Resolve<IPatchActions>();

    /// <summary>Пакетное создание фикстур/сплайнов одним шагом.</summary>
    [McpServerTool(Name = "patch_add_batch"), Description(
        "Creates many patch elements in ONE undoable step (max 500 per call): single fixtures " +
        "(kind 'single', xy) and splines (kind 'spline', points [[x,y],...], pixel_count). " +
        "Optionally assigns them all to a port (port_id from device_list, e.g. 'conv:<uid>:1') and puts " +
        "them into a fixture group (group_id, or group_name — created if missing). Returns element_guid " +
        "per item. Prefer this over mapping_add_spline in a loop.")]
    public object AddBatch(
        [Description("Items: {kind:'single'|'spline', xy:[x,y] | points:[[x,y],...], fixture_ref:<guid>, pixel_count:<int, splines>, name?:<string>}.")]
        PatchItemSpec[] items,
        [Description("Optional port_id to assign all created items to (appended at the port's tail, auto-addressed).")] string? port_id = null,
        [Description("Optional existing group_id to add the items to.")] string? group_id = null,
        [Description("Optional group name: an existing group with that name is reused, otherwise it is created.")] string? group_name = null)
    {
        // Infrastructure tier, because each created item changes the patch.
        TierGate.Infrastructure();
        // port_id, group_id and group_name may all be null and are forwarded as they are. Which of
        // group_id and group_name counts when both are given is decided inside AddFixturesBatch,
        // not here.
        return Actions.AddFixturesBatch(items, port_id, group_id, group_name);
    }

    /// <summary>Регулярная сетка одинаковых фикстур одним шагом.</summary>
    [McpServerTool(Name = "patch_layout_grid"), Description(
        "Lays out rows×cols identical fixtures (singles) or splines on a regular grid in one undoable step " +
        "(max 500 items). origin_xy is the first item, step_xy the pitch between columns (dx) and rows (dy). " +
        "For splines give spline_length and orientation ('horizontal' = along +X, 'vertical' = along +Y) and " +
        "pixel_count. name_pattern may use {n} (1-based), {row}, {col}. Optionally assigns to a port and a group.")]
    public object LayoutGrid(
        [Description("Number of rows (1..500).")] int rows,
        [Description("Number of columns (1..500).")] int cols,
        [Description("[x, y] of the first item.")] double[] origin_xy,
        [Description("[dx, dy] pitch between columns and rows.")] double[] step_xy,
        [Description("'single' or 'spline'.")] string kind,
        [Description("Fixture type GUID from mapping_get_fixture_library.")] string fixture_ref,
        [Description("Pixels per spline (splines only).")] int? pixel_count = null,
        [Description("Spline length in grid units (splines only).")] double? spline_length = null,
        [Description("'horizontal' (default) or 'vertical' (splines only).")] string? orientation = null,
        [Description("Name pattern, e.g. 'Strip {n}' or 'R{row}C{col}'.")] string? name_pattern = null,
        [Description("Optional port_id to assign all items to.")] string? port_id = null,
        [Description("Optional existing group_id.")] string? group_id = null,
        [Description("Optional group name (reused or created).")] string? group_name = null)
    {
        // According to the description, rows = 2 and cols = 3 ask for 6 items, well under the 500
        // cap. Neither the product nor the 1..500 range of each count is checked in this method.
        TierGate.Infrastructure();
        // The thirteen arguments are passed by position in declaration order. Several neighbours
        // share a type: orientation and name_pattern, and port_id, group_id and group_name are all
        // nullable strings. So adding or reordering a parameter here without the same change in
        // IPatchActions.LayoutGrid would swap values with no compile error.
        return Actions.LayoutGrid(rows, cols, origin_xy, step_xy, kind, fixture_ref,
            pixel_count, spline_length, orientation, name_pattern, port_id, group_id, group_name);
    }

    /// <summary>Сдвиг фикстур на дельту.</summary>
    [McpServerTool(Name = "patch_move"), Description(
        "Moves patch elements by a delta (dx, dy) in grid units — one undoable step. " +
        "On big projects the mapping field is rebuilt lazily ('patch_cache_deferred': true); " +
        "that is normal, DMX follows after the rebuild.")]
    public object Move(
        [Description("Element GUIDs (max 500).")] string[] element_guids,
        [Description("Shift along X.")] double dx,
        [Description("Shift along Y.")] double dy)
    {
        // dx and dy go through as they are; a zero shift of (0, 0) is not filtered out and still
        // reaches MoveFixtures.
        TierGate.Infrastructure();
        return Actions.MoveFixtures(element_guids, dx, dy);
    }

    /// <summary>Геометрия одной фикстуры/сплайна (позиция или контрольные точки).</summary>
    [McpServerTool(Name = "patch_set_geometry"), Description(
        "Sets the geometry of one element: for a single fixture its position (geometry.xy), for a spline its " +
        "control points (geometry.points, 2..10000). The same number of points as the spline has now moves " +
        "the existing points (Bezier handles stay); ANOTHER number replaces the whole point set with plain " +
        "corner points — that is how control points are added or removed. With distribution 'fixed_pixels' the " +
        "pixel count follows the number of points. See mapping_list_fixtures 'points'. Undoable.")]
    public object SetGeometry(
        [Description("Element GUID.")] string element_guid,
        [Description("{xy:[x,y]} for a single fixture, {points:[[x,y],...]} for a spline.")] GeometrySpec geometry)
    {
        // The geometry spec is forwarded as one object. Whether xy or points applies, and how a
        // changed point count is handled, is decided by SetFixtureGeometry.
        TierGate.Infrastructure();
        return Actions.SetFixtureGeometry(element_guid, geometry);
    }

    /// <summary>Настройки сплайнов пакетом: число пикселей, обтяжка, распределение, реверс.</summary>
    [McpServerTool(Name = "patch_update_spline"), Description(
        "Changes the settings of EXISTING splines (max 500) in one undoable step — pass only the fields to " +
        "change: pixel_count (pixels along the curve, 1..10000), snap_to_pixels (every pixel sits in the centre " +
        "of its field cell), distribution ('uniform' — pixels spread evenly along the curve; 'fixed_pixels' — " +
        "one pixel on every control point, pixel_count is then the number of points and cannot be set), " +
        "reversed (true — addressing runs from the last control point to the first). The number of control " +
        "points is changed by patch_set_geometry (pass another number of points). Current values: mapping_list_fixtures.")]
    public object UpdateSpline(
        [Description("Spline element GUIDs (max 500).")] string[] element_guids,
        [Description("{pixel_count?:<int>, snap_to_pixels?:<bool>, distribution?:'uniform'|'fixed_pixels', reversed?:<bool>}")] SplineSettingsSpec spec)
    {
        // The spec is sparse and forwarded whole, so the rule that pixel_count cannot be set
        // together with fixed_pixels is not enforced in this method.
        TierGate.Infrastructure();
        return Actions.UpdateSplines(element_guids, spec);
    }

    /// <summary>Роутинг: назначение фикстур на порт или отвязка в пул (автоадресация).</summary>
    [McpServerTool(Name = "patch_move_to_port"), Description(
        "Moves fixtures (max 500) to a port — from another port or from the unlinked pool — as one undoable " +
        "step; they are appended at the port's tail (or at insert_index) and auto-addressed. " +
        "port_id 'unlink' detaches them from any port.")]
    public object MoveToPort(
        [Description("Element GUIDs.")] string[] element_guids,
        [Description("Target port_id from device_list, or 'unlink'.")] string port_id,
        [Description("Optional 0-based position inside the port (default: end).")] int? insert_index = null)
    {
        // The literal 'unlink' is just another port_id value here and is not examined. A null
        // insert_index is forwarded as null, which the description gives as appending at the end.
        TierGate.Infrastructure();
        return Actions.MoveFixturesToPort(element_guids, port_id, insert_index);
    }

    /// <summary>Установка DMX-адреса фикстур.</summary>
    [McpServerTool(Name = "patch_set_address"), Description(
        "Sets the DMX start universe and/or start address (1..512) of fixtures — one undoable step. " +
        "Pass only the field you want to change. Note: the automatic patching (AutoPatching setting) " +
        "may re-address fixtures of the port afterwards; use patch_autopatch_port to re-pack a port.")]
    public object SetAddress(
        [Description("Element GUIDs (max 500).")] string[] element_guids,
        [Description("Start universe (0..32767), optional.")] int? universe = null,
        [Description("Start address (1..512), optional.")] int? address = null)
    {
        // universe and address are each optional; a call with both null is still forwarded to
        // SetAddress unchanged.
        TierGate.Infrastructure();
        return Actions.SetAddress(element_guids, universe, address);
    }

    /// <summary>Перепатчировка порта — перепаковка адресов как у кнопки «Autopatch».</summary>
    [McpServerTool(Name = "patch_autopatch_port"), Description(
        "Re-addresses all fixtures of a port sequentially from the port's first universe, " +
        "address 1, in port order (what the 'Autopatch' button does). Undoable.")]
    public object AutopatchPort(
        [Description("port_id from device_list.")] string port_id)
    {
        // Only a port_id is taken. Which fixtures are re-addressed and in what order is determined
        // entirely by the action.
        TierGate.Infrastructure();
        return Actions.AutopatchPort(port_id);
    }
}
