/*
 * Carries one encoded scene frame with its sequence number, kind, pixel size and optional camera
 * pose, all fixed at construction.
 */
namespace TorveRia.Common.Interfaces;

/// <summary>Ein codiertes Webszenen-Frame mit Sequenznummer.
/// 	Pose ist die mitgelieferte Kamerapose oder null.</summary>
public sealed class WebSceneFrame(long seq, WebSceneFrameKind kind, byte[] data, int width, int height, bool keyFrame = true, byte[]? init = null, WebSceneCameraPose? pose = null)
{
	public WebSceneCameraPose? Pose { get; } = pose;
	public long Seq { get; } = seq;
	public WebSceneFrameKind Kind { get; } = kind;
	public byte[] Data { get; } = data;
	public int Width { get; } = width;
	public int Height { get; } = height;
	/// <summary>
	/// Is true when the constructor argument is left out, while Init and Pose default to null.
	/// </summary>
	public bool KeyFrame { get; } = keyFrame;
	public byte[]? Init { get; } = init;
}
