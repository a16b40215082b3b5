/*
 * Exposes the program's on-screen interface to MCP clients as ui_* tools: reading what is shown,
 * showing or floating dock panels, switching the workspace, applying or saving layouts, opening
 * windows, selecting objects, opening a scene on the timeline and arming viewport tools. Every
 * tool method first calls a TierGate check and then passes its arguments unchanged to the
 * IUiActions service, returning that service's result as the tool result. ui_state is the only
 * tool gated with Read; all the others use Content. The Description texts are what clients see as
 * tool and parameter documentation, and several of them point to ui_state for the names that are
 * accepted.
 */
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using Prism.Ioc;
using ModelContextProtocol.Server;

namespace TorveRia.Mcp.Tools;

/// <summary>
/// The attribute lets the MCP server library find the McpServerTool methods of this class and
/// register them under the names given in each attribute.
/// </summary>
[McpServerToolType]
public sealed class UiTools
{
    /// <summary>
    /// Resolved from the Prism container on every access rather than cached, so the container must
    /// be set up before any tool runs, and the registered lifetime of IUiActions decides which
    /// instance answers.
    /// </summary>
    private static IUiActions Actions => ContainerLocator.Container.Resolve<IUiActions>();

    [McpServerTool(Name = "ui_state")]
    [Description("What the user has on screen: workspace mode ('mapping' editor or 'scheduler'), every dock panel (visible, selected tab, active, floating), saved layouts, the mapping toolbar mode and tool, the 3D-view tool, the scene open on the timeline, the open windows and the current selection (fixtures, 3D-scene objects, timeline layers) with ids. Also lists the panel, window and tool names the other ui_* tools accept.")]
    public object State()
    {
        // Read-level gate, the only one in this class; it runs before the state is gathered.
        TierGate.Read();
        return Actions.State();
    }

    [McpServerTool(Name = "ui_panel")]
    [Description("Shows, hides or brings forward a dock panel (tab): scenes, fixtures, objects, screens, properties, mapping, scene_3d, timeline, export, calendar, playlists, effects. With floating=true the panel is detached into its own window (optionally at left/top/width/height, WPF units); floating=false docks it back where it was. 'effects' (the effect library) can only be shown or hidden. Not an undo step. To rearrange DOCKED panels, load a saved layout with ui_layout — panels cannot be re-docked to an arbitrary side from here.")]
    public object Panel(
        [Description("Panel name (see ui_state → available.panels).")] string panel,
        [Description("false hides the panel; true (default) shows it.")] bool visible = true,
        [Description("Make it the selected tab of its group and the active panel (default true).")] bool activate = true,
        [Description("true — detach into its own window; false — dock back; omit to leave as it is.")] bool? floating = null,
        [Description("Left edge of the floating window, WPF units.")] double? left = null,
        [Description("Top edge of the floating window, WPF units.")] double? top = null,
        [Description("Width of the floating window, 120 or more.")] double? width = null,
        [Description("Height of the floating window, 120 or more.")] double? height = null)
    {
        // Nothing is validated here: the panel name and the nullable floating and geometry values
        // reach SetPanel exactly as the client sent them.
        TierGate.Content();
        return Actions.SetPanel(panel, visible, activate, floating, left, top, width, height);
    }

    [McpServerTool(Name = "ui_set_workspace_mode")]
    [Description("Switches the main window between the 'mapping' workspace (editor: timeline, mapping, 3D view, fixtures) and the 'scheduler' workspace (scenes, calendar, playlists) — the Mapping / Scheduler switch of the top bar. The scheduler closes the timeline; going back reopens the same scene.")]
    public object SetWorkspaceMode(
        [Description("'mapping' or 'scheduler'.")] string mode)
    {
        TierGate.Content();
        // The mode string is not checked in this method.
        return Actions.SetWorkspaceMode(mode);
    }

