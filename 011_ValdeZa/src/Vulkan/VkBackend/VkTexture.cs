/*
 * Wraps a Vulkan image with its memory, view and sampler behind the texture interfaces. Three
 * constructors set up ownership differently: one allocates a device-local image from a descriptor
 * and clears it, one adopts an existing image and memory and builds its own view and sampler, and
 * one wraps borrowed handles without owning them. Uploads copy through a pooled, already-mapped
 * staging buffer, move the image to TransferDstOptimal, copy, then move it to
 * ShaderReadOnlyOptimal. CurrentLayout carries the layout between these calls so each transition
 * starts from the right old layout. Readback goes through a temporary host-visible buffer and
 * restores the prior layout, and every release goes through the context's deferred-destroy calls.
 */
using System;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan texture — VkImage + VkDeviceMemory + VkImageView + VkSampler.
/// Supports upload, download (readback), alpha swizzle, and handle detach for export.
/// </summary>
public sealed class VkTexture : ITexture, IMipmappedTexture
{
    // Stable monotonic id for logs, distinct from the Vulkan handles.
    private static int _nextDebugId;

    /// <summary>
    /// True for a disposed texture, and also for non-owning wrappers and detached textures, since
    /// both set _disposed.
    /// </summary>
    internal bool IsDisposed => _disposed;

    /// <summary>
    /// Taken from Interlocked.Increment on the shared static counter, so ids start at 1 and stay
    /// unique across threads; the non-owning wrapper constructor never sets it and leaves 0.
    /// </summary>
    public int DebugId { get; }

    /// <summary>Owning registry label passed in at creation, if any.</summary>
    internal string? OwnerLabel { get; }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Context that supplies the device, the staging pool, single-time command buffers and the
    /// deferred-destroy queues every method here uses.
    /// </summary>
    private readonly VkContext _ctx;
    private Image _image;
    private DeviceMemory _memory;
    private ImageView _imageView;
    private Sampler _sampler;
    private bool _disposed;
    /// <summary>
    /// When false, SetWrap and SetFilter do not queue the old sampler for destruction,
    /// SetSwizzleAlphaOne returns at once, and Dispose releases nothing.
    /// </summary>
    private bool _ownsResources;
    // Filters and address modes of the current sampler, kept so SetWrap and SetFilter can
    // recreate it with the ones they do not change.
    private TextureFilter _minFilter = TextureFilter.Linear, _magFilter = TextureFilter.Linear;
    /// <summary>
    /// Hold the enum default until a constructor assigns them; the import constructor sets both to
    /// ClampToEdge.
    /// </summary>
    private TextureWrap _wrapS, _wrapT;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public TextureFormat Format { get; }
    /// <summary>
    /// At least 1 for textures built from a descriptor; the import constructor fixes it at 1.
    /// </summary>
    internal int MipLevels { get; }

    /// <summary>Construction-origin breadcrumb captured at creation.</summary>
    internal string? Origin { get; }

    public nint NativeHandle => (nint)_image.Handle;

    /// <summary>The VkImage handle, for internal use.</summary>
    internal Image VkImage => _image;

    /// <summary>The VkImageView handle.</summary>
    internal ImageView VkImageView => _imageView;

    /// <summary>The VkSampler handle.</summary>
    internal Sampler VkSampler => _sampler;

    /// <summary>The VkDeviceMemory handle (for Spout export).</summary>
    internal DeviceMemory VkMemory => _memory;

    /// <summary>Current Vulkan image layout, tracked for barrier correctness.</summary>
    internal ImageLayout CurrentLayout { get; set; }

