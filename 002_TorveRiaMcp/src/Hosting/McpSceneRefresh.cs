using TorveRia.Common.Interfaces;

namespace TorveRia.Mcp.Hosting;

/// <summary>
/// Пересборка маппинга и 3D-сцены после правки: запрос ставится на UI-поток
/// асинхронно, а повторные запросы, пока пересборка ждет в очереди, схлопываются.
/// </summary>
public static class McpSceneRefresh
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>1, пока пересборка стоит в очереди: повторные запросы схлопываются.</summary>
    private static int _pending;

    /// <summary>Сколько пересборок реально отработало — для тестов.</summary>
    public static int RunCount;

    public static void Schedule(IUIDispatcher ui)
    {
        // Only the call that flips the flag from 0 to 1 queues a rebuild; later calls return until
        // Run clears the flag.
        if (Interlocked.Exchange(ref _pending, 1) == 1)
            return;
        try
        {
            ui.BeginInvoke((Action)Run);
        }
        catch (Exception ex)
        {
            // Сбросить флаг, иначе ни одна следующая пересборка не встанет в очередь.
            Interlocked.Exchange(ref _pending, 0);
            Log.Warn(ex, "MCP: не удалось поставить пересборку маппинга и 3D в очередь");
        }
    }

    private static void Run()
    {
        // Сначала выключить, потом собирать: правка, пришедшая посреди сборки,
        // запросит новую, а не сольется с идущей.
        Interlocked.Exchange(ref _pending, 0);
        // The count goes up even when the rebuild throws.
        Interlocked.Increment(ref RunCount);
        try
        {
            // A missing engine instance makes this a silent no-op.
            NorraNia.LSEngine.Instance?.UpdatePatchAndScene();
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "MCP: пересборка маппинга и 3D после правки не удалась");
        }
    }
}
