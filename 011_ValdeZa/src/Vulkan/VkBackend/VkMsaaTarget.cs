/*
 * Holds one Rgba8 texture as an offscreen colour target and copies it into another Vulkan texture
 * on request. The constructor creates the texture at no less than 1x1. Resolve moves both images
 * to transfer layouts, copies the texels, then returns both to shader-read layout and records that
 * in CurrentLayout so later transitions start from the right state.
 */
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;

namespace ValdeZa.Vulkan.VkBackend;

public sealed class VkMsaaTarget : IMsaaTarget
{
    private readonly VkContext _ctx;
    private readonly VkTexture _msaaTexture;
    private bool _disposed;

    public int Width { get; }
    public int Height { get; }
    public int Samples { get; }
    public nint NativeHandle => _msaaTexture.NativeHandle;

    internal VkMsaaTarget(VkContext ctx, int width, int height, int samples)
    {
        _ctx = ctx;
        // A width or height of 0 or -5 is clamped to 1, so the texture is never created with a
        // zero extent.
        Width = Math.Max(width, 1);
        Height = Math.Max(height, 1);
        Samples = samples;

        var desc = new TextureDesc(
            Width, Height,
            TextureFormat.Rgba8,
            TextureFilter.Linear,
            TextureFilter.Linear,
            TextureWrap.ClampToEdge,
            TextureWrap.ClampToEdge,
            1);
        _msaaTexture = new VkTexture(ctx, desc, "VkMsaaTarget._msaaTexture");
    }

    public void Resolve(ITexture destination)
    {
        // Destinations that are not VkTexture are ignored silently, so nothing is copied for them.
        if (destination is not VkTexture dest)
            return;

        // The texture was created as Rgba8, so its format comes from that constant rather than
        // being read back.
        var vkMsaaFormat = VkEnumMapping.ToVkFormat(TextureFormat.Rgba8);

        _ctx.TransitionImageLayout(
            _msaaTexture.VkImage, vkMsaaFormat,
            _msaaTexture.CurrentLayout,
            Silk.NET.Vulkan.ImageLayout.TransferSrcOptimal);

        var vkDestFormat = VkEnumMapping.ToVkFormat(dest.Format);

        _ctx.TransitionImageLayout(
            dest.VkImage, vkDestFormat,
            dest.CurrentLayout,
            Silk.NET.Vulkan.ImageLayout.TransferDstOptimal);

        // The copied region is this target's Width by Height.
        _ctx.CopyImage(
            _msaaTexture.VkImage, dest.VkImage,
            (uint)Width, (uint)Height);

        _ctx.TransitionImageLayout(
            _msaaTexture.VkImage, vkMsaaFormat,
            Silk.NET.Vulkan.ImageLayout.TransferSrcOptimal,
            Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal);

        _ctx.TransitionImageLayout(
            dest.VkImage, vkDestFormat,
            Silk.NET.Vulkan.ImageLayout.TransferDstOptimal,
            Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal);

        // Without these updates CurrentLayout would be stale, and the next Resolve would
        // transition from the wrong old layout.
        _msaaTexture.CurrentLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal;
        dest.CurrentLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal;
    }

    public void Dispose()
    {
        // Repeated calls return early, so the texture is disposed only once.
        if (_disposed)
            return;
        _disposed = true;
        _msaaTexture.Dispose();
    }
}
