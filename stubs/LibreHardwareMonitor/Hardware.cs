// Stand-in for the LibreHardwareMonitor library: a plain replacement with only the members that
// TorveRia's HardwareTemperatureReader calls. It reads no hardware: a Computer lists no devices, so
// the reader finds no temperature sensors and reports no reading. On a real Windows machine the
// library itself takes its place.

using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Cpu,
}

public enum SensorType
{
    Temperature,
}

/// <summary>Names one device or sensor by its path, e.g. <c>/intelcpu/0</c>.</summary>
public sealed class Identifier(params string[] parts)
{
    public override string ToString() => "/" + string.Join("/", parts);
}

public interface ISensor
{
    string Name { get; }
    float? Value { get; }
    SensorType SensorType { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    Identifier Identifier { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    void Update();
}

/// <summary>
/// The set of devices to read. Enabling a kind of device adds the devices of that kind that the
/// machine has; this stand-in finds none.
/// </summary>
public sealed class Computer
{
    private readonly List<IHardware> _hardware = [];

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open()
    {
    }

    public void Close() => _hardware.Clear();
}
