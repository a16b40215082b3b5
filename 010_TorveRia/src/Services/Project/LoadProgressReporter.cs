using TorveRia.Common.Interfaces;

namespace TorveRia.Services.Project;

/// <summary>
/// Headless stand-in for the load-progress window: it keeps the texts and the progress, logs the
/// stages, and offers the cancellation token the loaders check.
/// </summary>
public sealed class LoadProgressReporter : ILoadProgressReporter
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
    private readonly CancellationTokenSource _cts = new();
    private string _statusUp = "";

    public string StatusDown { get; set; } = "";

    public string StatusUP
    {
        get => _statusUp;
        set
        {
            _statusUp = value;
            if (!string.IsNullOrEmpty(value)) Log.Debug("Project load: {0}", value);
        }
    }

    public string Detail { get; set; } = "";
    public string SubStatus { get; set; } = "";
    public string SubDetail { get; set; } = "";
    public int Progress { get; set; }

    public void Start() { }

    public void Stop() { }

    public void Wait() { }

    public CancellationToken Token => _cts.Token;

    public bool IsCancellationRequested => _cts.IsCancellationRequested;

    public void Cancel() => _cts.Cancel();

    public void ThrowIfCancellationRequested() => _cts.Token.ThrowIfCancellationRequested();

    public void DisableCancel() { }

    public void ShowCleanup(string title, string status) => Log.Info("{0}: {1}", title, status);
}
