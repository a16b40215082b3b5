/*
 * Enumerates CPU temperature reading states; Pending, declared first, is the default value.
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
