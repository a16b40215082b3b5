using System.Net;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NorraNia.Audio.Network;

namespace BririTro;

/// <summary>
/// Captures what this PC plays (WASAPI loopback of the default output device) and sends it as VBAN
/// to the chosen host and zone. While started it follows the default device: it opens it when one
/// appears, reopens it when the user switches outputs, and waits for a new one when it is lost.
/// </summary>
public sealed class LoopbackSender : IDisposable
{
    private static readonly TimeSpan DevicePoll = TimeSpan.FromSeconds(3);

    private readonly VbanSender _vban = new();
    private readonly object _gate = new();
    private Timer? _poll;
    private WasapiRecorder? _capture;
    private MMDevice? _device;
    private bool _started;

    // Format of the open capture, read on the capture thread.
    private volatile int _channels;
    private volatile bool _isFloat;
    private float[] _silence = [];

    /// <summary>Capture opened, stopped or lost; raised on a background thread.</summary>
    public event Action? StateChanged;

    public bool PlayOnHost
    {
        set => _vban.Play = value;
    }

    /// <summary>The output device being captured; empty when there is none.</summary>
    public string DeviceName { get; private set; } = string.Empty;

    public bool IsCapturing { get; private set; }

    /// <summary>The device's mix rate; VBAN carries only the rates of its table.</summary>
    public int SampleRate { get; private set; }

    public bool SampleRateSupported => Array.IndexOf(VbanPacket.SampleRates, SampleRate) >= 0;

    public long Packets => _vban.Packets;

    public float TakePeak() => _vban.TakePeak();

    /// <summary>A null address sends nothing; the zone id becomes the VBAN stream name.</summary>
    public void SetTarget(IPAddress? address, int port, string zoneId) => _vban.SetTarget(address, port, zoneId);

    public void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
            // The device is opened on the timer's thread, so capture callbacks never go to the UI
            // thread's dispatcher.
            _poll = new Timer(_ => PollDevice(), null, TimeSpan.Zero, DevicePoll);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (!_started) return;
            _started = false;
            _poll?.Dispose();
            _poll = null;
            CloseCapture();
        }
        StateChanged?.Invoke();
    }

    private void PollDevice()
    {
        lock (_gate)
        {
            if (!_started) return;
            MMDevice? device = null;
            try
            {
                using var devices = new MMDeviceEnumerator();
                if (devices.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                    device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
            catch (COMException)
            {
            }

            if (_capture != null && device?.ID == _device?.ID)
            {
                device?.Dispose();
                return;
            }

            bool wasCapturing = IsCapturing;
            CloseCapture();
            if (device != null) OpenCapture(device);
            if (!wasCapturing && !IsCapturing) return;
        }
        StateChanged?.Invoke();
    }

    private void OpenCapture(MMDevice device)
    {
        WasapiRecorder? capture = null;
        try
        {
            capture = new WasapiRecorderBuilder().WithDevice(device).WithLoopbackCapture().Build();
            _isFloat = false;
            capture.DataAvailable += OnDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;
            capture.StartRecording();
            var format = capture.WaveFormat is WaveFormatExtensible extensible
                ? extensible.ToStandardWaveFormat()
                : capture.WaveFormat;
            _channels = format.Channels;
            SampleRate = format.SampleRate;
            // The shared-mode mix format is 32-bit float; other formats are not sent. Set last, so
            // the capture thread sends nothing before the format is known.
            _isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32;
            _capture = capture;
            _device = device;
            DeviceName = device.FriendlyName;
            IsCapturing = true;
        }
        catch (Exception)
        {
            // The device went away or refused loopback; the next poll tries again.
            capture?.Dispose();
            device.Dispose();
        }
    }

    private void CloseCapture()
    {
        var capture = _capture;
        var device = _device;
        _capture = null;
        _device = null;
        DeviceName = string.Empty;
        IsCapturing = false;
        if (capture == null) return;
        // Detached first, so the capture thread calls nothing here while it is being stopped.
        capture.DataAvailable -= OnDataAvailable;
        capture.RecordingStopped -= OnRecordingStopped;
        capture.Dispose();
        device?.Dispose();
    }

    private void OnDataAvailable(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        if (!_isFloat || buffer.IsEmpty) return;
        ReadOnlySpan<float> samples = MemoryMarshal.Cast<byte, float>(buffer);
        // A buffer flagged silent is sent as zeros, whatever it holds.
        if ((flags & AudioClientBufferFlags.Silent) != 0)
        {
            if (_silence.Length < samples.Length) _silence = new float[samples.Length];
            samples = _silence.AsSpan(0, samples.Length);
        }
        _vban.Send(samples, _channels, SampleRate);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // The device was lost (unplugged, disabled, format changed). Closing joins the capture
        // thread, so it is done off that thread; the next poll opens the new default device.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (_gate)
            {
                if (!ReferenceEquals(sender, _capture)) return;
                CloseCapture();
            }
            StateChanged?.Invoke();
        });
    }

    public void Dispose()
    {
        Stop();
        _vban.Dispose();
    }
}
