// Stand-in: the UI automation of the WPF main window (dock panels, layouts, workspace, tool bars,
// windows, selection) belongs to the WPF shell, which this build does not have. UiHeadless keeps the
// state those controls would show so that the ui_* tools change it and read it back; a request is
// checked against the same names the window offers. Methods return null on success, else the refusal.
using System;
using System.Collections.Generic;
using System.Linq;
using NorraNia.Services;
using Prism.Ioc;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Roles;
using LightStreamWPFControls.ViewModel;

namespace LightStreamWPFControls.Services.UiAutomation
{
    /// <summary>
    /// One panel as Panels reports it: Exists is always true, Selected means visible and docked,
    /// and Active means visible and the last panel activated.
    /// </summary>
    public sealed record UiPanelState(string Id, string Title, bool Exists, bool Visible, bool Selected, bool Active, bool Floating);

    /// <summary>
    /// Kind is "builtin" for the one default layout and "saved" for names stored by SaveLayout.
    /// </summary>
    public sealed record UiLayoutInfo(string Name, string Kind, bool Default);

    public static class UiHeadless
    {
        /// <summary>
        /// Mutable panel state. Layouts are saved and applied as copies, so edits to the live list
        /// never reach a stored layout.
        /// </summary>
        private sealed class Panel
        {
            public string Id;
            public string Title;
            public bool Visible;
            public bool Floating;
            /// <summary>
            /// Bounds as passed to SetPanel; setting any non-null entry also makes the panel float.
            /// </summary>
            public double?[] Bounds;
        }

        /// <summary>
        /// Guards the panels, layouts and open windows; the mode, tool and selection fields are
        /// read and written without taking it.
        /// </summary>
        private static readonly object Sync = new();

        /// <summary>
        /// Each panel's id, title and visibility at start; this order is the order in which Panels
        /// and PanelIds report them.
        /// </summary>
        private static readonly (string Id, string Title, bool Visible)[] DefaultPanels =
        {
            ("scenes", "Scenes", true), ("fixtures", "Fixtures", true), ("objects", "Objects", true), ("screens", "Screens", false),
            ("properties", "Properties", true), ("mapping", "Mapping", true), ("scene_3d", "3D view", true),
            ("timeline", "Timeline", true), ("export", "Export", false), ("calendar", "Calendar", false),
            ("playlists", "Playlists", false), ("effects", "Effects", true)
        };

        /// <summary>The effect library is fixed in its place: it can be shown or hidden only.</summary>
        private const string FixedPanel = "effects";

        public static IReadOnlyList<string> PanelIds { get; } = DefaultPanels.Select(p => p.Id).ToList();

        /// <summary>
        /// The keys OpenWindow accepts, compared after trimming and lower-casing.
        /// </summary>
        public static IReadOnlyList<string> WindowKeys { get; } = new[]
        {
            "settings", "layouts", "fixture_library", "fixture_groups", "triggers", "undo_history", "effect_editor",
            "fixture_mask_export", "tube_grid", "welcome", "device_manager", "network_scan", "player_sync", "hotkeys", "log",
            "audio_sources", "license", "updates", "project_statistics", "status", "support", "lumi_chat", "gamma", "consoles",
            "artnet_monitor", "control_console", "converter_test", "pixel_addressing", "site_import", "import_project"
        };

        /// <summary>Windows only the admin role opens.</summary>
        private static readonly string[] AdminWindows = { "player_sync" };

        /// <summary>
        /// "pan" is a tool of both modes; MappingToolNames lists it once.
        /// </summary>
        private static readonly string[] FixtureTools = { "select_fixtures", "pan", "edit_spline", "add_fixture", "add_spline", "clone_fixture" };

        private static readonly string[] EffectTools = { "select_effects", "pen", "pan" };

        public static IReadOnlyList<string> MappingToolNames { get; } = FixtureTools.Concat(EffectTools).Distinct().ToList();

        public static IReadOnlyList<string> SceneToolNames { get; } = new[] { "select", "pan", "orbit" };

        private static readonly string[] MappingModes = { "fixtures", "effects" };

        private static readonly string[] WorkspaceModes = { "mapping", "scheduler" };

