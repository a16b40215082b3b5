
namespace TorveRia.Common.Interfaces;

/// <summary>
/// Provides program system information.
/// </summary>
public interface ISystemInfoService
{
    /// <summary>
    /// Measured rate; TargetFps is the requested one.
    /// </summary>
    public int Fps { get; }

    /// <summary>Requested render rate; null when unset.</summary>
    public int? TargetFps => null;

    /// <summary>
    /// Dropped-frame counter. Null when not available.
    /// </summary>
    public long? DroppedFrames => null;

    Version Version { get; }

    string ProgramName { get; }

    string DisplayVersion { get; }
}
