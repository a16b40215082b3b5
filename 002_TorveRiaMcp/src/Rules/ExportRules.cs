using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Rules of the Export and Window tools: which export a kind names, what state
/// an export is in, how its progress is worded, and where a mask's PNG goes.
/// </summary>
public static class ExportRules
{
    /// <summary>
    /// The two exports, by how a caller names them: cue frames or a video.
    /// </summary>
    public const string KindCue = "cue";
    public const string KindVideo = "video";

    /// <summary>
    /// What one export is doing, as a caller is told:
    /// <para><c>idle</c> - none started by the tool, or none finished;</para>
    /// <para><c>running</c> - one is now;</para>
    /// <para><c>finished</c> - the last one completed without errors;</para>
    /// <para><c>cancelled</c> - the last one was stopped;</para>
    /// <para><c>failed</c> - the last one completed with errors.</para>
    /// </summary>
    public const string StateIdle = "idle";
    public const string StateRunning = "running";
    public const string StateFinished = "finished";
    public const string StateCancelled = "cancelled";
    public const string StateFailed = "failed";

    /// <summary>
    /// Hard bounds on a mask's side in pixels and on its mark size.
    /// </summary>
    public const int MaxMaskSide = 8192;
    public const double MaxMaskMarkSize = 1024d;

    private static readonly string[] VideoWords = { "video", "videorender", "video_render" };
    private static readonly string[] CueWords = { "cue", "cues" };

    /// <summary>True for the video export, false for the cue frames.</summary>
    public static bool IsVideo(string? kind)
    {
        // No kind means cue frames.
        string k = (kind ?? KindCue).Trim().ToLowerInvariant();
        if (CueWords.Contains(k)) return false;
        if (VideoWords.Contains(k)) return true;
        throw new McpToolException($"kind must be '{KindCue}' or '{KindVideo}', got '{kind}'");
    }

    /// <summary>
    /// The state of an export from what the app reports.
    /// <para><paramref name="errors"/> is the number of errors the export recorded.</para>
    /// </summary>
    public static string State(bool running, bool startedByTool, bool finished, bool cancelled, int errors)
    {
        if (running) return StateRunning;
        // An export the tool did not start, or one not finished, reads as idle even if the app has
        // a result.
        if (!startedByTool || !finished) return StateIdle;
        // Cancel outranks errors: a cancelled export with errors is cancelled, not failed.
        if (cancelled) return StateCancelled;
        return errors <= 0 ? StateFinished : StateFailed;
    }

    /// <summary>A rounded percentage of done over total, zero while either is still zero.</summary>
    public static double Percent(long done, long total)
        => total <= 0 || done <= 0 ? 0d : Math.Round(Math.Min(100d, done * 100d / total), 1);

    /// <summary>
    /// The full path a mask PNG is written to: a real .png, not a folder.
    /// </summary>
    public static string RequirePngPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new McpToolException("path is required: the full path of the .png file to write");

        string full;
        try { full = System.IO.Path.GetFullPath(path.Trim().Trim('"')); }
        catch (Exception ex) { throw new McpToolException($"path '{path}' is not a valid file path: {ex.Message}"); }

        if (!string.Equals(System.IO.Path.GetExtension(full), ".png", StringComparison.OrdinalIgnoreCase))
            throw new McpToolException("The mask is written as PNG: the path must end with .png");

        // A folder named like "x.png" passes the extension test, so it is refused here.
        if (System.IO.Directory.Exists(full))
            throw new McpToolException($"'{full}' is a folder, not a file");
        return full;
    }

    /// <summary>
    /// A mask's width or height in pixels: the given one (1..<see cref="MaxMaskSide"/>),
    /// or the current one when the caller names none.
    /// </summary>
    public static int MaskSide(int? value, int current, string name)
    {
        if (value is null) return current;
        // Bounds apply only to a given value; the current one is returned unchecked.
        if (value < 1 || value > MaxMaskSide)
            throw new McpToolException($"{name} must be 1..{MaxMaskSide} pixels, got {value}");
        return value.Value;
    }

    /// <summary>
    /// A mask's mark size in pixels (needs a value above 0 and at most
    /// <see cref="MaxMaskMarkSize"/>).
    /// </summary>
    public static double MaskMarkSize(double? value, double current, string name)
    {
        if (value is null) return current;
        // Zero and negatives are refused, unlike the side which starts at 1.
        if (double.IsNaN(value.Value) || double.IsInfinity(value.Value)
            || value.Value <= 0d || value.Value > MaxMaskMarkSize)
            throw new McpToolException($"{name} must be greater than 0 and not above {MaxMaskMarkSize} pixels, got {value}");
        return value.Value;
    }
}
