namespace TorveRia.Common.Enums.Graphics;

/// <summary>Result of waiting on a GPU fence.</summary>
public enum WaitSyncStatus
{
	/// <summary>The sync object had already been signalled when the wait was issued.</summary>
	AlreadySignaled,
	/// <summary>The specified timeout expired before the sync object was signalled.</summary>
	TimeoutExpired,
	/// <summary>The sync object was signalled before the timeout expired.</summary>
	ConditionSatisfied,
	/// <summary>Wait failure due to an error.</summary>
	WaitFailed
}
