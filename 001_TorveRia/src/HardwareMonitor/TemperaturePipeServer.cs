/*
 * Serves the latest temperature snapshot over a local named pipe, writing one encoded snapshot to
 * each client that connects. ExecuteAsync waits for a client, keeps that pipe instance as the
 * connection, opens the next listening instance at once, and then writes the encoded
 * `sampler.Current` within one second. CreateListener builds each instance with the same access
 * rules.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using TorveRia.Web.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorveRia.HardwareMonitor;

[SupportedOSPlatform("windows")]
internal sealed class TemperaturePipeServer(TemperatureSampler sampler, ILogger<TemperaturePipeServer> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Only this first instance passes FirstPipeInstance, so startup fails if another process
        // already owns the pipe name.
        var listener = CreateListener(true);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await listener.WaitForConnectionAsync(stoppingToken);
                using var connection = listener;
                // The replacement listener is created before writing, so a second client can
                // connect while this one is served; the instance limit of 2 allows exactly this
                // overlap.
                listener = CreateListener(false);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // The one-second limit stops a client that never reads from blocking the loop; a
                // host shutdown still ends the loop through the outer catch.
                timeout.CancelAfter(TimeSpan.FromSeconds(1));
                try
                {
                    await connection.WriteAsync(TemperaturePipeProtocol.Encode(sampler.Current), timeout.Token);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // The client stopped reading. Dispose it and accept another connection.
                }
                catch (IOException exception)
                {
                    logger.LogDebug(exception, "Temperature client disconnected");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Disposes whichever instance is still waiting; each served connection is disposed by
            // its `using` at the end of its iteration.
            listener.Dispose();
        }
    }

    private static NamedPipeServerStream CreateListener(bool first)
    {
        var security = new PipeSecurity();
        // Blocks inherited rules and does not keep them, so only the rules added below apply.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        // Authenticated users get read-only access, which matches the outbound-only pipe
        // direction.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.Read,
            AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            "TorveRia.HardwareMonitor.v1",
            PipeDirection.Out,
            2,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None),
            0,
            4096,
            security);
    }
}
