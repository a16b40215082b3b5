// Stand-in: the background-progress bar is a WPF control of the main window. These classes keep the
// state of each session (stage, fraction, outcome) so that the callers run and the state can be read;
// nothing is shown.
using System.Collections.Generic;

namespace TorveRiaWPFControls.Controls.Progress
{
    public sealed record BackgroundProgressStage(int Index, string Title);

    public sealed class BackgroundProgressSession
    {
        internal BackgroundProgressSession(string title, string subtitle, string path, IReadOnlyList<BackgroundProgressStage> stages)
        {
            Title = title;
            Subtitle = subtitle;
            Path = path;
            Stages = stages;
        }

        public string Title { get; }
        public string Subtitle { get; }
        public string Path { get; }
        public IReadOnlyList<BackgroundProgressStage> Stages { get; }
        public int Stage { get; private set; }
        public double Fraction { get; private set; }
        /// <summary>running, done or failed.</summary>
        public string State { get; private set; } = "running";
        public string Message { get; private set; }

        public void Report(int stage, double fraction = 0)
        {
            Stage = stage;
            Fraction = fraction;
        }

        public void Succeed(string message)
        {
            State = "done";
            Message = message;
        }

        public void Fail(string title, string message)
        {
            State = "failed";
            Message = title + ": " + message;
        }
    }

    public static class BackgroundProgressHub
    {
        /// <summary>The last session started.</summary>
        public static BackgroundProgressSession Current { get; private set; }

        public static BackgroundProgressSession Start(string title, string subtitle, string path, params BackgroundProgressStage[] stages) =>
            Current = new BackgroundProgressSession(title, subtitle, path, stages);
    }
}
