/*
 * Exposes patch and mapping-field operations as MCP tools. Every tool method first calls a
 * TierGate tier check. All of them except Summary then pass their parameters unchanged to
 * IMappingActions or IMappingViewActions, resolved from the Prism container, and return that
 * object as the tool result. Summary is the one method with its own logic: it reads the current
 * project directly and counts fixtures while holding the patch lock. Listing and reading tools use
 * the Read tier, structural edits to fixtures, devices, players and field size use Infrastructure,
 * and the view switches use Content.
 */
using System.ComponentModel;
using System.Linq;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>
/// MCP-обработчики операций над patch'ем (фикстуры, устройства, плееры). Методы
/// делегируют IMappingActions; на этом слое — только проверка уровня доступа
/// и маппинг MCP-сигнатур на параметры.
/// </summary>
[McpServerToolType]
public sealed class MappingTools
{
    /// <summary>Names of the field tools (MappingViewTools).</summary>
    public const string SetFieldSize = "mapping_set_field_size", GetView = "mapping_view_get", SetView = "mapping_view_set";

    /// <summary>
    /// The service is looked up in the Prism container on every read of this property, not stored
    /// in a field. The tool class therefore needs no constructor and gets whatever registration the
    /// container holds at the moment a tool runs.
    /// </summary>
    private static IMappingActions Actions => ContainerLocator.Container.Resolve<IMappingActions>();

    /// <summary>Сводка по patch'у без перечисления — главная отправная точка для AI перед листингом.</summary>
    [McpServerTool(Name = "mapping_summary"), Description(
        "Returns aggregate counts about the patch (fixtures, splines, controllers). " +
        "Always call this BEFORE listing mapping data — projects can have 10000+ fixtures " +
        "so summary-first navigation is required.")]
    public object Summary()
    {
        // The tier check runs before the container lookup and before any access to the project.
        TierGate.Read();
        // This is the only tool here that bypasses IMappingActions: it takes the current project
        // straight from the project service.
        var projectSvc = ContainerLocator.Container.Resolve<TorveRia.Common.Interfaces.ICurrentLsProjectService>();
        var project = projectSvc.CurrentProject;
        // With no project open, the result has just ok = false and no count, so a caller must test
        // ok before reading fixtures_count.
        if (project == null) return new { ok = false };

        // patch может мутироваться движком.
        int total;
        // Count() walks the whole fixture sequence inside the lock. Moving the enumeration outside
        // the block would iterate a collection that other code holding the same LockObject may be
        // changing.
        lock (project.Patch.LockObject)
        {
            // A null sequence becomes 0 through the ?. and ?? pair. For example, a patch of 3
            // fixtures gives total = 3, and a patch that returns null gives 0 rather than an
            // exception.
            total = project.Patch.GetAllFixturesInfo()?.Count() ?? 0;
        }
        // The count is the value captured under the lock, so it is a snapshot; the patch may
        // already differ when the caller reads it.
        return new { ok = true, fixtures_count = total };
    }

    /// <summary>Список фикстур из библиотеки — для подбора fixture_ref при создании.</summary>
    [McpServerTool(Name = "mapping_get_fixture_library"), Description(
        "Lists fixture definitions from the offline library. The 'fixture_ref' GUIDs returned " +
        "here are what mapping_add_spline / mapping_add_single_fixture expect. " +
        "Use 'query' to filter by manufacturer/model substring (case-insensitive).")]
    public object GetFixtureLibrary(
        [Description("Optional substring filter on fixture name + manufacturer.")] string? query = null,
        [Description("Max items (default 100, max 500).")] int? limit = null)
    {
        TierGate.Read();
        // query and limit go through untouched, including null. The default of 100 and the cap of
        // 500 named in the description are not applied in this method.
        return Actions.GetFixtureLibrary(query, limit);
    }

