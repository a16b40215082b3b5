/*
 * Exposes main-window operations as MCP tool results: panels, workspace mode, layouts, dialog
 * windows, selection, the scene open on the timeline and the armed tools. Each public method first
 * checks the arguments that need no UI state, mostly through UiRules, and then moves onto the UI
 * thread through the dispatcher. There it calls a UiHeadless operation, turns any non-empty error
 * string into an McpToolException through Check, and reads the UI state back to build an anonymous
 * result object. Selection matches caller ids against the current project and reports the ones it
 * could not match. The class holds nothing beyond its two injected services.
 */
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia;
using NorraNia.Patch;
using NorraNia.LightStream.MediaItems;
using LightStreamWPFControls.Services.UiAutomation;

namespace TorveRia.Mcp.Actions;

/// <summary>
/// Drives the application interface - the workspaces, panels, layouts and selection of the main
/// window - without the user touching the mouse.
/// </summary>
/// <remarks>
/// The same contract as every other action: read the state, do the thing, read the state again,
/// tell the caller it is NOT an undo step.
///
/// Everything here runs through the dispatcher, on the thread the window was built on.
/// </remarks>
public sealed class UiActions : IUiActions
{
    /// <summary>
    /// Caps the length of each id list in State, while the counts stay full. For example, 800
    /// selected fixtures report fixtures = 800 and 500 fixtureIds.
    /// </summary>
    private const int MaxIds = 500;

    private readonly IMcpDispatcher _dispatcher;
    private readonly ICurrentLsProjectService _projectSvc;

    public UiActions(IMcpDispatcher dispatcher, ICurrentLsProjectService projectSvc)
    {
        _dispatcher = dispatcher;
        _projectSvc = projectSvc;
    }

    /// <summary>
    /// Builds the whole snapshot inside one dispatcher call on the UI thread. Only nodes tagged
    /// with a BaseFixturePatchElement yield fixture ids. Scene objects with a null Tag are skipped,
    /// and only TimelineEffectItem layers with an Effect yield layer ids. So a count can exceed the
    /// length of its id list even below the cap.
    /// </summary>
    public object State() => _dispatcher.Invoke(() =>
    {
        // Each selection is read once into a local, so its count and its ids come from the same
        // list.
        var fixtures = UiHeadless.SelectedFixtureNodes();
        var sceneObjects = UiHeadless.SelectedSceneNodes();
        var layers = UiHeadless.SelectedLayers();

        return new
        {
            workspace = UiHeadless.WorkspaceMode(),
            panels = UiHeadless.Panels().Select(p => new
            {
                id = p.Id,
                title = p.Title,
                exists = p.Exists,
                visible = p.Visible,
                selected = p.Selected,
                active = p.Active,
                floating = p.Floating
            }).ToList(),
            layouts = UiHeadless.Layouts().Select(l => new
            {
                name = l.Name,
                kind = l.Kind,
                @default = l.Default
            }).ToList(),
            mapping = new { mode = UiHeadless.MappingMode(), tool = UiHeadless.MappingToolName() },
            scene = new { tool = UiHeadless.SceneToolName() },
            openComposition = UiHeadless.OpenCompositionId(),
            selection = new
            {
                fixtures = fixtures.Count,
                fixtureIds = fixtures.Select(n => n.Tag).OfType<BaseFixturePatchElement>()
                    .Take(MaxIds).Select(PatchLookup.Id).ToList(),
                sceneObjects = sceneObjects.Count,
                sceneObjectIds = sceneObjects.Where(n => n.Tag != null).Take(MaxIds)
                    .Select(n => SceneIdRegistry.Shared.IdOf(n.Tag)).ToList(),
                layers = layers.Count,
                layerIds = layers.OfType<TimelineEffectItem>().Where(i => i.Effect != null).Take(MaxIds)
                    .Select(i => i.Effect.Id).ToList()
            },
            windows = UiHeadless.OpenWindowTitles(),
            available = new
            {
                panelIds = UiHeadless.PanelIds,
                windows = UiHeadless.WindowKeys,
                mappingTools = UiHeadless.MappingToolNames,
                sceneTools = UiHeadless.SceneToolNames
            },
            note = $"Id lists are capped at {MaxIds} per kind; the counts are full. "
                 + "Fixture ids are element guids, scene object ids are session ids of scene_list_objects, "
                 + "layer ids are effect ids of composition_get_effects."
        };
    });

    public object SetPanel(string panel, bool visible, bool activate, bool? floating,
                           double? left, double? top, double? width, double? height)
    {
        // The floating bounds are worked out from the four optional numbers before dispatch,
        // because that step needs no UI thread.
        var bounds = UiRules.FloatingBounds(left, top, width, height);

        return _dispatcher.Invoke(() =>
        {
            Check(UiHeadless.SetPanel(panel, visible, activate, floating, bounds));

            // The result is looked up with the same trimmed, lower-cased key, and a null panel
            // becomes an empty key. If no panel matches, every flag reports false instead of
            // failing.
            var key = (panel ?? string.Empty).Trim().ToLowerInvariant();
            var p = UiHeadless.Panels().FirstOrDefault(x => x.Id == key);

            return new
            {
                panel = key,
                visible = p?.Visible ?? false,
                selected = p?.Selected ?? false,
                active = p?.Active ?? false,
                floating = p?.Floating ?? false,
                note = "Not an undo step. A panel docked back returns to the place it left; "
                     + "to arrange docked panels differently, load a saved layout with ui_layout."
            };
        });
    }