    /// <summary>Create a new Vulkan texture from a texture descriptor.</summary>
    internal VkTexture(VkContext ctx, TextureDesc desc, string? ownerLabel = null)
    {
        _ctx = ctx;
        DebugId = System.Threading.Interlocked.Increment(ref _nextDebugId);
        Origin = VkGraphicsDevice.CaptureOrigin();
        OwnerLabel = ownerLabel;
        // Zero or negative sizes are clamped to 1 so image creation always gets a non-zero extent,
        // e.g. a 0x480 descriptor yields a 1x480 image.
        Width = Math.Max(desc.Width, 1);
        Height = Math.Max(desc.Height, 1);
        Format = desc.Format;
        MipLevels = Math.Max(desc.MipLevels, 1);
        _ownsResources = true;
        _minFilter = desc.MinFilter;
        _magFilter = desc.MagFilter;
        _wrapS = desc.WrapS;
        _wrapT = desc.WrapT;

        // Depth descriptors use the context's own depth format and aspect flags instead of mapping
        // desc.Format.
        bool isDepth = VkEnumMapping.IsDepthFormat(desc.Format);
        var vkFormat = isDepth ? ctx.DepthFormat : VkEnumMapping.ToVkFormat(desc.Format);

        // Colour images also get TransferDst and TransferSrc usage, which the clear, the upload
        // copies and the readback copy need; depth images get neither.
        var usage = isDepth
            ? ImageUsageFlags.DepthStencilAttachmentBit | ImageUsageFlags.SampledBit
            : ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit | ImageUsageFlags.TransferDstBit | ImageUsageFlags.TransferSrcBit;

        (_image, _memory) = ctx.CreateImage(
            (uint)Width, (uint)Height,
            vkFormat,
            ImageTiling.Optimal,
            usage,
            MemoryPropertyFlags.DeviceLocalBit,
            mipLevels: (uint)MipLevels);
        // The view spans every mip level so a sampled chain is visible through it.
        _imageView = ctx.CreateImageView(_image, vkFormat,
            isDepth ? ctx.DepthAspectFlags : VkEnumMapping.GetAspectFlags(desc.Format),
            (uint)MipLevels);
        // The sampler is told the mip count so it can sample across the whole chain.
        _sampler = ctx.CreateSampler(
            VkEnumMapping.ToVkFilter(desc.MinFilter),
            VkEnumMapping.ToVkFilter(desc.MagFilter),
            VkEnumMapping.ToVkAddressMode(desc.WrapS),
            VkEnumMapping.ToVkAddressMode(desc.WrapT),
            mipLevels: (uint)MipLevels);
        // Depth images keep Undefined after construction; colour images are moved on below.
        CurrentLayout = ImageLayout.Undefined;

        // Label the image view so its lifecycle lines are attributable.
        ctx.RegisterImageViewName(_imageView.Handle,
            $"VkTexture#{DebugId} {Width}x{Height} {Format}" +
            (OwnerLabel != null ? $" owner={OwnerLabel}" : "") +
            (Origin != null ? $" from={Origin}" : ""));
        Logger.Log(VkHandleLog.Level,
            "[VKTEX #{Id}] CREATE {W}x{H} {Fmt} mips={Mips} owner='{Owner}' image=0x{Img:X} view=0x{View:X} sampler=0x{Smp:X} thread={Tid}",
            DebugId, Width, Height, Format, MipLevels, OwnerLabel ?? "<null>",
            _image.Handle, _imageView.Handle, _sampler.Handle, Environment.CurrentManagedThreadId);

        // Fresh device-local color images have undefined contents; clear them so
        // uncovered regions start black. Depth formats are not cleared here.
        if (!isDepth)
        {
            ClearToBlack(ctx, _image, mipLevels: (uint)MipLevels);
            // Records the layout ClearToBlack leaves behind, so the first upload transitions from
            // ShaderReadOnlyOptimal rather than Undefined.
            CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        }
    }

