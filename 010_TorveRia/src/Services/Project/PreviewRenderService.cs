using TorveRia.Common.Interfaces;

namespace TorveRia.Services.Project;

/// <summary>
/// Stand-in for the preview renderer's queue: previews are collected and handed back on Flush;
/// nothing draws them here (the renderer is the engine's).
/// </summary>
public sealed class PreviewRenderService : IPreviewRenderService
{
    private readonly List<IPreview> _queue = new();

    public void Enqueue(IPreview preview)
    {
        lock (_queue) _queue.Add(preview);
    }

    public IEnumerable<IPreview> Flush()
    {
        lock (_queue)
        {
            IPreview[] all = _queue.ToArray();
            _queue.Clear();
            return all;
        }
    }

    public void Clear()
    {
        lock (_queue) _queue.Clear();
    }
}
