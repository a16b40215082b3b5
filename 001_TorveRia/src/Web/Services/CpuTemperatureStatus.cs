/*
 * The states a CPU temperature reading can be in, carried by each snapshot.
 */
using SmartAssembly.Attributes;

namespace TorveRia.Web.Services;

[DoNotObfuscateType]
public enum CpuTemperatureStatus
{
    Pending,
    Available,
    DriverUnavailable,
    AccessDenied,
    SensorUnavailable,
    ServiceUnavailable
}
