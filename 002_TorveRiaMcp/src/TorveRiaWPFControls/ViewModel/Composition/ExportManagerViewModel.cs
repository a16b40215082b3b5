// Stand-in: the Export tab's headless export. Video and Cue export render every frame of the compositions
// through the engine's renderer and video encoder, which this build does not include; this stand-in keeps the
// tab's status and refuses to start an export with a stated reason.
using TorveRia.Common.Interfaces;

namespace TorveRiaWPFControls.ViewModel.Composition
{
    /// <summary>The Export tab: starts, reports and cancels the background Cue / video export.</summary>
    public class ExportManagerViewModel
    {
        private readonly ICurrentLsProjectService _projects;
        /// <summary>
        /// Start results carry this same object and GetHeadlessExportStatus returns it, so every
        /// caller polls one shared status.
        /// </summary>
        private HeadlessExportStatus _status = new();

        public ExportManagerViewModel(ICurrentLsProjectService projects) => _projects = projects;

        public ICurrentLsProjectService Projects => _projects;

        public bool IsExportRunning => _status.Running;

        /// <summary>
        /// Checks run in a fixed order. A null request throws. No current project or media library
        /// gives no_project. Any id not found in the library gives unknown_composition. Otherwise
        /// the result is no_renderer. Started is left false in all of these cases.
        /// </summary>
        public Task<HeadlessExportStart> StartExportHeadlessAsync(HeadlessExportRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            var library = _projects.CurrentProject?.ProjectMediaLibrary;
            var start = new HeadlessExportStart { Status = _status };
            if (library == null)
            {
                start.ErrorCode = "no_project";
                start.Error = "No project is loaded.";
            }
            else if (request.CompositionIds.Where(id => library.FindMediaItem(id) == null).ToList() is { Count: > 0 } missing)
            {
                start.ErrorCode = "unknown_composition";
                start.Error = "Composition(s) not found: " + string.Join(", ", missing) + ".";
            }
            else
            {
                start.ErrorCode = "no_renderer";
                start.Error = "The export renders through the engine's renderer, which this build does not include.";
            }
            return Task.FromResult(start);
        }

        public HeadlessExportStatus GetHeadlessExportStatus() => _status;

        /// <summary>
        /// Always reports that nothing was cancelled.
        /// </summary>
        public bool CancelExportHeadless() => false;
    }

    public sealed class HeadlessExportRequest
    {
        public bool Video { get; set; }
        public string OutPath { get; set; } = string.Empty;
        public int[] CompositionIds { get; set; } = Array.Empty<int>();
        public string Preview { get; set; } = string.Empty;
        public bool IgnoreWarnings { get; set; }
    }

    public sealed class HeadlessExportStart
    {
        public bool Started { get; set; }
        public string ErrorCode { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public List<string> Warnings { get; } = new();
        public HeadlessExportStatus Status { get; set; } = new();
    }

    public sealed class HeadlessExportStatus
    {
        public bool Running { get; set; }
        public bool StartedByTool { get; set; }
        public bool Video { get; set; }
        public bool Cancelled { get; set; }
        public string OutPath { get; set; } = string.Empty;
        /// <summary>
        /// Progress counters across all items; each item also keeps its own Frame and Frames.
        /// </summary>
        public long FramesDone { get; set; }
        public long FramesTotal { get; set; }
        public DateTime? StartedUtc { get; set; }
        public DateTime? FinishedUtc { get; set; }
        public List<string> Errors { get; } = new();
        public List<HeadlessExportItem> Items { get; } = new();
    }

    public sealed class HeadlessExportItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public long Frame { get; set; }
        public long Frames { get; set; }
        public bool Completed { get; set; }
        public List<string> Files { get; } = new();
    }
}
