/*
 * Undoable edits of the scene tree: importing, creating, deleting, grouping and moving nodes into
 * a folder. Each command gathers what it needs in its constructor. ExecuteOverride applies the
 * change and UnExecuteOverride reverses it, so redo reuses the same nodes. ScenePlace records a
 * node's parent and index before anything moves. Topmost drops nodes whose ancestor is also given,
 * so each subtree is handled once through its top node. Restores run backwards through the
 * recorded list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraNia;
using Prism.Events;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace TorveRiaWPFControls.Commands
{
    /// <summary>Where a node sat in the scene tree, so an undo can put it back.</summary>
    internal readonly record struct ScenePlace(Node Node, Node Parent, int Index)
    {
        /// <summary>
        /// A node without a parent records index −1.
        /// </summary>
        public static ScenePlace Of(Node node) =>
            new ScenePlace(node, node.Parent, node.Parent?.Nodes.IndexOf(node) ?? -1);

        /// <summary>
        /// Detaches the node from wherever it is now, then reinserts it. The index is clamped
        /// because the sibling count may have changed; a recorded null parent leaves the node
        /// detached.
        /// </summary>
        public void Restore()
        {
            Node.Remove();
            if (Parent is null) return;
            Parent.Nodes.Insert(Math.Clamp(Index, 0, Parent.Nodes.Count), Node);
        }

        /// <summary>Nodes whose ancestor is also in the list travel with that ancestor.</summary>
        public static List<Node> Topmost(IEnumerable<Node> nodes)
        {
            // The set removes duplicates; the result follows the set's enumeration order.
            var set = new HashSet<Node>(nodes);
            // Example: a folder F and its child c both given → only F is kept.
            return set.Where(n => !Ancestors(n).Any(set.Contains)).ToList();
        }

        public static IEnumerable<Node> Ancestors(Node node)
        {
            // Walks from the direct parent up to the root.
            for (Node p = node.Parent; p is not null; p = p.Parent) yield return p;
        }
    }

    /// <summary>Adds scene objects (or a prepared folder) under the scene root as one undo step.</summary>
    public class ImportSceneObjectsCommand : GlobalUndoRelayCommand
    {
        private readonly IScene _scene;
        private readonly IEventAggregator _events;
        private readonly List<Node> _nodes;

        /// <summary>
        /// Each item is wrapped in a fresh node that is kept for every redo.
        /// </summary>
        public ImportSceneObjectsCommand(IScene scene, IEnumerable<SceneItem> items, IEventAggregator events)
            : this(scene, items.Select(i => new Node { Tag = i }), events)
        {
        }

        /// <summary>
        /// A prepared folder is added as a single node together with its subtree.
        /// </summary>
        public ImportSceneObjectsCommand(IScene scene, Node root, IEventAggregator events)
            : this(scene, new[] { root }, events)
        {
        }

        private ImportSceneObjectsCommand(IScene scene, IEnumerable<Node> nodes, IEventAggregator events)
        {
            _scene = scene;
            _events = events;
            // Materialized once, so execute, undo and redo all work on the same node instances.
            _nodes = nodes.ToList();
        }

        public override string CommandName { get; set; } = "Import scene objects";

        /// <summary>
        /// An empty list reports no effect.
        /// </summary>
        public override bool HasEffect => _nodes.Count > 0;

        public override bool CanExecute(object parameter) => _scene is not null;

        protected override void ExecuteOverride(object parameter)
        {
            foreach (var node in _nodes) _scene.Add(node);
            // The light mesh is rebuilt after the tree changes.
            _scene.UpdateLightMesh();
        }

        protected override void UnExecuteOverride(object parameter)
        {
            foreach (var node in _nodes) _scene.Remove(node);
            _scene.UpdateLightMesh();
        }
    }

    /// <summary>Adds one scene object under the scene root.</summary>
    public class CreateSceneItemCommand : GlobalUndoRelayCommand
    {
        private readonly IScene _scene;
        private readonly Node _node;

        public CreateSceneItemCommand(IScene scene, SceneItem item)
        {
            _scene = scene;
            // The node is made once, so redo re-adds the same node.
            _node = new Node { Tag = item };
            CommandName = "Create " + item.Header;
        }

        public override string CommandName { get; set; }

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter) => _scene.Add(_node);

        protected override void UnExecuteOverride(object parameter) => _scene.Remove(_node);
    }

    /// <summary>Deletes scene nodes with what they hold; undo puts each back at its place.</summary>
    public class DeleteSceneCommand : GlobalUndoRelayCommand
    {
        private readonly IScene _scene;
        private readonly List<ScenePlace> _places;

        public DeleteSceneCommand(IScene scene, IEnumerable<Node> nodes)
        {
            _scene = scene;
            // Places are captured at construction; a later execute and undo restore these indices,
            // clamped to the list sizes.
            _places = ScenePlace.Topmost(nodes).Select(ScenePlace.Of).ToList();
        }

        public override string CommandName { get; set; } = "Delete scene objects";

        public override bool HasEffect => _places.Count > 0;

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            foreach (var place in _places) _scene.Remove(place.Node);
            _scene.UpdateLightMesh();
        }

        protected override void UnExecuteOverride(object parameter)
        {
            // Restores in reverse of the recorded order.
            for (int i = _places.Count - 1; i >= 0; i--) _places[i].Restore();
            _scene.UpdateLightMesh();
        }
    }

    /// <summary>Puts the given nodes into a new folder, placed where the first of them was.</summary>
    public class GroupSelectedCommand : GlobalUndoRelayCommand
    {
        private readonly IScene _scene;
        private readonly List<ScenePlace> _places;
        private readonly Group _group;

        public GroupSelectedCommand(IScene scene, IEnumerable<Node> nodes, string name, string color)
        {
            _scene = scene;
            _places = ScenePlace.Topmost(nodes).Select(ScenePlace.Of).ToList();
            _group = new Group(name, color);
        }

        public override string CommandName { get; set; } = "Group";

        /// <summary>The folder's node once the command ran.</summary>
        public Node GroupNode { get; private set; }

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            // ??= keeps one folder node across redo, so nodes restored by undo can return into it.
            GroupNode ??= new Node { Tag = _group };
            // Uses the first recorded node's parent, or the tree root when nothing was given or
            // that node had no parent.
            Node parent = _places.Count > 0 ? _places[0].Parent ?? _scene.TreeViewManager.Root : _scene.TreeViewManager.Root;
            // The index is read before any removal. Example: the first node sat at 3 of 4
            // siblings, and it and one sibling are removed; 2 remain, so 705 clamps the index to 2
            // and the folder goes last.
            int index = _places.Count > 0 && _places[0].Parent is not null ? _places[0].Index : parent.Nodes.Count;
            foreach (var place in _places) place.Node.Remove();
            parent.Nodes.Insert(Math.Clamp(index, 0, parent.Nodes.Count), GroupNode);
            // Nodes join the folder in recorded order.
            foreach (var place in _places) GroupNode.Nodes.Add(place.Node);
        }

        protected override void UnExecuteOverride(object parameter)
        {
            // The folder is detached first; each Restore then takes its node out of the folder and
            // back to its old place.
            GroupNode.Remove();
            for (int i = _places.Count - 1; i >= 0; i--) _places[i].Restore();
        }
    }

    /// <summary>
    /// Moves nodes into a folder (or the root). A node already in the target, the target itself and
    /// a folder that holds the target stay where they are.
    /// </summary>
    public class MoveSelectedToGroupCommand : GlobalUndoRelayCommand
    {
        private readonly List<ScenePlace> _places;
        private readonly Node _target;

        public MoveSelectedToGroupCommand(IScene scene, IEnumerable<Node> nodes, Node target)
        {
            _target = target;
            // The target and all its ancestors: moving any of them into the target would put a
            // node inside itself.
            var ancestorsOfTarget = new HashSet<Node>(ScenePlace.Ancestors(target)) { target };
            _places = ScenePlace.Topmost(nodes)
                .Where(n => n.Parent != target && !ancestorsOfTarget.Contains(n))
                .Select(ScenePlace.Of).ToList();
        }

        public override string CommandName { get; set; } = "Move to folder";

        public override bool HasEffect => _places.Count > 0;

        public override bool CanExecute(object parameter) => true;

        protected override void ExecuteOverride(object parameter)
        {
            // A node is removed and appended to the end of the target, in recorded order.
            foreach (var place in _places)
            {
                place.Node.Remove();
                _target.Nodes.Add(place.Node);
            }
        }

        protected override void UnExecuteOverride(object parameter)
        {
            // Undo walks the places backwards, putting each node back at its clamped index.
            for (int i = _places.Count - 1; i >= 0; i--) _places[i].Restore();
        }
    }
}