    /// <summary>Создание fixture spline.</summary>
    [McpServerTool(Name = "mapping_add_spline"), Description(
        "Creates a fixture spline (LED strip) between two grid points with evenly-spaced pixels. " +
        "Use this for spokes, edges of buildings, linear runs of LEDs. Returns element_guid " +
        "for later operations.")]
    public object AddSpline(
        [Description("[x, y] start point in grid coordinates. [x, y, z] also accepted.")] double[] start_xy,
        [Description("[x, y] end point in grid coordinates.")] double[] end_xy,
        [Description("Fixture type GUID from mapping_get_fixture_library.")] string fixture_ref,
        [Description("Number of pixels along the spline (1..10000).")] int pixel_count)
    {
        // Infrastructure tier, because a new spline changes the patch. The arrays may hold 2 or 3
        // values and pixel_count is not range-checked here; array length and the 1..10000 range
        // are not validated in this method.
        TierGate.Infrastructure();
        return Actions.AddSpline(start_xy, end_xy, fixture_ref, pixel_count);
    }

    /// <summary>Создание single fixture (point light).</summary>
    [McpServerTool(Name = "mapping_add_single_fixture"), Description(
        "Creates a single-point fixture at the given grid coordinates. For point lights, " +
        "spotlights, or any non-linear fixture.")]
    public object AddSingleFixture(
        [Description("[x, y] position. [x, y, z] also accepted.")] double[] xy,
        [Description("Fixture type GUID from mapping_get_fixture_library.")] string fixture_ref)
    {
        // Same tier and pass-through as AddSpline. xy is forwarded as given, whether it has two or
        // three coordinates.
        TierGate.Infrastructure();
        return Actions.AddSingleFixture(xy, fixture_ref);
    }

    /// <summary>Листинг существующих фикстур с pagination.</summary>
    [McpServerTool(Name = "mapping_list_fixtures"), Description(
        "Lists patch elements (single fixtures + splines) with element_guid, fixture name, " +
        "kind (single/spline), universe, address. Use type_filter to narrow by fixture type " +
        "substring. Cursor pagination — pass next_cursor from previous result.")]
    public object ListFixtures(
        [Description("Optional substring filter on the fixture type's name.")] string? type_filter = null,
        [Description("Pagination cursor (offset). Pass next_cursor from previous response.")] int? cursor = null,
        [Description("Max items (default 100, max 500).")] int? limit = null)
    {
        // cursor is a plain offset. A caller pages by feeding back next_cursor, and a null cursor
        // or limit is forwarded as null, not replaced with a number here.
        TierGate.Read();
        return Actions.ListFixtures(type_filter, cursor, limit);
    }

    /// <summary>Удаление фикстур по element_guid.</summary>
    [McpServerTool(Name = "mapping_delete_fixtures"), Description(
        "Deletes patch elements by element_guid. IDs that don't resolve are silently skipped. " +
        "Max 500 per call. Undoable.")]
    public object DeleteFixtures(
        [Description("Element GUIDs from mapping_list_fixtures.")] string[] element_guids)
    {
        // The GUID strings are forwarded unparsed. The 500-per-call limit and the skipping of
        // unknown ids described above are not checked in this method.
        TierGate.Infrastructure();
        return Actions.DeleteFixtures(element_guids);
    }

    /// <summary>Смена fixture type для списка элементов.</summary>
    [McpServerTool(Name = "mapping_set_fixtures_type"), Description(
        "Bulk-changes the fixture type (LED-strip model / par / etc) on a set of existing patch " +
        "elements. Per-element original is snapshotted, so Ctrl+Z fully restores the previous " +
        "types. Max 500 ids per call. Use this for 'change all to RGBW' style operations.")]
    public object SetFixturesType(
        [Description("Element GUIDs from mapping_list_fixtures.")] string[] element_guids,
        [Description("New fixture type GUID from mapping_get_fixture_library.")] string fixture_ref)
    {
        // Both the element list and the new fixture_ref are forwarded as one call, so the whole
        // set is handled by a single action call.
        TierGate.Infrastructure();
        return Actions.SetFixturesType(element_guids, fixture_ref);
    }

    /// <summary>Переименование одного элемента.</summary>
    [McpServerTool(Name = "mapping_rename_fixture"), Description(
        "Renames a single patch element (fixture or spline) by its element_guid. Undoable.")]
    public object RenameFixture(
        [Description("Element GUID from mapping_list_fixtures.")] string element_guid,
        [Description("New display name.")] string name)
    {
        // One GUID and the new name are passed through; an empty or null name reaches the action
        // unchanged.
        TierGate.Infrastructure();
        return Actions.RenameFixture(element_guid, name);
    }

