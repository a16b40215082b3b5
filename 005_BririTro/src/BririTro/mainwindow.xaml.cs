/*
 * Shows the link's status and keeps its network target in step with saved settings and discovered
 * hosts. It loads link settings, starts discovery and the loopback sender, and queues a Refresh
 * whenever either reports a change. Refresh chooses one of three panels (searching, zone picking
 * or streaming) from the hosts and the saved host key and zone id, then points the sender at the
 * chosen zone or clears its target. A 100 ms timer drives a level bar from the sender's peaks and
 * flags a missing device, an unsupported rate or silence. Strings maps resource keys to localized
 * text.
 */
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace BririTro;

/// <summary>
/// Minimal status window.
/// First launch auto-connects to the single host on the network or shows a
/// short list of zones; afterwards it reconnects and streams on its own.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Its Hosts list is the only input Refresh uses to choose a host and zone.
    /// </summary>
    private readonly Discovery _discovery = new();
    private readonly LoopbackSender _sender = new();
    /// <summary>
    /// Loaded once here; every handler that changes a setting calls Save at once.
    /// </summary>
    private readonly LinkSettings _settings = LinkSettings.Load();
    private readonly Forms.NotifyIcon _tray;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };

    /// <summary>
    /// Kept across Refresh calls: with several hosts and no saved match, the previous choice stays
    /// as long as it is still listed.
    /// </summary>
    private HostInfo? _host;
    private ZoneInfo? _zone;
    /// <summary>
    /// While set, Refresh keeps the pick panel up even when a single eligible zone would otherwise
    /// be chosen automatically.
    /// </summary>
    private bool _picking;                  // user chose to change zone
    /// <summary>
    /// Decays by 15% per tick unless a new peak is higher.
    /// </summary>
    private float _level;                   // display-smoothed peak
    /// <summary>
    /// MinValue makes the stream count as silent until the first peak above the threshold.
    /// </summary>
    private DateTime _lastSignal = DateTime.MinValue;
    /// <summary>
    /// Read from QueueRefresh, which runs on other threads.
    /// </summary>
    private volatile bool _exiting;         // process is shutting down

    public MainWindow(bool startInTray)
    {
        InitializeComponent();
        Title = Strings.Title;
        SearchText.Text = Strings.Searching;
        SearchHint.Text = Strings.SearchingHint;
        PickText.Text = Strings.PickZone;
        ChangeZoneButton.Content = Strings.ChangeZone;
        AutostartBox.Content = Strings.Autostart;
        ExitButton.Content = Strings.Exit;
        AutostartBox.IsChecked = LinkSettings.AutostartEnabled;

        // Values are assigned before the handlers are attached, so setting IsChecked here does not
        // fire the handlers and re-save the settings.
        EnabledToggle.IsChecked = _settings.Enabled;
        EnabledToggle.Checked += Enabled_Changed;
        EnabledToggle.Unchecked += Enabled_Changed;
        SoundToggle.Content = Strings.SoundOnHost;
        SoundToggle.ToolTip = Strings.SoundOnHostHint;
        SoundToggle.IsChecked = _settings.PlayOnHost;
        _sender.PlayOnHost = _settings.PlayOnHost;
        SoundToggle.Checked += Sound_Changed;
        SoundToggle.Unchecked += Sound_Changed;

        ManualLabel.Text = Strings.ManualAddress;
        ManualBox.ToolTip = Strings.ManualAddressHint;
        ManualBox.Text = _settings.ManualAddress ?? string.Empty;
        // Set before discovery starts, so the saved manual address is in place from the start.
        _discovery.ManualAddress = _settings.ManualAddress;

        _tray = new Forms.NotifyIcon
        {
            Icon = SystemIcons.Application,
            Visible = true,
            Text = Strings.Title,
            ContextMenuStrip = new Forms.ContextMenuStrip()
        };
        _tray.ContextMenuStrip.Items.Add(Strings.Show, null, (_, _) => ShowFromTray());
        _tray.ContextMenuStrip.Items.Add(Strings.Exit, null, (_, _) => ExitApp());
        _tray.DoubleClick += (_, _) => ShowFromTray();

        // Handlers are attached before discovery and the sender start, so no early change is
        // missed.
        _discovery.HostsChanged += QueueRefresh;
        _sender.StateChanged += QueueRefresh;
        _timer.Tick += (_, _) => Tick();

        _discovery.Start();
        // The sender runs only while enabled; Enabled_Changed starts and stops it later.
        if (_settings.Enabled) _sender.Start();
        _timer.Start();
        // Renders once immediately, before any event has arrived.
        Refresh();
    }

    private void QueueRefresh()
    {
        // Never touch a dispatcher that is shutting down: BeginInvoke on a shut-down
        // dispatcher throws. The UDP receive thread can still be mid-flight while we
        // tear down.
        if (_exiting || Dispatcher.HasShutdownStarted)
        {
            return;
        }
        Dispatcher.BeginInvoke(Refresh);
    }

    /// <summary>
    /// Rebuilds the whole UI state from settings and the current host list; it is safe to call
    /// repeatedly because it derives everything afresh except _host and _picking.
    /// </summary>
    private void Refresh()
    {
        if (_exiting)
        {
            return;
        }

        EnabledToggle.Content = Strings.LevelToggle;
        EnabledToggle.ToolTip = Strings.LevelToggleHint;
        SoundToggle.IsEnabled = _settings.Enabled;

        if (!_settings.Enabled)
        {
            _sender.SetTarget(null, 0, string.Empty);
            ShowPanel(SearchPanel);
            StatusText.Text = Strings.Disabled;
            SearchText.Text = Strings.Disabled;
            SearchHint.Text = Strings.DisabledHint;
            ManualPanel.Visibility = Visibility.Collapsed;
            _tray.Text = Strings.Title;
            SetDot(Muted());
            return;
        }

        SearchHint.Text = Strings.SearchingHint;
        ManualPanel.Visibility = Visibility.Visible;
        // Host choice: the host matching the saved key; otherwise the only host, if there is one;
        // otherwise the previous _host.
        var hosts = _discovery.Hosts;
        _host = hosts.FirstOrDefault(h => h.Key == _settings.HostKey)
            ?? (hosts.Count == 1 ? hosts[0] : _host);
        // Drops a previous host that discovery no longer lists.
        if (_host != null && hosts.All(h => h.Key != _host.Key)) _host = null;
        var eligible = _host?.Zones.Where(z => z.NetworkEnabled).ToList() ?? [];
        // A saved zone is restored only on the saved host, so zone 3 on host A does not select
        // zone 3 on host B.
        _zone = _host == null ? null : eligible.FirstOrDefault(z => z.Id == _settings.ZoneId && _host.Key == _settings.HostKey);
        // A sole eligible zone is picked automatically but not saved; saving happens only on a
        // zone click.
        if (_zone == null && _host != null && eligible.Count == 1 && !_picking) _zone = eligible[0];

        if (hosts.Count == 0)
        {
            ShowPanel(SearchPanel);
            // A null ZoneId means no zone is remembered, so "searching" is shown rather than "host
            // lost".
            SearchText.Text = _settings.ZoneId == null ? Strings.Searching : Strings.HostLost;
            SetDot(Muted());
            _sender.SetTarget(null, 0, string.Empty);
        }
        else if (_zone == null || _picking)
        {
            ShowPanel(PickPanel);
            SetDot(Warn());
            _sender.SetTarget(null, 0, string.Empty);
            BuildZoneButtons(hosts);
        }
        else
        {
            _picking = false;
            _sender.SetTarget(_host.Address, _host.Port, _zone.Id);
            ShowPanel(StreamPanel);
            // The host name is added only when more than one host could offer the same zone name.
            StreamText.Text = string.Format(Strings.StreamingTo, hosts.Count > 1 ? $"{_zone.Name} · {_host.Name}" : _zone.Name);
            DeviceText.Text = string.IsNullOrEmpty(_sender.DeviceName)
                ? Strings.NoDevice
                : string.Format(Strings.Device, _sender.DeviceName);
            _tray.Text = $"{Strings.Title} — {_zone.Name}";
        }
    }

    /// <summary>
    /// Clears and recreates the buttons on each call; the Tag tuple carries the host and zone to
    /// the click handler.
    /// </summary>
    private void BuildZoneButtons(System.Collections.Generic.IReadOnlyList<HostInfo> hosts)
    {
        ZoneButtons.Children.Clear();
        foreach (var host in hosts)
        {
            foreach (var zone in host.Zones.Where(z => z.NetworkEnabled))
            {
                var button = new Button { Style = (Style)FindResource("BigButton") };
                button.Content = hosts.Count > 1 ? $"{zone.Name}  ·  {host.Name}" : zone.Name;
                button.Tag = (host, zone);
                button.Click += ZoneButton_Click;
                ZoneButtons.Children.Add(button);
            }
        }
    }

    private void ZoneButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: (HostInfo host, ZoneInfo zone) }) return;
        _settings.HostKey = host.Key;
        _settings.ZoneId = zone.Id;
        // Saved before Refresh, because Refresh restores the zone from the saved ids.
        _settings.Save();
        _picking = false;
        Refresh();
    }

    /// <summary>
    /// Runs every 100 ms but does nothing unless the stream panel is showing.
    /// </summary>
    private void Tick()
    {
        if (StreamPanel.Visibility != Visibility.Visible) return;

        var peak = _sender.TakePeak();
        // Example: level 0.5 with peak 0 gives 0.425; a peak of 0.6 then lifts it to 0.6.
        _level = Math.Max(peak, _level * 0.85f);
        if (peak > 0.001f) _lastSignal = DateTime.UtcNow;

        var trackWidth = ((FrameworkElement)LevelBar.Parent).ActualWidth;
        // The square root widens quiet levels: 0.25 fills half the track; the clamp keeps the
        // width within 0 to the track width.
        LevelBar.Width = Math.Max(0, Math.Min(1, Math.Sqrt(_level))) * trackWidth;

        var silent = DateTime.UtcNow - _lastSignal > TimeSpan.FromSeconds(2);
        // Checked in priority order: no capture or device, then unsupported rate, then silence,
        // and only then OK.
        if (!_sender.IsCapturing || string.IsNullOrEmpty(_sender.DeviceName))
        {
            StreamHint.Text = Strings.NoDevice;
            SetDot(Warn());
        }
        else if (!_sender.SampleRateSupported)
        {
            StreamHint.Text = string.Format(Strings.UnsupportedRate, _sender.SampleRate);
            SetDot(Warn());
        }
        else if (silent)
        {
            StreamHint.Text = Strings.Silence;
            SetDot(Warn());
        }
        else
        {
            StreamHint.Text = string.Empty;
            SetDot(Ok());
        }

        PacketsText.Text = string.Format(Strings.PacketsSent, _sender.Packets);
    }

    private void ShowPanel(UIElement panel)
    {
        SearchPanel.Visibility = panel == SearchPanel ? Visibility.Visible : Visibility.Collapsed;
        PickPanel.Visibility = panel == PickPanel ? Visibility.Visible : Visibility.Collapsed;
        StreamPanel.Visibility = panel == StreamPanel ? Visibility.Visible : Visibility.Collapsed;
        // The header says "streaming" only with the stream panel; every other panel shows the
        // title.
        StatusText.Text = panel == StreamPanel ? Strings.Streaming : Strings.Title;
    }

    private void SetDot(System.Windows.Media.Brush brush) => StatusDot.Fill = brush;
    private System.Windows.Media.Brush Muted() => (System.Windows.Media.Brush)FindResource("Muted");
    private System.Windows.Media.Brush Warn() => (System.Windows.Media.Brush)FindResource("Warn");
    private System.Windows.Media.Brush Ok() => (System.Windows.Media.Brush)FindResource("Ok");

    private void Enabled_Changed(object sender, RoutedEventArgs e)
    {
        if (_exiting) return;
        _settings.Enabled = EnabledToggle.IsChecked == true;
        _settings.Save();
        if (_settings.Enabled)
        {
            _sender.Start();
        }
        else
        {
            // Also resets the meter, so a later enable starts with an empty bar that counts as
            // silent.
            _sender.SetTarget(null, 0, string.Empty);
            _sender.Stop();
            _level = 0;
            _lastSignal = DateTime.MinValue;
            LevelBar.Width = 0;
        }
        Refresh();
    }

    private void Sound_Changed(object sender, RoutedEventArgs e)
    {
        if (_exiting) return;
        _settings.PlayOnHost = SoundToggle.IsChecked == true;
        _sender.PlayOnHost = _settings.PlayOnHost;
        _settings.Save();
    }

    private void ManualBox_LostFocus(object sender, RoutedEventArgs e) => ApplyManualAddress();

    private void ManualBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) ApplyManualAddress();
    }

    /// <summary>
    /// Called on both lost focus and Enter, so it returns early when the value has not changed.
    /// </summary>
    private void ApplyManualAddress()
    {
        var value = ManualBox.Text.Trim();
        // A blank or whitespace-only entry clears the manual address (null).
        var manual = value.Length == 0 ? null : value;
        if (manual == _settings.ManualAddress) return;
        _settings.ManualAddress = manual;
        _settings.Save();
        _discovery.ManualAddress = manual;
    }

    /// <summary>
    /// Clears the saved zone but keeps the host key; with ZoneId null and _picking set, Refresh
    /// shows the pick panel.
    /// </summary>
    private void ChangeZone_Click(object sender, RoutedEventArgs e)
    {
        _picking = true;
        _settings.ZoneId = null;
        _settings.Save();
        Refresh();
    }

    private void Autostart_Changed(object sender, RoutedEventArgs e)
    {
        // Writes straight to the static autostart setting, not to the saved link settings.
        LinkSettings.AutostartEnabled = AutostartBox.IsChecked == true;
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => ExitApp();

    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitApp()
    {
        // Cleanup runs first, so events are detached before the dispatcher shuts down.
        Cleanup();
        System.Windows.Application.Current.Shutdown();
    }

    internal void Cleanup()
    {
        // Runs once before shutdown: fully stop capture and the socket so no thread can
        // call into the main window after it is gone.
        if (_exiting) return;
        // Set first, so pending Refresh calls and toggle handlers return early during teardown.
        _exiting = true;
        _timer.Stop();
        _discovery.HostsChanged -= QueueRefresh;
        _sender.StateChanged -= QueueRefresh;
        // Hidden before disposal so the icon leaves the notification area.
        _tray.Visible = false;
        _tray.Dispose();
        _sender.Dispose();
        _discovery.Dispose();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Closing the window exits the app; when ExitApp already ran, the flag prevents a second
        // shutdown.
        if (!_exiting) ExitApp();
    }
}

