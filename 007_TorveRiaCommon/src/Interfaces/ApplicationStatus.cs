namespace TorveRia.Common.Interfaces;

/// <summary>
/// The program's run state: None while it runs normally (the renderer draws only then),
/// Stopped before it has started and after it stops.
/// </summary>
public enum ApplicationStatus
{
    None,
    Stopped
}
