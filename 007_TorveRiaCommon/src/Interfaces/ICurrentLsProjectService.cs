namespace TorveRia.Common.Interfaces;

/// <summary>
/// Tracks the current project as a mutable cell with a loading-guard.
/// Consumers hold a reference to the cell rather than capturing the value at bind time.
/// While <c>IsLoading</c> is <c>true</c>, downstream change handlers must skip all work.
/// </summary>
public interface ICurrentLsProjectService
{
	/// <summary>
	/// The current project, or null if none has been set yet.
	/// Mutable so that <see cref="IProjectLifecycleService"/> can swap it atomically on Open/White/Black.
	/// Callers should subscribe to <see cref="Hub.Events.LSProjectLoadingEvent"/> and
	/// <see cref="Hub.Events.LSProjectLoadedEvent"/> instead of polling this property.
	/// </summary>
	ILSProject? CurrentProject { get; set; }

	/// <summary>
	/// True while a project load is in progress. Set to <c>true</c> by
	/// <see cref="BeginLoad"/> before the load sequence starts and back to
	/// <c>false</c> by <see cref="EndLoad"/> once it completes.
	/// </summary>
	bool IsLoading { get; }

	/// <summary>
	/// Marks the current project as loading and publishes a
	/// <see cref="Hub.Events.LSProjectLoadingEvent"/>. Any change handler that
	/// checks <c>IsLoading</c> before running will skip its work until
	/// <see cref="EndLoad"/> is called.
	/// </summary>
	void BeginLoad(TorveRia.Common.Interfaces.ILSProject project);

	/// <summary>
	/// Marks the load as complete and publishes a
	/// <see cref="Hub.Events.LSProjectLoadedEvent"/>.
	/// Must be called even when the load fails, so the guard is always released.
	/// </summary>
	void EndLoad();

	/// <summary>
	/// Resets the loading guard without publishing a loaded event.
	/// Used when a load is cancelled before it completes.
	/// </summary>
	void AbortLoad();
}
