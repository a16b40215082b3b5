/*
 * Runs the drawing imports behind the assistant's tools: listing a DXF's layers, turning a DXF
 * into mapping fixtures and splines, adding a DXF as a scene underlay, and bringing a DIALux
 * DXF/DWG/IFC into the scene. Each import hops between the UI thread (through the dispatcher) for
 * project checks, command execution and progress, and the thread pool for file parsing and
 * fitting. The three imports share one Interlocked flag taken by Enter and released by Leave in a
 * finally, so only one runs at a time; listing layers takes no flag and may run beside an import.
 * Any exception leaving a tool is turned into an McpToolException by AsToolError.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Prism.Events;
using Prism.Ioc;
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia;
using NorraNia.Fixtures;
using NorraNia.Patch;
using NorraNia.UniverseLight.Patch;
using NorraNia.Factories;
using TorveRiaWPFControls.Commands;
using TorveRiaWPFControls.Controls.Progress;
using TorveRiaWPFControls.ControlsOpengl.Tools;

namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// Drawing-to-show actions: DXF layers, a DXF into the mapping (with a progress session), a DXF as a
    /// locked scene underlay, and a DIALux DXF/DWG/IFC into the scene.
    /// </summary>
    public sealed class DrawingImportActions : IDrawingImportActions
    {
        // Stages of the DXF mapping import's progress session.
        private const int StageRead = 0, StageShapes = 1, StageBuild = 2, StageAdd = 3;

        private readonly IMcpDispatcher _dispatcher;
        private readonly ICurrentLsProjectService _projectSvc;
        private readonly IOfflineLibrary _library;
        private readonly ICommandFactory _commandFactory;
        private readonly IEventAggregator _events;
        /// <summary>
        /// 0 means idle and 1 means an import holds the slot; Enter sets it atomically and Leave
        /// resets it.
        /// </summary>
        private int _running; // guarded by Interlocked (one drawing import at a time)

        public DrawingImportActions(IMcpDispatcher dispatcher, ICurrentLsProjectService projectSvc,
            IOfflineLibrary library, ICommandFactory commandFactory, IEventAggregator events)
        {
            _dispatcher = dispatcher;
            _projectSvc = projectSvc;
            _library = library;
            _commandFactory = commandFactory;
            _events = events;
        }

        /// <summary>
        /// Picks one of two readers from the target and reports per-layer counts, without changing
        /// the project.
        /// </summary>
        public async Task<object> ListDxfLayersAsync(string path, string target)
        {
            var file = DrawingImportRules.RequireFile(path, ".dxf");
            var underlay = DrawingImportRules.IsUnderlayTarget(target);
            // Parsing runs on the thread pool, and the closure returns the layer list from
            // whichever reader the target chose. An McpToolException thrown inside it reaches the
            // caller unchanged through InBackground.
            var layers = await InBackground(() =>
            {
                if (underlay)
                {
                    // A null parse result is turned into the binary-DXF error rather than an empty
                    // list.
                    var parsed = DxfUnderlayReader.TryParse(file)
                        ?? throw new McpToolException("A binary DXF cannot be read as an underlay. Save the drawing as ASCII DXF.");
                    return parsed.CountLayers();
                }

                // A no-op progress callback and false for the full-reader switch; the out value,
                // which ImportDxfToMappingAsync reads as the reader used, is discarded here.
                var raw = DxfImportManager.ReadRaw(file, _ => { }, false, out _);
                return DxfLayerSummary.Of(raw);
            }).ConfigureAwait(false);

            return new
            {
                path = file,
                target = underlay ? "underlay" : "mapping",
                layerCount = layers.Count,
                layers = layers.Select(l =>
                {
                    // colorHex stays null for a layer without a color; otherwise its 0..1 channels
                    // become #RRGGBB through ToHex.
                    return new
                    {
                        name = DrawingImportRules.LayerName(l.Name),
                        lines = l.Lines,
                        texts = l.Texts,
                        points = l.Points,
                        hidden = l.Hidden,
                        colorHex = l.Color is { } c ? ToHex(c.X, c.Y, c.Z) : (string)null
                    };
                }).ToList(),
                // The layer list is per reader: the underlay reader and the mapping reader count
                // layers separately.
                note = underlay
                    ? "Counts are what scene_import_dxf_underlay would draw. Pass layer names to import only some of them."
                    : "Counts are what mapping_import_dxf would read: lines become fixture splines, " +
                      "points and circles — single fixtures."
            };
        }

        /// <summary>
        /// Reads, fits and builds on alternating threads and finishes with a single command that
        /// adds every element. A progress session, advanced stage by stage, stays open until
        /// success or failure.
        /// </summary>
        public async Task<object> ImportDxfToMappingAsync(
            string path, string[] layers, string reader,
            string pointFixtureRef, string splineFixtureRef)
        {
            var file = DrawingImportRules.RequireFile(path, ".dxf");
            var forceFull = DrawingImportRules.IsFullReader(reader);

            // Enter runs after the file check but before the try. A busy-slot error therefore
            // never reaches the finally, whose Leave would clear the flag another import still
            // holds.
            Enter();

            // One background-progress session: reading → fitting → building → adding. Started on the
            // UI thread and reported back on it. Closed on success (Succeed), failed on error (FailSession).
            BackgroundProgressSession session = null;
            try
            {
                // One UI-thread hop resolves both fixtures, opens the progress session, marks the
                // first stage and captures the grid size. A blank ref falls back to the current
                // tool fixture: false for points, true for splines.
                var data = _dispatcher.Invoke(() =>
                {
                    PatchLookup.Project(_projectSvc);
                    var point = ResolveFixture(pointFixtureRef, "point_fixture_ref") ?? AddFixtureChoice.CurrentFixture(false);
                    var spline = ResolveFixture(splineFixtureRef, "spline_fixture_ref") ?? AddFixtureChoice.CurrentFixture(true);

                    var s = BackgroundProgressHub.Start("DXF import", Path.GetFileName(file), file,
                        new BackgroundProgressStage(StageRead, "Reading the file"),
                        new BackgroundProgressStage(StageShapes, "Building shapes"),
                        new BackgroundProgressStage(StageBuild, "Creating fixtures"),
                        new BackgroundProgressStage(StageAdd, "Adding to the patch"));
                    s.Report(StageRead);
                    return (LSEngine.Instance.Grid.Size, point, spline, s);
                });
                // Kept outside the try body so the catch can mark this session failed.
                session = data.s;

                // Both locals are written by the background lambda and read only after its await,
                // when the writes are complete.
                var usedFull = false;
                var layerCount = 0;
                var shapes = await InBackground(() =>
                {
                    var raw = DxfImportManager.ReadRaw(file, _ => { }, forceFull, out usedFull);
                    var all = DxfLayerSummary.Of(raw); // the layers the drawing really has
                    layerCount = all.Count;
                    // A null result means no filtering, so every layer is kept.
                    var keep = DrawingImportRules.MatchLayers(all.Select(l => l.Name), layers);
                    if (keep != null)
                    {
                        raw = DxfLayerSummary.Filter(raw, keep.Contains);
                    }
                    // The assembled shapes are scaled into the grid size captured on the UI
                    // thread.
                    return DxfImportManager.FitToGrid(DxfImportManager.Assemble(raw), data.Size);
                }).ConfigureAwait(false);

                // Invoke returns the Task from BuildAsync, which runs on the UI thread and is
                // awaited here. Each progress callback moves the build stage to the given
                // fraction.
                var elements = await _dispatcher.Invoke(() =>
                {
                    data.s.Report(StageBuild);
                    return DxfImportManager.BuildAsync(shapes, data.point, data.spline,
                        async fraction =>
                        {
                            data.s.Report(StageBuild, fraction);

                            // Let the UI thread actually paint the advanced bar (the rest of the build
                            // is synchronous and would otherwise monopolize it).
                            await Dispatcher.Yield(DispatcherPriority.Background);
                        }, 60);
                }).ConfigureAwait(false);

                // An empty build reaches the catch, which fails the session before the error is
                // rethrown.
                if (elements.Count == 0)
                {
                    throw new McpToolException(
                        "Nothing to import: the chosen layers have no lines, polylines, circles or points.");
                }

                var result = _dispatcher.InvokeMapping<object>(() =>
                {
                    data.s.Report(StageAdd);
                    // All elements go into one command, which makes the import a single undo step.
                    GlobalCommands.CommandsManager.Execute(_commandFactory.CreateAddRangeFixtures(elements));
                    // Fixtures are the elements that are not splines: for 10 elements with 3
                    // splines, fixtures = 7 and splines = 3.
                    var splines = elements.Count(e => e is FixturePatchSpline);
                    data.s.Succeed(
                        $"DXF imported: {elements.Count - splines} fixture(s), {splines} spline(s)");

                    return new
                    {
                        success = true,
                        fixtures = elements.Count - splines,
                        splines,
                        reader = usedFull ? "full" : "fast",
                        layersInFile = layerCount,
                        pointFixture = data.point?.Header,
                        splineFixture = data.spline?.Header,
                        firstIds = elements.Take(200).Select(PatchLookup.Id).ToList(),
                        firstIdsTruncated = elements.Count > 200,
                        precomputing = NorraNia.Patch.PatchCacheGate.Instance.Pending,

                        note =
                            "The drawing is fitted into the mapping field as a whole. One undo step (history_undo). " +
                            "Elements are not patched to a port yet — use patch_move_to_port."
                    };
                });
                session = null; // succeeded: nothing left to fail
                return result;
            }
            catch (Exception e)
            {
                // The session is null if the failure came before it started, so FailSession then
                // does nothing.
                FailSession(session, e);
                throw AsToolError(e);
            }
            finally
            {
                Leave();
            }
        }

        /// <summary>
        /// Delegates to DxfUnderlayImporter on the UI thread and turns what its callback reported
        /// into a result or an error.
        /// </summary>
        public async Task<object> ImportDxfUnderlayAsync(string path, string[] layers)
        {
            var file = DrawingImportRules.RequireFile(path, ".dxf");
            Enter();
            try
            {
                string message = null;
                bool failed = false, reported = false;
                // The lambda returns the importer's Task, so awaiting Invoke also waits for the
                // import itself. The callback fills message, failed and reported before that await
                // ends.
                await _dispatcher.Invoke(() =>
                {
                    PatchLookup.Project(_projectSvc);
                    if (DxfUnderlayImporter.IsBusy)
                    {
                        // The importer's own single-flight guard.
                        throw new McpToolException("Another DXF underlay import is running. Wait for it to finish.");
                    }

                    // The result is reported through the importer's own callback; the captured text is
                    // read after the import task has completed.
                    return DxfUnderlayImporter.ImportAsync(file,
                        (m, e) => { message = m; failed = e; reported = true; },
                        layers ?? Array.Empty<string>());
                }).ConfigureAwait(false);

                if (!reported)
                {
                    // Nothing was reported: the current project role cannot edit the 3D scene.
                    throw new McpToolException(
                        "The underlay was not imported: the current project role cannot edit the 3D scene.");
                }

                // A failure reported without a message gets a generic text.
                if (failed)
                {
                    throw new McpToolException(message ?? "The underlay import failed (see log.txt).");
                }

                return new
                {
                    success = true,
                    message,
                    note = "Lines of every layer are one locked scene object in the folder 'DXF — <file name>' " +
                           "(scene_list_objects); texts become scene texts. One undo step (history_undo)."
                };
            }
            catch (Exception e)
            {
                throw AsToolError(e);
            }
            finally
            {
                Leave();
            }
        }

        /// <summary>
        /// Reads the file in the background with a reader chosen by extension, then builds a scene
        /// folder on the UI thread and adds it with one command.
        /// </summary>
        public async Task<object> ImportDialuxAsync(string path, double? scale)
        {
            var file = DrawingImportRules.RequireFile(path, ".dxf", ".dwg", ".ifc");
            // The optional scale is resolved with 1000 as the default handed to the rule.
            var unitsPerMeter = DrawingImportRules.ResolveScale(scale, 1000d);
            // The extension is lowercased, so "Plan.IFC" gives "ifc" and selects the IFC reader.
            var kind = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
            Enter();
            try
            {
                // Check the project on the UI thread; the file is read in the background.
                _dispatcher.Invoke(() => { PatchLookup.Project(_projectSvc); });

                // "ifc" and "dwg" have their own readers; any other extension goes to the DXF
                // reader's ImportAll.
                var read = await InBackground(() => kind switch
                {
                    "ifc" => new IfcDialuxImportManager().Import(file),
                    "dwg" => new DwgDialuxImportManager().Import(file),
                    _ => new DxfDialuxImportManager().ImportAll(file)
                }).ConfigureAwait(false);

                // Only a file with neither luminaires nor objects is rejected; either kind alone
                // is enough.
                if (read.Lighters.Count == 0 && read.Objects.Count == 0)
                {
                    throw new McpToolException(
                        "Nothing to import: the file has no DIALux luminaires or objects. " +
                        "A plain drawing goes through mapping_import_dxf or scene_import_dxf_underlay.");
                }

                return _dispatcher.Invoke(() =>
                {
                    // The project is fetched again on the UI thread to obtain the scene the folder
                    // is built into.
                    var proj = PatchLookup.Project(_projectSvc);
                    // The scene item factory comes from the Prism container rather than the
                    // constructor.
                    var factory = Prism.Ioc.ContainerLocator.Container.Resolve<ISceneItemFactory>();
                    var folder = DialuxSceneBuilder.BuildFolder(
                        proj.Scene, Path.GetFileNameWithoutExtension(file), read, unitsPerMeter, factory);

                    // One undo step through ImportSceneObjectsCommand.
                    GlobalCommands.CommandsManager.Execute(new ImportSceneObjectsCommand(proj.Scene, folder, _events) { CommandName = "mcp: import DIALux" });

                    return new
                    {
                        success = true,
                        format = kind,
                        luminaires = read.Lighters.Count,
                        objects = read.Objects.Count,
                        unitsPerMeter,
                        note = "Luminaires are fixtures without a patch element, in a folder named after the " +
                               "file, one subfolder per luminaire type named after it (scene_list_objects); bind " +
                               "or transfer them with scene_transfer_to_mapping. One undo step (history_undo)."
                    };
                });
            }
            catch (Exception e)
            {
                throw AsToolError(e);
            }
            finally
            {
                Leave();
            }
        }

        private void Enter()
        {
            // CompareExchange writes 1 only when the flag is 0 and returns the old value, so a
            // nonzero return means another import holds the slot.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                throw new McpToolException("Another drawing import is running. Wait for it to finish.");
            }
        }

        /// <summary>
        /// The reset is unconditional, so it must only follow a successful Enter, as every finally
        /// block here does.
        /// </summary>
        private void Leave() => Interlocked.Exchange(ref _running, 0);

        // ---------------------------------------------------------------- helpers

        /// <summary>null when the ref is blank (caller falls back to the current tool selection).</summary>
        private Fixture ResolveFixture(string fixtureRef, string what)
        {
            if (string.IsNullOrWhiteSpace(fixtureRef))
            {
                return null;
            }

            // A non-blank ref must parse as a GUID before the library is asked.
            if (!Guid.TryParse(fixtureRef, out var guid))
            {
                throw new McpToolException($"{what} '{fixtureRef}' is not a valid GUID. Use mapping_get_fixture_library.");
            }

            // An entry that exists but is not a Fixture gets the same "not in the library" error
            // as a missing one.
            return _library.Get(guid) as Fixture
                   ?? throw new McpToolException($"{what}: fixture '{fixtureRef}' is not in the library. Use mapping_get_fixture_library.");
        }

        /// <summary>A mid-stage failure: the session (if still open) shows the failure.</summary>
        private void FailSession(BackgroundProgressSession session, Exception error)
        {
            if (session == null)
            {
                return;
            }

            // Fail runs on the UI thread. Any error from it is swallowed so the original exception
            // is the one rethrown.
            try { _dispatcher.Invoke(() => session.Fail("DXF import failed", error.Message)); }
            catch { /* reporting the failure is best effort */ }
        }

        /// <summary>Exceptions other places raise may be anything; the tool response stays one type.</summary>
        private static Exception AsToolError(Exception e) =>
            e is McpToolException ? e : new McpToolException(e.Message, e);

        private static async Task<T> InBackground<T>(Func<T> work)
        {
            try
            {
                // ConfigureAwait(false) keeps the continuation off the UI thread. Any exception
                // from the work is converted by AsToolError.
                return await Task.Run(work).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw AsToolError(e);
            }
        }

        /// <summary>
        /// Example: (1, 0.5, 0) gives 255, 128 and 0, which is "#FF8000".
        /// </summary>
        private static string ToHex(float r, float g, float b) =>
            $"#{Channel(r):X2}{Channel(g):X2}{Channel(b):X2}";

        /// <summary>
        /// Values are clamped to 0..1 and then scaled; 1.2 gives 255 and -0.1 gives 0. Math.Round
        /// defaults to round-half-to-even, so 0.5 × 255 = 127.5 becomes 128.
        /// </summary>
        private static int Channel(float v) =>
            (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }
}
