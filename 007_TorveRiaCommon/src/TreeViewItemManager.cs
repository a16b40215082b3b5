using System;
using System.Collections.Generic;
using System.Linq;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common;

/// <summary>
/// In-memory hierarchical item collection with full edit semantics.
/// The persistence-agnostic <see cref="Node"/> graph is its storage.
/// </summary>
public class TreeViewItemManager : IDisposable
{
    /// <summary>
    /// The root is never handed out as a top-level item; every public add places nodes among its
    /// children.
    /// </summary>
    private readonly Node _root = new() { Header = "root" };
    /// <summary>
    /// Keys compare by reference, so two equal but distinct items never share a node.
    /// </summary>
    private readonly Dictionary<object, Node> _tagCache =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Starting at -1 ensures the first Find rebuilds the cache before any lookup.
    /// </summary>
    private long _cachedTopologyVersion = -1;
    private readonly object _cacheLock = new();
    private bool _disposed;

    /// <summary>
    /// The root node. Its children are the top-level items; the root itself is a
    /// plain container.
    /// </summary>
    public Node Root => _root;

    /// <summary>
    /// Raised after a mutating operation. Listeners re-pull the tree.
    /// </summary>
    public event EventHandler<TreeChangedEventArgs> TreeChanged;

    private void RaiseTreeChanged(TreeChangeKind kind, Node affected = null,
                                  IReadOnlyList<Node> many = null)
        => TreeChanged?.Invoke(this, new TreeChangedEventArgs(kind, affected, many));

    // -- Collection edit API -----------------------------------------------

    /// <summary>Add items as top-level nodes under the root, raising the change event once.</summary>
    public IReadOnlyList<Node> AddRange(IEnumerable<INamedObject> items)
    {
        var added = new List<Node>();
        foreach (var it in items)
            added.Add(new Node { Tag = it });

        // A bulk event fires even when nothing was added, so listeners may see an empty list.
        if (added.Count == 1) _root.Nodes.Add(added[0]);
        else if (added.Count > 1) _root.Nodes.AddRange(added);

        RaiseTreeChanged(TreeChangeKind.Added, many: added);
        return added;
    }

    /// <summary>Remove nodes whose tag is one of the given items (identity match).</summary>
    public void RemoveRange(IEnumerable<INamedObject> items)
    {
        var matches = new List<Node>();
        foreach (var it in items)
        {
            // Items without a node are skipped rather than failing the whole removal.
            var n = Find(it);
            if (n != null) matches.Add(n);
        }
        // Only top-level nodes are removed from the root; a match found deeper in the tree is
        // still reported in the event.
        _root.Nodes.RemoveRange(matches);
        RaiseTreeChanged(TreeChangeKind.Removed, many: matches);
    }

    /// <summary>Add a single item as a top-level node under the root.</summary>
    public Node Add(INamedObject item)
    {
        var n = new Node { Tag = item };
        _root.Nodes.Add(n);
        RaiseTreeChanged(TreeChangeKind.Added, affected: n);
        return n;
    }

    /// <summary>
    /// Insert an item <i>below</i> (after) a single row, as the new next
    /// sibling. <paramref name="afterIndex"/> is the position of the row it is
    /// inserted BELOW (root children index).
    /// </summary>
    public Node Insert(INamedObject item, int afterIndex)
    {
        var n = new Node { Tag = item };
        // Clamping makes -1 insert at the front and any index past the end append, e.g. afterIndex
        // 9 with 3 children inserts at position 3.
        _root.Nodes.Insert(System.Math.Clamp(afterIndex + 1, 0, _root.Nodes.Count), n);
        RaiseTreeChanged(TreeChangeKind.Added, affected: n);
        return n;
    }

    /// <summary>
    /// Empty the manager. With <paramref name="dispose"/>, the subtree is
    /// disposed first.
    /// </summary>
    public void Clear(bool dispose = false)
    {
        // The subtree is disposed before the children are detached, so it is still reachable while
        // disposing.
        if (dispose) _root.DisposeSubtree();
        _root.Nodes.Clear();
        RaiseTreeChanged(TreeChangeKind.Cleared);
    }

    /// <summary>Resolve a path to a node.</summary>
    public bool TryGet(string path, out Node node)
        => PathHelper.TryResolve(_root, path, out node);

    /// <summary>
    /// Identity-based search for the node backing <paramref name="tag"/>.
    /// Uses a reference-identity cache scoped to this manager, rebuilt
    /// whenever Node.TopologyVersion has changed since the last build.
    /// </summary>
    public Node Find(object tag)
    {
        if (tag == null) return null;
        lock (_cacheLock)
        {
            // Any topology change anywhere bumps the shared version, so this also rebuilds after
            // edits made in other managers.
            if (_cachedTopologyVersion != Node.TopologyVersion)
                RebuildCache();

            // The identity check guards against a node whose tag was reassigned after the cache
            // was built.
            return _tagCache.TryGetValue(tag, out var n) && ReferenceEquals(n.Tag, tag)
                ? n
                : null;
        }
    }

    private void RebuildCache()
    {
        // The version is read before enumerating, so a change during the rebuild leaves the cache
        // stale and forces another rebuild.
        var version = Node.TopologyVersion;
        _tagCache.Clear();
        foreach (var n in _root.Enumerate())
            if (n.Tag != null) _tagCache[n.Tag] = n;
        _cachedTopologyVersion = version;
    }

    /// <summary>
    /// Add <paramref name="other"/>'s top-level items to this manager. With
    /// <paramref name="insertAfter"/>, they are inserted in order right after
    /// that node; otherwise appended.
    /// </summary>
    public void Merge(TreeViewItemManager other, Node insertAfter = null)
    {
        if (other == null) return;
        // An insertAfter node that is not a top-level child gives -1, which appends.
        int at = insertAfter == null ? -1 : _root.Nodes.IndexOf(insertAfter);
        var inserted = new List<Node>();
        foreach (var t in other._root.Nodes)
        {
            var item = t.Tag;
            if (item == null) continue;
            // Add and Insert each raise their own event, so listeners also see one Added event per
            // item before the Merged event; at++ keeps the items in their source order.
            var n = at < 0 ? this.Add(item) : this.Insert(item, at++);
            inserted.Add(n);
        }
        if (inserted.Count > 0) RaiseTreeChanged(TreeChangeKind.Merged, many: inserted);
    }

    /// <summary>Independent deep copy of the top-level nodes.</summary>
    public TreeViewItemManager DeepClone()
    {
        var copy = new TreeViewItemManager();
        foreach (var n in _root.Nodes) copy._root.Nodes.Add(n.DeepClone());
        // The event is raised on this manager, not on the copy.
        RaiseTreeChanged(TreeChangeKind.Cloned);
        return copy;
    }

    public void Dispose()
    {
        // Disposing twice is a no-op.
        if (_disposed) return;
        _root.DisposeSubtree();
        _disposed = true;
    }
}
