namespace TorveRia.Common;

/// <summary>
/// One entry in the undo/redo history: the command item, its display
/// <see cref="Title"/>, whether it is the current entry and whether it has
/// been undone.
/// </summary>
public sealed class UndoHistoryEntry
{
    /// <summary>
    /// The entry is an immutable snapshot; a change of the current or undone state requires a new
    /// entry.
    /// </summary>
    public UndoHistoryEntry(CommandItem item, string title, bool isCurrent,
                            bool isUndone)
    {
        Item = item;
        Title = title;
        IsCurrent = isCurrent;
        IsUndone = isUndone;
    }

    public CommandItem Item { get; }
    public string Title { get; }
    public bool IsCurrent { get; }
    public bool IsUndone { get; }
}
