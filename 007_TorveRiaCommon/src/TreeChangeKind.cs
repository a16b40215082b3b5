namespace TorveRia.Common;

/// <summary>Kind of change applied to a tree of elements.</summary>
public enum TreeChangeKind
{
	/// <summary>
	/// Describes one change applied to a tree. Unknown is last, so adding a value before it shifts
	/// its implicit number.
	/// </summary>
	Added,
	Removed,
	Cleared,
	Merged,
	Cloned,
	Unknown
}
