/*
 * Declares export operations: an async start for video or scene-file output, status and cancel
 * calls, and a fixture-mask PNG export whose options are all nullable.
 */
using System.Threading.Tasks;

namespace TorveRia.Mcp.Actions;

public interface IExportActions
{
    // kind: video | scene_file.
    Task<object> StartAsync(string kind, int[] compositionIds, string outPath, string preview, bool ignoreWarnings);
    object Status();
    object Cancel();
    // Fixture mask PNG export.
    Task<object> ExportFixtureMaskAsync(string path, int? width, int? height,
        bool? points, bool? splines, double? pointSize, double? splineWidth, bool? transparent);
}
