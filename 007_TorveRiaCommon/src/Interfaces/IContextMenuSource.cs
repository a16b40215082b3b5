namespace TorveRia.Common.Interfaces;

/// <summary>
/// Implemented by view models that expose right-click context menu items.
/// The render control calls this before building its context menu,
/// allowing view-models to disable media item commands that the current play
/// file type does not support.
/// </summary>
public interface IContextMenuSource
{
	/// <summary>
	/// Evaluates and resets all context menu CanExecute flags to
	/// match the current active playback file type. Called immediately
	/// before the context menu is populated.
	/// </summary>
	void PrepareContextMenu();
}
