namespace TorveRia.Common.Enums;

/// <summary>
/// Identifies which manager initiated a media item play action.
/// </summary>
public enum PlaySource
{
	/// <summary>Direct play from the Media Library Composition tab.</summary>
	MediaLibraryComposition,
	/// <summary>Automatic play triggered by the Calendar Event Manager.</summary>
	CalendarManager,
	/// <summary>Manual play triggered from the Playlist Manager window.</summary>
	PlaylistManager
}
