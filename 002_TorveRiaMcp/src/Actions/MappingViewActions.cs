/*
 * MCP tools that read and change the mapping field's size and its display switches. SetFieldSize
 * runs its whole sequence in one dispatcher mapping call: it validates the size, skips the work if
 * nothing changes, hands the resize to the application's ResizeMappingGridCommand, then re-reads
 * the engine grid to learn whether the resize went through. SetView applies only the flags the
 * caller supplied and reports which ones actually changed. SetView and GetView both return the
 * same Snapshot of flags and field size. The flags live in the main window properties service,
 * resolved from the Prism container, while the field size comes from the engine's grid.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ModelContextProtocol.Server;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using TorveRia.Mcp.Tools;
using NorraNia;
using LightStreamWPFControls.Commands;
using Prism.Ioc;
using GridArea = TorveRia.Common.Interfaces.IGrid;
using LightStreamWPFControls.ViewModel;
using LightStreamWPFControls.Services;

namespace TorveRia.Mcp.Actions
{
    // The "Field" surface: the mapping-field size and the visibility/opacity switches behind the
    // Media/View drawer.
    [McpServerToolType]
    public sealed class MappingViewActions : IMappingViewActions
    {
        private readonly IMcpDispatcher _dispatcher;
        private readonly ICurrentLsProjectService _projectSvc;

        public MappingViewActions(IMcpDispatcher dispatcher, ICurrentLsProjectService projectSvc)
        {
            _dispatcher = dispatcher;
            _projectSvc = projectSvc;
        }

        /// <summary>
        /// Resolved from the Prism container on every access instead of being held in a field, so
        /// each tool call uses the service registered at that moment.
        /// </summary>
        private static IMainWindowPropertiesService View => ContainerLocator.Container.Resolve<IMainWindowPropertiesService>();

        [McpServerTool(Name = MappingTools.SetFieldSize), Description("Resize the mapping field without opening the dialog: the same guarded path the MDI 'Adjust field size' cell uses (it confirms when shrinking would cut fixtures off, asks whether to move them back into the field on growth, and is refused on a read-only server project). Factor resizing ('x2' / 'x0.5') stays on the dialog.")]
        public object SetFieldSize(
            [Description("Field width in cells (1..16384).")] int width,
            [Description("Field height in cells (1..16384).")] int height)
        {
            // Validation, the size comparison, the resize and the re-read all happen inside this
            // single dispatcher call.
            return _dispatcher.InvokeMapping<object>(() =>
            {
                MappingFieldRules.ValidateSize(width, height);
                PatchLookup.Project(_projectSvc);
                GridArea area = LSEngine.Instance.Grid;
                if (area == null) throw new McpToolException("The mapping field is not available (project not fully loaded?).");

                System.Drawing.Size before = area.SizeXY;
                System.Drawing.Size target = new System.Drawing.Size(width, height);
                // An unchanged size returns early with changed=false, without running the command,
                // so none of its confirmations appear.
                if (before == target) return new { width = width, height = height, changed = false };

                // Reuses the exact command the dialog uses (confirmations, growth handling, the
                // server's read-only guard).
                ResizeMappingGridCommand.Run(target);

                // Run returns nothing, so the grid size is read again from the engine; any size
                // other than the target means the resize did not go through and is reported as an
                // error.
                System.Drawing.Size after = LSEngine.Instance.Grid.SizeXY;
                if (after != target)
                    throw new McpToolException($"The field stayed {after.Width}×{after.Height}: the current project role does not allow resizing it.");

                return new
                {
                    width = after.Width,
                    height = after.Height,
                    previous = new { width = before.Width, height = before.Height },
                    changed = true,
                    note = "Fixtures keep their coordinates: after shrinking the field run verify_mapping to find the ones left outside."
                };
            });
        }

        /// <summary>
        /// Snapshot is run through the dispatcher, as it is inside SetView.
        /// </summary>
        [McpServerTool(Name = MappingTools.GetView, ReadOnly = true), Description("Read the mapping field visibility on this server (same flags as set_view).")]
        public object GetView() => _dispatcher.Invoke(Snapshot);

        [McpServerTool(Name = MappingTools.SetView), Description("Turn field layers on/off (fixtures, effects, guide layer, grid, guides, overlay…) and set the guide layer opacity: the switches of the Media (guide layer) and View (fixtures, grid, splines, projections, screens, effects) drawers. Omitted fields are left untouched; returns the resulting visibility.")]
        public object SetView(
            [Description("Visibility settings; only the provided ones are changed.")]
            MappingViewSpec spec)
        {
            return _dispatcher.Invoke(() =>
            {
                if (spec == null) throw new McpToolException("spec is required");
                IMainWindowPropertiesService view = View;
                List<string> changed = new List<string>();

                // Local helper: a null value means the caller omitted the flag, and a value equal
                // to the current one is skipped, so changed lists only real changes. Example:
                // ShowGrid=true while the grid is already shown adds nothing.
                void toggle(bool? value, bool current, System.Action<bool> set, string name)
                {
                    if (!value.HasValue || value.Value == current) return;
                    set(value.Value);
                    changed.Add(name);
                }
                toggle(spec.ShowFixtures, view.MappingRenderFixtures, v => view.MappingRenderFixtures = v, "show_fixtures");
                toggle(spec.ShowEffects, view.MappingRenderEffects, v => view.MappingRenderEffects = v, "show_effects");
                toggle(spec.EffectsOnFixturesOnly, view.ShowEffectsOnFixturesOnly, v => view.ShowEffectsOnFixturesOnly = v, "effects_on_fixtures_only");
                toggle(spec.ShowGuideLayer, view.MappingRenderBackground, v => view.MappingRenderBackground = v, "show_guide_layer");
                toggle(spec.ShowGrid, view.ShowMappingGrid, v => view.ShowMappingGrid = v, "show_grid");
                toggle(spec.ShowGridNumbers, view.ShowMappingGridNumbers, v => view.ShowMappingGridNumbers = v, "show_grid_numbers");
                toggle(spec.ShowFixtureNumbers, view.ShowFixturesNumber, v => view.ShowFixturesNumber = v, "show_fixture_numbers");
                toggle(spec.ShowFixtureUniverses, view.ShowFixturesUniverse, v => view.ShowFixturesUniverse = v, "show_fixture_universes");
                toggle(spec.ShowFixtureMultiaddress, view.ShowFixturesMultiaddress, v => view.ShowFixturesMultiaddress = v, "show_fixture_multiaddress");
                toggle(spec.ShowSplines, view.ShowSplines, v => view.ShowSplines = v, "show_splines");
                toggle(spec.ShowSplineStart, view.ShowSplineStart, v => view.ShowSplineStart = v, "show_spline_start");
                toggle(spec.ShowProjections, view.ShowFixtureProjections, v => view.ShowFixtureProjections = v, "show_projections");
                toggle(spec.ShowScreens, view.ShowScreensOnMapping, v => view.ShowScreensOnMapping = v, "show_screens");
                toggle(spec.OverlayVisible, view.MappingOverlayVisible, v => view.MappingOverlayVisible = v, "overlay_visible");

                if (spec.GuideLayerOpacity.HasValue)
                {
                    // The requested opacity is clamped first and then compared with a 0.001
                    // tolerance, so near-identical values do not count as a change: a current 0.5
                    // and a requested 0.5004 differ by 0.0004 and are left alone.
                    double opacity = MappingFieldRules.ClampOpacity(spec.GuideLayerOpacity.Value);
                    if (System.Math.Abs(opacity - view.MappingGuideLayerOpacity) >= 0.001)
                    {
                        view.MappingGuideLayerOpacity = opacity;
                        changed.Add("guide_layer_opacity");
                    }
                }
                // The snapshot is taken after every change, within the same dispatcher call, so it
                // shows the resulting state.
                return new { changed, view = Snapshot() };
            });
        }

        private object Snapshot()
        {
            IMainWindowPropertiesService view = View;
            // The engine grid is read only when a project is loaded; otherwise field is null in
            // the result while the flags are still reported.
            GridArea area = _projectSvc.CurrentProject == null ? null : LSEngine.Instance.Grid;
            return new
            {
                field = area == null ? null : new { width = area.SizeXY.Width, height = area.SizeXY.Height },
                showFixtures = view.MappingRenderFixtures,
                showEffects = view.MappingRenderEffects,
                effectsOnFixturesOnly = view.ShowEffectsOnFixturesOnly,
                showGuideLayer = view.MappingRenderBackground,
                guideLayerOpacity = view.MappingGuideLayerOpacity,
                showGrid = view.ShowMappingGrid,
                showGridNumbers = view.ShowMappingGridNumbers,
                showFixtureNumbers = view.ShowFixturesNumber,
                showFixtureUniverses = view.ShowFixturesUniverse,
                showFixtureMultiaddress = view.ShowFixturesMultiaddress,
                showSplines = view.ShowSplines,
                showSplineStart = view.ShowSplineStart,
                showProjections = view.ShowFixtureProjections,
                showScreens = view.ShowScreensOnMapping,
                overlayVisible = view.MappingOverlayVisible
            };
        }
    }
}