    /// <summary>Clear a freshly-allocated color image to zero and leave it in
    /// ShaderReadOnlyOptimal.</summary>
    private static unsafe void ClearToBlack(VkContext ctx, Image image, uint mipLevels = 1)
    {
        // A zero handle means no command buffer could be begun; the method then records nothing.
        var cmd = ctx.BeginSingleTimeCommands("ClearToBlack");
        if (cmd.Handle == 0) return;
        // An Undefined old layout lets the driver drop the prior contents, which the clear
        // overwrites anyway; nothing earlier writes the image, so the source access mask is 0.
        var toTransfer = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = ImageLayout.Undefined,
            NewLayout = ImageLayout.TransferDstOptimal,
            Image = image,
            SubresourceRange = new ImageSubresourceRange { AspectMask = ImageAspectFlags.ColorBit, BaseMipLevel = 0, LevelCount = mipLevels, BaseArrayLayer = 0, LayerCount = 1 },
            SrcAccessMask = 0,
            DstAccessMask = AccessFlags.TransferWriteBit,
        };
        // TopOfPipe as source stage means there is no earlier work to wait for; the transfer stage
        // waits for the layout change before clearing.
        ctx.Api.CmdPipelineBarrier(cmd,
            PipelineStageFlags.TopOfPipeBit, PipelineStageFlags.TransferBit,
            0, 0, null, 0, null, 1, &toTransfer);
        // All four channels are 0, so the image starts as transparent black, not opaque.
        var clear = new ClearColorValue(0f, 0f, 0f, 0f);
        var range = new ImageSubresourceRange { AspectMask = ImageAspectFlags.ColorBit, BaseMipLevel = 0, LevelCount = mipLevels, BaseArrayLayer = 0, LayerCount = 1 };
        ctx.Api.CmdClearColorImage(cmd, image, ImageLayout.TransferDstOptimal, &clear, 1, &range);
        // Makes the clear's writes visible to fragment shader reads and ends in the layout the
        // constructor records.
        var toRead = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = ImageLayout.TransferDstOptimal,
            NewLayout = ImageLayout.ShaderReadOnlyOptimal,
            Image = image,
            SubresourceRange = new ImageSubresourceRange { AspectMask = ImageAspectFlags.ColorBit, BaseMipLevel = 0, LevelCount = mipLevels, BaseArrayLayer = 0, LayerCount = 1 },
            SrcAccessMask = AccessFlags.TransferWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit,
        };
        ctx.Api.CmdPipelineBarrier(cmd,
            PipelineStageFlags.TransferBit, PipelineStageFlags.FragmentShaderBit,
            0, 0, null, 0, null, 1, &toRead);
        ctx.EndSingleTimeCommands(cmd, "ClearToBlack");
    }

    /// <summary>Create from pre-existing Vulkan objects (for Spout import or swapchain).</summary>
    internal VkTexture(VkContext ctx, Image image, DeviceMemory memory, int width, int height,
                       TextureFormat format, ImageLayout layout, string? ownerLabel)
    {
        _ctx = ctx;
        DebugId = System.Threading.Interlocked.Increment(ref _nextDebugId);
        Origin = VkGraphicsDevice.CaptureOrigin();
        OwnerLabel = ownerLabel;
        Width = Math.Max(width, 1);
        Height = Math.Max(height, 1);
        Format = format;
        // Imported images are treated as single-level; view and sampler are created here with
        // linear filtering and clamp-to-edge.
        MipLevels = 1;
        // The imported image and memory become owned by this texture, so Dispose queues them for
        // destruction along with the view and sampler made here.
        _ownsResources = true;
        // Matches the clamp sampler created below, so a later SetFilter rebuilds it with the same
        // address modes.
        _wrapS = _wrapT = TextureWrap.ClampToEdge;

        _image = image;
        _memory = memory;

        var vkFormat = VkEnumMapping.ToVkFormat(format);
        _imageView = ctx.CreateImageView(_image, vkFormat, ImageAspectFlags.ColorBit);
        _sampler = ctx.CreateSampler(Filter.Linear, Filter.Linear,
            SamplerAddressMode.ClampToEdge, SamplerAddressMode.ClampToEdge);
        // The caller supplies the layout since the imported image's state cannot be known here.
        CurrentLayout = layout;

        ctx.RegisterImageViewName(_imageView.Handle,
            $"VkTexture#{DebugId} {Width}x{Height} {Format} (imported Spout)" + (OwnerLabel != null ? $" owner={OwnerLabel}" : ""));
        Logger.Log(VkHandleLog.Level,
            "[VKTEX #{Id}] IMPORT {W}x{H} {Fmt} owner='{Owner}' image=0x{Img:X} view=0x{View:X} sampler=0x{Smp:X} mem=0x{Mem:X} thread={Tid}",
            DebugId, Width, Height, Format, OwnerLabel ?? "<null>",
            _image.Handle, _imageView.Handle, _sampler.Handle, _memory.Handle, Environment.CurrentManagedThreadId);
    }

    /// <summary>Create a non-owning wrapper around an existing image + view (for shader resource views).</summary>
    internal VkTexture(VkContext ctx, Image image, ImageView view, Sampler sampler,
                       int width, int height, TextureFormat format, ImageLayout layout)
    {
        _ctx = ctx;
        _image = image;
        _imageView = view;
        _sampler = sampler;
        Width = width;
        Height = height;
        Format = format;
        CurrentLayout = layout;
        _ownsResources = false; // Don't destroy image — owned by parent
        // With _disposed already true, Dispose returns at once, leaving view, sampler and image to
        // whoever created them.
        _disposed = true; // Skip disposal — parent texture owns the image memory
    }

    /// <summary>
    /// Vulkan samplers cannot be changed, so a new sampler is built from the stored filters and the
    /// new modes; the old one is handed to deferred destruction only when this texture owns it.
    /// </summary>
    public void SetWrap(TextureWrap s, TextureWrap t)
    {
        _wrapS = s;
        _wrapT = t;
        if (_ownsResources)
        {
            _ctx.DeferDestroySampler(_sampler);
        }
        _sampler = _ctx.CreateSampler(
            VkEnumMapping.ToVkFilter(_minFilter),
            VkEnumMapping.ToVkFilter(_magFilter),
            VkEnumMapping.ToVkAddressMode(s),
            VkEnumMapping.ToVkAddressMode(t),
            mipLevels: (uint)MipLevels);
    }

    /// <summary>
    /// Keeps the wrap modes last set by SetWrap or the constructor, and stores the filters so a
    /// later SetWrap reuses them.
    /// </summary>
    public void SetFilter(TextureFilter min, TextureFilter mag)
    {
        _minFilter = min;
        _magFilter = mag;
        // Recreate sampler with new filter — Vulkan samplers are immutable
        if (_ownsResources)
        {
            _ctx.DeferDestroySampler(_sampler);
        }
        _sampler = _ctx.CreateSampler(
            VkEnumMapping.ToVkFilter(min),
            VkEnumMapping.ToVkFilter(mag),
            VkEnumMapping.ToVkAddressMode(_wrapS),
            VkEnumMapping.ToVkAddressMode(_wrapT),
            mipLevels: (uint)MipLevels);
    }

    /// <summary>
    /// Recreate image view with alpha channel mapped to constant 1.0 (opaque).
    /// Used for presentation targets that shouldn't blend with the desktop.
    /// </summary>
    public unsafe void SetSwizzleAlphaOne()
    {
        if (!_ownsResources) return; // Can't swizzle shared resources

        Logger.Log(VkHandleLog.Level,
            "[VKTEX #{Id}] VIEW-RECREATE (SwizzleAlphaOne) owner='{Owner}' oldView=0x{Old:X} thread={Tid}",
            DebugId, OwnerLabel ?? "<null>", _imageView.Handle, Environment.CurrentManagedThreadId);
        // The old view is reported disposed and unnamed before being queued for destruction, and
        // only then is _imageView overwritten by the new handle.
        _ctx.NotifyImageViewDisposed(_imageView.Handle);
        _ctx.UnregisterImageViewName(_imageView.Handle);
        _ctx.DeferDestroyImageView(_imageView);

        // The new view covers only the base mip level; R, G and B pass through unchanged while A
        // always reads as 1.
        var viewInfo = new ImageViewCreateInfo
        {
            SType = StructureType.ImageViewCreateInfo,
            Image = _image,
            ViewType = ImageViewType.Type2D,
            Format = VkEnumMapping.ToVkFormat(Format),
            Components = new ComponentMapping
            {
                R = ComponentSwizzle.Identity,
                G = ComponentSwizzle.Identity,
                B = ComponentSwizzle.Identity,
                A = ComponentSwizzle.One,
            },
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 0, LevelCount = 1,
                BaseArrayLayer = 0, LayerCount = 1,
            },
        };

        _ctx.Api.CreateImageView(_ctx.Device, &viewInfo, null, out _imageView);
        Logger.Log(VkHandleLog.Level,
            "[VKVIEW] CREATE handle=0x{H:X} image=0x{Img:X} format={Fmt} owner='VkTexture#{Id} [swizzle]' thread={Tid}",
            _imageView.Handle, viewInfo.Image.Handle, viewInfo.Format,
            DebugId, Environment.CurrentManagedThreadId);
        // The replacement handle gets a name marked [swizzle] so log lines show which view is
        // which.
        _ctx.RegisterImageViewName(_imageView.Handle,
            $"VkTexture#{DebugId} {Width}x{Height} {Format} [swizzle]" + (Origin != null ? $" from={Origin}" : ""));
    }

    public void BindToUnit(int unit)
    {
        // Vulkan doesn't bind to texture units — descriptor sets handle this.
        // This method exists for ITexture interface compatibility.
        // Actual binding happens in VkGraphicsDevice.BindTextureToUnit.
    }

    /// <summary>
    /// A null pointer returns without uploading; the byte count is width*height*BytesPerPixel, e.g.
    /// a 64x32 upload at 4 bytes per pixel copies 8192 bytes.
    /// </summary>
    public void Upload(nint data, int width, int height)
    {
        if (data == IntPtr.Zero)
        {
            return;
        }
        int bytesPerPixel = VkEnumMapping.BytesPerPixel(Format);
        UploadData(data, width * height * bytesPerPixel, (uint)width, (uint)height);
    }

    /// <summary>
    /// The span is pinned and its full length copied to staging, while the copy extent is the
    /// texture's own Width and Height.
    /// </summary>
    public unsafe void Upload(ReadOnlySpan<byte> data)
    {
        fixed (byte* ptr = data)
        {
            UploadData((nint)ptr, data.Length, (uint)Width, (uint)Height);
        }
    }

    /// <summary>Generate the mip chain from the base level and leave the image in
    /// ShaderReadOnlyOptimal.</summary>
    public void GenerateMipmaps()
    {
        // A single-level texture has no chain to build, and its layout stays as it was.
        if (MipLevels <= 1)
        {
            return;
        }
        // The current layout is passed as the starting point; afterwards the image is recorded as
        // ShaderReadOnlyOptimal.
        _ctx.GenerateMipmaps2D(_image, Width, Height, (uint)MipLevels, CurrentLayout);
        CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
    }

    public void UploadRegion(nint data, int x, int y, int width, int height)
    {
        if (data == IntPtr.Zero)
        {
            return;
        }
        int bytesPerPixel = VkEnumMapping.BytesPerPixel(Format);
        // Rows are tightly packed here, so the source must hold exactly width*height*BytesPerPixel
        // bytes.
        UploadRegionData(data, width * height * bytesPerPixel, x, y, (uint)width, (uint)height);
    }

    public void UploadRegion(nint data, int x, int y, int width, int height, PixelUploadParams uploadParams)
    {
        // Vulkan doesn't have unpack params — but respect rowLength if provided
        if (data == IntPtr.Zero) return;
        int bytesPerPixel = VkEnumMapping.BytesPerPixel(Format);
        // RowLength is the source row pitch in pixels; e.g. RowLength 256, width 200, height 10 at
        // 4 bytes per pixel copies 10240 bytes to staging, while only 200 texels of each row reach
        // the image.
        int dataSize = (uploadParams.RowLength > 0 ? uploadParams.RowLength : width) * bytesPerPixel * height;
        // A BufferRowLength of 0 tells Vulkan the rows are tightly packed to the copy width.
        UploadRegionDataEx(data, dataSize, x, y, (uint)width, (uint)height, (uint)(uploadParams.RowLength > 0 ? uploadParams.RowLength : 0));
    }

    /// <summary>
    /// Upload from a mapped buffer with explicit row length (0 = tightly packed).
    /// </summary>
    public unsafe void UploadFromBuffer(IMappedBuffer buffer, int x, int y, int width, int height, PixelUploadParams uploadParams)
    {
        // Buffers from any other backend are ignored without an error.
        if (buffer is not VkMappedBuffer vkBuffer) return;

        uint bufferRowLength = (uint)(uploadParams.RowLength > 0 ? uploadParams.RowLength : 0);

        // One command buffer for the whole transition → copy → transition round trip.
        var cmd = _ctx.BeginSingleTimeCommands("UploadFromBuffer");
        if (cmd.Handle == 0) return;

        // Unlike the staging paths, the transition is recorded into the same command buffer as the
        // copy.
        if (CurrentLayout != ImageLayout.TransferDstOptimal)
        {
            _ctx.TransitionImageLayoutInCmd(cmd, _image, CurrentLayout, ImageLayout.TransferDstOptimal);
        }

        // The copy reads from offset 0 of the mapped buffer; BufferImageHeight 0 means rows follow
        // each other by the copy height.
        var region = new BufferImageCopy
        {
            BufferOffset = 0,
            BufferRowLength = bufferRowLength,
            BufferImageHeight = 0,
            ImageSubresource = new ImageSubresourceLayers
            {
                AspectMask = ImageAspectFlags.ColorBit,
                MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1,
            },
            ImageOffset = new Offset3D(x, y, 0),
            ImageExtent = new Extent3D((uint)width, (uint)height, 1),
        };

        _ctx.Api.CmdCopyBufferToImage(
            cmd,
            vkBuffer.VulkanBuffer,
            _image,
            ImageLayout.TransferDstOptimal,
            1, &region);

        _ctx.TransitionImageLayoutInCmd(cmd, _image, ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal);

        _ctx.EndSingleTimeCommands(cmd, "UploadFromBuffer");
        // Updated only after the command buffer ends, matching the transition recorded just
        // before.
        CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
    }

    /// <summary>
    /// The bytes are passed straight to Upload with no channel reordering, so they land as-is in
    /// the texture's Format.
    /// </summary>
    public void UploadBgra(nint data, int width, int height)
    {
        // BGRA data — need to match the format. If texture is BGRA, direct upload.
        Upload(data, width, height);
    }

    /// <summary>
    /// Uploads the whole width and height at the origin, honouring the row length as UploadRegion
    /// does.
    /// </summary>
    public void UploadBgra(nint data, int width, int height, PixelUploadParams uploadParams)
    {
        UploadRegion(data, 0, 0, width, height, uploadParams);
    }

    /// <summary>
    /// Returns the same bytes as Download, in the texture's own channel order.
    /// </summary>
    public byte[] DownloadBgra()
    {
        return DownloadPixels();
    }

    public byte[] Download()
    {
        return DownloadPixels();
    }

    /// <summary>Detach native handle for Spout export (returns raw VkImage handle).</summary>
    public nint Detach()
    {
        // After this, Dispose does nothing, so image, view, sampler and memory are no longer
        // released through this object.
        nint handle = (nint)_image.Handle;
        _ownsResources = false; // Spout takes ownership
        _disposed = true;
        return handle;
    }

    /// <summary>
    /// Copies dataSize bytes from the caller's pointer, so the source must hold that many; the
    /// extent comes from the width and height arguments, not the texture's size.
    /// </summary>
    private unsafe void UploadData(nint data, int dataSize, uint width, uint height)
    {
        ulong rentStagingSize = (ulong)dataSize;
        var (stagingBuffer, stagingMemory, mappedData) = _ctx.RentStagingBuffer(rentStagingSize);

        // Copy data into the pooled, already-mapped staging buffer
        System.Buffer.MemoryCopy((void*)data, (void*)mappedData, rentStagingSize, rentStagingSize);

        var vkFormat = VkEnumMapping.ToVkFormat(Format);

        // Transition to transfer-dst
        if (CurrentLayout != ImageLayout.TransferDstOptimal)
        {
            // Uses the context's standalone transition call, unlike UploadFromBuffer which records
            // it into its own command buffer.
            _ctx.TransitionImageLayout(_image, vkFormat, CurrentLayout, ImageLayout.TransferDstOptimal);
        }

        // Copy buffer → image
        _ctx.CopyBufferToImage(stagingBuffer, _image, width, height);

        // Release staging buffer back to the pool
        _ctx.ReleaseStagingBuffer(stagingBuffer);

        // Transition to shader-read
        _ctx.TransitionImageLayout(_image, vkFormat, ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal);
        // Keeps the tracked layout in step with the final transition so the next upload or
        // download starts correctly.
        CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
    }

    private void UploadRegionData(nint data, int dataSize, int x, int y, uint width, uint height)
    {
        UploadRegionDataEx(data, dataSize, x, y, width, height, 0);
    }

    /// <summary>
    /// Shared by both region uploads; bufferRowLength 0 means tightly packed rows.
    /// </summary>
    private unsafe void UploadRegionDataEx(nint data, int dataSize, int x, int y, uint width, uint height, uint bufferRowLength)
    {
        // Rent staging buffer from pool and copy data
        ulong rentStagingSize = (ulong)dataSize;
        var (stagingBuffer, stagingMemory, mappedData) = _ctx.RentStagingBuffer(rentStagingSize);

        // Copy data into the pooled, already-mapped staging buffer
        System.Buffer.MemoryCopy((void*)data, (void*)mappedData, rentStagingSize, rentStagingSize);

        var vkFormat = VkEnumMapping.ToVkFormat(Format);

        // Transition whole image to transfer-dst if needed
        if (CurrentLayout != ImageLayout.TransferDstOptimal)
        {
            _ctx.TransitionImageLayout(_image, vkFormat, CurrentLayout, ImageLayout.TransferDstOptimal);
        }

        var cmd = _ctx.BeginSingleTimeCommands("UploadRegionDataEx");
        if (cmd.Handle == 0)
        {
            // On a failed begin the rented staging buffer is handed back so the pool does not lose
            // it.
            _ctx.ReleaseStagingBuffer(stagingBuffer);
            return;
        }

        var region = new BufferImageCopy
        {
            BufferOffset = 0,
            BufferRowLength = bufferRowLength,
            BufferImageHeight = 0,
            ImageSubresource = new ImageSubresourceLayers
            {
                AspectMask = ImageAspectFlags.ColorBit,
                MipLevel = 0,
                BaseArrayLayer = 0,
                LayerCount = 1,
            },
            ImageOffset = new Offset3D(x, y, 0),
            ImageExtent = new Extent3D(width, height, 1),
        };

        _ctx.Api.CmdCopyBufferToImage(
            cmd,
            stagingBuffer,
            _image,
            ImageLayout.TransferDstOptimal,
            1, &region);

        // The staging buffer is returned to the pool only after this call, once the copy has been
        // submitted.
        _ctx.EndSingleTimeCommands(cmd, "UploadRegionDataEx");

        // Release staging buffer back to the pool
        _ctx.ReleaseStagingBuffer(stagingBuffer);

        // Transition whole image back to shader-read
        _ctx.TransitionImageLayout(_image, vkFormat, ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal);
        CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
    }

    /// <summary>
    /// Reads back mip level 0 as Width*Height*BytesPerPixel bytes, e.g. 1920x1080 at 4 bytes gives
    /// 8,294,400 bytes.
    /// </summary>
    private unsafe byte[] DownloadPixels()
    {
        int bytesPerPixel = VkEnumMapping.BytesPerPixel(Format);
        int dataSize = Width * Height * bytesPerPixel;
        var result = new byte[dataSize];

        // Create readback staging buffer
        ulong readbackBufSize = (ulong)dataSize;
        // A fresh host-coherent buffer is made for each readback instead of using the staging
        // pool, so the mapped read needs no explicit invalidate.
        var (stagingBuffer, stagingMemory) = _ctx.CreateBuffer(
            readbackBufSize,
            BufferUsageFlags.TransferDstBit,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);

        var vkFormat = VkEnumMapping.ToVkFormat(Format);
        // Remembered so the image is put back in the layout callers last saw.
        var oldLayout = CurrentLayout;

        // Transition to transfer-src
        if (CurrentLayout != ImageLayout.TransferSrcOptimal)
        {
            _ctx.TransitionImageLayout(_image, vkFormat, CurrentLayout, ImageLayout.TransferSrcOptimal);
        }

        // Copy image → buffer
        _ctx.CopyImageToBuffer(_image, stagingBuffer, (uint)Width, (uint)Height);

        // Restore layout
        _ctx.TransitionImageLayout(_image, vkFormat, ImageLayout.TransferSrcOptimal, oldLayout);
        CurrentLayout = oldLayout;

        // Read data from staging buffer
        void* mapped;
        // Maps only after the copy and the restoring transition have been issued through the
        // context.
        _ctx.Api.MapMemory(_ctx.Device, stagingMemory, 0, readbackBufSize, 0, &mapped);
        System.Runtime.InteropServices.Marshal.Copy((nint)mapped, result, 0, dataSize);
        _ctx.Api.UnmapMemory(_ctx.Device, stagingMemory);

        // Clean up staging buffer
        _ctx.DeferDestroyBuffer(stagingBuffer, stagingMemory);

        return result;
    }

    /// <summary>
    /// _disposed is set first so a second call returns at once; the context is told of the disposed
    /// id and view before the sampler, view, image and memory are queued for deferred destruction.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_ownsResources)
        {
            Logger.Log(VkHandleLog.Level,
                "[VKTEX #{Id}] DISPOSE owner='{Owner}' image=0x{Img:X} view=0x{View:X} sampler=0x{Smp:X} thread={Tid}",
                DebugId, OwnerLabel ?? "<null>",
                _image.Handle, _imageView.Handle, _sampler.Handle, Environment.CurrentManagedThreadId);

            _ctx.NotifyTextureDisposed(DebugId);
            _ctx.NotifyImageViewDisposed(_imageView.Handle);
            _ctx.UnregisterImageViewName(_imageView.Handle);
            _ctx.DeferDestroySampler(_sampler);
            _ctx.DeferDestroyImageView(_imageView);
            _ctx.DeferDestroyImage(_image);
            _ctx.DeferFreeMemory(_memory);
        }
    }
}
