using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace TorveRia.Web.Services;

/// <summary>
/// The web host's half of <see cref="TemperaturePipeProtocol"/>: ask the hardware monitor service,
/// over a local named pipe, for what it last read, without blocking and without failing when it
/// isn't there.
/// </summary>
internal sealed class TemperatureServiceClient
{
    private readonly ILogger _logger;
    private readonly string _pipeName;

    /// <summary>
    /// Null until the first read, so the first outcome is always logged whichever way it goes.
    /// </summary>
    private bool? _available;

    public TemperatureServiceClient(ILogger logger, string pipeName = TemperaturePipeProtocol.PipeName)
    {
        _logger   = logger;
        _pipeName = pipeName;
    }

    /// <summary>
    /// One sample, or <c>null</c> when the service is off, unreachable, too slow, or has no
    /// reading to give.
    /// </summary>
    public async Task<HardwareTemperatureSnapshot?> ReadAsync(CancellationToken cancellationToken)
    {
        // Connect, read one packet, let go. The ceiling is deliberately low and any failure is
        // simply "no reading" rather than an error.
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The one-second ceiling covers the connect and the read together, since both wait on
            // the same linked token.
            timeout.CancelAfter(TimeSpan.FromSeconds(1.0));

            using NamedPipeClientStream pipe = new(".", _pipeName, PipeDirection.In, PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous);

            await pipe.ConnectAsync(timeout.Token);

            // Fixed-size packet; ReadExactlyAsync throws if the pipe closes before all 36 bytes
            // arrive, which lands in the IOException branch.
            byte[] packet = new byte[36];
            await pipe.ReadExactlyAsync(packet, timeout.Token);

            HardwareTemperatureSnapshot? sample = TemperaturePipeProtocol.Decode(packet, DateTimeOffset.UtcNow);

            // A packet that decoded fine but said "no reading" counts exactly like an unreachable
            // service.
            ReportAvailability(available: sample is not null);

            return sample;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            ReportAvailability(available: false);

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReportAvailability(available: false);

            return null;
        }
    }

    private void ReportAvailability(bool available)
    {
        // Logs on transitions only, so a service that stays down does not write a line per poll.
        if (_available == available) return;

        _available = available;
        _logger.LogInformation("Hardware temperature service available: {Available}", available);
    }
}
