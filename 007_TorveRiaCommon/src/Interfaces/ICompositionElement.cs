using System;
using System.ComponentModel;

namespace TorveRia.Common.Interfaces;

/// <summary>
/// Contract shared by every element inside a <see cref="ILSMediaItem"/> composition tree.
/// Implementations: <see cref="ILSComposition"/> (a leaf bound to an IMediaItem)
/// and <see cref="ILSFolder"/> (a group node that owns child elements).
/// </summary>
public interface ICompositionElement :
	ICloneable, INamedObject, IDisposable, ISelectable,
	INotifyPropertyChanged
{
	/// <summary>Whether a folder is expanded in the composition tree. Leaves ignore this.</summary>
	bool IsExpanded { get; set; }

	/// <summary>Cumulative Y of the row in tree space (unscaled). Computed by VMLSMediaItem.
	/// Used as the destination slot index when dragging leaves to a folder.</summary>
	double AbsoluteY { get; set; }

	/// <summary>Cumulative height of the row, including descendants when expanded.</summary>
	double AbsoluteHeight { get; set; }

	/// <summary>Direct children (always empty for leaves).</summary>
	CompositionElementCollection Children { get; }

	/// <summary>Parent in the tree, or <c>null</c> when this element is at the root.</summary>
	ICompositionElement? Parent { get; set; }

	/// <summary>
	/// True when a leaf's <see cref="IMediaItem"/> has been removed at app startup
	/// (e.g. the user deleted a scene XML on disk while TorveRia was closed).
	/// Always <c>false</c> for folders.
	/// </summary>
	bool IsMediaMissing { get; set; }

	/// <summary>True while the mouse hovers this row. Drives the row highlight.</summary>
	bool IsHovered { get; set; }

	/// <summary>True while this leaf is live on a layer and dragging/deleting its
	/// media is blocked. Always <c>false</c> for folders.</summary>
	bool IsLocked { get; set; }

	/// <summary>True while <see cref="IsLocked"/> is flashing its attention highlight.</summary>
	bool IsLockedFlash { get; set; }
}
