/*
 * Implements the scene_* tool operations on the current project's 3D scene tree and returns an
 * anonymous result object from each. Most public methods run their whole body through the
 * dispatcher and read the project from the project service. Objects are addressed by session ids
 * from the shared registry: ResolveNodes turns ids back into tree nodes, and Describe, BoundsOf
 * and Xyz give every object the same shape, with lengths in meters. Links between scene objects
 * and patch elements are tested by reference against PatchElementSet, which both transfer
 * directions and the describers use. Most mutations go through the global commands manager as
 * single undo steps, while camera and environment changes do not; model import loads the file off
 * the UI thread and applies it back on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia;
using NorraNia.Camera;
using NorraNia.Enums;
using NorraNia.Fixtures;
using NorraNia.Global;
using NorraNia.Patch;
using NorraNia.Services;
using NorraNia.Services.WebSceneView;
using NorraNia.Splines;
using NorraNia.UniverseLight.Patch;
using NorraNia.UniverseLight.Spline;
using NorraNia.Factories;
using TorveRiaWPFControls.Commands;
using TorveRiaWPFControls.PropertyView;
using TorveRiaWPFControls.ViewModel;
using LightStreamWPFControls.ViewModel;
using OpenTK.Mathematics;
using Prism.Events;

namespace TorveRia.Mcp.Actions;

/// <summary>3D scene objects (Scene tab) — tools scene_*.
///
/// Scene data lives in scene units; the wire format is meters everywhere.
/// Mutations that have an editor command are undoable.</summary>
public sealed class SceneActions : ISceneActions
{
    /// <summary>Guard against a client sending a project's worth of ids.</summary>
    public const int MaxIds = 500;

    /// <summary>Sentinel for the transfer tools: convert everything not yet linked.</summary>
    public const string AllUntransferred = "all_untransferred";

    /// <summary>
    /// Scene reads and writes are wrapped in Invoke or InvokeMapping on this dispatcher. Only the
    /// argument checks and the file load in ImportModelAsync run outside it.
    /// </summary>
    private readonly IMcpDispatcher _dispatcher;
    private readonly ICurrentLsProjectService _projectSvc;
    /// <summary>
    /// Used only by TransferToMapping, to look up the optional point and spline fixtures by GUID.
    /// </summary>
    private readonly IOfflineLibrary _library;
    private readonly ICommandFactory _commandFactory;
    /// <summary>
    /// Supplies the delete command and the add-scene-item command used by single-model import.
    /// </summary>
    private readonly ISceneCommandFactory _sceneCommands;
    /// <summary>
    /// Newly created or imported nodes are selected through this service, with this instance passed
    /// as the source.
    /// </summary>
    private readonly ISceneSelectionService _selection;
    /// <summary>
    /// The current camera may be null, orthographic or perspective. DescribeCamera, SetCamera and
    /// the use_camera path of TransferToMapping each branch on which one it is.
    /// </summary>
    private readonly ICurrentSceneCameraService _cameraSvc;
    /// <summary>
    /// Handed to the import commands and importers that add objects to the scene.
    /// </summary>
    private readonly IEventAggregator _events;
    /// <summary>
    /// The static shared registry, so an id issued by one call resolves in any later call that uses
    /// the same instance.
    /// </summary>
    private readonly SceneIdRegistry _ids = SceneIdRegistry.Shared;

    public SceneActions(IMcpDispatcher dispatcher, ICurrentLsProjectService projectSvc,
        IOfflineLibrary library, ICommandFactory commandFactory, ISceneCommandFactory sceneCommands,
        ISceneSelectionService selection, ICurrentSceneCameraService cameraSvc, IEventAggregator events)
    {
        _dispatcher = dispatcher;
        _projectSvc = projectSvc;
        _library = library;
        _commandFactory = commandFactory;
        _sceneCommands = sceneCommands;
        _selection = selection;
        _cameraSvc = cameraSvc;
        _events = events;
    }

    /// <summary>
    /// Counts objects by kind and builds the scene bounds in a single walk over every node. Linked
    /// counts test each fixture's or spline's patch reference against the current patch set.
    /// </summary>
    public object Summary() => _dispatcher.Invoke(() =>
    {
        var project = PatchLookup.Project(_projectSvc);
        var scene = project.Scene;
        var patchSet = PatchElementSet(project);

        var fixtures = 0; var fixturesLinked = 0;
        var splines = 0; var splinesLinked = 0;
        var groups = 0; var models = 0; var meshes = 0; var cameras = 0; var others = 0;
        var boundsKnown = false;
        var min = Vector3d.Zero; var max = Vector3d.Zero;

        // AllNodes includes folders and nested children, so groups inside groups are counted too.
        foreach (var node in AllNodes(scene))
        {
            // Cameras and control points have no place in the scene extent, so they are left out
            // of the bounds. Union starts the box from the first known world box and widens it
            // with each later one.
            if (node.Tag is SceneItem item and not OpenglCamera and not ControlPoint
                && TryWorldBox(item, out var boxMin, out var boxMax))
                SceneGeometryRules.Union(ref boundsKnown, ref min, ref max, boxMin, boxMax);

            // Case order matters: the specific types come before the SceneItem catch-all. A node
            // is counted in the first case it matches, and tags of any other type are not counted
            // at all.
            switch (node.Tag)
            {
                case Group:
                    groups++;
                    break;
                case SceneFixtureLight f:
                    fixtures++;
                    if (IsLinked(f.FixturePatch, patchSet)) fixturesLinked++;
                    break;
                case SceneSplineItem sp:
                    splines++;
                    if (IsLinked(sp.PatchPointObject, patchSet)) splinesLinked++;
                    break;
                case SceneImportedModel:
                    models++;
                    break;
                case OpenglCamera:
                    cameras++;
                    break;
                // Control points are scene items, but they are counted nowhere and so do not land
                // in 'other'.
                case ControlPoint:
                    break; // patch-only
                case SceneItem other:
                    // Items without a dedicated case are split by their SceneObjectType. Only kind
                    // "mesh" counts as a mesh; everything else goes to 'other'.
                    if (SceneKinds.Of(other.SceneObjectType) == "mesh") meshes++;
                    else others++;
                    break;
            }
        }

        // patch_elements_without_scene_object counts only root patch nodes, and bounds_m stays
        // null when no item yielded a world box.
        return new
        {
            objects = new
            {
                fixtures,
                fixtures_linked = fixturesLinked,
                splines,
                splines_linked = splinesLinked,
                folders = groups,
                models,
                meshes,
                cameras,
                other = others
            },
            patch_elements_without_scene_object = PatchNodesMissingInScene(project).Count,
            bounds_m = boundsKnown ? BoundsOf(min, max) : null,
            camera = DescribeCamera(),
            next = "Use scene_list_objects for ids and per-object bounds_m; scene_transfer_from_mapping "
                   + "brings patch elements into the scene, scene_transfer_to_mapping the other way."
        };
    });

    /// <summary>
    /// Pages a flat list of folders and scene items in tree order, optionally narrowed to one kind.
    /// total and next_cursor refer to the filtered list, not the whole scene.
    /// </summary>
    public object ListObjects(string? kind, int? cursor, int? limit) => _dispatcher.Invoke(() =>
    {
        var project = PatchLookup.Project(_projectSvc);
        var filter = SceneKinds.ParseFilter(kind);
        // A negative or missing cursor starts at 0.
        var start = Math.Max(0, cursor ?? 0);
        // The page size defaults to 200 and is clamped to 1..1000, so 0 becomes 1 and 5000 becomes
        // 1000.
        var take = Math.Clamp(limit ?? 200, 1, 1000);
        var patchSet = PatchElementSet(project);

        // One flat pass over the whole tree — groups included, so folders get
        // their own ids and parents can be named.
        var items = AllNodes(project.Scene)
            .Where(n => n.Tag is not ControlPoint && (n.Tag is SceneItem || n.Tag is Group))
            .ToList();

        // A null filter means no kind was asked for. Otherwise each node's KindOf string must
        // match the parsed filter exactly.
        if (filter is not null)
            items = items.Where(n => KindOf(n) == filter).ToList();

        // Example: with 450 objects, cursor 400 and no limit, the page holds the last 50.
        // next_cursor is null because 400 + 200 >= 450; from cursor 0 it would be 200.
        var page = items.Skip(start).Take(take).Select(n => Describe(n, patchSet)).ToList();

        return new
        {
            objects = page,
            total = items.Count,
            next_cursor = start + take >= items.Count ? (int?)null : start + take,
            note = "scene_id values are valid for this TorveRia session only."
        };
    });

    /// <summary>
    /// Creates scene objects for patch root elements that have none yet, fitted into a width by
    /// height rectangle on the chosen plane, and adds them as one undoable import. Only nodes from
    /// PatchNodesMissingInScene are ever converted.
    /// </summary>
    public object TransferFromMapping(string[]? elementGuids, string? plane, double? widthM,
        double? heightM, bool? keepAspect) => _dispatcher.InvokeMapping(() =>
    {
        var project = PatchLookup.Project(_projectSvc);
        var p = ParsePlane(plane);

        var unlinked = PatchNodesMissingInScene(project);
        List<Node> nodes;

        // A null or empty list, or the single sentinel, takes every unlinked root element.
        if (elementGuids is null || elementGuids.Length == 0
            || (elementGuids.Length == 1 && elementGuids[0] == AllUntransferred))
        {
            nodes = unlinked; // already only elements without a scene object
        }
        else
        {
            // The size limit applies only to explicit lists; the sentinel path has no cap.
            if (elementGuids.Length > MaxIds) throw new McpToolException($"at most {MaxIds} element_guids per call");

            var elements = PatchLookup.ResolveElements(project, elementGuids);
            // Keys are the unlinked nodes' patch elements, compared by reference, so a resolved
            // element is matched to its patch node only if it is the same object.
            var byElement = unlinked.ToDictionary(n => (object)n.Tag, n => n, ReferenceEqualityComparer.Instance);
            nodes = [];
            var alreadyLinked = new List<string>();
            // A requested element that is not among the unlinked roots is reported under
            // already_linked_element_guids instead of failing the call.
            foreach (var element in elements)
                if (byElement.TryGetValue(element, out var node)) nodes.Add(node);
                else alreadyLinked.Add(PatchLookup.Id(element));

            // Returning here keeps the element list in the answer. The generic check below is then
            // reached only on the sentinel path.
            if (nodes.Count == 0)
                return (object)new { converted = 0, already_linked_element_guids = alreadyLinked,
                    note = "Every requested element already has a scene object." };
        }

        if (nodes.Count == 0)
            return (object)new { converted = 0, note = "Every patch element already has a scene object." };

        // KeepAspect defaults to true when the caller leaves keep_aspect out.
        var converter = new PatchToSceneConverter
        {
            Plane = p,
            KeepAspect = keepAspect ?? true
        };

        var span = converter.GetSceneSize(project.Patch);
        // Without an explicit size, each side is ten times the span reported by GetSceneSize for
        // the whole patch. An explicit width_m or height_m is converted from meters into scene
        // units.
        var w = widthM is not null ? SceneUnits.ToUnits(widthM.Value) : span.X * 10;
        var h = heightM is not null ? SceneUnits.ToUnits(heightM.Value) : span.Y * 10;
        // This also rejects a zero span when no size was given, since ten times zero is zero.
        if (w <= 0 || h <= 0) throw new McpToolException("width_m and height_m must be positive");

        var canvasMin = default(Vector2d);
        var canvasMax = default(Vector2d);
        // The canvas extent is taken from every root patch node, not only from the ones being
        // converted.
        converter.Rectangle(project.Patch.TreeViewManager.Root.Nodes, ref canvasMin, ref canvasMax);

        var created = converter.Convert(nodes, w, h, canvasMin, canvasMax);
        // Patch elements other than fixtures and splines produce nothing, so a request containing
        // only those ends here.
        if (created.Count == 0)
            throw new McpToolException("Nothing could be converted (fixtures and splines only).");

        // One undo step.
        GlobalCommands.CommandsManager.Execute(new ImportSceneObjectsCommand(project.Scene, created, _events));

        // Created items are looked up in the scene tree after the import command has run; items
        // without a node are left out of both the selection and the result.
        var newNodes = created.Select(i => project.Scene.TreeViewManager.Find(i)).Where(n => n is not null)
            .Select(n => n!).ToList();
        _selection.SelectRange(newNodes, this);

        // Rebuilt after the import so that element_guid and linked_to_patch in the result reflect
        // the new links.
        var patchSet = PatchElementSet(project);
        return new
        {
            converted = newNodes.Count,
            plane = PlaneName(p),
            size_m = new { width = SceneUnits.ToMeters(w), height = SceneUnits.ToMeters(h) },
            created = newNodes.Select(n => Describe(n, patchSet)).ToList(),
            note = "One undo step. The scene objects are linked to their patch elements (element_guid)."
        };
    });

    /// <summary>
    /// Creates patch fixtures and splines from scene lights and splines that have no patch link,
    /// links each pair both ways, and adds all new elements to the patch as one command. Positions
    /// come either from the converter's own layout or from projecting through the current camera.
    /// </summary>
    public object TransferToMapping(string[]? sceneIds, int? pixelsPerSpline, string? pointFixtureRef,
        bool? useCamera, string? splineFixtureRef) => _dispatcher.InvokeMapping(() =>
    {
        var project = PatchLookup.Project(_projectSvc);
        var scene = project.Scene;
        var patchSet = PatchElementSet(project);

        // Explicit ids are expanded through Enumerate, so a folder id brings in its contents.
        // Distinct drops nodes reached more than once, such as a child listed both by its own id
        // and through its folder.
        IEnumerable<Node> nodes = sceneIds is null || sceneIds.Length == 0
                                  || (sceneIds.Length == 1 && sceneIds[0] == AllUntransferred)
            ? AllNodes(scene)
            : ResolveNodes(scene, sceneIds).SelectMany(n => n.Enumerate()).Distinct();

        var fixtures = new List<SceneFixtureLight>();
        var splines = new List<SceneSplineItem>();
        var skipped = new List<object>();

        foreach (var node in nodes)
        {
            // Order decides the outcome: unlinked fixtures convert and linked ones are skipped.
            // Splines convert only if transferable and unlinked. A linked spline is reported as
            // linked even when it is not transferable, and tags of every other type are ignored
            // without a skipped entry.
            switch (node.Tag)
            {
                case SceneFixtureLight f when !IsLinked(f.FixturePatch, patchSet):
                    fixtures.Add(f);
                    break;
                case SceneFixtureLight f:
                    skipped.Add(new { scene_id = _ids.IdOf(f), reason = "already linked to a patch element" });
                    break;
                case SceneSplineItem s when SceneToPatchConverter.IsTransferable(s) && !IsLinked(s.PatchPointObject, patchSet):
                    splines.Add(s);
                    break;
                case SceneSplineItem s when IsLinked(s.PatchPointObject, patchSet):
                    skipped.Add(new { scene_id = _ids.IdOf(s), reason = "already linked to a patch element" });
                    break;
                case SceneSplineItem s:
                    skipped.Add(new { scene_id = _ids.IdOf(s), reason = "spline has no editable points (cloner?)" });
                    break;
            }
        }

        // Nothing has been changed yet at this point, so an all-skipped request returns before any
        // converter runs.
        if (fixtures.Count == 0 && splines.Count == 0)
            return (object)new { converted = 0, skipped, note = "No unlinked fixtures or splines to transfer." };

        var converter = new SceneToPatchConverter();
        // Clamped so that 0 becomes 1 and 10000 becomes 4096.
        if (pixelsPerSpline is not null)
            converter.PixelsPerSpline = Math.Clamp(pixelsPerSpline.Value, 1, 4096);

        // Without a given fixture the converter keeps its own defaults.
        if (!string.IsNullOrWhiteSpace(pointFixtureRef))
        {
            // A fixture reference that is present must be a GUID that the library resolves to a
            // Fixture; anything else fails before conversion.
            if (!Guid.TryParse(pointFixtureRef, out var pointId))
                throw new McpToolException("point_fixture_ref must be a GUID from mapping_get_fixture_library");

            converter.PointFixture = _library.Get(pointId) as Fixture
                ?? throw new KeyNotFoundException($"Fixture '{pointFixtureRef}' not found in the library.");
        }

        if (!string.IsNullOrWhiteSpace(splineFixtureRef))
        {
            if (!Guid.TryParse(splineFixtureRef, out var splineId))
                throw new McpToolException("spline_fixture_ref must be a GUID from mapping_get_fixture_library");

            var splineFixture = _library.Get(splineId) as Fixture
                ?? throw new KeyNotFoundException($"Fixture '{splineFixtureRef}' not found in the library.");
            // The same library fixture is returned for every spline, whatever the argument.
            converter.SplineFixture = _ => splineFixture;
        }

        // With use_camera, converted elements land where the scene camera sees
        // them; a perspective camera gets a layout projection of its own.
        var camera = (useCamera ?? false) ? _cameraSvc.CurrentSceneCamera : null;
        List<BaseFixturePatchElement> createdFixtures, createdSplines;
        // With use_camera false or no current camera, conversion takes the plain Convert path
        // below.
        if (camera is not null)
        {
            Matrix4d projection;
            System.Drawing.Size viewport;
            // A perspective camera gets a layout projection built from its eye, its target control
            // point, its up vector and FovY, paired with a fixed 1000 by 1000 viewport.
            if (camera is PerspectiveOpenglCamera pers)
            {
                projection = SceneGeometryRules.LayoutViewProjection(
                    pers.Transform.WorldPosition, pers.TargetControlPoint.Transform.WorldPosition,
                    pers.Up, pers.FovY);
                viewport = new System.Drawing.Size(1000, 1000);
            }
            else
            {
                // Any other camera uses its own view projection and viewport size as they are.
                projection = camera.ViewProjection;
                viewport = camera.ViewportSize;
            }

            // A non-finite matrix or an empty viewport is rejected before conversion, so no
            // element is built from an unusable projection.
            if (!SceneGeometryRules.IsFinite(projection) || viewport.Width <= 0 || viewport.Height <= 0)
                throw new McpToolException("The 3D view cannot project the objects right now (it has not been drawn yet): switch it to perspective (NumPad 5), set the camera with scene_camera_set, or pass use_camera=false.");

            (createdSplines, createdFixtures) = converter.ConvertSceneObjects(
                splines, fixtures, projection, viewport);
        }
        else
        {
            // Fixtures and splines are converted in separate calls; in the camera path a single
            // call returns both lists.
            createdFixtures = converter.Convert(fixtures);
            createdSplines = converter.Convert(splines);
        }

        // Every new element's position is checked before any link is set or any element is added,
        // so a throw here leaves scene links and the patch tree untouched by this method.
        foreach (var element in createdFixtures.Concat(createdSplines))
            if (!SceneGeometryRules.IsFinite(element.Transform.Position))
                throw new McpToolException($"'{element.Header}' got no position on the field (the camera does not see it). Move the camera with scene_camera_set or pass use_camera=false.");

        // The scene object and its patch element point at each other so later
        // exchanges see the link.
        for (var i = 0; i < fixtures.Count && i < createdFixtures.Count; i++)
            if (createdFixtures[i] is FixturePatch fixture)
            {
                // Pairing is by index between source and result lists, and the bound on both
                // counts stops at the shorter list. Results that are not a FixturePatch get no
                // link. A linked light also takes over the new fixture's beam settings.
                fixtures[i].FixturePatch = fixture;
                fixtures[i].SetBeamSettings(fixture.BeamSettings);
            }

        // Splines are paired the same way, and only FixturePatchSpline results are linked.
        for (var i = 0; i < splines.Count && i < createdSplines.Count; i++)
            if (createdSplines[i] is FixturePatchSpline spline) splines[i].PatchPointObject = spline;

        // Fixtures first, then splines, so element_guids lists them in that order.
        var toAdd = new List<BaseFixturePatchElement>(createdFixtures.Count + createdSplines.Count);
        toAdd.AddRange(createdFixtures);
        toAdd.AddRange(createdSplines);

        // One add command covers all new elements.
        GlobalCommands.CommandsManager.Execute(_commandFactory.CreateAddRangeFixtures(toAdd));

        return new
        {
            converted = toAdd.Count,
            fixtures = createdFixtures.Count,
            splines = createdSplines.Count,
            element_guids = toAdd.Select(PatchLookup.Id).ToList(),
            skipped,
            note = "One undo step. New elements are unlinked from ports — use patch_move_to_port / patch_autopatch_port."
        };
    });

    /// <summary>
    /// Applies position, rotation and scale to every resolved scene item inside one command batch.
    /// Folders among the ids are passed over, and any field the spec leaves null keeps its current
    /// value.
    /// </summary>
    public object SetTransform(string[] sceneIds, SceneTransformSpec spec) => _dispatcher.Invoke(() =>
    {
        // A null spec is rejected before anything is resolved.
        if (spec is null) throw new McpToolException("spec is required");

        var project = PatchLookup.Project(_projectSvc);
        // ResolveNodes throws if any id is unknown, so either every id resolved or nothing runs.
        var nodes = ResolveNodes(project.Scene, sceneIds);

        // Folders carry no transform — skip them, but only if at least one
        // transformable object remains (no silent no-op batch).
        var items = nodes.Select(n => n.Tag).OfType<SceneItem>().ToList();
        if (items.Count == 0) throw new McpToolException("none of scene_ids is a transformable scene object (folders have no transform)");

        // Check up front so a bad combination (both absolute and relative on
        // one axis) fails before any mutation.
        var probe = SceneItemTransformFields.For(items[0]);
        // The probe runs the same axis checks on the first item only; the results are discarded,
        // and only a throw matters.
        SceneGeometryRules.ResolveAxis(probe.PositionX, spec.PositionM?.X, spec.OffsetM?.X, "x");
        SceneGeometryRules.ResolveAxis(probe.PositionY, spec.PositionM?.Y, spec.OffsetM?.Y, "y");
        SceneGeometryRules.ResolveAxis(probe.PositionZ, spec.PositionM?.Z, spec.OffsetM?.Z, "z");

        // The whole call is one undo step.
        var manager = GlobalCommands.CommandsManager;
        // BeginBatch groups every field write below into a single undo step.
        manager.BeginBatch("mcp: scene transform");
        var committed = false;
        // Held until the lambda returns, so it stays active through the loop and the batch end.
        using var onlyOurEvents = SceneItemTransformFields.OnlyThisItem();
        try
        {
            // Each item resolves its axes against its own current values, so a relative offset
            // moves every item by the same amount from where it is.
            foreach (var item in items)
            {
                var fields = SceneItemTransformFields.For(item);
                // A null result from ResolveAxis leaves that axis as it is; otherwise the resolved
                // value is written through the item's transform fields.
                if (SceneGeometryRules.ResolveAxis(fields.PositionX, spec.PositionM?.X, spec.OffsetM?.X, "x") is { } x) fields.PositionX = x;
                if (SceneGeometryRules.ResolveAxis(fields.PositionY, spec.PositionM?.Y, spec.OffsetM?.Y, "y") is { } y) fields.PositionY = y;
                if (SceneGeometryRules.ResolveAxis(fields.PositionZ, spec.PositionM?.Z, spec.OffsetM?.Z, "z") is { } z) fields.PositionZ = z;

                // Rotation and scale are absolute per axis, with no offset form; a missing
                // component is left unchanged.
                if (spec.RotationDeg is not null)
                {
                    if (spec.RotationDeg.X is { } rx) fields.RotationX = rx;
                    if (spec.RotationDeg.Y is { } ry) fields.RotationY = ry;
                    if (spec.RotationDeg.Z is { } rz) fields.RotationZ = rz;
                }

                if (spec.ScalePercent is not null)
                {
                    if (spec.ScalePercent.X is { } sx) fields.ScaleX = sx;
                    if (spec.ScalePercent.Y is { } sy) fields.ScaleY = sy;
                    if (spec.ScalePercent.Z is { } sz) fields.ScaleZ = sz;
                }
            }

            // Set only when every item was written. A throw part way through leaves it false, so
            // the batch is cancelled in finally.
            committed = true;
        }
        finally
        {
            // Ending the batch records the single undo step; cancelling it discards the batch.
            if (committed) manager.EndBatch();
            else manager.CancelBatch();
        }

        var patchSet = PatchElementSet(project);
        return (object)new
        {
            // updated counts transformed items, and the objects list likewise leaves folders out.
            updated = items.Count,
            objects = nodes.Where(n => n.Tag is SceneItem).Select(n => Describe(n, patchSet)).ToList()
        };
    });

    /// <summary>
    /// Deletes all resolved nodes through one delete command, so a single undo brings them back.
    /// </summary>
    public object DeleteObjects(string[] sceneIds) => _dispatcher.Invoke(() =>
    {
        var project = PatchLookup.Project(_projectSvc);
        var nodes = ResolveNodes(project.Scene, sceneIds);

        // Headers are taken before the command runs, while the nodes are still in the tree.
        var ids = nodes.Select(n => n.Header).ToList();

        // One undoable step.
        GlobalCommands.CommandsManager.Execute(_sceneCommands.CreateDeleteScene(nodes));

        // deleted is the number of resolved nodes, including folders.
        return new
        {
            deleted = nodes.Count,
            names = ids,
            note = "Undoable. Linked patch elements stay on the mapping."
        };
    });

    /// <summary>
    /// Renames one scene object or folder as an undoable value change, with the name made unique
    /// across the whole scene tree first.
    /// </summary>
    public object Rename(string sceneId, string name) => _dispatcher.Invoke(() =>
    {
        if (string.IsNullOrWhiteSpace(name)) throw new McpToolException("name is required");

        var project = PatchLookup.Project(_projectSvc);
        // Indexing [0] works because ResolveNodes either returns one node per id or throws.
        var node = ResolveNodes(project.Scene, [sceneId])[0];
        // A node without a tag cannot carry a name, so it is rejected here.
        var named = node.Tag ?? throw new McpToolException("object has no name");

        // The name is made unique in the tree — report the name the object
        // actually got, never the requested one.
        var unique = SceneNodeNaming.UniqueInTree(project.Scene.TreeViewManager.Root, name.Trim());

        // The old header is both the undo value and previous_name in the result.
        var old = named.Header;
        // The setter writes an empty string when the command passes back a null value.
        GlobalCommands.CommandsManager.Execute(new ValueChangeCommand(
            v => named.Header = (string?)v ?? string.Empty, old, unique, "mcp: rename scene object"));

        // named.Header is read after the command, so the result shows the unique name, for example
        // a changed name when the requested one was taken.
        return (object)new { scene_id = sceneId, name = named.Header, previous_name = old };
    });

    /// <summary>
    /// Sets the normals mode on every imported model among the ids through
    /// ImportedModelNormalsActions. Ids for other kinds are passed over, but at least one model is
    /// needed.
    /// </summary>
    public object SetModelNormals(string[] sceneIds, string mode, double? angleDeg) => _dispatcher.Invoke(() =>
    {
        // Matching ignores case and surrounding spaces, and a null mode counts as empty, so it
        // falls to the error branch. "auto", "auto_smooth" and "angle" all select Smart.
        var normals = (mode ?? "").Trim().ToLowerInvariant() switch
        {
            "file" or "from_file" => ImportedModelNormalsMode.FromFile,
            "smooth" => ImportedModelNormalsMode.Smooth,
            "flat" => ImportedModelNormalsMode.Flat,
            "auto" or "auto_smooth" or "angle" => ImportedModelNormalsMode.Smart,
            _ => throw new McpToolException("mode must be 'file', 'smooth', 'flat' or 'auto'")
        };

        // A missing angle is allowed and passed on as null. A given angle must be a number from 0
        // to 180, so NaN, -1 and 181 all fail.
        if (angleDeg is { } a && (double.IsNaN(a) || a < 0 || a > 180)) throw new McpToolException("angle_deg must be 0..180");

        var project = PatchLookup.Project(_projectSvc);
        var nodes = ResolveNodes(project.Scene, sceneIds);
        var models = nodes.Select(n => n.Tag).OfType<SceneImportedModel>().ToList();
        if (models.Count == 0) throw new McpToolException("none of scene_ids is an imported model (kind 'model')");

        // Counted here and returned as animated_skipped; the count itself changes nothing.
        var animated = models.Count(m => m.IsAnimated);

        // changed is the value Apply returns and is reported unmodified.
        var changed = ImportedModelNormalsActions.Apply(models, normals, angleDeg, "mcp: model normals");

        // The normals name in the result is the requested mode mapped back to its short name.
        // angle_deg is each model's SmoothAngle read after Apply.
        return new
        {
            changed,
            animated_skipped = animated,
            models = models.Select(m => new
            {
                scene_id = _ids.IdOf(m),
                normals = normals == ImportedModelNormalsMode.FromFile ? "file"
                    : normals == ImportedModelNormalsMode.Smooth ? "smooth"
                    : normals == ImportedModelNormalsMode.Flat ? "flat" : "auto",
                angle_deg = m.SmoothAngle
            }).ToList(),
            note = "One undo step. Normals are recalculated in the background in memory; the model file is not changed."
        };
    });

    /// <summary>
    /// Creates a folder with a unique name, optionally moving the given objects into it, through
    /// one undoable group command.
    /// </summary>
    public object CreateFolder(string name, string[]? sceneIds, string? colorHex) => _dispatcher.Invoke(() =>
    {
        if (string.IsNullOrWhiteSpace(name)) throw new McpToolException("name is required");

        var project = PatchLookup.Project(_projectSvc);
        var scene = project.Scene;
        // No ids means an empty folder. The guard matters because ResolveNodes rejects an empty
        // list.
        var nodes = sceneIds is null || sceneIds.Length == 0
            ? new List<Node>()
            : ResolveNodes(scene, sceneIds);

        var unique = SceneNodeNaming.UniqueInTree(scene.TreeViewManager.Root, name.Trim());
        // NormalizeColor either returns an uppercase #-prefixed hex string or null, or throws on a
        // bad value before the command is built.
        var command = new GroupSelectedCommand(scene, nodes, unique, NormalizeColor(colorHex));

        GlobalCommands.CommandsManager.Execute(command);

        // GroupNode is read after Execute; a null means the command made no folder.
        var group = command.GroupNode ?? throw new McpToolException("folder was not created");
        var patchSet = PatchElementSet(project);
        return (object)new { folder = Describe(group, patchSet), objects = nodes.Count, note = "Undoable." };
    });

    /// <summary>
    /// Moves the resolved nodes under a folder, or under the tree root, with one undoable command.
    /// The result counts only nodes that really ended up under the target.
    /// </summary>
    public object MoveToFolder(string[] sceneIds, string folderId) => _dispatcher.Invoke(() =>
    {
        var project = PatchLookup.Project(_projectSvc);
        var scene = project.Scene;
        var nodes = ResolveNodes(scene, sceneIds);

        Node target;
        // A blank id or "root" selects the tree root instead of a folder.
        if (string.IsNullOrWhiteSpace(folderId) || folderId.Trim() == "root")
        {
            target = scene.TreeViewManager.Root;
        }
        else
        {
            target = ResolveNodes(scene, [folderId])[0];
            // Only a Group can serve as a target; a scene object id here fails.
            if (target.Tag is not Group) throw new McpToolException($"'{folderId}' is not a folder");
        }

        // The count reflects what actually moved.
        GlobalCommands.CommandsManager.Execute(new TorveRiaWPFControls.Commands.MoveSelectedToGroupCommand(scene, nodes, target));

        // Counted after the move, so nodes that stayed where they were are not included.
        var moved = nodes.Count(n => n.Parent == target);
        return (object)new
        {
            moved,
            folder_id = target == scene.TreeViewManager.Root ? "root" : _ids.IdOf(target.Tag!),
            note = "Undoable. An object already inside the target, or a folder moved into itself, is left where it is."
        };
    });

    /// <summary>
    /// Moves the perspective camera, either to an explicit eye and target or to a named preset
    /// framed on some or all objects. The view projection is refreshed afterwards, and none of this
    /// is an undo step.
    /// </summary>
    public object SetCamera(SceneCameraSpec spec) => _dispatcher.Invoke(() =>
    {
        if (spec is null) throw new McpToolException("spec is required");

        var project = PatchLookup.Project(_projectSvc);
        // Only a perspective camera can be moved; an orthographic or missing camera is refused.
        if (_cameraSvc.CurrentSceneCamera is not PerspectiveOpenglCamera camera)
            throw new McpToolException("The 3D view is in an orthographic view; switch it to perspective (NumPad 5) first.");

        if (spec.EyeM is not null || spec.TargetM is not null)
        {
            // Absolute placement. Partial specs merge over the current
            // transform — asking for "only move the eye" must not move the
            // target as a side effect.
            var eye = camera.Transform.WorldPosition;
            // Both positions start from the current transform, so any component the spec leaves
            // out stays where it is.
            var target = camera.TargetControlPoint.Transform.WorldPosition;

            // Merging happens in meters and the result goes back into scene units. For example,
            // target_m with only z 3 keeps the target's current x and y.
            if (spec.TargetM is not null)
                target = SceneUnits.ToUnits(Merge(SceneUnits.ToMeters(target), spec.TargetM));
            if (spec.EyeM is not null)
                eye = SceneUnits.ToUnits(Merge(SceneUnits.ToMeters(eye), spec.EyeM));

            // The length check is in scene units squared, so an eye and target that coincide leave
            // no viewing direction and are rejected before either is written.
            if ((eye - target).LengthSquared < 1e-6) throw new McpToolException("eye_m and target_m must differ");

            // Both positions are written only after the check passes.
            camera.TargetControlPoint.Transform.WorldPosition = target;
            camera.Transform.WorldPosition = eye;
        }
        else
        {
            // The preset defaults to "fit", and "perspective" is accepted as another name for
            // "persp".
            var preset = (spec.Preset ?? "fit").Trim().ToLowerInvariant();
            if (preset == "perspective") preset = "persp";

            // With ids, the frame covers those nodes; otherwise it covers every top-level node of
            // the scene.
            var roots = spec.SceneIds is { Length: > 0 }
                ? ResolveNodes(project.Scene, spec.SceneIds)
                : project.Scene.TreeViewManager.Root.Nodes.ToList();
            var (center, radius) = WebSceneViewPresets.SceneBounds(roots);

            // Apply returns false for a preset name it does not know.
            if (!WebSceneViewPresets.Apply(camera, preset, center, radius))
                throw new McpToolException("preset must be one of: persp, top, bottom, front, back, left, right, fit");
        }

        // Runs after both branches so the camera's view projection matches the new placement.
        camera.UpdateViewProjection();
        return (object)new { camera = DescribeCamera(), note = "Not part of undo. verify_screenshot('scene') shows the view." };
    });

    /// <summary>
    /// Matching ignores case and spaces, and a null plane means "xy". Every accepted name maps to
    /// one of the three TransferPlane values.
    /// </summary>
    private static TransferPlane ParsePlane(string? text) => (text ?? "xy").Trim().ToLowerInvariant() switch
    {
        "xy" or "floor" or "horizontal" => TransferPlane.XY,
        "xz" or "front" or "wall" or "vertical" => TransferPlane.XZ,
        "yz" or "side" => TransferPlane.YZ,
        _ => throw new McpToolException("plane must be 'xy' (floor), 'xz' (wall facing -Y) or 'yz' (side wall)")
    };

    /// <summary>
    /// Reverses ParsePlane for the result; any value other than XZ or YZ is reported as "xy".
    /// </summary>
    private static string PlaneName(TransferPlane plane) => plane switch
    {
        TransferPlane.XZ => "xz",
        TransferPlane.YZ => "yz",
        _ => "xy"
    };

    /// <summary>#RRGGBB or null.</summary>
    private static string? NormalizeColor(string? hex)
    {
        // A blank or null color means no color, not an error.
        if (string.IsNullOrWhiteSpace(hex)) return null;

        // TrimStart removes every leading '#', so "##ff8800" is read as "ff8800".
        var value = hex.Trim().TrimStart('#');
        // Six or eight hex digits are accepted; any other length or any non-hex character fails.
        if (value.Length is not 6 and not 8 || value.Any(c => !Uri.IsHexDigit(c)))
            throw new McpToolException("color must be #RRGGBB");

        // Example: " #ff8800 " becomes "#FF8800".
        return "#" + value.ToUpperInvariant();
    }

    /// <summary>
    /// Each null spec component keeps the current value. Example: current (1, 2, 3) with spec x 5
    /// gives (5, 2, 3).
    /// </summary>
    private static Vector3d Merge(Vector3d current, XyzSpec spec) => new(
        spec.X ?? current.X,
        spec.Y ?? current.Y,
        spec.Z ?? current.Z);

    /// <summary>Every node in the tree, folders and fixtures alike.</summary>
    private static IEnumerable<Node> AllNodes(IScene scene) =>
        scene.TreeViewManager.Root.Nodes.ToList().SelectMany(n => n.Enumerate());

    /// <summary>
    /// Maps session ids to nodes of this scene, in the order given. An id fails if the registry
    /// does not know it or if its object has no node in the scene tree.
    /// </summary>
    private List<Node> ResolveNodes(IScene scene, string[]? sceneIds)
    {
        // An empty list is an error here, so callers that allow no ids must check for that before
        // calling.
        if (sceneIds is null || sceneIds.Length == 0) throw new McpToolException("scene_ids is required");
        if (sceneIds.Length > MaxIds) throw new McpToolException($"at most {MaxIds} scene_ids per call");

        var result = new List<Node>();
        var missing = new List<string>();

        foreach (var id in sceneIds)
        {
            // An id that the registry resolves can still be missing from this scene, for example
            // after its object was deleted; it is then reported as missing.
            if (_ids.TryResolve(id, out object? obj)
                && scene.TreeViewManager.Find(obj!) is { } node)
            {
                result.Add(node);
                continue;
            }

            missing.Add(id);
        }

        // Every missing id is collected first, so one error names them all instead of only the
        // first.
        if (missing.Count > 0)
            throw new KeyNotFoundException(
                "scene objects not found: " + string.Join(", ", missing)
                + ". Ids come from scene_list_objects and live only for this session.");

        return result;
    }

    // ---------------------------------------------------------------- patch link

    /// <summary>Reference-equality set of every patch element AND every
    /// fixture inside a spline — converted scene objects link to the
    /// sub-elements, not just to their spline root.</summary>
    private static HashSet<object> PatchElementSet(ILSProject project)
    {
        // Reference equality keeps membership tied to the exact element objects in the current
        // patch.
        var set = new HashSet<object>(ReferenceEqualityComparer.Instance);
        foreach (var element in PatchLookup.RootElements(project))
        {
            set.Add(element);
            if (element is FixturePatchSpline spline)
                foreach (var fixture in spline.FixturePatches) set.Add(fixture);
        }

        return set;
    }

    /// <summary>
    /// A null reference, or a reference to an element no longer in the patch, counts as not linked.
    /// </summary>
    private static bool IsLinked(object? patchElement, HashSet<object> patchSet) =>
        patchElement is not null && patchSet.Contains(patchElement);

    /// <summary>Patch elements (roots) with no scene object — the set a bare
    /// transfer_from_mapping converts.</summary>
    private static List<Node> PatchNodesMissingInScene(ILSProject project)
    {
        // Only root patch nodes are checked; elements nested deeper are never returned.
        var result = new List<Node>();
        // ToList takes a copy of the root children before the loop reads them.
        foreach (var node in project.Patch.TreeViewManager.Root.Nodes.ToList())
        {
            if (node.Tag is not BasePatchElement element) continue;
            // A root element counts as missing when FindSceneItem yields nothing for it.
            if (!project.Scene.FindSceneItem(element).Any()) result.Add(node);
        }

        return result;
    }

    // ------------------------------------------------------------------- shape

    private static string KindOf(Node node) => node.Tag switch
    {
        Group => "folder",
        SceneItem item => SceneKinds.Of(item.SceneObjectType),
        _ => "other"
    };

    /// <summary>
    /// Builds one object's result: folders get a short shape with their child count, and scene
    /// items get transform, bounds, patch link and spline data.
    /// </summary>
    private object Describe(Node node, HashSet<object> patchSet)
    {
        var tag = node.Tag!;
        var parent = node.Parent;
        // parent is filled only when the parent node is a folder; objects at the top of the tree
        // get null.
        var parentJson = parent?.Tag is Group g ? (object)new { scene_id = _ids.IdOf(g), name = g.Header } : null;

        // Folders report every child node, while items leave control points out of their child
        // count.
        if (tag is Group group)
            return new
            {
                scene_id = _ids.IdOf(group),
                name = group.Header,
                kind = "folder",
                visible = group.Visible,
                locked = group.Locked,
                color = group.Color,
                children = node.Nodes.Count,
                parent = parentJson
            };

        // The cast assumes every non-folder tag is a SceneItem, which ListObjects' filter and the
        // callers' node choices provide.
        var item = (SceneItem)tag;
        var transform = item.Transform;
        // For a fixture light this is its FixturePatch, and for a spline its PatchPointObject;
        // other kinds get null.
        var position = tag is SceneFixtureLight or SceneSplineItem
            ? ((SceneItem?)tag as SceneFixtureLight)?.FixturePatch
              ?? ((SceneItem?)tag as SceneSplineItem)?.PatchPointObject as IBaseFixturePatchElement
            : null;

        // Bounds are the mesh's own AABB transformed.
        var hasBounds = TryWorldBox(item, out var min, out var max);

        // element_guid needs a BaseFixturePatchElement that is also in the current patch;
        // otherwise it stays null.
        var patch = position as BaseFixturePatchElement;

        return new
        {
            scene_id = _ids.IdOf(item),
            name = item.Header,
            kind = KindOf(node),
            position_m = Xyz(SceneUnits.ToMeters(transform.Position)),
            world_position_m = Xyz(SceneUnits.ToMeters(transform.WorldPosition)),
            bounds_m = hasBounds ? BoundsOf(min, max) : null,
            rotation_deg = Xyz(transform.Rotation),
            scale_percent = Xyz(transform.ScalePercent),
            element_guid = patch is not null && IsLinked(patch, patchSet) ? PatchLookup.Id(patch) : null,
            linked_to_patch = IsLinked(position, patchSet),
            placeholder = tag is SceneFixtureLight { IsPlaceholder: true },
            spline_point_count = (tag as SceneSplineItem)?.Spline is SplinePoints points ? (int?)points.SplinePointsList.Count : null,
            spline_length_m = (tag as SceneSplineItem)?.Spline is SplinePoints lenPoints
                ? (double?)Math.Round(SceneUnits.ToMeters(lenPoints.GetTotalLength()), 3) : null,
            spline_pixel_count = (tag as SceneSplineCustom)?.PreferredPixelCount,
            visible = item.Visible,
            locked = item.Locked,
            children = node.Nodes.Count(n => n.Tag is not ControlPoint),
            parent = parentJson
        };
    }

    /// <summary>Local-space AABB transformed into world space.</summary>
    private static bool TryWorldBox(SceneItem item, out Vector3d min, out Vector3d max)
    {
        // The out values must be assigned on every path, so they start at zero before any early
        // return.
        min = max = Vector3d.Zero;

        // Splines with points use their own per-axis extent.
        if (item is SceneSplineItem { Spline: SplinePoints splineData } && splineData.SplinePointsList.Count > 0)
        {
            // Splines with at least one point use the extent of their points instead of a mesh
            // bounding box.
            var points = splineData.GetMin();
            var pointsMax = splineData.GetMax();
            return SceneGeometryRules.TryWorldBox(points, pointsMax, item.Transform.WorldModelMatrix,
                out min, out max);
        }

        // An item without a bounding box has no bounds, and the caller then reports bounds_m as
        // null.
        var box = item.BoundingBox;
        if (box is null) return false;

        return SceneGeometryRules.TryWorldBox(box.Vec0, box.Vec1, item.Transform.WorldModelMatrix,
            out min, out max);
    }

    /// <summary>
    /// size is the max minus the min, converted to meters, so a box from (0,0,0) to (2,1,3) in
    /// meters gives a size of (2,1,3).
    /// </summary>
    private static object BoundsOf(Vector3d min, Vector3d max) => new
    {
        min = Xyz(SceneUnits.ToMeters(min)),
        max = Xyz(SceneUnits.ToMeters(max)),
        size = Xyz(SceneUnits.ToMeters(max - min))
    };

    /// <summary>
    /// Rounds each component to four decimals for the result.
    /// </summary>
    private static object Xyz(Vector3d v) => new { x = Math.Round(v.X, 4), y = Math.Round(v.Y, 4), z = Math.Round(v.Z, 4) };

    /// <summary>
    /// Reports the camera for results. Only a perspective camera gets eye, target and field of
    /// view, with the field of view converted from radians to degrees and rounded to two decimals.
    /// </summary>
    private object DescribeCamera()
    {
        var camera = _cameraSvc.CurrentSceneCamera;
        // No camera at all is reported as type "none" rather than as an error.
        if (camera is null) return new { type = "none" };

        if (camera is PerspectiveOpenglCamera persp)
            return new
            {
                type = "perspective",
                eye_m = Xyz(SceneUnits.ToMeters(persp.Transform.WorldPosition)),
                target_m = Xyz(SceneUnits.ToMeters(persp.TargetControlPoint.Transform.WorldPosition)),
                fovy_deg = Math.Round(MathHelper.RadiansToDegrees(persp.FovY), 2)
            };

        // Every camera that is not perspective is described as orthographic, with a hint about how
        // to switch.
        return new { type = "orthographic", note = "switch the 3D view to perspective (NumPad 5) to move the camera" };
    }

    // ------------------------------------------------------------ environment

    public object GetEnvironment() => _dispatcher.Invoke(() => DescribeEnvironment(Environment()));

    /// <summary>
    /// Validates the whole spec first, then writes only the fields it provides to the scene
    /// environment and reports the values from before and after. The changes are not undo steps.
    /// </summary>
    public object SetEnvironment(SceneEnvironmentSpec spec) => _dispatcher.Invoke(() =>
    {
        // All validation errors are joined into one message, and nothing is written when there is
        // any.
        var errors = SceneEnvironmentRules.Validate(spec);
        if (errors.Count > 0) throw new McpToolException(string.Join(" ", errors));

        var env = Environment();
        // Taken before any write so the caller can set these values again to go back.
        var before = DescribeEnvironment(env);

        // Untouched fields keep their values.
        if (spec.BackgroundColor is not null)
            env.SceneBackgroundOverride = SceneEnvironmentRules.IsThemeBackground(spec.BackgroundColor)
                ? null : ToColor(spec.BackgroundColor);
        if (spec.ObjectsIntensity is not null) env.SceneObjectsIntensity = spec.ObjectsIntensity.Value;
        if (spec.ObjectsColor is not null) env.SceneObjectsTint = ToColor(spec.ObjectsColor);
        if (spec.FixtureBaseColor is not null) env.FixtureBaseColor = ToColor(spec.FixtureBaseColor);
        if (spec.ShowBeams is not null) env.ShowBeams = spec.ShowBeams.Value;
        if (spec.FixtureLighting is not null) env.FixtureLightingEnabled = spec.FixtureLighting.Value;
        if (spec.FixtureLightingIntensity is not null) env.FixtureLightingIntensity = (decimal)spec.FixtureLightingIntensity.Value;
        if (spec.BaseLight is not null) env.FixtureLightingLegacyMix = (decimal)spec.BaseLight.Value;
        if (spec.FixtureLightingSoftness is not null) env.FixtureLightingSoftness = (decimal)spec.FixtureLightingSoftness.Value;
        if (spec.Bloom is not null) env.BloomEnable = spec.Bloom.Value;
        if (spec.BloomIntensity is not null) env.BloomIntensity = (decimal)spec.BloomIntensity.Value;
        if (spec.BloomSizePercent is not null) env.BloomSize = (decimal)spec.BloomSizePercent.Value;
        if (spec.BloomThreshold is not null) env.BloomThreshold = (decimal)spec.BloomThreshold.Value;

        // The change is flagged for saving in preferences and the project is marked changed, even
        // though no undo step is recorded.
        Preferences.ToSave = true;

        GlobalCommands.CommandsManager.MarkChanged();
        // Refreshes the environment panel if a main window view model exists.
        MainWindowViewModel.Instance?.RefreshEnvironmentPanel();

        return (object)new
        {
            environment = DescribeEnvironment(env),
            before,
            note = "Applied to the 3D view at once. Environment settings are not undo steps (the Environment tab does not record them either): "
                + "to go back, set the values from 'before'. Look at the result with verify_screenshot('scene')."
        };
    });

    /// <summary>
    /// Fails when the project has no scene or the scene has no environment settings.
    /// </summary>
    private IEnvironmentSettings Environment()
    {
        var settings = PatchLookup.Project(_projectSvc).Scene?.EnvironmentSettings;
        return settings is not null ? settings
            : throw new McpToolException("The project has no 3D scene environment.");
    }

    /// <summary>
    /// The background is reported from the effective color, so it has a value even when no override
    /// is set.
    /// </summary>
    private static object DescribeEnvironment(IEnvironmentSettings env) => new
    {
        background_color = SceneEnvironmentRules.ToHex(
            env.EffectiveSceneBackground.R, env.EffectiveSceneBackground.G, env.EffectiveSceneBackground.B),
        background_automatic = env.SceneBackgroundOverride is null,
        background_image = env.BackgroundEnable,
        objects_intensity = Math.Round((double)env.SceneObjectsIntensity, 3),
        objects_color = SceneEnvironmentRules.ToHex(env.SceneObjectsTint.R, env.SceneObjectsTint.G, env.SceneObjectsTint.B),
        fixture_base_color = SceneEnvironmentRules.ToHex(env.FixtureBaseColor.R, env.FixtureBaseColor.G, env.FixtureBaseColor.B),
        show_beams = env.ShowBeams,
        fixture_lighting = env.FixtureLightingEnabled,
        fixture_lighting_intensity = (double)env.FixtureLightingIntensity,
        fixture_lighting_base_imprint = (double)env.FixtureLightingLegacyMix,
        fixture_lighting_softness = (double)env.FixtureLightingSoftness,
        bloom = env.BloomEnable,
        bloom_intensity = (double)env.BloomIntensity,
        bloom_size_percent = (double)env.BloomSize,
        bloom_threshold = (double)env.BloomThreshold
    };

    /// <summary>
    /// The TryParseColor result is not checked here; SetEnvironment validates the spec before
    /// calling this. Alpha is always set to 255.
    /// </summary>
    private static System.Drawing.Color ToColor(string hex)
    {
        SceneEnvironmentRules.TryParseColor(hex, out var c);
        return System.Drawing.Color.FromArgb(255, c.R, c.G, c.B);
    }

    // ------------------------------------------------------------ model import

    public async System.Threading.Tasks.Task<object> ImportModelAsync(
        string path, string? mode, string? content, ModelExtrasSpec? extras)
    {
        // Checked before the UI hop: the background load otherwise starts,
        // fails and only then reports the missing file.
        if (string.IsNullOrWhiteSpace(path)) throw new McpToolException("path is required");
        // Both path checks run on the calling thread, before any progress scope or dispatcher
        // call.
        if (!System.IO.File.Exists(path)) throw new System.IO.FileNotFoundException("model file not found", path);

        // Any mode other than the single or split names, including an unknown word, fails before
        // the file is read.
        var split = (mode ?? "single").Trim().ToLowerInvariant() switch
        {
            "single" or "one" => false,
            "split" or "parts" => true,
            _ => throw new McpToolException("mode must be 'single' or 'split'")
        };

        // "model" = geometry only, "lights" = just the embedded splines and
        // lights, "all" = both.
        var wanted = ModelExtrasRules.ParseContent(content);
        // Extras are read for every content choice except "model".
        var readExtras = wanted != "model";

        // The loader reports into the same progress operation.
        var scope = _dispatcher.Invoke(() => ImportedModelProgressScope.BeginImport(path));

        // Declared outside the try so the apply step can read it after a successful load.
        ImportedModelLoader.LoadResult loadResult;
        try
        {
            // The load runs on a pool thread. With ConfigureAwait(false) the code after it does
            // not come back to the UI thread, which is why the later UI work goes through
            // _dispatcher.Invoke.
            loadResult = await System.Threading.Tasks.Task.Run(
                () => ImportedModelLoader.Load(path, readExtras, scope.Progress)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The progress scope is failed on the dispatcher, and the original exception is
            // rethrown.
            _dispatcher.Invoke(() => scope.Fail("Import failed", ex.Message));
            throw;
        }

        // Applying the load result runs on the dispatcher. The batch opens only after every check
        // has passed, and finally cancels it when the apply does not commit.
        return _dispatcher.Invoke(() =>
        {
            var batch = GlobalCommands.CommandsManager;
            var opened = false;
            var committed = false;
            try
        {
            var project = PatchLookup.Project(_projectSvc);
            var scene = project.Scene;

            // Without extras reading, the group list is empty, so hasExtras is false and no extras
            // are imported.
            var groups = readExtras
                ? TorveRiaWPFControls.Commands.ImportedModelExtrasHeadless.Groups(loadResult)
                : new System.Collections.Generic.List<TorveRiaWPFControls.Commands.ModelExtrasGroupInfo>();

            var hasModel = loadResult?.HasGeometry == true;
            var hasExtras = groups.Count > 0;
            // status is an empty string, or the extras error text in parentheses, added to the
            // lights-only error below.
            var status = string.IsNullOrEmpty(loadResult?.Extras?.Error)
                ? "" : " (" + loadResult!.Extras!.Error + ")";

            // Fail before applying starts.
            if (wanted == "lights" && !hasExtras)
                throw new McpToolException(
                    "The file has no splines or lights" + status
                    + ". They are read from FBX and USD files; OBJ, glTF and Alembic carry none.");

            // False for content "lights" or for a file without geometry. With "all" and no
            // geometry, extras can still be imported on their own.
            var wantModel = wanted != "lights" && hasModel;

            // Neither geometry to use nor extras: the load error is appended when there is one.
            if (!wantModel && !hasExtras)
            {
                throw new McpToolException(
                    "The file has no geometry" + (string.IsNullOrEmpty(loadResult?.Error) ? "." : ": " + loadResult!.Error));
            }

            // Checked before the batch opens.
            ModelExtrasRules.Validate(extras, groups.Select(g => (g.Name, g.Lights)).ToList());

            // Options are built from the validated spec before anything is applied.
            var options = ToOptions(extras);

            // The progress scope moves into its applying phase first; the batch is then opened,
            // and opened records that it must be closed.
            scope.BeginApplying();
            batch.BeginBatch("mcp: import model");
            opened = true;

            SceneImportedModel? model = null;

            // Split import adds each submesh itself and returns a model; a null result ends the
            // call, and the open batch is then cancelled.
            if (wantModel && split)
            {
                model = TorveRiaWPFControls.Commands.ImportedModelSplitImporter.Import(scene, _events, path, loadResult!)
                    ?? throw new McpToolException("Split import failed (see log.txt).");

                // File extras counts are set on the split model only when the loader scanned
                // extras.
                if (loadResult!.Extras!.Scanned)
                    model.SetFileExtrasCounts(loadResult.Extras.Splines.Count, loadResult.Extras.Lights.Count);
            }
            else if (wantModel)
            {
                // Single import applies the load result to a fresh model and adds it through a
                // scene command inside the batch.
                model = new SceneImportedModel();
                if (!model.ApplyLoadResult(loadResult!, path, true, true))
                    throw new McpToolException("Model load failed: " + model.LoadError);

                // The name is made unique before the add command runs.
                model.Header = SceneNodeNaming.UniqueInTree(scene.TreeViewManager.Root, model.Header);
                batch.Execute(_sceneCommands.CreateSceneItem(model), null);
            }

            TorveRiaWPFControls.Commands.ModelExtrasImportResult? extrasResult = null;
            if (hasExtras)
            {
                // The extras root is named after the model, or after the file name without its
                // extension when there is no model, so "stage.fbx" gives "stage".
                var importRoot = model?.Header ?? System.IO.Path.GetFileNameWithoutExtension(path);
                extrasResult = TorveRiaWPFControls.Commands.ImportedModelExtrasHeadless.Import(
                    scene, _events, model, importRoot, loadResult!, options);
            }

            // With no model and no extras root, every group was switched off. The open batch is
            // cancelled in finally.
            if (model is null && extrasResult?.Root is null)
                throw new McpToolException("Nothing was imported: every group of the file is switched off in extras.groups.");

            // committed is set before EndBatch, and opened is cleared after it, so finally does
            // not close the batch a second time.
            committed = true;
            batch.EndBatch(); // one undo step for the whole gesture
            opened = false;
            scope.Succeed(model is not null ? "Model imported" : "Splines and lights imported");

            // Only the model node is selected; the extras root is looked up for the result but not
            // selected.
            var modelNode = model is not null ? scene.TreeViewManager.Find(model) : null;
            if (modelNode is not null) _selection.Select(modelNode, this);

            var patchSet = PatchElementSet(project);

            var extrasRootTag = extrasResult?.Root?.Tag;
            var extrasNode = extrasRootTag is not null ? scene.TreeViewManager.Find(extrasRootTag) : null;

            // extras stays null when no extras root was created.
            var extrasJson = extrasResult?.Root is null ? (object?)null : new
            {
                splines = extrasResult.Splines,
                lights = extrasResult.Lights,
                root = extrasNode is not null ? Describe(extrasNode, patchSet) : null,
                groups = extrasResult.Groups.Select(DescribeGroup).ToList(),
                chain = options.Chain,
                center_pivots = options.CenterPivots
            };

            return (object)new
            {
                // Always true here, because every failure above throws instead of returning.
                committed = true,
                mode = split ? "split" : "single",
                imported = model is null ? "lights" : extrasResult?.Root is null ? "model" : "all",
                submeshes = model is not null ? loadResult!.Submeshes.Count : 0,
                materials = model is not null ? loadResult!.Materials.Count : 0,
                model = modelNode is not null ? Describe(modelNode, patchSet) : null,
                extras = extrasJson,
                available_groups = readExtras
                    ? groups.Select(DescribeGroup).ToList()
                    : (System.Collections.Generic.List<object>?)null,
                note = ImportNote(split, model is not null, extrasResult?.Root is not null, readExtras)
            };
        }
        catch (Exception ex)
        {
            // Also reached when a step after the commit throws; the scope is then marked failed,
            // and the exception is rethrown.
            scope.Fail("Import failed", ex.Message);
            throw;
        }
        finally
        {
            // Closes a batch that is still open: a committed one is ended, any other is cancelled.
            if (opened)
            {
                if (committed) batch.EndBatch();
                else batch.CancelBatch();
            }
        }
        });
    }

    /// <summary>Without a spec the options keep their defaults.</summary>
    private static TorveRiaWPFControls.Commands.ModelExtrasOptions ToOptions(ModelExtrasSpec? spec)
    {
        // A null spec returns the options with their own defaults.
        var options = new TorveRiaWPFControls.Commands.ModelExtrasOptions();
        if (spec is null) return options;

        // Once a spec is given, a missing chain means false and a missing center_pivots means
        // true.
        options.Chain = spec.Chain ?? false;
        options.CenterPivots = spec.CenterPivots ?? true;
        options.PixelsPerSpline = spec.PixelsPerSpline;
        options.PixelsPerMeter = spec.PixelsPerMeter;

        // A null group list adds no choices. Each choice has its name trimmed and imports by
        // default unless import is false.
        foreach (var g in spec.Groups ?? [])
        {
            options.Groups.Add(new TorveRiaWPFControls.Commands.ModelExtrasGroupChoice
            {
                Name = g.Name.Trim(),
                Lights = ModelExtrasRules.ParseKind(g.Kind),
                Import = g.Import ?? true,
                PixelsPerSpline = g.PixelsPerSpline,
                PixelsPerMeter = g.PixelsPerMeter,
                Beam = FixtureSpecRules.ParseBeamType(g.Beam)
            });
        }

        return options;
    }

    /// <summary>The same group vocabulary the interactive dialog exposes.</summary>
    private static object DescribeGroup(TorveRiaWPFControls.Commands.ModelExtrasGroupInfo g) => new
    {
        name = g.Name,
        kind = ModelExtrasRules.KindName(g.Lights),
        count = g.Count,
        length_m = g.Lights ? (double?)null
            : Math.Round(NorraNia.SceneUnits.ToMeters(g.LengthUnits), 3),
        pixels = g.Pixels,
        beam = FixtureSpecRules.BeamTypeName(g.Beam)
    };

    /// <summary>
    /// Builds the import note as sentences joined by spaces, always starting with the undo
    /// sentence.
    /// </summary>
    private static string ImportNote(bool split, bool model, bool extras, bool readExtras)
    {
        var parts = new List<string> { "One undo step." };
        if (model && split)
            parts.Add("Each submesh is a scene object in a folder named after the file.");

        // The three branches exclude each other: extras imported, a model whose file had none, or
        // a model whose extras were never read.
        if (extras)
            parts.Add("Splines and lights of the file are separate scene objects in their own folder; they have no patch yet — scene_transfer_to_mapping creates fixtures from them (a spline with 'pixels' gets that many, the rest pixels_per_spline).");
        else if (model && readExtras)
            parts.Add("The file carries no splines or lights (FBX and USD can; OBJ, glTF and Alembic cannot).");
        else if (model)
            parts.Add("Splines and lights of the file were not read (content='model').");

        return string.Join(" ", parts);
    }
}
