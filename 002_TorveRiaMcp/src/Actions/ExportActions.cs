/*
 * Drives the program's Export tab view-model without its windows: it starts a Cue or video export,
 * reads its status, cancels it, and renders a fixture-mask PNG. Every call that touches the tab or
 * the project goes through the UI-thread dispatcher, and the tab is looked up fresh through
 * MainWindowViewModel each time. The export itself runs in the tab's background; StartAsync only
 * starts it, and Status and Cancel read and steer the same running export. Describe turns the
 * tab's status into the response both those calls and StartAsync return. The mask render alone
 * runs on the thread pool, after its options are validated on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using TorveRiaWPFControls.ViewModel;
using LightStreamWPFControls.ViewModel;
using TorveRiaWPFControls.ViewModel.Composition;

namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// Export: the background Cue / video export of the Export tab, driven without its windows.
    /// The export runs in the background and holds the render: the tool only starts it and lets the
    /// client poll the export's own status.
    /// </summary>
    public sealed class ExportActions : IExportActions
    {
        private readonly IMcpDispatcher _dispatcher;
        private readonly ICurrentLsProjectService _projectSvc;

        public ExportActions(IMcpDispatcher dispatcher, ICurrentLsProjectService projectSvc)
        {
            _dispatcher = dispatcher;
            _projectSvc = projectSvc;
        }

        public async Task<object> StartAsync(string kind, int[] compositionIds, string outPath, string preview, bool ignoreWarnings)
        {
            var video = ExportRules.IsVideo(kind);
            var request = new HeadlessExportRequest
            {
                Video = video,
                OutPath = outPath,
                CompositionIds = compositionIds,
                Preview = preview,
                IgnoreWarnings = ignoreWarnings
            };

            HeadlessExportStart started;
            try
            {
                // Invoke returns the tab's start Task, which is awaited here. Tool errors pass
                // through unchanged, and anything else is wrapped with the "did not start" prefix.
                started = await _dispatcher.Invoke(() => Tab().StartExportHeadlessAsync(request)).ConfigureAwait(false);
            }
            catch (McpToolException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new McpToolException("The export did not start: " + e.Message, e);
            }

            if (!started.Started)
            {
                // The refusal reason is "ErrorCode: Error", with any warnings appended after it,
                // separated by spaces.
                var reason = started.ErrorCode + ": " + started.Error;
                if (started.Warnings.Count > 0)
                {
                    // Not started because of warnings: say WHICH warnings, so the client can resolve
                    // them (or decide to ignore them) without guessing.
                    reason += " " + string.Join(" ", started.Warnings);
                }

                throw new McpToolException(reason);
            }

            return new
            {
                started = true,
                kind = video ? "video" : "cue",
                warnings = started.Warnings,
                status = Describe(started.Status),
                note = "The export runs in the background and holds the render: the viewports and the DMX " +
                       "output freeze until it ends. Poll export_status until state is not 'running'; " +
                       "export_cancel stops it. " + (video
                           ? "Video size, codec and bitrate come from the program's video settings."
                           : "One .cue is written per TorveRia Player (in a folder per player when there " +
                             "are several).")
            };
        }

        public object Status()
        {
            // The status is read on the UI thread, where the tab's state lives.
            return _dispatcher.Invoke(() => Describe(Tab().GetHeadlessExportStatus()));
        }

        public object Cancel()
        {
            return _dispatcher.Invoke(() =>
            {
                var tab = Tab();
                // A false return means no export was running, and the message says so.
                var cancelled = tab.CancelExportHeadless();
                return new
                {
                    cancellationRequested = cancelled,
                    message = cancelled
                        ? "Cancellation requested: the export finishes the current frame and stops. Poll export_status."
                        : "No export is running.",
                    status = Describe(tab.GetHeadlessExportStatus())
                };
            });
        }

        public async Task<object> ExportFixtureMaskAsync(
            string path, int? width, int? height,
            bool? points, bool? splines, double? pointSize, double? splineWidth, bool? transparent)
        {
            // The PNG path is checked before any thread hop.
            var file = ExportRules.RequirePngPath(path);

            // Validate on the UI thread; render on the thread pool.
            var options = _dispatcher.Invoke(() =>
            {
                var proj = PatchLookup.Project(_projectSvc);
                // The mask needs the render, so it is refused while an export holds it.
                if (Tab().IsExportRunning)
                {
                    throw new McpToolException("An export is running and holds the render. Wait for it (export_status).");
                }

                // The options start from the project's mask preferences, and each argument that is
                // given replaces only its own field.
                var o = FixtureMaskOptions.From(proj.Preferences.FixturesMaskExportProperties);
                o.Width = ExportRules.MaskSide(width, o.Width, "width");
                o.Height = ExportRules.MaskSide(height, o.Height, "height");
                o.PointSize = ExportRules.MaskMarkSize(pointSize, o.PointSize, "point_size");
                o.SplineWidth = ExportRules.MaskMarkSize(splineWidth, o.SplineWidth, "spline_width");
                if (points.HasValue) { o.Points = points.Value; }
                if (splines.HasValue) { o.Splines = splines.Value; }
                if (transparent.HasValue) { o.TransparentBackground = transparent.Value; }
                // The check runs after the overrides. Preferences with points off still pass when
                // the call sets splines to true.
                if (!o.Points && !o.Splines)
                {
                    throw new McpToolException("Nothing to draw: both points and splines are switched off.");
                }

                return o;
            });

            FixtureMaskOutcome outcome;
            try
            {
                // The PNG is rendered and saved on the thread pool, and any exception is wrapped
                // as "The mask was not written".
                outcome = await Task.Run(() => FixtureMaskRenderer.SavePng(options, file)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw new McpToolException("The mask was not written: " + e.Message, e);
            }

            // Only these two outcomes are errors; any other outcome falls through to the success
            // response.
            switch (outcome)
            {
                case FixtureMaskOutcome.NothingToDraw:
                    throw new McpToolException(
                        "Nothing to export: the patch has no elements of the chosen kinds (points / splines).");
                case FixtureMaskOutcome.RenderTimeout:
                    throw new McpToolException("The render thread did not pause in time. Try again in a moment.");
            }

            return new
            {
                success = true,
                path = file,
                width = options.Width,
                height = options.Height,
                points = options.Points,
                splines = options.Splines,
                pointSize = options.PointSize,
                splineWidth = options.SplineWidth,
                transparent = options.TransparentBackground,
                note = "White marks of every patch element (the whole patch, hidden ports included) on " +
                       (options.TransparentBackground ? "a transparent background." : "black.")
            };
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>The Export tab: the assistant drives the same view-model the UI does.</summary>
        private static ExportManagerViewModel Tab()
        {
            // A null main window or a null tab both give the "not available yet" error.
            return MainWindowViewModel.Instance?.MyExportManagerViewModel
                   ?? throw new McpToolException("The Export tab is not available yet (the main window is still loading).");
        }

        private static object Describe(HeadlessExportStatus status)
        {
            // An export counts as finished once FinishedUtc has a value.
            var finished = status.FinishedUtc.HasValue;
            // The error list is copied, so the added item errors do not touch status.Errors.
            var errors = new List<string>(status.Errors);
            // A cancelled export is not checked for items without files. In a finished,
            // uncancelled export of 3 items where one wrote no file, one error is added.
            if (finished && !status.Cancelled)
            {
                // An item with no recorded file is a failure; list it with the others.
                foreach (var item in status.Items)
                {
                    if (item.Files.Count == 0)
                    {
                        errors.Add($"{item.Name}: no file was written (see log.txt).");
                    }
                }
            }

            // state is derived from the running, started-by-tool, finished and cancelled flags
            // plus the error count. The percents come from done and total frames, for the whole
            // export and for each item.
            return new
            {
                state = ExportRules.State(status.Running, status.StartedByTool, finished, status.Cancelled, errors.Count),
                startedByTool = status.StartedByTool,
                kind = status.Video ? "video" : "cue",
                outPath = status.OutPath,
                percent = ExportRules.Percent(status.FramesDone, status.FramesTotal),
                framesDone = status.FramesDone,
                framesTotal = status.FramesTotal,
                startedUtc = status.StartedUtc,
                finishedUtc = status.FinishedUtc,
                errors,
                items = status.Items.Select(i => new
                {
                    id = i.Id,
                    name = i.Name,
                    percent = ExportRules.Percent(i.Frame, i.Frames),
                    completed = i.Completed,
                    files = i.Files
                }).ToList(),
                // An export started from the UI shows its own progress; the assistant reports the
                // same facts.
                notice = status.Running && !status.StartedByTool
                    ? "An export started from the Export tab is running; its progress is shown in the program."
                    : null
            };
        }
    }
}
