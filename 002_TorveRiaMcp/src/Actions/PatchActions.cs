/*
 * Places, moves, readdresses and reconfigures patch elements (single fixtures and splines) for the
 * MCP tools. Each public method runs its work through _dispatcher.InvokeMapping and finds the
 * current project through PatchLookup. It turns bad input into McpToolException and applies
 * changes only by executing commands on GlobalCommands.CommandsManager. AddFixturesBatch and
 * LayoutGrid share AddBatchCore, which builds and validates every element before it opens a
 * command batch, so a rejected item leaves the project unchanged. Replies are anonymous objects
 * with snake_case fields, and several include PatchCacheGate.Instance.Pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Commands;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia.ArtNet;
using NorraNia.Commands;
using NorraNia.Fixtures;
using NorraNia.Models;
using NorraNia.Patch;
using NorraNia.Splines;
using NorraNia.Factories;
using TorveRiaWPFControls.Commands;
using TorveRiaWPFControls.ViewModel;
using TorveRiaWPFControls.ViewModel.ArtNet;
using OpenTK.Mathematics;
using Prism.Events;
using Prism.Ioc;

namespace TorveRia.Mcp.Actions;

/// <summary>
/// MCP-spesifikke operasjoner på viewmodellnivå enkeltverktøyene ikke dekker
/// (batch/grid-plassering, flytt av elementer,
/// autopatch). Inndata valideres med manglende referanser som MCP-feil
/// (<see cref="McpToolException"/>), aldri som unntak ut av tjenestelaget.
/// </summary>
public sealed class PatchActions : IPatchActions
{
    /// <summary>
    /// Every public method, LayoutGrid included, hands its core work to this dispatcher's
    /// InvokeMapping.
    /// </summary>
    private readonly IMcpDispatcher _dispatcher;
    private readonly ICurrentLsProjectService _projectSvc;
    /// <summary>
    /// Read only by ResolveFixture, which looks fixtures up by GUID.
    /// </summary>
    private readonly IOfflineLibrary _library;
    /// <summary>
    /// Builds the add-range, drag-to-port and auto-address commands; the other commands are
    /// constructed directly with new.
    /// </summary>
    private readonly ICommandFactory _commandFactory;
    /// <summary>
    /// Passed into the move, spline geometry and address commands that need to publish events.
    /// </summary>
    private readonly IEventAggregator _events;

    /// <summary>
    /// Only stores the dependencies; none is checked for null here, so a missing one fails at its
    /// first use.
    /// </summary>
    public PatchActions(
        IMcpDispatcher dispatcher,
        ICurrentLsProjectService projectSvc,
        IOfflineLibrary library,
        ICommandFactory commandFactory,
        IEventAggregator events)
    {
        _dispatcher = dispatcher;
        _projectSvc = projectSvc;
        _library = library;
        _commandFactory = commandFactory;
        _events = events;
    }

    /// <summary>
    /// Batchpatcher opptil 500 fikstur-/splineobjekter i ett kall og samler dem i
    /// ett angrebart trinn: objektene plasseres i patchroten, dras i oppføringsrekkefølgen til porten
    /// <paramref name="portId"/> (hvis angitt og ikke «unlink») og legges i
    /// <paramref name="groupId"/>-gruppen eller i <paramref name="groupName"/>-gruppen, som
    /// opprettes hvis den ikke finnes. En port i RS485-modus avvises.
    /// </summary>
    public object AddFixturesBatch(PatchItemSpec[] items, string portId, string groupId, string groupName)
        => _dispatcher.InvokeMapping(() => AddBatchCore(items, portId, groupId, groupName));

    /// <summary>
    /// Legger ut fikstur eller splines i et rutenett <paramref name="rows"/> x
    /// <paramref name="cols"/>: første punkt ligger i <paramref name="originXy"/>, hvert
    /// etterfølgende i trinn på <paramref name="stepXy"/>. Elementene patches deretter
    /// som i <see cref="AddFixturesBatch"/>.
    /// </summary>
    public object LayoutGrid(int rows, int cols, double[] originXy, double[] stepXy,
        string kind, string fixtureRef, int? pixelCount, double? splineLength,
        string orientation, string namePattern, string portId, string groupId, string groupName)
    {
        // Checked outside InvokeMapping and before GridLayoutRules.Build; values past index 1 are
        // ignored, so origin [2, 3, 9] uses x=2, y=3.
        if (originXy == null || originXy.Length < 2)
            throw new McpToolException("origin_xy must be [x, y]");
        if (stepXy == null || stepXy.Length < 2)
            throw new McpToolException("step_xy must be [dx, dy]");

        // The built specs go through the same AddBatchCore path as a batch call, so the 500-item
        // cap in AddBatchCore also applies to the grid's total.
        var items = GridLayoutRules.Build(rows, cols, originXy[0], originXy[1], stepXy[0], stepXy[1],
            kind, fixtureRef, pixelCount, splineLength, orientation, namePattern);
        return _dispatcher.InvokeMapping(() => AddBatchCore(items.ToArray(), portId, groupId, groupName));
    }

    private object AddBatchCore(PatchItemSpec[] items, string portId, string groupId, string groupName)
    {
        // The limit is inclusive: 500 items pass, 501 are rejected before the project is touched.
        if (items is null || items.Length == 0)
            throw new McpToolException("items is empty");
        if (items.Length > 500)
            throw new McpToolException("max 500 items per call");

        var project = PatchLookup.Project(_projectSvc);

        // Porten valideres før alt annet: en ukjent id / en RS485-splitter er en MCP-feil,
        // aldri et stille tap til patchroten.
        IPhysicalPort port = null!;
        // A blank portId or "unlink" in any letter case leaves port null, so the elements stay in
        // the patch root and the drag step later is skipped.
        if (!string.IsNullOrWhiteSpace(portId) &&
            !portId.Equals("unlink", StringComparison.OrdinalIgnoreCase))
        {
            port = PatchLookup.RequirePort(project, portId);
            // A port whose IsPatchable is false is reported as being in RS485 mode.
            if (!port.IsPatchable)
                throw new McpToolException($"Port '{portId}' is in RS485 mode and cannot take fixtures.");
        }

        var groupManager = project.GroupFixturesManager;
        GroupFixture group = null!;
        bool createGroup = false;
        // groupId takes precedence over groupName; an id that does not resolve fails through
        // GroupActions.RequireGroup.
        if (!string.IsNullOrWhiteSpace(groupId))
            group = GroupActions.RequireGroup(project, groupId);
        else if (!string.IsNullOrWhiteSpace(groupName))
        {
            // The first GroupFixture whose Header matches groupName in any letter case is reused;
            // with no match, createGroup defers creation to inside the batch so it shares the undo
            // step.
            group = groupManager.Groups.OfType<GroupFixture>()
                .FirstOrDefault(g => string.Equals(g.Header, groupName, StringComparison.OrdinalIgnoreCase));
            createGroup = group is null;
        }

        // PatchNaming is seeded with the headers of the current root elements, and each Allocate
        // call below gets the requested name plus a fallback.
        var naming = new PatchNaming(PatchLookup.RootElements(project).Select(e => e.Header));
        // Resolved fixtures are cached case-insensitively by FixtureRef, so 100 items naming the
        // same fixture trigger one library lookup.
        var fixtureCache = new Dictionary<string, Fixture>(StringComparer.OrdinalIgnoreCase);
        // created and createdKinds are filled in the same order, so result entry i pairs element i
        // with its kind.
        var created = new List<BaseFixturePatchElement>(items.Length);
        var createdKinds = new List<string>(items.Length);

        for (int i = 0; i < items.Length; i++)
        {
            // No batch is open yet, so if item 7 fails, the elements built for items 0 to 6 are
            // simply dropped.
            var spec = items[i] ?? throw new McpToolException($"items[{i}] is null");
            var fixture = fixtureCache.TryGetValue(spec.FixtureRef ?? string.Empty, out var cached)
                ? cached
                : fixtureCache[spec.FixtureRef] = ResolveFixture(spec.FixtureRef);

            // ParseKind returns true when the spec asks for a spline and false for a single
            // fixture.
            bool wantsSpline = GridLayoutRules.ParseKind(spec.Kind);
            if (wantsSpline)
            {
                // A spline needs at least two points and an explicit pixel_count in 1..10000; its
                // default name is "Spline-" followed by the fixture header.
                var points = ParsePoints(spec.Points, $"items[{i}].points");
                if (spec.PixelCount is null)
                    throw new McpToolException($"items[{i}].pixel_count is required for a spline");
                if (spec.PixelCount < 1 || spec.PixelCount > 10000)
                    throw new McpToolException($"items[{i}].pixel_count must be 1..10000");
                created.Add(BuildSpline(points, fixture, spec.PixelCount.Value,
                    naming.Allocate(spec.Name, "Spline-" + fixture.Header)));
                createdKinds.Add("spline");
            }
            else
            {
                // A single fixture needs xy; a third value becomes z in BuildSingle, otherwise z
                // is 0.
                if (spec.Xy == null || spec.Xy.Length < 2)
                    throw new McpToolException($"items[{i}].xy must be [x, y] for a single fixture");
                created.Add(BuildSingle(spec.Xy, fixture, naming.Allocate(spec.Name, fixture.Header ?? "Fixture")));
                createdKinds.Add("single");
            }
        }

        // ETT angrebart trinn for hele operasjonen — omplassering + portdrag + gruppe.
        var mgr = GlobalCommands.CommandsManager;
        // BeginBatch groups every command up to EndBatch into one undo step; the committed flag
        // decides in finally whether that step is kept or cancelled.
        mgr.BeginBatch("mcp: add fixtures");
        bool committed = false;
        int count = 0;
        try
        {
            // The elements are added first; the port drag and group commands that follow work on
            // this same created list.
            mgr.Execute(_commandFactory.CreateAddRangeFixtures(created));

            if (port is not null)
            {
                var fpVm = PatchLookup.PatchVm;
                var portVm = PatchLookup.RequirePortVm(port);
                // Elements for which the patch view model finds no entry are skipped, so dragged
                // can be smaller than added.
                var portVms = created.Select(el => fpVm.Find(el)).Where(vm => vm != null).ToList();
                if (portVms.Count > 0)
                {
                    // Inserting at the port's current fixture count appends: with 12 fixtures
                    // already on the port, the new elements start at index 12.
                    mgr.Execute(_commandFactory.CreateDragDropFixturesToPort(portVms,
                        portVm.Fixtures?.Count ?? 0, portVm));
                    count = portVms.Count;
                }
            }

            if (createGroup)
            {
                // groupName is non-blank whenever createGroup is true; the name is passed through
                // GetUniqueName with the existing group names, so the reply reads the header back
                // from the group.
                var name = HeaderHelper.GetUniqueName(groupManager.Groups.OfType<INamedObject>(), groupName!);
                var cmd = new CreateGroupWithFixturesCommand(created, groupManager, name);
                mgr.Execute(cmd);
                // group is reassigned to the newly created group so the reply can report its id
                // and header.
                group = cmd.CreatedGroup;
            }
            else if (group is not null)
                mgr.Execute(new AddFixturesToGroupCommand(group, created, groupManager));

            committed = true;
        }
        finally
        {
            // Any exception from an Execute call leaves committed false, and CancelBatch then runs
            // before the exception propagates.
            if (committed) mgr.EndBatch();
            else mgr.CancelBatch();
        }

        // Ids and headers are read after the batch, so they reflect what the commands produced.
        var resultItems = new List<object>(created.Count);
        for (int i = 0; i < created.Count; i++)
            resultItems.Add(new { element_id = PatchLookup.Id(created[i]), kind = createdKinds[i], name = created[i].Header });

        // group_id uses the "N" format, 32 hex digits without hyphens; port and group fields are
        // null when no port or group was involved.
        return new
        {
            added = created.Count,
            items = resultItems,
            port = port is null ? null : PatchLookup.PortId(port),
            dragged = count,
            group_id = group?.Id.ToString("N"),
            group_name = group?.Header,
            cache = PatchCacheGate.Instance.Pending
        };
    }

    /// <summary>
    /// Flytter elementene (fikstur eller splines) med dx/dy via
    /// <see cref="NorraNia.Commands.MoveSelectedFixturesCommand"/>.
    /// </summary>
    public object MoveFixtures(string[] elementGuids, double dx, double dy)
        => _dispatcher.InvokeMapping(() =>
        {
            // An empty resolution returns moved 0 before dx/dy are checked.
            var project = PatchLookup.Project(_projectSvc);
            var elements = PatchLookup.ResolveElements(project, elementGuids);
            if (elements.Count == 0)
                return (object)new { moved = 0 };
            // NaN or infinite offsets are rejected before any node is collected.
            if (double.IsNaN(dx) || double.IsNaN(dy) ||
                double.IsInfinity(dx) || double.IsInfinity(dy))
                throw new McpToolException("dx/dy must be finite numbers");

            // The move is planar: the delta passes z as 0, and the mapping view model is resolved
            // from the Prism container on each call.
            var nodes = PatchLookup.NodesOf(project, elements);
            var mappingVm = ContainerLocator.Container.Resolve<IMappingViewModel>();
            var cmd = new MoveSelectedFixturesCommand(
                new MoveParameters(new Vector3d(dx, dy, 0), nodes, false), _events, mappingVm);
            GlobalCommands.CommandsManager.Execute(cmd);
            // moved counts nodes from NodesOf, which need not equal the number of resolved
            // elements.
            return new { moved = nodes.Count, dx, dy, cache = PatchCacheGate.Instance.Pending };
        });

    /// <summary>
    /// Layoutgeometri for ett fiksturelement.
    /// <para>
    /// Spline: geometry.points erstatter kontrollpunktene som ÉN angrebar operasjon.
    /// Med likt antall punkter flyttes de eksisterende kontrollpunktene; et nytt
    /// antall kontrollpunkter bygger splinen på nytt.
    /// </para>
    /// <para>
    /// Enkeltfikstur: geometry.xy er den nye posisjonen; elementet flyttes med
    /// differansen mot den nåværende posisjonen (z beholdes hvis ikke oppgitt).
    /// </para>
    /// </summary>
    public object SetFixtureGeometry(string elementGuid, GeometrySpec geometry)
        => _dispatcher.InvokeMapping(() =>
        {
            // Checked first, so a missing geometry fails before the element lookup.
            if (geometry is null) throw new McpToolException("geometry is required");
            var project = PatchLookup.Project(_projectSvc);
            var element = PatchLookup.RequireElement(project, elementGuid);

            // A spline uses geometry.points and ignores xy; a single fixture uses xy and ignores
            // points.
            if (element is FixturePatchSpline spline)
            {
                var target = ParsePoints(geometry.Points, "geometry.points");
                SplineSettingsRules.ValidateControlPointCount(target.Count);
                // The count is captured before execution, so the reply reports the old number: a
                // 4-point spline given 6 points takes the SplinePointsCommand path and returns
                // control_points 4 and control_points_requested 6.
                int previous = spline.ControlPoints.Count;
                if (target.Count == previous)
                    GlobalCommands.CommandsManager.Execute(new SplineGeometryCommand(spline, target, _events));
                else
                    GlobalCommands.CommandsManager.Execute(new SplinePointsCommand(spline, target, _events));
                return (object)new
                {
                    element_id = elementGuid, kind = "spline",
                    control_points = previous, control_points_requested = target.Count,
                    fixtures = spline.CountFixtures,
                    points = target.Select(p => new[] { p.X, p.Y, p.Z }).ToList()
                };
            }

            // Only reached for elements that are not FixturePatchSpline.
            if (geometry.Xy == null || geometry.Xy.Length < 2)
                throw new McpToolException("geometry.xy must be [x, y] for a single fixture");

            // z falls back to the current z: an element at (1, 2, 3) given xy [4, 6] gets dest (4,
            // 6, 3), so the delta is (3, 4, 0).
            var dest = new Vector3d(geometry.Xy[0], geometry.Xy[1],
                geometry.Xy.Length > 2 ? geometry.Xy[2] : element.Transform.Position.Z);
            var delta = dest - element.Transform.Position;
            var nodes = PatchLookup.NodesOf(project, new[] { element });
            var mappingVm = ContainerLocator.Container.Resolve<IMappingViewModel>();
            GlobalCommands.CommandsManager.Execute(
                new MoveSelectedFixturesCommand(new MoveParameters(delta, nodes, false), _events, mappingVm));
            // The position is read after Execute, so the reply shows where the element ended up.
            return new
            {
                element_id = elementGuid, kind = "single",
                fixture_position = new[] { element.Transform.Position.X, element.Transform.Position.Y, element.Transform.Position.Z }
            };
        });

    /// <summary>
    /// Felles innstillinger over et utvalg splines: pixelantall, snapping, fordeling og
    /// reversering, samlet i ett angrebart trinn. Pixelantallet kan bare settes med
    /// fordelingen «uniform».
    /// Attributter som ikke er nevnt beholdes uendret.
    /// </summary>
    public object UpdateSplines(string[] elementGuids, SplineSettingsSpec spec)
        => _dispatcher.InvokeMapping(() =>
        {
            if (spec is null) throw new McpToolException("spec is required");
            // At least one setting must be present; each one left null later keeps that spline's
            // current value.
            if (spec.PixelCount is null && spec.SnapToPixels is null
                && spec.Distribution is null && spec.Reversed is null)
                throw new McpToolException(
                    "spec is empty: pass pixel_count, snap_to_pixels, distribution and/or reversed");

            // The distribution name and pixel count are validated before the project lookup, so
            // bad values fail without resolving elements.
            var portions = spec.Distribution is null ? null
                : (DistributionType?)SplineSettingsRules.ParseDistribution(spec.Distribution);
            if (spec.PixelCount is int requested)
                SplineSettingsRules.ValidatePixelCount(requested);

            var project = PatchLookup.Project(_projectSvc);
            var elements = PatchLookup.ResolveElements(project, elementGuids);
            if (elements.Count == 0)
                return (object)new { updated = 0 };

            var splines = new List<FixturePatchSpline>(elements.Count);
            foreach (var element in elements)
            {
                // A single non-spline element rejects the whole call before any spline changes.
                if (element is not FixturePatchSpline spline)
                    throw new McpToolException(
                        $"Element '{PatchLookup.Id(element)}' is a single fixture, not a spline.");
                // The check uses the requested distribution, or else the spline's current one: a
                // non-uniform spline given only pixel_count fails, while the same call with
                // distribution "uniform" passes.
                var effective = portions ?? spline.DistributionType;
                if (spec.PixelCount is not null && effective != DistributionType.Uniform)
                    throw new McpToolException(
                        $"Spline '{PatchLookup.Id(element)}' has the 'fixed_pixels' distribution: its pixel count " +
                        "is the number of control points and cannot be set. Pass distribution 'uniform' " +
                        "together with pixel_count.");
                splines.Add(spline);
            }

            var patchVm = PatchLookup.PatchVm;
            var batch = new SplineSettingsCommand();
            foreach (var spline in splines)
            {
                // State.Of captures the current settings, and each field not given in spec is
                // copied from it.
                var current = SplineSettingsCommand.State.Of(spline);
                batch.Add(spline, patchVm.Find(spline), new SplineSettingsCommand.State(
                    portions ?? current.Distribution,
                    spec.PixelCount ?? current.PixelCount,
                    spec.SnapToPixels ?? current.SnapToPixels,
                    spec.Reversed ?? current.Reversed));
            }

            // Only the count the batch reports counts as updated; a batch reporting zero is
            // disposed instead of executed, so no empty undo step is recorded.
            int updated = batch.Count;
            if (updated > 0)
            GlobalCommands.CommandsManager.Execute(batch);
            else
            batch.Dispose();

            // unchanged is the number of checked splines minus batch.Count.
            int unchanged = splines.Count - updated;
            // The report is built after execution, so it shows the new distribution, snapping,
            // reversal and address range of each spline.
            var report = splines.Select(s => new
            {
                element_id = PatchLookup.Id(s),
                fixtures = s.CountFixtures,
                distribution = SplineSettingsRules.DistributionName(s.DistributionType),
                snap_to_pixels = s.SnapToPixels,
                reversed = s.Spline?.Reverse == true,
                start_universe = s.StartUniverse,
                start_address = s.StartAddress,
                end_universe = s.LastAddress.Universe,
                end_address = s.LastAddress.Address
            }).ToList();

            // The hint appears only when a pixel count was requested and at least one spline was
            // updated.
            return new
            {
                updated, unchanged, splines = report,
                hint = spec.PixelCount is not null && updated > 0
                    ? "The pixel count changed the DMX footprint: fixtures after these splines on the same port " +
                      "keep their addresses — run patch_autopatch_port or verify_mapping to check for overlaps."
                    : null
            };
        });

    private static NorraNia.Patch.FixturePatchSpline BuildSpline(
        IReadOnlyList<Vector3d> points, Fixture fixture, int pixelCount, string name)
    {
        // The spline is built from a copy of the points with the given pixel count; its transform
        // is then placed at the first point.
        var spline = new FixturePatchSpline(points.ToArray(), true, pixelCount)
        {
            Header = name
        };
        spline.Transform.Position = points[0];
        // The steps after construction follow one order: assign the fixture, create its fixtures,
        // then sync the control points from the built spline.
        spline.SetFixture(fixture, true);
        spline.InitializeFixtures();
        spline.UpdateControlPoints(spline.Spline);
        return spline;
    }

    /// <summary>Et element med posisjonen som bare enkeltfikstur.</summary>
    internal static FixturePatch BuildSingle(double[] xy, Fixture fixture, string name)
    {
        // The fixture is assigned before the position and header are set; z is xy[2] when given,
        // otherwise 0.
        var element = new FixturePatch();
        element.SetFixture(fixture, true);
        element.Transform.Position = new Vector3d(xy[0], xy[1], xy.Length > 2 ? xy[2] : 0);
        element.Header = name;
        return element;
    }

    internal static List<Vector3d> ParsePoints(double[][] points, string what)
    {
        // At least two points are required; each must have two or three values, and any further
        // values are ignored.
        if (points == null || points.Length < 2)
            throw new McpToolException($"{what} must have at least two [x, y] points");
        var result = new List<Vector3d>(points.Length);
        for (int i = 0; i < points.Length; i++)
        {
            var p = points[i];
            if (p == null || p.Length < 2)
                throw new McpToolException($"{what}[{i}] must be [x, y] or [x, y, z]");
            // A missing z becomes 0, so [[0, 0], [1, 2, 3]] yields (0, 0, 0) and (1, 2, 3).
            result.Add(new Vector3d(p[0], p[1], p.Length > 2 ? p[2] : 0));
        }
        return result;
    }

    private Fixture ResolveFixture(string fixtureRef)
    {
        // Each failure gets its own message: blank ref, non-GUID text, no library entry, or an
        // entry that is not a Fixture.
        if (string.IsNullOrWhiteSpace(fixtureRef))
            throw new McpToolException("fixture_ref is required");
        if (!Guid.TryParse(fixtureRef, out var id))
            throw new McpToolException($"fixture_ref '{fixtureRef}' is not a valid GUID. Use mapping_get_fixture_library.");
        var fixture = _library.Get(id) ?? throw new McpToolException($"Fixture '{fixtureRef}' not found in the library. Use mapping_get_fixture_library.");
        return fixture as Fixture ?? throw new McpToolException($"Fixture '{fixtureRef}' has unexpected type {fixture.GetType().Name}.");
    }

    /// <summary>
    /// Flytter elementene til porten <paramref name="portId"/> i oppføringsrekkefølgen,
    /// fra posisjonen <paramref name="insertIndex"/> (standard: etter elementene som
    /// alt tilhører porten). Samme operasjon som
    /// <see cref="TorveRiaWPFControls.Commands.DragDropFixturesToPortCommand"/>.
    /// <paramref name="portId"/> = <c>unlink</c> frigjør elementene i stedet.
    /// </summary>
    public object MoveFixturesToPort(string[] elementGuids, string portId, int? insertIndex)
        => _dispatcher.InvokeMapping(() =>
        {
            // Unlike the batch call, a port id is mandatory here; "unlink" must be passed
            // explicitly to free elements.
            if (string.IsNullOrWhiteSpace(portId))
                throw new McpToolException("port_id is required");
            var project = PatchLookup.Project(_projectSvc);
            var elements = PatchLookup.ResolveElements(project, elementGuids);
            if (elements.Count == 0)
                return (object)new { moved = 0 };

            var fpVm = PatchLookup.PatchVm;

            // Porten valideres før alt annet: en ukjent id / en RS485-splitter er en MCP-feil.
            IPortViewModel port = null;
            int existingCount;
            // For unlink, port stays null and the existing count comes from the patch view model's
            // unlinked list.
            if (portId.Equals("unlink", StringComparison.OrdinalIgnoreCase))
                existingCount = fpVm.UnlinkFixtures?.Count ?? 0;
            else
            {
                var dataPort = PatchLookup.RequirePort(project, portId);
                if (!dataPort.IsPatchable)
                    throw new McpToolException($"Port '{portId}' is in RS485 mode and cannot take fixtures.");
                port = PatchLookup.RequirePortVm(dataPort);
                existingCount = port.Fixtures?.Count ?? 0;
            }

            // Elements without a view model are dropped, and if none remain nothing is executed.
            var portVms = elements.Select(el => fpVm.Find(el)).Where(vm => vm != null).ToList();
            if (portVms.Count == 0)
                return new { moved = 0 };

            // Ikke angitt: bak elementene som alt hører til porten.
            int index = Math.Clamp(insertIndex ?? existingCount, 0, existingCount);
            // A null port is passed through for unlink, and the reply then reports "unlink"
            // instead of a port id.
            var cmd = _commandFactory.CreateDragDropFixturesToPort(portVms, index, port);
            GlobalCommands.CommandsManager.Execute(cmd);
            return new { moved = portVms.Count, port = port is null ? "unlink" : PatchLookup.PortId(port.Port), insert_index = index };
        });

    /// <summary>
    /// Endrer startunivers og/eller startadresse for elementene i ett angrebart trinn.
    /// <paramref name="universe"/> er <c>0–32767</c>, <paramref name="address"/> <c>1–512</c>.
    /// </summary>
    public object SetAddress(string[] elementGuids, int? universe, int? address)
        => _dispatcher.InvokeMapping(() =>
        {
            if (universe is null && address is null)
                throw new McpToolException("universe and/or address is required");
            // A null universe or address does not match these patterns, so only the values
            // actually given are range-checked.
            if (universe is < 0 or >= 32768)
                throw new McpToolException("universe must be 0..32767");
            if (address is < 1 or > 512)
                throw new McpToolException("address must be 1..512");

            var project = PatchLookup.Project(_projectSvc);
            var elements = PatchLookup.ResolveElements(project, elementGuids);
            if (elements.Count == 0)
                return (object)new { updated = 0 };

            var patchVm = PatchLookup.PatchVm;
            // One FixtureAddressCommand collects every element, so the whole change is executed as
            // a single command.
            var cmd = new FixtureAddressCommand(_events);
            foreach (var element in elements)
                cmd.Add(element, patchVm.Find(element), address, universe);
            GlobalCommands.CommandsManager.Execute(cmd);

            // Start and end addresses are read after execution, so the reply shows the resulting
            // footprint of each element.
            return new
            {
                updated = elements.Count,
                elements = elements.Select(el => new
                {
                    element_id = PatchLookup.Id(el),
                    start_universe = el.StartUniverse,
                    start_address = el.StartAddress,
                    end_universe = el.LastAddress.Universe,
                    end_address = el.LastAddress.Address
                }).ToList()
            };
        });

    /// <summary>
    /// Autopatcher en Art-Net-port via
    /// <see cref="TorveRiaWPFControls.Commands.CalculateAutoAddressCommand"/>.
    /// Andre porttyper avvises.
    /// </summary>
    public object AutopatchPort(string portId)
        => _dispatcher.InvokeMapping(() =>
        {
            // No IsPatchable check is made here; only the port's view model type decides whether
            // autopatch is allowed.
            var project = PatchLookup.Project(_projectSvc);
            var port = PatchLookup.RequirePort(project, portId);
            // Any view model other than ArtNetPhysicalPortViewModel is rejected.
            if (PatchLookup.RequirePortVm(port) is not ArtNetPhysicalPortViewModel artNetVm)
                throw new McpToolException("Autopatch is available for Art-Net ports only.");

            var cmd = _commandFactory.CreateCalculateAutoAddress(artNetVm);
            GlobalCommands.CommandsManager.Execute(cmd);

            // The universe and address values are read after the command runs, so they describe
            // the port after autopatching.
            return new
            {
                port = PatchLookup.PortId(port),
                elements = artNetVm.Fixtures?.Count ?? 0,
                start_universe = port.StartUniverse1,
                end_universe = port.LastUniverse1,
                last_address = port.LastAddress.Address
            };
        });
}
