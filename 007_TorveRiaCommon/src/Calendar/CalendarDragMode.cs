namespace TorveRia.Common.Calendar;

/// <summary>What a calendar block drag gesture is doing.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum CalendarDragMode
{
	/// <summary>Block body drag - move start by the delta.</summary>
	Move,
	/// <summary>Left-edge drag - resize start only.</summary>
	ResizeStart,
	/// <summary>Right-edge drag - resize end only.</summary>
	ResizeEnd
}
