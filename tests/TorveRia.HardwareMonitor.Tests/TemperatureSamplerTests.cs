/*
 * Starts TemperatureSampler as a hosted service and waits for it to leave its initial Pending
 * status. It then checks that a failed sensor read is published as SensorUnavailable, with no CPU
 * or GPU value.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TorveRia.Web.Services;

namespace TorveRia.HardwareMonitor.Tests;

public class TemperatureSamplerTests
{
    [Fact]
    public async Task Failed_read_publishes_SensorUnavailable()
    {
        // Off Windows the reader's driver probe cannot load kernel32, so every read fails.
        var sampler = new TemperatureSampler(NullLogger<TemperatureSampler>.Instance);
        Assert.Equal(CpuTemperatureStatus.Pending, sampler.Current.Status);

        await sampler.StartAsync(CancellationToken.None);
        try
        {
            // Polls every 50 ms for up to 10 s; if the status never changes, the loop ends and the
            // remaining Pending status fails the assertion below.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (sampler.Current.Status == CpuTemperatureStatus.Pending && DateTime.UtcNow < deadline)
                await Task.Delay(50);
        }
        finally
        {
            await sampler.StopAsync(CancellationToken.None);
        }

        var snapshot = sampler.Current;
        Assert.Equal(CpuTemperatureStatus.SensorUnavailable, snapshot.Status);
        Assert.Null(snapshot.Cpu);
        Assert.Null(snapshot.Gpu);
    }
}
