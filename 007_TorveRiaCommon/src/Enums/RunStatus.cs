namespace TorveRia.Common.Enums;

/// <summary>
/// Play-state of the active entity. Shown on the taskbar button and used to gate actions.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum RunStatus
{
	/// <summary>
	/// Values start at 1, so a default(RunStatus) of 0 matches no named state.
	/// </summary>
	Running = 1,
	Paused = 2,
	Stopped = 3,
	Error = 4
}
