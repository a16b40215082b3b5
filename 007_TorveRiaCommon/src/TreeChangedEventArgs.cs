namespace TorveRia.Common;

/// <summary>
/// Event args for changes to a <see cref="TreeViewItemManager"/>. Listeners
/// refresh their flat view from the tree without diffing.
/// </summary>
public sealed class TreeChangedEventArgs : System.EventArgs
{
    /// <summary>What happened.</summary>
    public TreeChangeKind ChangeKind { get; }

    /// <summary>
    /// The single node the change concerns (added/removed/selected, …);
    /// null for bulk operations.
    /// </summary>
    public Node AffectedNode { get; }

    /// <summary>The nodes concerned by a bulk operation (added, removed or merged).</summary>
    public System.Collections.Generic.IReadOnlyList<Node> Extra { get; }

    /// <summary>
    /// Both optional arguments default to null, so a bulk event carries Extra and no AffectedNode,
    /// while a single add carries AffectedNode and no Extra.
    /// </summary>
    public TreeChangedEventArgs(TreeChangeKind kind, Node affectedNode = null,
                                System.Collections.Generic.IReadOnlyList<Node> extra = null)
    {
        ChangeKind = kind;
        AffectedNode = affectedNode;
        Extra = extra;
    }
}