    public object SetWorkspaceMode(string mode) => _dispatcher.Invoke(() =>
    {
        // The mode is read back after setting it, so the caller sees the mode actually in effect,
        // not the string it passed.
        Check(UiHeadless.SetWorkspaceMode(mode));

        return new
        {
            workspace = UiHeadless.WorkspaceMode(),
            note = "The scheduler workspace shows scenes, calendar and playlists and closes the "
                 + "timeline; 'mapping' brings the editor back with the scene that was open."
        };
    });

    public object Layout(string action, string name)
    {
        // The action is normalized before dispatch. Any value other than "apply" or "reset" falls
        // through to the save branch below.
        var what = UiRules.LayoutAction(action);

        return _dispatcher.Invoke(() =>
        {
            switch (what)
            {
                case "apply":
                    // Only "apply" demands a name here. "save" passes a null name on as an empty
                    // string and leaves it to UiHeadless to accept or refuse.
                    if (string.IsNullOrWhiteSpace(name))
                        throw new McpToolException("name is required for 'apply' ('default' or a saved layout)");
                    Check(UiHeadless.ApplyLayout(name));
                    break;
                case "reset":
                    Check(UiHeadless.ResetLayout());
                    break;
                default:
                    Check(UiHeadless.SaveLayout(name ?? string.Empty));
                    break;
            }

            // Reports the layout list after the change, plus the ids of the panels now visible.
            return new
            {
                action = what,
                layouts = UiHeadless.Layouts().Select(l => new
                {
                    name = l.Name,
                    kind = l.Kind,
                    @default = l.Default
                }).ToList(),
                visiblePanels = UiHeadless.Panels().Where(p => p.Visible).Select(p => p.Id).ToList()
            };
        });
    }

    public object OpenWindow(string window) => _dispatcher.Invoke(() =>
    {
        Check(UiHeadless.OpenWindow(window));

        // The key is echoed trimmed and lower-cased. openedOnUsersScreen is always true, because a
        // failed open has already thrown in Check.
        return new
        {
            window = (window ?? string.Empty).Trim().ToLowerInvariant(),
            openedOnUsersScreen = true,

            // The same note whether the window opened this call or was already on screen: the
            // tool cannot press a button in either case, so the caller must not proceed as if
            // it could have.
            note = "The window is on the user's screen now; this tool cannot press its buttons. "
                 + "'settings' and 'welcome' are modal: the user must close them before the main "
                 + "window answers again."
        };
    });

    public object Select(string kind, string[] ids, bool append)
    {
        // Kind and ids are normalized before dispatch. Every kind except "none" needs at least one
        // id, and "none" ignores any ids given.
        var what = UiRules.SelectionKind(kind);
        var wanted = UiRules.Ids(ids, "ids");

        if (what != "none" && wanted.Count == 0)
            throw new McpToolException("ids is required (or use kind 'none' to clear the selection)");