/// <summary>
/// Each property looks up its text on every access using the current UI culture.
/// </summary>
public static class Strings
{
    private static readonly System.Resources.ResourceManager Rm =
        new("BririTro.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// A missing resource returns the key itself, so the UI shows the key name rather than null.
    /// </summary>
    public static string Get(string key) =>
        Rm.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    public static string Title => Get(nameof(Title));
    public static string Enabled => Get(nameof(Enabled));
    public static string Disabled => Get(nameof(Disabled));
    public static string DisabledHint => Get(nameof(DisabledHint));
    public static string LevelToggle => Get(nameof(LevelToggle));
    public static string LevelToggleHint => Get(nameof(LevelToggleHint));
    public static string SoundOnHost => Get(nameof(SoundOnHost));
    public static string SoundOnHostHint => Get(nameof(SoundOnHostHint));
    public static string Searching => Get(nameof(Searching));
    public static string SearchingHint => Get(nameof(SearchingHint));
    public static string PickZone => Get(nameof(PickZone));
    public static string Streaming => Get(nameof(Streaming));
    public static string StreamingTo => Get(nameof(StreamingTo));
    public static string Silence => Get(nameof(Silence));
    public static string NoDevice => Get(nameof(NoDevice));
    public static string UnsupportedRate => Get(nameof(UnsupportedRate));
    public static string ChangeZone => Get(nameof(ChangeZone));
    public static string Autostart => Get(nameof(Autostart));
    public static string Exit => Get(nameof(Exit));
    public static string Show => Get(nameof(Show));
    public static string HostLost => Get(nameof(HostLost));
    public static string Device => Get(nameof(Device));
    public static string PacketsSent => Get(nameof(PacketsSent));
    public static string ManualAddress => Get(nameof(ManualAddress));
    public static string ManualAddressHint => Get(nameof(ManualAddressHint));
}