    /// <summary>Листинг устройств (controllers + USB-DMX) с портами.</summary>
    [McpServerTool(Name = "mapping_list_devices"), Description(
        "Lists all controllers (TorveRia players / ArtNet) and USB-DMX devices with their " +
        "ports. Each port has a stable port_id (e.g. 'artnet:0:1' = device 0, port 1) usable " +
        "with mapping_assign_fixtures_to_port. Also reports unlink_fixtures_count — fixtures " +
        "not yet assigned to any port.")]
    public object ListDevices()
    {
        // Read tier. The port_id strings this returns, such as artnet:0:1, are the values
        // AssignFixturesToPort expects.
        TierGate.Read();
        return Actions.ListDevices();
    }

    /// <summary>Назначение фикстур на port.</summary>
    [McpServerTool(Name = "mapping_assign_fixtures_to_port"), Description(
        "Assigns fixtures (typically newly-created or unlinked) to a specific port of a " +
        "converter / TorveRia player / USB-DMX device. Fixtures get auto-addressed at the " +
        "port's tail. Use this after mapping_add_spline / mapping_add_single_fixture to " +
        "actually route the new fixtures to DMX output. Max 500 ids per call. Undoable.")]
    public object AssignFixturesToPort(
        [Description("Element GUIDs from mapping_list_fixtures or returned by add tools.")] string[] element_guids,
        [Description("Target port_id from mapping_list_devices (e.g. 'artnet:0:1').")] string port_id)
    {
        // port_id is not parsed or checked here; resolving it to a device and port is the action's
        // job.
        TierGate.Infrastructure();
        return Actions.AssignFixturesToPort(element_guids, port_id);
    }

    /// <summary>Создание TorveRia player'а.</summary>
    [McpServerTool(Name = "mapping_add_torveria_player"), Description(
        "Creates a TorveRia player (a physical/virtual playback box). " +
        "IMPORTANT: most projects need ONLY ONE player — multiple players are rare and only " +
        "justified when you have separate physical devices. If you just need MORE DMX PORTS, " +
        "use mapping_add_artnet_converter on the existing player instead. Always call " +
        "mapping_list_devices first; if a player already exists, prefer adding converters " +
        "to it. Undoable.")]
    public object AddTorveRiaPlayer(
        [Description("Display name. Auto-uniquified. Defaults to standard TorveRia Player name.")] string? name = null,
        [Description("IPv4 address, e.g. '192.168.1.100'. Optional.")] string? ip = null)
    {
        // A null name or ip stays null when it reaches the action; any default player name or
        // uniquifying is not done in this class.
        TierGate.Infrastructure();
        return Actions.AddTorveRiaPlayer(name, ip);
    }

    /// <summary>Добавление external ArtNet converter.</summary>
    [McpServerTool(Name = "mapping_add_artnet_converter"), Description(
        "Adds an external ArtNet converter (with N ports) to an existing TorveRia player. " +
        "**PREFER THIS over adding more players** — projects typically have one player and " +
        "scale port count by attaching converters. Returns the new port_ids ready to use with " +
        "mapping_assign_fixtures_to_port. Undoable.")]
    public object AddArtNetConverter(
        [Description("Target player device_id ('artnet:N') or player uid GUID.")] string player_device_id,
        [Description("Number of ports on the new converter (1..256). Each port = one DMX universe.")] int ports_count)
    {
        // player_device_id may be either the artnet:N form or a player uid GUID, and is forwarded
        // unparsed. ports_count is not held to 1..256 here.
        TierGate.Infrastructure();
        return Actions.AddArtNetConverter(player_device_id, ports_count);
    }

    /// <summary>Удаление player'а.</summary>
    [McpServerTool(Name = "mapping_delete_player"), Description(
        "Deletes a TorveRia player and ALL its converters, ports, and the fixtures attached " +
        "to those ports. Use with caution — large blast radius. Undoable, but expect a sizeable " +
        "single undo step.")]
    public object DeletePlayer(
        [Description("device_id ('artnet:N') or player uid GUID.")] string device_id)
    {
        // This uses the same Infrastructure tier as a rename, even though it removes a player with
        // its converters, ports and attached fixtures; nothing in this method treats it
        // differently.
        TierGate.Infrastructure();
        return Actions.DeletePlayer(device_id);
    }

