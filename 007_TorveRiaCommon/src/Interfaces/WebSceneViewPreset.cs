/*
 * Pairs a view preset's identifier with its display title, both fixed at construction.
 */
namespace TorveRia.Common.Interfaces;

public sealed class WebSceneViewPreset(string id, string title)
{
	public string Id { get; } = id;
	public string Title { get; } = title;
}
