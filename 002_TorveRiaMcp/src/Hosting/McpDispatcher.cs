using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Hosting;

/// <summary>
/// Исполнитель AI-вызовов на UI-потоке LightStream: вызов синхронно уходит через
/// <c>IUIDispatcher.Invoke</c>, а исключение изнутри возвращается вызывающему
/// как <see cref="McpToolException"/>.
/// </summary>
public sealed class McpDispatcher : IMcpDispatcher
{
    private readonly IUIDispatcher _ui;
    private readonly ICurrentLsProjectService _projects;

    public McpDispatcher(IUIDispatcher ui, ICurrentLsProjectService projects)
    {
        _ui = ui;
        _projects = projects;
    }

    public T Invoke<T>(Func<T> action)
    {
        // Results and errors are captured inside the delegate, so an exception is carried out of
        // the UI call instead of being thrown inside it.
        T result = default!;
        Exception? error = null;
        _ui.Invoke(() =>
        {
            try { result = action(); }
            catch (Exception ex) { error = ex; }
        });
        if (error is not null)
            throw new McpToolException(error.Message, error);
        return result;
    }

    public T InvokeMapping<T>(Func<T> action)
    {
        long before = 0;
        // The stamp is read on the UI thread, the same thread the command manager updates it on.
        _ui.Invoke(() => before = TorveRia.Common.GlobalCommands.CommandsManager.RecordStamp);
        try
        {
            // finally still runs when the action throws, so a partial edit that changed the stamp
            // still gets a rebuild.
            // The patch lock is taken on the UI thread, where the action runs; without a project
            // there is no mapping to guard.
            return Invoke(() =>
            {
                var patch = _projects.CurrentProject?.Patch;
                if (patch is null) return action();
                lock (patch.LockObject) return action();
            });
        }
        finally
        {
            _ui.Invoke(() =>
            {
                // Nothing is scheduled unless the command stamp moved, so read-only calls never
                // trigger a rebuild.
                if (TorveRia.Common.GlobalCommands.CommandsManager.RecordStamp != before)
                    McpSceneRefresh.Schedule(_ui);
            });
        }
    }

    public void Invoke(Action action)
    {
        Exception? error = null;
        _ui.Invoke(() =>
        {
            try { action(); }
            catch (Exception ex) { error = ex; }
        });
        if (error is not null)
            throw new McpToolException(error.Message, error);
    }
}
