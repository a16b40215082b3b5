namespace TorveRia.Web.Services;

/// <summary>
/// One load snapshot: CPU, GPU, RAM and disk readings with their timestamp.
/// </summary>
public sealed record SystemLoadSample(long Timestamp, double? Cpu, double? Gpu, double? Ram, double? Disk)
{
    /// <summary>The value of the metric at index 0=CPU,1=GPU,2=RAM,3=Disk, or null when not reported.</summary>
    public double? Value(int metric) => metric switch
    {
        0 => Cpu,
        1 => Gpu,
        2 => Ram,
        3 => Disk,
        _ => null
    };
}
