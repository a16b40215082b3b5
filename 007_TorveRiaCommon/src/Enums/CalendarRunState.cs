namespace TorveRia.Common.Enums;

/// <summary>Playback run state of the calendar event manager.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum CalendarRunState
{
	/// <summary>Manager is stopped and will not switch events.</summary>
	Stop,
	/// <summary>Manager is actively resolving and playing events.</summary>
	Run,
	/// <summary>Manager is paused while an event is running.</summary>
	Pause
}