        return _dispatcher.Invoke(() =>
        {
            var project = PatchLookup.Project(_projectSvc);
            // Ids that do not resolve are collected here instead of failing at once. A call throws
            // only when none of them resolves, through RequireFound. For example, ids a, b and c
            // with only b found give selected = 1 and notFound = [a, c].
            var notFound = new List<string>();
            int selected;

            switch (what)
            {
                case "fixtures":
                    var elements = new List<BaseFixturePatchElement>();

                    foreach (var raw in wanted)
                    {
                        // A string that is not a guid counts as not found, not as a format error.
                        var element = Guid.TryParse(raw, out var id)
                            ? PatchLookup.FindElement(project, id)
                            : null;

                        if (element != null) elements.Add(element);
                        else notFound.Add(raw);
                    }

                    var fixtureNodes = PatchLookup.NodesOf(project, elements);
                    RequireFound(fixtureNodes.Count, notFound);
                    Check(UiHeadless.SelectFixtures(fixtureNodes, append));
                    // The count reported is the number of tree nodes NodesOf returned for the
                    // found elements, not the number of ids given.
                    selected = fixtureNodes.Count;
                    break;

                case "scene_objects":
                    var sceneNodes = new List<Node>();

                    foreach (var raw in wanted)
                    {
                        // An id is resolved in two steps: through the shared registry to an
                        // object, then to its tree node. A failure at either step marks the id as
                        // not found.
                        var node = SceneIdRegistry.Shared.TryResolve(raw, out var obj)
                            ? project.Scene.TreeViewManager.Find(obj)
                            : null;

                        if (node != null) sceneNodes.Add(node);
                        else notFound.Add(raw);
                    }

                    RequireFound(sceneNodes.Count, notFound, "scene_list_objects");
                    Check(UiHeadless.SelectSceneObjects(sceneNodes, append));
                    selected = sceneNodes.Count;
                    break;

                case "layers":
                    // Layers can only be selected in the scene open on the timeline. That scene
                    // must be open and must also exist in the project's media library.
                    var openId = UiHeadless.OpenCompositionId()
                        ?? throw new McpToolException("No scene is open on the timeline. "
                                                    + "Open one with ui_open_composition.");

                    var composition = project.ProjectMediaLibrary.MediaItemCompositions
                        .FirstOrDefault(c => c.ID == openId)
                        ?? throw new McpToolException("The scene open on the timeline is not in the project.");

                    // Items without an Effect are dropped, so the Effect.Id comparison below never
                    // touches a null Effect.
                    var items = CompositionActions.CollectEffectItems(composition.Composition)
                        .Where(i => i.Effect != null).ToList();

                    var layerElements = new List<ICompositionElement>();

                    foreach (var id in wanted)
                    {
                        var item = items.FirstOrDefault(i => i.Effect.Id == id);

                        if (item != null) layerElements.Add(item);
                        else notFound.Add(id);
                    }

                    RequireFound(layerElements.Count, notFound,
                                 $"composition_get_effects for scene {openId} — only layers of the scene "
                               + "open on the timeline can be selected");

                    Check(UiHeadless.SelectLayers(layerElements, append));
                    selected = layerElements.Count;
                    break;

                default:
                    // Reached for "none" and for any other kind value that UiRules passes through.
                    // It clears the selection, and the append flag has no effect.
                    Check(UiHeadless.ClearSelection());
                    selected = 0;
                    break;
            }

            return new
            {
                kind = what,
                selected,
                appended = append && what != "none",
                notFound = notFound,
                note = "Selection is what the user sees highlighted and what the Properties panel shows; "
                     + "it is not an undo step. Selecting one kind clears the others, as a click does."
            };
        });
    }

    /// <summary>
    /// The open composition id is read back after the call, so the result shows what the timeline
    /// holds now.
    /// </summary>
    public object OpenComposition(int compositionId) => _dispatcher.Invoke(() =>
    {
        PatchLookup.Project(_projectSvc);
        Check(UiHeadless.OpenComposition(compositionId));

        return new
        {
            openComposition = UiHeadless.OpenCompositionId(),

            // A plain click on the tile does exactly this, and an external caller would not know
            // a tile starts playing just by being opened - so say it rather than leave it to be
            // discovered.
            note = "The scene is open on the timeline and — as a click on its tile does — started "
                 + "playing from the beginning (playback_stop to stop it)."
        };
    });

    public object SetTool(string mappingMode, string mappingTool, string sceneTool)
    {
        // At least one of the three values is required. Whitespace-only values count as absent
        // here and below.
        if (string.IsNullOrWhiteSpace(mappingMode)
            && string.IsNullOrWhiteSpace(mappingTool)
            && string.IsNullOrWhiteSpace(sceneTool))
            throw new McpToolException("give mapping_mode, mapping_tool or scene_tool");

        return _dispatcher.Invoke(() =>
        {
            // The values are applied in this order: mapping mode, mapping tool, scene tool. If a
            // later one fails, Check throws, but the earlier ones have already taken effect.
            if (!string.IsNullOrWhiteSpace(mappingMode)) Check(UiHeadless.SetMappingMode(mappingMode));
            if (!string.IsNullOrWhiteSpace(mappingTool)) Check(UiHeadless.SetMappingTool(mappingTool));
            if (!string.IsNullOrWhiteSpace(sceneTool)) Check(UiHeadless.SetSceneTool(sceneTool));

            return new
            {
                mapping = new { mode = UiHeadless.MappingMode(), tool = UiHeadless.MappingToolName() },
                scene = new { tool = UiHeadless.SceneToolName() },
                note = "The tool is armed for the user's mouse; MCP does not click in the viewports. "
                     + "Switching the mapping mode clears the selection of the other mode, as the toolbar does."
            };
        });
    }

    /// <summary>A Result error becomes the refusal an MCP client sees.</summary>
    private static void Check(string error)
    {
        // A null or empty string means success. Any other text is passed to the client unchanged
        // as the refusal message.
        if (!string.IsNullOrEmpty(error)) throw new McpToolException(error);
    }

    /// <summary>
    /// Throws only when nothing was found at all. The message lists at most the first ten missing
    /// ids and names the tool the ids come from; by default that is the fixture listing.
    /// </summary>
    private static void RequireFound(int found, List<string> missing, string listTool = "mapping_list_fixtures")
    {
        if (found > 0) return;

        throw new McpToolException($"none of the ids was found: {string.Join(", ", missing.Take(10))}. "
                                 + $"Ids come from {listTool}.");
    }
}
