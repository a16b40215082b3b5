/*
 * Wraps the Export window as four MCP tools: export_start launches a run, export_status and
 * export_cancel act on that run, and export_fixture_mask writes a PNG on its own. Each method
 * calls a TierGate check first, then forwards its arguments to the IExportActions service from the
 * Prism container. Only the status query is read-tier; the rest are infrastructure-tier. The run
 * state lives in that service, so Start is meant to be followed by Status polling and, when
 * needed, Cancel.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>The Export window: TorveRia Cue (.cue) and video files of the scenes.</summary>
[McpServerToolType]
public sealed class ExportTools
{
    /// <summary>
    /// Resolved per access. Because the export run is tracked by the service, Status and Cancel see
    /// the run started by Start only if the container returns the same instance each time.
    /// </summary>
    private static IExportActions Actions => ContainerLocator.Container.Resolve<IExportActions>();

    [McpServerTool(Name = "export_start")]
    [Description("Starts an export of scenes, as the Start button of the Export tab does, without its message boxes. kind 'cue' writes .cue animation files for TorveRia Players (one per player; the project needs at least one player with patched fixtures); kind 'video' renders a video file per scene with the program's video settings. Returns as soon as the export is running — poll export_status. While it runs the viewports and the DMX output are frozen. Existing files are overwritten. Needs an active licence. The tool ticks the exported scenes in the Export tab.")]
    public async Task<object> Start(
        [Description("'cue' (default) or 'video'.")] string kind = null,
        [Description("Scene ids from composition_list; omit to export the scenes ticked in the Export tab.")] int[] composition_ids = null,
        [Description("Folder to write into (created if missing); omit for the project's export folder.")] string out_path = null,
        [Description("What the preview GIF of a cue (and a video render) shows: 'mapping' or 'scene' (3D camera); omit to keep the choice of the Export tab.")] string preview = null,
        [Description("CUE only: true to export although some players have no fixtures or some fixtures sit on converters outside players (the tool refuses with 'needs_confirmation' otherwise).")] bool ignore_warnings = false)
    {
        TierGate.Infrastructure();
        // The description says Start returns once the export is running, so awaiting here does not
        // wait for the frames to be written. With ignore_warnings left false, a cue export that
        // has warnings comes back as needs_confirmation.
        return await Actions.StartAsync(kind, composition_ids, out_path, preview, ignore_warnings).ConfigureAwait(false);
    }

    [McpServerTool(Name = "export_status")]
    [Description("Progress and result of the export started by export_start: state ('running', 'finished', 'failed', 'cancelled', 'idle'), percent, frames, per-scene progress and — when it has ended — the files written and the errors. Changes nothing.")]
    public object Status()
    {
        TierGate.Read();
        // Read-tier and synchronous, so it can be polled repeatedly while an export runs.
        return Actions.Status();
    }

    [McpServerTool(Name = "export_cancel")]
    [Description("Cancels the running export (the Cancel button of the Export tab): it finishes the current frame and stops.")]
    public object Cancel()
    {
        TierGate.Infrastructure();
        // Cancel changes the running export, so it needs the infrastructure tier even though it
        // writes nothing itself.
        return Actions.Cancel();
    }

    [McpServerTool(Name = "export_fixture_mask")]
    [Description("Writes the fixture mask of the project to a PNG file — what the 'Export fixture mask' window saves: every patched element drawn in white (single fixtures as squares of point_size, spline pixels as squares of spline_width) on black or on a transparent background, the mapping field stretched to width × height. Omitted values are those set in the window.")]
    public async Task<object> FixtureMask(
        [Description("Full path of the .png file to write on the TorveRia PC (overwritten if it exists).")] string path,
        [Description("Image width in pixels (1..8192).")] int? width = null,
        [Description("Image height in pixels (1..8192).")] int? height = null,
        [Description("Draw single fixtures.")] bool? points = null,
        [Description("Draw fixture splines.")] bool? splines = null,
        [Description("Side of a single fixture's square, in image pixels.")] double? point_size = null,
        [Description("Side of a spline pixel's square, in image pixels.")] double? spline_width = null,
        [Description("true — keep the alpha channel, false — flatten onto black.")] bool? transparent = null)
    {
        TierGate.Infrastructure();
        // Every sizing value is nullable and forwarded as it is: null means keep the value set in
        // the window, and any given value overrides it. The 1..8192 range check is not made in
        // this method.
        return await Actions.ExportFixtureMaskAsync(path, width, height, points, splines, point_size, spline_width, transparent).ConfigureAwait(false);
    }
}