    /// <summary>Обновление настроек TorveRia Player (имя, сеть, авторизация).</summary>
    [McpServerTool(Name = "mapping_update_player_settings"), Description(
        "Updates a TorveRia player's identity / network / auth settings. All spec fields " +
        "are optional — pass only the ones you want to change. Single undoable step that " +
        "snapshots ALL settings, so Ctrl+Z restores every changed field at once. Use " +
        "device_id from mapping_list_devices (e.g. 'artnet:0') or the player's uid GUID " +
        "returned by mapping_add_torveria_player.")]
    public object UpdatePlayerSettings(
        [Description("device_id ('artnet:N') or player uid GUID.")] string device_id,
        [Description("Sparse settings — only non-null fields are applied.")] PlayerSettingsSpec spec)
    {
        // The sparse PlayerSettingsSpec goes through as one object, so deciding which non-null
        // fields to apply happens in the action.
        TierGate.Infrastructure();
        return Actions.UpdatePlayerSettings(device_id, spec);
    }
}

/// <summary>
/// MCP-инструменты mapping-поля: размер поля и показ/скрытие того, что рисуется на нём
/// (фикстуры, эффекты, подложка-слои, сетка, адреса). Методы делегируют IMappingViewActions.
/// </summary>
[McpServerToolType]
public sealed class MappingViewTools
{
    /// <summary>
    /// The view tools use their own service, resolved on every access like IMappingActions above.
    /// </summary>
    private static IMappingViewActions Actions =>
        ContainerLocator.Container.Resolve<IMappingViewActions>();

    /// <summary>Размер поля меппинга.</summary>
    [McpServerTool(Name = "mapping_set_field_size"), Description(
        "Sets the size of the mapping field (Main) in cells: width × height, 1..16384 each. " +
        "One undoable step — the same command the size fields of the mapping toolbar use: the engine pauses, " +
        "every texture and scene preview is rebuilt for the new field, layers locked to the field follow it. " +
        "Fixtures keep their coordinates, so after shrinking run verify_mapping. Read the current size with mapping_view_get.")]
    public object SetFieldSize(
        [Description("Field width in cells (1..16384).")] int width,
        [Description("Field height in cells (1..16384).")] int height)
    {
        // width and height are forwarded without checking the 1..16384 range named in the
        // description.
        TierGate.Infrastructure();
        return Actions.SetFieldSize(width, height);
    }

    /// <summary>Размер поля и показ/скрытие элементов mapping-поля.</summary>
    [McpServerTool(Name = "mapping_view_get"), Description(
        "Returns the mapping field size and the view switches of the mapping panel: fixtures, effects, " +
        "guide layer and its opacity, grid and its numbers, fixture address labels, splines, projections, " +
        "screens, the overlay master switch.")]
    public object GetView()
    {
        // Read tier; the field size and all view switches come back from one action call.
        TierGate.Read();
        return Actions.GetView();
    }

    /// <summary>Включение/выключение элементов mapping-поля.</summary>
    [McpServerTool(Name = "mapping_view_set"), Description(
        "Changes what the mapping panel shows — pass only the fields to change. " +
        "show_guide_layer / guide_layer_opacity (0..100 %) control the guide layers (pictures marked as guide layer: " +
        "a drawing under the fixtures); show_grid / show_grid_numbers the field grid; show_fixture_numbers / " +
        "show_fixture_universes / show_fixture_multiaddress the address labels; show_fixtures / show_effects / " +
        "effects_on_fixtures_only what is drawn on the field. These are view settings of this PC, not project data: " +
        "they are NOT undo steps and do not change what goes to the fixtures. Note: verify_screenshot 'mapping' " +
        "captures the composition texture only (no grid, labels or guide layer), so these switches are not visible in it.")]
    public object SetView(
        [Description("Sparse view switches: show_fixtures, show_effects, effects_on_fixtures_only, " +
                     "show_guide_layer, guide_layer_opacity, show_grid, show_grid_numbers, " +
                     "show_fixture_numbers, show_fixture_universes, show_fixture_multiaddress, " +
                     "show_splines, show_spline_start, show_projections, show_screens, overlay_visible.")]
        MappingViewSpec spec)
    {
        // This uses the Content tier rather than Infrastructure, in line with the description that
        // these switches are per-PC view settings and not patch data.
        TierGate.Content();
        return Actions.SetView(spec);
    }
}
