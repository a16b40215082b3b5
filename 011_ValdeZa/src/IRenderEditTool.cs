using TorveRia.Common.Interfaces;
using NorraNia.Engine.Controls;
using OpenTK.Mathematics;

namespace ValdeZa;

/// <summary>
/// Edit tool that draws its own overlay in the viewport for the given camera.
/// </summary>
public interface IRenderEditTool
{
	/// <summary>
	/// Called with the camera of the viewport currently being drawn.
	/// </summary>
	void Render(ICamera camera);
}
