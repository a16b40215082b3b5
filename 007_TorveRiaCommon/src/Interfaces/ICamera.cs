/*
 * Describes a camera by double-precision view, projection and combined matrices, a viewport size,
 * position, forward direction and scale, with conversions between world and screen coordinates, a
 * reset, and saving into XML.
 */
using OpenTK.Mathematics;
using System.Drawing;
using System.Xml;

namespace TorveRia.Common.Interfaces;

public interface ICamera
{
	Matrix4d ViewMatrix { get; }
	Matrix4d ProjectionMatrix { get; }
	Size ViewportSize { get; set; }
	Matrix4d ViewProjection { get; }
	Vector3d Forward { get; }
	double Scale { get; set; }
	double ScaleScreen { get; }
	Vector3d Position { get; }
	string Header { get; set; }
	Vector2d ViewportToScreen(Vector4d worldPos);
	Vector3d ConvertScreenToWorldCoords(Vector3d eLocation);
	void SetViewPortSize(Size viewPortSize);
	void Reset();
	void SaveToXml(XmlDocument document, XmlNode cameraNode, SaveOptions options);
}
