namespace TorveRia.Common.Calendar;

/// <summary>
/// Kind tag a calendar group block uses for the media it plays.
/// Duplicated as integers in the plain-JSON <c>PlayTarget.Kind</c> field
/// (see <see cref="CalendarPlayTarget"/>). Keep the two in sync if either
/// gains a value.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum CalendarGroupPlayKind
{
	/// <summary>A look from the media library.</summary>
	Scene = 1,
	/// <summary>A saved playlist (which may itself reference scenes, colours, cues).</summary>
	Playlist = 2,
	/// <summary>A preset blackout/whiteout look.</summary>
	Blackout = 3,
	/// <summary>A solid colour.</summary>
	Color = 4
}
