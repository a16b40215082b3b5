/*
 * Builds a sampled Vulkan 3D image in device-local memory, with a 3D view and a linear sampler,
 * and fills it once through a staging buffer. Each public constructor chains to the private one,
 * which creates the image, memory, view and sampler. It then calls UploadData with its texel
 * bytes. UploadData copies the bytes into a rented staging buffer and moves the image from
 * Undefined to TransferDstOptimal. It then records a buffer-to-image copy and finishes in
 * ShaderReadOnlyOptimal. Dispose passes all four handles to the context's deferred destroy calls.
 */
using System.Runtime.CompilerServices;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;
using Format = Silk.NET.Vulkan.Format;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan backend for 3D LUT textures.
/// Implements ITexture3D for loading and managing 3D textures used as LUTs.
///
/// Formats:
///   - RGBA8 constructors → R8G8B8A8_UNORM, repeat addressing.
///   - float constructor  → R32_SFLOAT, clamp-to-edge addressing by default.
/// </summary>
public sealed class VkTexture3D : ITexture3D
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    
    private readonly VkContext _ctx;
    private Image _image;
    private DeviceMemory _memory;
    private ImageView _imageView;
    private Sampler _sampler;
    private bool _disposed;
    
    // Dimensions stored at construction.
    private readonly Format _format;
    private readonly uint _width;
    private readonly uint _height;
    private readonly uint _depth;
    
    /// <summary>VkImageView handle for use in VkMaterial.Bind.</summary>
    internal ImageView VkImageView => _imageView;
    
    /// <summary>VkSampler handle for use in VkMaterial.Bind.</summary>
    internal Sampler VkSampler => _sampler;
    
    internal VkTexture3D(VkContext ctx, int width, int height, int depth)
        : this(ctx, width, height, depth, Format.R8G8B8A8Unorm, SamplerAddressMode.Repeat, null, width * height * depth * 4)
    {
        // Four bytes per RGBA8 texel, so 16×16×16 gives 16384 bytes. The product is computed in
        // int, so it must fit in int range.
        byte[] placeholder = new byte[width * height * depth * 4];
        Random.Shared.NextBytes(placeholder);
        UploadData(placeholder, (uint)width, (uint)height, (uint)depth);
    }
    
    /// <summary>
    /// Creates a 3D texture by uploading float32 texel data directly.
    /// <para>
    /// <b>Format: R32_SFLOAT.</b>
    /// &#160;<br/>data layout: 1 float per texel, x-fastest ordering
    /// (index = z * width * height + y * width + x).
    /// </para>
    /// </summary>
    internal VkTexture3D(
        VkContext ctx,
        int width,
        int height,
        int depth,
        float[] data,
        SamplerAddressMode wrapMode = SamplerAddressMode.ClampToEdge)
        : this(ctx, width, height, depth, Format.R32Sfloat, wrapMode, null, 0)
    {
        // Convert float[] → byte[] for the staging-buffer upload path.
        // Vulkan (queue transfer) needs raw bytes; the GPU image is float32.
        int byteCount = width * height * depth * sizeof(float);
        // One float is four bytes, so 32×32×32 gives 32768 texels and 131072 bytes. BlockCopy
        // throws if data holds fewer than width*height*depth floats.
        var bytes = new byte[byteCount];
        System.Buffer.BlockCopy(data, 0, bytes, 0, byteCount);
        UploadData(bytes, (uint)width, (uint)height, (uint)depth);
    }
    
    /// <summary>
    /// Creates a cubic 3D texture from RGBA8 data (stored as R8G8B8A8_UNORM).
    /// </summary>
    internal VkTexture3D(VkContext ctx, int size, byte[] rgba8)
        : this(ctx, size, size, size, Format.R8G8B8A8Unorm, SamplerAddressMode.Repeat, null, 0)
    {
        // rgba8 must hold size³×4 bytes. UploadData copies the whole array, but the copy region
        // comes from size.
        UploadData(rgba8, (uint)size, (uint)size, (uint)size);
    }
    
    private unsafe VkTexture3D(
        VkContext ctx,
        int width,
        int height,
        int depth,
        Format format,
        SamplerAddressMode wrapMode,
        byte[]? initialData,
        int dataSizeHint)
    {
        _ctx = ctx;
        _format = format;
        _width = (uint)width;
        _height = (uint)height;
        _depth = (uint)depth;
        
        // Create 3D image
        var imageInfo = new ImageCreateInfo
        {
            SType = StructureType.ImageCreateInfo,
            ImageType = ImageType.Type3D,
            Format = format,
            Extent = new Extent3D
            {
                Width = _width,
                Height = _height,
                Depth = _depth
            },
            MipLevels = 1,
            ArrayLayers = 1,
            Samples = SampleCountFlags.Count1Bit,
            Tiling = ImageTiling.Optimal,
            Usage = ImageUsageFlags.TransferDstBit | ImageUsageFlags.SampledBit,
            SharingMode = SharingMode.Exclusive,
            InitialLayout = ImageLayout.Undefined
        };
        
        // Optimal tiling cannot be written by the host, which is why every constructor fills the
        // image through UploadData's staging path. A single mip level and layer let one copy
        // region and one view cover the whole image.
        ctx.Api.CreateImage(ctx.Device, &imageInfo, null, out _image);
        
        // Allocate memory
        ctx.Api.GetImageMemoryRequirements(ctx.Device, _image, out var memReqs);
        // The image is bound at offset 0 of its own allocation.
        _memory = ctx.AllocateMemory(memReqs, MemoryPropertyFlags.DeviceLocalBit);
        ctx.Api.BindImageMemory(ctx.Device, _image, _memory, 0);
        ctx.TrackBinding(_image.Handle, _memory.Handle, memReqs.Size, isImage: true, "VkTexture3D._image");
        
        // Create image view
        var viewInfo = new ImageViewCreateInfo
        {
            SType = StructureType.ImageViewCreateInfo,
            Image = _image,
            ViewType = ImageViewType.Type3D,
            Format = format,
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = 1
            }
        };
        
        ctx.Api.CreateImageView(ctx.Device, &viewInfo, null, out _imageView);
        // Logs the view handle together with its image handle and format.
        Logger.Log(VkHandleLog.Level, "[VKVIEW] CREATE handle=0x{H:X} image=0x{Img:X} format={Fmt} owner='VkTexture3D' thread={Tid}", _imageView.Handle, viewInfo.Image.Handle, viewInfo.Format, Environment.CurrentManagedThreadId);
        
        // Create sampler (linear filtering, specified wrap mode)
        _sampler = ctx.CreateSampler(Filter.Linear, Filter.Linear, wrapMode, wrapMode, 1);
    }
    
    // ── Private upload helper ────────────────────────────────────────────────

    private unsafe void UploadData(byte[] data, uint width, uint height, uint depth)
    {
        // The copy size is the array length, not the dimensions. The rented buffer must be at
        // least this large.
        ulong dataSize = (ulong)data.Length;
        var staging = _ctx.RentStagingBuffer(dataSize);
        Buffer stagingBuffer = staging.Item1;
        System.IntPtr ptr = staging.Item3;

        // Pinning keeps the garbage collector from moving the array while its bytes are copied to
        // the mapped staging pointer.
        fixed (byte* p = data)
        {
            System.Buffer.MemoryCopy(p, (void*)ptr, dataSize, dataSize);
        }

        // The transition from Undefined may discard prior contents. That is acceptable because the
        // copy below writes the full extent.
        _ctx.TransitionImageLayout(_image, _format,
            ImageLayout.Undefined, ImageLayout.TransferDstOptimal);
        
        // Validate handle validity before use.
        var cmd = _ctx.BeginSingleTimeCommands("UploadData");
        // If no command buffer is obtained, the staging buffer is returned and the image stays in
        // TransferDstOptimal without data.
        if (cmd.Handle == 0)
        {
            _ctx.ReleaseStagingBuffer(stagingBuffer);
            return;
        }
        // Zero row length and image height mean tightly packed rows and slices at the given
        // extent. The bytes must therefore be x-fastest, then y, then z.
        var region = new BufferImageCopy
        {
            BufferOffset = 0,
            BufferRowLength = 0,
            BufferImageHeight = 0,
            ImageSubresource = new ImageSubresourceLayers
            {
                AspectMask = ImageAspectFlags.ColorBit,
                MipLevel = 0,
                BaseArrayLayer = 0,
                LayerCount = 1
            },
            ImageOffset = new Offset3D(0, 0, 0),
            ImageExtent = new Extent3D
            {
                Width = width,
                Height = height,
                Depth = depth
            }
        };
        
        _ctx.Api.CmdCopyBufferToImage(cmd, stagingBuffer, _image, ImageLayout.TransferDstOptimal, 1, &region);
        _ctx.EndSingleTimeCommands(cmd, "UploadData", true);

        // The staging buffer is released only after EndSingleTimeCommands has been called for the
        // copy.
        _ctx.ReleaseStagingBuffer(stagingBuffer);

        // The image ends in the layout used for shader sampling through VkImageView and VkSampler.
        _ctx.TransitionImageLayout(_image, _format,
            ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal);
    }
    
    /// <summary>
    /// Shaders reach this texture through the internal view and sampler handles, so no per-unit
    /// state is kept.
    /// </summary>
    public void BindToUnit(int unit) { /* No-op */ }
    
    public void Dispose()
    {
        // Setting the flag first makes a second Dispose do nothing, so handles are never queued
        // for destruction twice.
        if (_disposed) return;
        _disposed = true;
        
        // The sampler and view go first, then the image, then the memory it was bound to.
        _ctx.DeferDestroySampler(_sampler);
        _ctx.DeferDestroyImageView(_imageView);
        _ctx.DeferDestroyImage(_image);
        _ctx.DeferFreeMemory(_memory);
    }
}