        /// <summary>
        /// Replaced as a whole by ApplyLayout, and edited in place by SetPanel and
        /// SetWorkspaceMode.
        /// </summary>
        private static List<Panel> _panels = Defaults();
        private static string _activePanel = "mapping";
        /// <summary>
        /// Saved layouts keyed by trimmed name, ignoring case, so "Show" and "show" name the same
        /// layout.
        /// </summary>
        private static readonly Dictionary<string, List<Panel>> SavedLayouts = new(StringComparer.OrdinalIgnoreCase);
        private static string _workspace = "mapping";
        private static string _mappingMode = "fixtures";
        private static string _mappingTool = "select_fixtures";
        private static string _sceneTool = "select";
        private static readonly List<string> OpenWindows = new();
        /// <summary>
        /// Fixture nodes selected on the mapping; each one also carries IsSelected.
        /// </summary>
        private static List<Node> _fixtures = new();
        /// <summary>
        /// The scene selection used only when no ISceneSelectionService is registered.
        /// </summary>
        private static List<Node> _sceneObjects = new();
        private static List<ICompositionElement> _layers = new();

        private static List<Panel> Defaults() =>
            DefaultPanels.Select(p => new Panel { Id = p.Id, Title = p.Title, Visible = p.Visible }).ToList();

        private static List<Panel> Copy(List<Panel> panels) =>
            panels.Select(p => new Panel { Id = p.Id, Title = p.Title, Visible = p.Visible, Floating = p.Floating, Bounds = p.Bounds }).ToList();

