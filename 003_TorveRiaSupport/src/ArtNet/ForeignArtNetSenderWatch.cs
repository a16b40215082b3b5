/*
 * Watches for other Art-Net senders that send DMX into universes the current project broadcasts
 * on, and reports them while the engine runs. A timer tick every two seconds opens or closes the
 * listener to match the engine's run state. While the engine runs, the same tick reloads the
 * project's universe set every ten seconds. Snapshot combines the listener's current senders with
 * that cached set through the static Select rule. The listener field is shared with Snapshot under
 * a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Remote;
using NLog;
using Prism.Ioc;

namespace TorveRia.Support.ArtNet;

/// <summary>
/// Opens the Art-Net port while the engine runs, so the station can report foreign senders that
/// target a project universe. The listener is a diagnostic: port unavailable (or the
/// opt-out environment variable) leaves the rest running.
/// </summary>
public sealed class ForeignArtNetSenderWatch : IForeignArtNetSenderMonitor, IDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    public static readonly TimeSpan RecentWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ProjectRefresh = TimeSpan.FromSeconds(10);

    private readonly IContainerProvider _services;
    private readonly object _lock = new();
    private ArtNetListener _listener;
    private Timer _timer;
    private bool _disabled;
    private HashSet<int> _projectUniverses = new();
    private DateTime _projectStamp = DateTime.MinValue;

    public ForeignArtNetSenderWatch(IContainerProvider services)
    {
        _services = services;
        // The watch is turned off only when the variable equals exactly "1". A disabled watch
        // never starts its timer, so Snapshot stays empty.
        _disabled = System.Environment.GetEnvironmentVariable("LS_DISABLE_FOREIGN_ARTNET_WATCH") == "1";
    }

    /// <summary>The Art-Net UDP port watched.</summary>
    public int Port { get; init; } = ArtNetListener.DefaultPort;

    public void Start()
    {
        // Calling Start again while already running does nothing. After Stop clears the timer,
        // Start can run again.
        if (_disabled || _timer != null) return;
        // The first tick comes two seconds after Start, then one every two seconds.
        _timer = new Timer(_ => OnTick(), null, Tick, Tick);
    }

    public void Stop()
    {
        _timer?.Dispose(); _timer = null;
        // Stop clears the timer and the listener, so a later Start begins from a fresh state.
        lock (_lock) { _listener?.Dispose(); _listener = null; }
    }

    private void OnTick()
    {
        try
        {
            bool running = IsEngineRunning();
            lock (_lock)
            {
                if (running && _listener == null)
                {
                    // The listener is kept only if Start succeeds. On failure it is disposed and
                    // _listener stays null, so the next tick tries the port again.
                    var l = new ArtNetListener(Port, null, true);
                    try { l.Start(); _listener = l; }
                    catch (System.Exception ex) { Log.Info("Foreign Art-Net watch: port not available ({0})", ex.Message); l.Dispose(); }
                }
                else if (!running && _listener != null) { _listener.Dispose(); _listener = null; }
            }
            // _projectStamp starts at MinValue, so the first running tick loads the universes at
            // once.
            if (running && System.DateTime.UtcNow - _projectStamp > ProjectRefresh)
            {
                _projectUniverses = ProjectUniverses();
                _projectStamp = System.DateTime.UtcNow;
            }
        }
        catch (System.Exception ex)
        {
            Log.Warn(ex, "Foreign Art-Net watch tick failed");
        }
    }

    private bool IsEngineRunning()
    {
        // Any exception while reading the engine state counts as not running, which closes the
        // listener.
        try { return NorraNia.LSEngine.Instance?.ArtNetEngine?.Status == RunStatus.Running; }
        catch (System.Exception) { return false; }
    }

    /// <summary>Universes the broadcast output ports target.</summary>
    private HashSet<int> ProjectUniverses()
    {
        var set = new HashSet<int>();
        try
        {
            var project = _services?.Resolve<ICurrentLsProjectService>()?.CurrentProject;
            // With no project, the set is empty and Select then reports no senders.
            if (project == null) return set;
            foreach (var conv in project.ArtNetProjectData.AllConverters())
            {
                if (conv.PortList == null) continue;
                foreach (var port in conv.PortList.ToArray())
                {
                    if (conv.BroadcastMode != ArtNetInSendReceiveType.Broadcast) continue;
                    // Each port adds at most 256 universes. For example, start 1 and last 1000
                    // adds only universes 1 to 256.
                    for (int i = port.StartUniverse1; i <= port.LastUniverse1 && i - port.StartUniverse1 < 256; i++) set.Add(i);
                }
            }
        }
        catch (System.Exception ex)
        {
            Log.Debug(ex, "Foreign Art-Net watch: project universes unavailable");
        }
        return set;
    }

    public IReadOnlyList<ForeignArtNetSender> Snapshot()
    {
        ArtNetListener l;
        lock (_lock) l = _listener;
        // Returns an empty list whenever the listener is closed.
        if (l == null) return System.Array.Empty<ForeignArtNetSender>();
        return Select(l.Snapshot(), _projectUniverses, System.DateTime.Now, System.Environment.TickCount64);
    }

    /// <summary>The pure rule, for tests: data-active senders that target a project universe.</summary>
    public static IReadOnlyList<ForeignArtNetSender> Select(IEnumerable<ArtNetListener.Sender> senders, ISet<int> projectUniverses, System.DateTime now, long nowMs)
    {
        var list = new List<ForeignArtNetSender>();
        foreach (var s in senders)
        {
            // Skips this station's own sender, senders that sent no DMX, and any sender last seen
            // more than five seconds before now.
            if (s.Self || s.Dmx == 0 || now - s.Last > RecentWindow) continue;
            int[] hit;
            // The sender's universe set is read under its own lock. Only the first 32 matching
            // universes are kept.
            lock (s.Universes) hit = s.Universes.Where(projectUniverses.Contains).Take(32).ToArray();
            if (hit.Length == 0) continue;
            var name = s.LongName.Length > 0 ? s.LongName : s.ShortName;
            // The name falls back to ShortName when LongName is empty. The rate is measured over a
            // 5000 ms window and rounded to one decimal, so 12.345 becomes 12.3.
            list.Add(new ForeignArtNetSender(s.Address, name, hit, System.Math.Round(s.PacketsPerSecond(nowMs, 5000), 1)));
        }
        return list;
    }

    public void Dispose() => Stop();
}
