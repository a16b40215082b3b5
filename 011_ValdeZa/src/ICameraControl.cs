/*
 * Declares an interface that exposes a camera through a read-only property.
 */
using TorveRia.Common.Interfaces;
namespace ValdeZa
{
	public interface ICameraControl
	{
		ICamera Camera { get; }
	}
}
