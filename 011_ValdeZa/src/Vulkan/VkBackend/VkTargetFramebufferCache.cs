/*
 * Caches framebuffers keyed by image view, render pass and size, creating one on first request
 * under a lock. The constructor subscribes to the context's image-view disposal events; when a
 * view goes away, every framebuffer built on it is removed and handed to the context for deferred
 * destruction. Dispose unsubscribes and defers destruction of all remaining framebuffers, after
 * which GetOrCreate always fails.
 */
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Framebuffers over single colour textures, one per texture view, render pass and size. A cached
/// framebuffer is dropped when its texture's view is disposed.
/// </summary>
internal sealed class VkTargetFramebufferCache : IDisposable
{
    private readonly VkContext _ctx;
    /// <summary>
    /// The same view with a different pass or size gets its own framebuffer: a view used at 512x512
    /// and at 256x256 has two entries.
    /// </summary>
    private readonly Dictionary<(ulong View, ulong Pass, int Width, int Height), Framebuffer> _cache = new();
    private readonly object _lock = new();
    /// <summary>
    /// The delegate is kept so the same instance is passed to both register and unregister.
    /// </summary>
    private readonly Action<ulong> _evict;
    private bool _disposed;

    public VkTargetFramebufferCache(VkContext ctx)
    {
        _ctx = ctx;
        _evict = OnImageViewDisposed;
        _ctx.RegisterImageViewEviction(_evict);
    }

    public unsafe Result GetOrCreate(VkTexture texture, RenderPass renderPass, int width, int height, out Framebuffer framebuffer)
    {
        framebuffer = default;
        // After Dispose, no framebuffer is created and the out value stays default.
        if (_disposed) return Result.ErrorInitializationFailed;
        var view = texture.VkImageView;
        var key = (view.Handle, renderPass.Handle, width, height);
        lock (_lock)
        {
            if (_cache.TryGetValue(key, out framebuffer)) return Result.Success;
            var info = new FramebufferCreateInfo
            {
                SType = StructureType.FramebufferCreateInfo,
                RenderPass = renderPass,
                AttachmentCount = 1,
                PAttachments = &view,
                Width = (uint)width,
                Height = (uint)height,
                Layers = 1,
            };
            Framebuffer fb;
            var result = _ctx.Api.CreateFramebuffer(_ctx.Device, &info, null, &fb);
            // On failure nothing is cached, and the caller gets the Vulkan result with a default
            // framebuffer.
            if (result != Result.Success) return result;
            _cache[key] = fb;
            framebuffer = fb;
            return Result.Success;
        }
    }

    private void OnImageViewDisposed(ulong view)
    {
        lock (_lock)
        {
            // Matching keys are copied to a list first, because removing entries while enumerating
            // Keys would throw.
            foreach (var key in _cache.Keys.Where(k => k.View == view).ToList())
            {
                // Destruction is deferred, since a frame in flight may still use the framebuffer.
                _ctx.DeferDestroyFramebuffer(_cache[key]);
                _cache.Remove(key);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unregistering first stops further eviction callbacks before the cache is emptied.
        _ctx.UnregisterImageViewEviction(_evict);
        lock (_lock)
        {
            foreach (var fb in _cache.Values) _ctx.DeferDestroyFramebuffer(fb);
            _cache.Clear();
        }
    }
}