    [McpServerTool(Name = "ui_layout")]
    [Description("Panel layouts (the Workspace window and 'Window → Reset panel layout'). action 'apply' loads a layout by name: 'default' (the built-in editor layout) or one saved by the user (ui_state → layouts); 'reset' restores the factory arrangement of the workspace on screen; 'save' stores the current arrangement as a user layout under name (overwrites a layout of that name). Layouts belong to the PC, not to the project.")]
    public object Layout(
        [Description("'apply', 'reset' or 'save'.")] string action,
        [Description("Layout name: required for 'apply' and 'save'.")] string? name = null)
    {
        TierGate.Content();
        // name stays null when it is omitted, even though 'apply' and 'save' need it; that pairing
        // is not checked in this method.
        return Actions.Layout(action, name);
    }

    [McpServerTool(Name = "ui_open_window")]
    [Description("Opens (or brings forward) one of the program's windows on the user's screen: settings, layouts, fixture_library, fixture_groups, triggers, undo_history, effect_editor, fixture_mask_export, tube_grid, welcome, device_manager, network_scan, player_sync (admin mode only), hotkeys, log, audio_sources, license, updates, project_statistics, status, support, lumi_chat, gamma, consoles, artnet_monitor, control_console, converter_test, pixel_addressing, site_import, import_project. The window is for the user: this tool does not operate its controls. A window the current project role does not allow is refused.")]
    public object OpenWindow(
        [Description("Window name (see ui_state → available.windows).")] string window)
    {
        TierGate.Content();
        // The window name is forwarded unchecked, and the role restriction described above is not
        // applied in this method.
        return Actions.OpenWindow(window);
    }

    [McpServerTool(Name = "ui_select")]
    [Description("Selects objects in the interface, as clicking them does — they are highlighted on the mapping / 3D view / timeline and the last one is shown in the Properties panel. kind 'fixtures': patch elements by element guid (mapping_list_fixtures), the Fixtures tree scrolls to them; 'scene_objects': 3D-scene objects by scene id (scene_list_objects); 'layers': layers of the scene open on the timeline by effect id (composition_get_effects; open the scene with ui_open_composition first); 'none' clears the selection everywhere. append=true adds to the selection of the same kind. Up to 500 ids. Not an undo step.")]
    public object Select(
        [Description("'fixtures', 'scene_objects', 'layers' or 'none'.")] string kind,
        [Description("Ids to select (not needed for 'none').")] string[]? ids = null,
        [Description("true — add to the current selection of this kind; false (default) — replace it.")] bool append = false)
    {
        TierGate.Content();
        // ids may be null, as for 'none', and no count limit is applied here; the 500-id cap
        // stated in the description is not checked by this method.
        return Actions.Select(kind, ids, append);
    }

    [McpServerTool(Name = "ui_open_composition")]
    [Description("Opens a scene on the timeline — what clicking its tile on the Scenes tab does: the timeline, the mapping and the Properties panel switch to it. As the click does, it also starts playing the scene from the beginning. Needs the 'mapping' workspace.")]
    public object OpenComposition(
        [Description("Scene id from composition_list.")] int composition_id)
    {
        TierGate.Content();
        // composition_id is a plain int taken from composition_list, and the workspace requirement
        // is not checked in this method.
        return Actions.OpenComposition(composition_id);
    }

    [McpServerTool(Name = "ui_set_tool")]
    [Description("Arms a viewport tool for the user's mouse. mapping_mode: 'fixtures' or 'effects' (the toolbar mode switch, TAB). mapping_tool: select_effects, pen, select_fixtures, pan, edit_spline, add_fixture, add_spline, clone_fixture. scene_tool (3D view): select, pan, orbit. A tool that is not available right now (e.g. edit_spline without a selected spline) is refused. MCP does not click in the viewports — geometry is edited with the patch_*, scene_* and composition_* tools.")]
    public object SetTool(
        [Description("'fixtures' or 'effects'.")] string? mapping_mode = null,
        [Description("Mapping tool name.")] string? mapping_tool = null,
        [Description("3D-view tool name.")] string? scene_tool = null)
    {
        TierGate.Content();
        // All three arguments are optional and are forwarded together; null means the client
        // omitted that argument.
        return Actions.SetTool(mapping_mode, mapping_tool, scene_tool);
    }
}