        /// <summary>
        /// Normalises every name before lookup; null becomes empty and so matches nothing.
        /// </summary>
        private static string Key(string text) => (text ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// Null when there is no container or no registered service; scene selection then falls
        /// back to _sceneObjects.
        /// </summary>
        private static ISceneSelectionService SceneSelection =>
            ContainerLocator.Container?.IsRegistered<ISceneSelectionService>() == true
                ? ContainerLocator.Container.Resolve<ISceneSelectionService>() : null;

        // ---------------------------------------------------------------- workspace and panels

        public static string WorkspaceMode() => _workspace;

        public static string SetWorkspaceMode(string mode)
        {
            var key = Key(mode);
            if (!WorkspaceModes.Contains(key)) return $"mode must be one of: {string.Join(", ", WorkspaceModes)}";
            lock (Sync)
            {
                _workspace = key;
                // The scheduler closes the timeline; the mapping workspace brings it back.
                _panels.First(p => p.Id == "timeline").Visible = key == "mapping";
            }
            return null;
        }

        public static IReadOnlyList<UiPanelState> Panels()
        {
            // A visible, floating "mapping" that is the active panel reports Selected false and
            // Active true; once hidden, it reports both false.
            lock (Sync)
                return _panels.Select(p => new UiPanelState(p.Id, p.Title, true, p.Visible, p.Visible && !p.Floating,
                    p.Id == _activePanel && p.Visible, p.Floating)).ToList();
        }

        public static string SetPanel(string panel, bool visible, bool activate, bool? floating, double?[] bounds)
        {
            var key = Key(panel);
            lock (Sync)
            {
                var p = _panels.FirstOrDefault(x => x.Id == key);
                if (p is null) return $"unknown panel '{panel}'; panels: {string.Join(", ", PanelIds)}";
                // Checked before anything changes. The fixed panel refuses a floating flag, or
                // bounds with any value, but a bounds array holding only nulls counts as none.
                if (key == FixedPanel && (floating is not null || bounds is not null && bounds.Any(b => b is not null)))
                    return "the effect library can only be shown or hidden";
                p.Visible = visible;
                if (floating is { } f) p.Floating = f;
                // Runs after the floating flag, so bounds win: floating false with bounds still
                // leaves the panel floating.
                if (bounds is not null && bounds.Any(b => b is not null)) { p.Bounds = bounds; p.Floating = true; }
                // Only a visible panel can become active. Hiding the active panel leaves
                // _activePanel unchanged, and Panels then reports it as inactive.
                if (visible && activate) _activePanel = key;
            }
            return null;
        }

        // ---------------------------------------------------------------- layouts

        public static IReadOnlyList<UiLayoutInfo> Layouts()
        {
            // The built-in default comes first, then the saved layouts sorted by name.
            lock (Sync)
                return new[] { new UiLayoutInfo("default", "builtin", true) }
                    .Concat(SavedLayouts.Keys.OrderBy(k => k).Select(k => new UiLayoutInfo(k, "saved", false))).ToList();
        }

        public static string ApplyLayout(string name)
        {
            lock (Sync)
            {
                // "default" in any case or spacing rebuilds the start panels; other names are
                // looked up trimmed, with case ignored.
                if (Key(name) == "default") { _panels = Defaults(); return null; }
                if (!SavedLayouts.TryGetValue(name.Trim(), out var saved)) return $"no layout '{name}'";
                // A copy, so later panel edits leave the saved layout as it was.
                _panels = Copy(saved);
            }
            return null;
        }

        public static string ResetLayout() => ApplyLayout("default");

        public static string SaveLayout(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "name is required to save a layout";
            if (Key(name) == "default") return "'default' is the built-in layout; choose another name";
            // Saving under an existing name, in any case, replaces that layout with a copy of the
            // current panels.
            lock (Sync) SavedLayouts[name.Trim()] = Copy(_panels);
            return null;
        }

        // ---------------------------------------------------------------- windows

        public static IReadOnlyList<string> OpenWindowTitles()
        {
            lock (Sync) return OpenWindows.ToList();
        }

        public static string OpenWindow(string window)
        {
            var key = Key(window);
            if (!WindowKeys.Contains(key)) return $"unknown window '{window}'; windows: {string.Join(", ", WindowKeys)}";
            // The admin check uses the role service's current role.
            if (AdminWindows.Contains(key) && ProjectRoles.Service.CurrentRole != ProjectRole.Admin)
                return $"'{key}' opens in admin mode only; the current project role is {ProjectRoles.Service.CurrentRole}";
            // Opening a window that is already open changes nothing; the list keeps the order in
            // which windows were first opened.
            lock (Sync) if (!OpenWindows.Contains(key)) OpenWindows.Add(key);
            return null;
        }

        // ---------------------------------------------------------------- tools

        public static string MappingMode() => _mappingMode;

        public static string MappingToolName() => _mappingTool;

        public static string SceneToolName() => _sceneTool;

        public static string SetMappingMode(string mode)
        {
            var key = Key(mode);
            if (!MappingModes.Contains(key)) return $"mapping_mode must be one of: {string.Join(", ", MappingModes)}";
            // Choosing the current mode again keeps both the tool and the selection.
            if (key != _mappingMode)
            {
                // As the toolbar does: the other mode's selection is cleared and the mode's select tool armed.
                if (key == "effects") _fixtures = Select(_fixtures, new List<Node>(), false);
                else _layers = new List<ICompositionElement>();
                _mappingTool = key == "effects" ? "select_effects" : "select_fixtures";
            }
            _mappingMode = key;
            return null;
        }

        public static string SetMappingTool(string tool)
        {
            var key = Key(tool);
            if (!MappingToolNames.Contains(key)) return $"mapping_tool must be one of: {string.Join(", ", MappingToolNames)}";
            // The tool must belong to the current mode: in "effects" mode "add_fixture" is
            // refused, while "pan" passes in either mode.
            var tools = _mappingMode == "effects" ? EffectTools : FixtureTools;
            if (!tools.Contains(key)) return $"'{key}' is not a tool of the '{_mappingMode}' mode ({string.Join(", ", tools)})";
            // edit_spline needs at least one selected fixture node tagged with a
            // FixturePatchSpline.
            if (key == "edit_spline" && !_fixtures.Any(n => n.Tag is NorraNia.Patch.FixturePatchSpline))
                return "edit_spline needs a selected spline (ui_select kind 'fixtures')";
            _mappingTool = key;
            return null;
        }

        public static string SetSceneTool(string tool)
        {
            var key = Key(tool);
            if (!SceneToolNames.Contains(key)) return $"scene_tool must be one of: {string.Join(", ", SceneToolNames)}";
            _sceneTool = key;
            return null;
        }

        // ---------------------------------------------------------------- composition on the timeline

        /// <summary>The scene open on the timeline; none while the scheduler workspace has the timeline closed.</summary>
        public static int? OpenCompositionId() => _workspace == "mapping" ? MainWindowViewModel.Instance?.SelectedComposition?.ID : null;

        /// <summary>Opens the scene on the timeline and, as a click on its tile does, plays it from the start.</summary>
        public static string OpenComposition(int compositionId)
        {
            // Refused outside the mapping workspace, matching OpenCompositionId, which returns
            // null there.
            if (_workspace != "mapping") return "the timeline is closed in the 'scheduler' workspace; switch to 'mapping' first";
            var container = ContainerLocator.Container;
            var project = container.Resolve<ICurrentLsProjectService>().CurrentProject;
            // Scenes are found by ID in the current project's media library; no project or no
            // match gives the refusal.
            var composition = project?.ProjectMediaLibrary.MediaItemCompositions.FirstOrDefault(c => c.ID == compositionId);
            if (composition is null) return $"no scene with id {compositionId} (composition_list)";
            MainWindowViewModel.Instance.SelectedComposition = composition;
            // Layers selected in the composition open before are dropped.
            _layers = new List<ICompositionElement>();
            // Playback starts only when an IMediaPlayer is registered; it uses the player's
            // default fade item and is stamped with the current local time.
            if (container.IsRegistered<IMediaPlayer>() && container.Resolve<IMediaPlayer>() is { } player)
                player.PlayMedia(player.DefaultFadeMediaItem(composition), PlaySource.MediaLibraryComposition, DateTime.Now);
            return null;
        }

        // ---------------------------------------------------------------- selection

        public static IReadOnlyList<Node> SelectedFixtureNodes() => _fixtures;

        /// <summary>
        /// The registered scene selection service takes precedence over the local list.
        /// </summary>
        public static IReadOnlyList<Node> SelectedSceneNodes() => SceneSelection?.Selected ?? _sceneObjects;

        public static IReadOnlyList<ICompositionElement> SelectedLayers() => _layers;

        public static string SelectFixtures(IEnumerable<Node> nodes, bool append)
        {
            // Every Select method first clears the other selection kinds, so after any Select call
            // only that kind holds a selection.
            ClearOthers(fixtures: true);
            _fixtures = Select(_fixtures, nodes, append);
            return null;
        }

        public static string SelectSceneObjects(IEnumerable<Node> nodes, bool append)
        {
            ClearOthers(scene: true);
            // Appending merges with the current scene selection, with duplicates removed.
            var list = append ? SelectedSceneNodes().Concat(nodes).Distinct().ToList() : nodes.ToList();
            // With a service, the whole list goes to SelectRange with UiHeadless as the second
            // argument; otherwise the local nodes get their IsSelected flags.
            if (SceneSelection is { } service) service.SelectRange(list, typeof(UiHeadless));
            else _sceneObjects = Select(_sceneObjects, list, false);
            return null;
        }

        public static string SelectLayers(IEnumerable<ICompositionElement> layers, bool append)
        {
            ClearOthers(layers: true);
            // Layers are kept as a list only: no IsSelected flag is set here, and appending keeps
            // duplicates.
            _layers = append ? _layers.Concat(layers).ToList() : layers.ToList();
            return null;
        }

        public static string ClearSelection()
        {
            ClearOthers();
            return null;
        }

        private static void ClearOthers(bool fixtures = false, bool scene = false, bool layers = false)
        {
            // Each flag names the kind to keep; ClearSelection passes none, so it clears all
            // three.
            if (!fixtures) _fixtures = Select(_fixtures, new List<Node>(), false);
            if (!scene)
            {
                SceneSelection?.Clear();
                _sceneObjects = Select(_sceneObjects, new List<Node>(), false);
            }
            if (!layers) _layers = new List<ICompositionElement>();
        }

        private static List<Node> Select(List<Node> current, IEnumerable<Node> nodes, bool append)
        {
            // With current [A,B] and nodes [B,C], replacing gives [B,C], clears A and marks B and
            // C, while appending gives [A,B,C]. Duplicates in the input collapse to one entry.
            var next = (append ? current.Concat(nodes) : nodes).Distinct().ToList();
            foreach (var node in current.Except(next)) node.IsSelected = false;
            foreach (var node in next) node.IsSelected = true;
            return next;
        }
    }
}
