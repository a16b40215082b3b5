using TorveRia.HardwareMonitor;
using TorveRia.Web.Services;

// The hardware monitor runs as the Windows service "TorveRiaHardwareMonitor"; started from a console
// (or off Windows) it runs as a plain console host until Ctrl+C.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = TemperaturePipeProtocol.ServiceName);
// One sampler serves both jobs: it samples in the background and the pipe server hands out its
// latest snapshot.
builder.Services.AddSingleton<TemperatureSampler>();
builder.Services.AddHostedService(services => services.GetRequiredService<TemperatureSampler>());
// The pipe is created with Windows access rules, which exist only there.
if (OperatingSystem.IsWindows())
{
    builder.Services.AddHostedService<TemperaturePipeServer>();
}

builder.Build().Run();
