/*
 * Base contract for patch elements: selectable, transformable, named, cloneable, with a port and
 * enable/render flags.
 */
using System.ComponentModel;

namespace TorveRia.Common.Interfaces;

public interface IBasePatchElement : ISelectedObject, ITransformer, INamedObject, ICloneable, INotifyPropertyChanged
{
	IPhysicalPort Port { get; set; }
	bool Enable { get; set; }
	bool Renderable { get; set; }
}
