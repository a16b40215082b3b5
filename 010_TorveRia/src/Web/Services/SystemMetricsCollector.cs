/*
 * Holds the immutable snapshot records for system metrics and a fixed 36-byte little-endian packet
 * format for CPU and GPU temperatures plus a CPU temperature status. Encode writes a header (magic
 * value and version 1), a Unix-millisecond timestamp, two doubles in which NaN marks a missing
 * reading, and the status as an int. Decode reads the same layout back. It returns null for a
 * wrong length or header, a stale or future timestamp, an out-of-range reading, or a status that
 * disagrees with whether a CPU reading is present.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using LibreHardwareMonitor.Hardware;

namespace TorveRia.Web.Services;

public sealed record SystemMetricsSnapshot
{
    public DateTimeOffset Timestamp { get; init; }
    public double? CpuPercent { get; init; }
    public double? GpuPercent { get; init; }
    public double? RamPercent { get; init; }
    public long? MemoryUsedBytes { get; init; }
    public long? MemoryTotalBytes { get; init; }
    public double? DiskPercent { get; init; }
    public double? CpuTemperature { get; init; }
    /// <summary>
    /// Any snapshot built without setting this property reports the service as unavailable.
    /// </summary>
    public CpuTemperatureStatus CpuTemperatureStatus { get; init; } = CpuTemperatureStatus.ServiceUnavailable;
    public double? GpuTemperature { get; init; }
    public double? NetworkReceiveMbps { get; init; }
    public double? NetworkSendMbps { get; init; }
    public int Fps { get; init; }
    public int? TargetFps { get; init; }
    public long? DroppedFrames { get; init; }
    public TimeSpan ApplicationUptime { get; init; }
    public TimeSpan? ServerUptime { get; init; }
    public IReadOnlyList<SystemDriveSnapshot> Drives { get; init; } = [];
}

public sealed record SystemDriveSnapshot(
    string Name,
    string Label,
    long UsedBytes,
    long TotalBytes,
    double? BytesPerSecond);

internal sealed record HardwareTemperatureSnapshot(
    double? Cpu,
    double? Gpu,
    CpuTemperatureStatus Status,
    DateTimeOffset Timestamp);

internal static class TemperaturePipeProtocol
{
    public const string ServiceName = "TorveRiaHardwareMonitor";
    public const string PipeName = "TorveRia.HardwareMonitor.v1";

    /// <summary>
    /// The packet size is 4 (magic) + 4 (version) + 8 (timestamp) + 8 (CPU) + 8 (GPU) + 4 (status)
    /// = 36 bytes.
    /// </summary>
    public const int PacketSize = 36;
    private const int Magic = 0x4C53544D; // "LSTM"

    public static byte[] Encode(HardwareTemperatureSnapshot snapshot)
    {
        var packet = new byte[PacketSize];
        BinaryPrimitives.WriteInt32LittleEndian(packet, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4), 1);
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(8), snapshot.Timestamp.ToUnixTimeMilliseconds());
        BinaryPrimitives.WriteDoubleLittleEndian(packet.AsSpan(16), snapshot.Cpu ?? double.NaN);
        BinaryPrimitives.WriteDoubleLittleEndian(packet.AsSpan(24), snapshot.Gpu ?? double.NaN);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(32), (int)snapshot.Status);
        return packet;
    }

    public static HardwareTemperatureSnapshot? Decode(ReadOnlySpan<byte> data, DateTimeOffset now)
    {
        if (data.Length != PacketSize
            || BinaryPrimitives.ReadInt32LittleEndian(data) != Magic
            || BinaryPrimitives.ReadInt32LittleEndian(data[4..]) != 1)
        {
            return null;
        }

        var timestampMs = BinaryPrimitives.ReadInt64LittleEndian(data[8..]);
        // Only timestamps from 15 seconds before to 2 seconds after now are accepted. For example,
        // with now at 100000 ms, a packet stamped 84999 or 102001 is rejected.
        if (timestampMs < now.AddSeconds(-15).ToUnixTimeMilliseconds()
            || timestampMs > now.AddSeconds(2).ToUnixTimeMilliseconds())
        {
            return null;
        }

        var cpu = BinaryPrimitives.ReadDoubleLittleEndian(data[16..]);
        var gpu = BinaryPrimitives.ReadDoubleLittleEndian(data[24..]);
        var status = (CpuTemperatureStatus)BinaryPrimitives.ReadInt32LittleEndian(data[32..]);
        // The status must be 0 to 4. It must also be Available exactly when the CPU value is not
        // NaN, so Available with NaN is rejected.
        if (!Valid(cpu) || !Valid(gpu) || (int)status is < 0 or > 4
            || (status == CpuTemperatureStatus.Available) == double.IsNaN(cpu))
        {
            return null;
        }

        return new HardwareTemperatureSnapshot(
            double.IsNaN(cpu) ? null : cpu,
            double.IsNaN(gpu) ? null : gpu,
            status,
            DateTimeOffset.FromUnixTimeMilliseconds(timestampMs));
    }

    /// <summary>
    /// NaN passes as a missing reading. Any other value must be finite, above 0 and at most 150, so
    /// 0 or 150.5 fails.
    /// </summary>
    private static bool Valid(double value)
        => double.IsNaN(value) || (double.IsFinite(value) && value is > 0 and <= 150);
}
