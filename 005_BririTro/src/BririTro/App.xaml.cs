/*
 * Runs the WPF app as a single instance guarded by a named mutex, creates the main window and
 * shows it unless "--tray" is passed, and on exit calls the window's Cleanup before releasing the
 * mutex.
 */
using System.Linq;

namespace BririTro;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Static so the mutex stays held for the whole process; OnExit disposes it.
    /// </summary>
    private static System.Threading.Mutex? _single;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // Один экземпляр: повторный запуск сразу завершается.
        _single = new System.Threading.Mutex(true, "TorveRia.AudioLink.SingleInstance", out bool owned);
        // owned is false when another process already holds the named mutex, so this one quits
        // before creating a window.
        if (!owned)
        {
            Shutdown();
            return;
        }

        bool startHidden = e.Args.Any(a => string.Equals(a, "--tray", System.StringComparison.OrdinalIgnoreCase));
        var window = new MainWindow(startHidden);
        // Assigned even when hidden, so OnExit can still reach it for Cleanup.
        MainWindow = window;
        if (!startHidden) window.Show();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        (MainWindow as MainWindow)?.Cleanup();
        _single?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>Зона с точки зрения хоста.</summary>
public sealed record ZoneInfo(string Id, string Name, bool NetworkEnabled);

/// <summary>Хост: ключ — адрес.</summary>
public sealed record HostInfo(string Name, System.Net.IPAddress Address, int Port,
                              System.Collections.Generic.IReadOnlyList<ZoneInfo> Zones)
{
    /// <summary>
    /// Keyed by address text only, so hosts differing just in port or name share a key.
    /// </summary>
    public string Key => Address.ToString();
}
