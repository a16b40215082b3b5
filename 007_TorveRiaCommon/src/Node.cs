using TorveRia.Common.Interfaces;
using Newtonsoft.Json;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TorveRia.Common
{
	/// <summary>
	/// Ordered tree node with automatic parent assignment when children are added.
	/// </summary>
	public sealed class Node : BaseViewModel, INamedObject, IComparable<Node>, IComparable
	{
		/// <summary>
		/// Shared by every Node in every tree, so a change anywhere advances them; readers compare
		/// against a value they saved to detect change.
		/// </summary>
		private bool _isExpanded;
		private static long _topologyVersion = 0;
		private static long _expandVersion = 0;

		/// <summary>
		/// Gets a value indicating changes in trees occur.
		/// </summary>
		public static long TopologyVersion => Interlocked.Read(ref _topologyVersion);

		/// <summary>
		/// Gets a value indicating when tree is expanded or collapsed.
		/// </summary>
		public static long ExpandVersion => Interlocked.Read(ref _expandVersion);
		/// <summary>
		/// Backing collection for direct child nodes.
		/// </summary>
		private readonly FastObservableCollection<Node> _nodes;

		public Node()
		{
			_nodes = new FastObservableCollection<Node>();
			// Children added to the list get this node as their parent.
			_nodes.CollectionChanged += OnNodesChanged;
		}
		/// <summary>
		/// Gets or sets the parent node.
		/// </summary>
		private Node _parent = null;
		/// <summary>
		/// Gets or sets the parent node.
		/// </summary>
		public Node? Parent
		{
			get => _parent;
			set
			{
				if (_parent == value) return;
				_parent = value;
				// An empty name tells listeners that every property changed, since Depth, Root and
				// the sibling lookups all depend on Parent.
				OnPropertyChanged(string.Empty);
				// Depth, hidden/locked state and nearest group colour depend on the whole ancestor
				// chain, so the whole subtree must re-raise them.
				NotifyAncestorVisibilityChanged();
			}
		}
		private bool _isSelected = false;
		public bool IsSelected
		{
			get { return _isSelected; }
			set
			{
				if (_isSelected == value) return;
				_isSelected = value;
				OnPropertyChanged(string.Empty);
			}
		}
		private bool _isMainSelected = false;
		public bool IsMainSelected
		{
			get { return _isMainSelected; }
			set
			{
				if (_isMainSelected == value) return;
				_isMainSelected = value;
				OnPropertyChanged(string.Empty);
			}
		}
		private bool _isLastMainSelected = false;
		public bool IsLastMainSelected
		{
			get { return _isLastMainSelected; }
			set
			{
				if (_isLastMainSelected == value) return;
				_isLastMainSelected = value;
				OnPropertyChanged(string.Empty);
			}
		}
		private bool _isHandleOwnerSelected = false;
		public bool IsHandleOwnerSelected
		{
			get { return _isHandleOwnerSelected; }
			set
			{
				if (_isHandleOwnerSelected == value) return;
				_isHandleOwnerSelected = value;
				OnPropertyChanged(nameof(IsHandleOwnerSelected));
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether the node is expanded.
		/// </summary>
		public bool IsExpand
		{
			get { return _isExpanded; }
			set
			{
				if (_isExpanded == value) return;
				_isExpanded = value;
				// Filter changes advance this same counter, so it changes whenever the set of
				// shown rows may change.
				Interlocked.Increment(ref _expandVersion);
				OnPropertyChanged(string.Empty);
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether the node is visible when the filter is enabled.
		/// </summary>
		private bool _filterVisible;
		public bool FilterVisible
		{
			get { return _filterVisible; }
			set
			{
				if (_filterVisible == value) return;
				_filterVisible = value;
				Interlocked.Increment(ref _expandVersion);
				OnPropertyChanged(string.Empty);
			}
		}
		private bool _isAlternateRow = false;
		public bool IsAlternateRow
		{
			get { return _isAlternateRow; }
			set
			{
				if (_isAlternateRow == value) return;
				_isAlternateRow = value;
				OnPropertyChanged(string.Empty);
			}
		}
		/// <summary>
		/// Gets or sets the object associated with this node.
		/// </summary>
		private INamedObject? _tag;
		public INamedObject? Tag
		{
			get => _tag;
			set
			{
				if (_tag == value) return;
				// Unsubscribe from the old tag so a replaced tag no longer raises changes on this
				// node.
				if (_tag is INotifyPropertyChanged oldNotify)
					oldNotify.PropertyChanged -= OnTagPropertyChanged;
				_tag = value;
				if (_tag is INotifyPropertyChanged newNotify)
					newNotify.PropertyChanged += OnTagPropertyChanged;
				OnPropertyChanged(string.Empty);
			}
		}

		/// <summary>
		/// Gets the collection of child nodes.
		/// </summary>
		public FastObservableCollection<Node> Nodes => _nodes;
		/// <summary>
		/// Gets or sets the header text for untagged nodes.
		/// </summary>
		private string _header;

		[JsonIgnore()]
		public bool IsHiddenByAncestorGroup
		{
			get
			{
				// The walk starts at Parent, so a node's own group tag never hides it; any one
				// hidden ancestor is enough.
				for (Node? node = Parent; node is not null; node = node.Parent)
				{
					if (node.Tag is IGroupVisibility group && !group.Visible)
						return true;
				}

				return false;
			}
		}

		[JsonIgnore()]
		public bool IsLockedByAncestorGroup
		{
			get
			{
				for (Node? node = Parent; node is not null; node = node.Parent)
				{
					if (node.Tag is IGroupLock lockable && lockable.Locked)
						return true;
				}

				return false;
			}
		}

		private void OnTagPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Header))
			{
				OnPropertyChanged(nameof(Header));
				return;
			}

			// Lock, colour and visibility of this node's tag affect only the derived state of its
			// descendants.
			if (e.PropertyName == nameof(IGroupLock.Locked) && Tag is IGroupLock)
			{
				NotifyDescendantsAncestorVisibilityChanged();
				return;
			}

			if (e.PropertyName == nameof(IColorTag.Color) && Tag is IColorTag)
			{
				OnPropertyChanged(nameof(TagColor));
				OnPropertyChanged(nameof(Tag));
				NotifyDescendantsAncestorVisibilityChanged();
				return;
			}

			if (e.PropertyName != nameof(IGroupVisibility.Visible) || Tag is not IGroupVisibility)
				return;
			
			NotifyDescendantsAncestorVisibilityChanged();
		}

		private void NotifyAncestorVisibilityChanged()
		{
			OnPropertyChanged(nameof(IsHiddenByAncestorGroup));
			OnPropertyChanged(nameof(IsLockedByAncestorGroup));
			OnPropertyChanged(nameof(Depth));
			OnPropertyChanged(nameof(HasNearestGroup));
			OnPropertyChanged(nameof(NearestGroupTagColor));
			foreach (var child in _nodes.GetSnapshot())
				child.NotifyAncestorVisibilityChanged();
		}

		private void NotifyDescendantsAncestorVisibilityChanged()
		{
			foreach (var child in _nodes.GetSnapshot())
				child.NotifyAncestorVisibilityChanged();
		}

		/// <summary>
		/// The root is -1, so the root's direct children are 0; root &gt; A &gt; B gives B a depth
		/// of 1.
		/// </summary>
		public int Depth => (Parent != null) ? Parent.Depth + 1 : -1;

		private Node? FindNearestGroupAncestor()
		{
			for (Node? node = Parent; node is not null; node = node.Parent)
			{
				if (node.Tag is IColorTag)
					return node;
			}

			return null;
		}

		public bool HasNearestGroup => FindNearestGroupAncestor() is not null;
		public string? NearestGroupTagColor => FindNearestGroupAncestor()?.TagColor;

		public string? TagColor => (Tag as IColorTag)?.Color;

		public string Fixture => (Tag as INodeInfo)?.Fixture ?? string.Empty;
		public string RenderObjectType => (Tag as INodeInfo)?.RenderObjectType ?? string.Empty;
		public string Address => (Tag as INodeInfo)?.Address ?? string.Empty;

		/// <summary>
		/// Gets or sets the node display header.
		/// </summary>
		public string Header
		{
			// A tag's header always wins; _header is used only while Tag is null.
			get => Tag?.Header ?? _header;
			set
			{
				if (Tag is not null)
				{
					// No equality check here, so writing the same header through a tag still
					// raises change events.
					Tag.Header = value;
					OnPropertyChanged(string.Empty);
				}
				else
				{
					if (_header == value) return;
					_header = value;
					OnPropertyChanged(string.Empty);
				}
			}
		}

		/// <summary>
		/// Gets the previous sibling node.
		/// </summary>
		public Node? PrevNode
		{
			get
			{
				if (Parent is null) return null;
				return GetSibling(-1);
			}
		}
		/// <summary>
		/// Gets the next sibling node.
		/// </summary>
		public Node? NextNode
		{
			get
			{
				if (Parent is null) return null;
				return GetSibling(1);
			}
		}
		/// <summary>
		/// Gets the root node.
		/// </summary>
		public Node? Root
		{
			get
			{
				var parent = Parent;
				// Returns null for a parentless node, not the node itself.
				while (parent?.Parent is not null)
				{
					parent = parent.Parent;
				}
				return parent;
			}
		}
		/// <summary>
		/// Gets the direct child of the root node.
		/// </summary>
		public Node? ParentRoot
		{
			get
			{
				if (Parent is null) return null;
				var parent = Parent;
				// For a direct child of the root, this returns the root itself.
				while (parent.Parent?.Parent is not null)
				{
					parent = parent.Parent;
				}
				return parent;
			}
		}
		/// <summary>
		/// Enumerates the node and all descendants.
		/// </summary>
		public IEnumerable<Node> Enumerate()
		{
			yield return this;
			foreach (var node in _nodes.GetSnapshot())
			{
				foreach (var child in node.Enumerate())
				{
					yield return child;
				}
			}
		}
		/// <summary>
		/// Finds a node by its associated tag.
		/// </summary>
		public Node? FindByTag(object? tag)
		{
			// Reference comparison, and this node is checked first; a null tag matches the first
			// untagged node.
			return Enumerate().FirstOrDefault(n => n.Tag == tag);
		}
		/// <summary>
		/// Removes this node from its parent and returns the former parent.
		/// </summary>
		public Node? Remove()
		{
			if (Parent is null) return null;
			Parent._nodes.Remove(this);
			// Read the parent before clearing it; clearing it also re-raises ancestor state
			// through the subtree.
			var reff = Parent;
			Parent = null;
			return reff;
		}

		/// <summary>
		/// Compares nodes by display layout order.
		/// </summary>
		public int CompareTo(Node? other)
		{
			if (other is null) return 1;
			var compare = HeaderHelper.RemoveNumber(this.Header);
			var compareTo = HeaderHelper.RemoveNumber(other.Header);
			if (!compare.Equals(compareTo, StringComparison.Ordinal))
			{
				// Headers that differ once their numbers are removed are ordered by the full
				// header text. Otherwise they are ordered by the value from GetNumber.
				return string.Compare(Header, other.Header, StringComparison.Ordinal);
			}
			else
			{
				var emt = HeaderHelper.GetNumber(this.Header);
				var bmt = HeaderHelper.GetNumber(other.Header);
				return emt.CompareTo(bmt);
			}
		}

		/// <inheritdoc />
		int IComparable.CompareTo(object? obj)
		{
			var other = obj as Node;
			// Unlike the generic overload, which returns 1 for null, this throws for null as well
			// as for non-Node objects.
			if (other is null) throw new ArgumentException("Object is not a Node");
			return CompareTo(other);
		}
		/// <summary>
		/// Retrieves a sibling node using an offset from the current index.
		/// </summary>
		private Node? GetSibling(int offset)
		{
			var currentIndex = Parent!._nodes.IndexOf(this);
			var siblingIndex = currentIndex + offset;

			if (siblingIndex < 0 || siblingIndex >= Parent._nodes.Count)
				return null;

			return Parent._nodes[siblingIndex];
		}

		private void OnNodesChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			// Every change advances the counter, removals included. Removed children keep their
			// Parent here; Remove() clears it.
			Interlocked.Increment(ref _topologyVersion);
			if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				// Reset carries no NewItems, so every remaining child is reparented.
				foreach (var node in _nodes)
					node.Parent = this;
				return;
			}
			if (e.NewItems is null) return;
			foreach (var node in e.NewItems.OfType<Node>())
				node.Parent = this;
		}

		public override string ToString() => Header;

		public Node DeepClone()
		{
			// The copy starts with no parent. Setting IsExpand here advances the shared expand
			// counter.
			var copy = new Node { IsExpand = IsExpand, IsSelected = IsSelected };
			copy._header = _header;
			// A tag that is not ICloneable is shared, so both nodes subscribe to the same object.
			copy.Tag = Tag is ICloneable cloneable ? (INamedObject)cloneable.Clone() : Tag;

			foreach (var child in _nodes)
			{
				copy._nodes.Add(child.DeepClone());
			}

			return copy;
		}
		private bool _disposed = false;
		public void DisposeSubtree() => Dispose();
		public void Dispose()
		{
			// Repeat calls do nothing. Children go first, then the tag, then the list.
			if (_disposed) return;

			// Recursively dispose children
			foreach (var child in _nodes)
			{
				child.Dispose();
			}

			// Dispose the tag
			if (Tag is IDisposable disposableTag)
				disposableTag.Dispose();

			_nodes.Clear();

			_disposed = true;
		}
		
		public string GetPath()
		{
			// Indices are pushed leaf first, so the stack yields them root first. "0.2" is the
			// third child of the root's first child. The root gives an empty string.
			var stack = new Stack<int>();
			Node crt = this;
			while (crt.Parent is not null)
			{
				stack.Push(crt.Parent.Nodes.IndexOf(crt));
				crt = crt.Parent;
			}
			return string.Join('.', stack);
		}
	}
}
