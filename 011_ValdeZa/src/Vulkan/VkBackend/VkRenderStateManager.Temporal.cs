using System;
using System.Drawing;
using Silk.NET.Vulkan;
using OpenTK.Mathematics;
using TorveRia.Common.Interfaces.Graphics;
using TorveRia.Common.Enums.Graphics;
using SharpFont;
using silkvk = Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

public sealed partial class VkRenderStateManager : IRenderStateManager
{
    /// <summary>
    /// Records the meter's two steps on the given command buffer: blit the scene colour down to a
    /// 64x64 image, then copy that image into the host-readable buffer.
    /// </summary>
    internal static unsafe void RecordLuminanceCopy(silkvk.Vk vk, silkvk.CommandBuffer cmd,
                                                    silkvk.Image src, int width, int height,
                                                    silkvk.Image meterImage, silkvk.Buffer buffer)
    {
        // The meter image goes from Undefined because the blit overwrites all 64x64 texels, so its
        // earlier contents can be discarded.
        var toMeter = stackalloc silkvk.ImageMemoryBarrier[2];
        toMeter[0] = ColorBarrier(src, ImageLayout.ShaderReadOnlyOptimal, ImageLayout.TransferSrcOptimal,
                                  AccessFlags.ColorAttachmentWriteBit, AccessFlags.TransferReadBit);
        toMeter[1] = ColorBarrier(meterImage, ImageLayout.Undefined, ImageLayout.TransferDstOptimal,
                                  AccessFlags.None, AccessFlags.TransferWriteBit);
        // The source stage includes transfer because the meter image may still be read by the
        // previous frame's copy into the buffer.
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.TransferBit,
                              PipelineStageFlags.TransferBit, 0, 0, null, 0, null, 2, toMeter);

        silkvk.ImageBlit blit = new silkvk.ImageBlit
        {
            SrcSubresource = new silkvk.ImageSubresourceLayers(ImageAspectFlags.ColorBit, 0, 0, 1),
            DstSubresource = new silkvk.ImageSubresourceLayers(ImageAspectFlags.ColorBit, 0, 0, 1),
        };
        blit.SrcOffsets[0] = new Offset3D(0, 0, 0);
        blit.SrcOffsets[1] = new Offset3D(width, height, 1);
        blit.DstOffsets[0] = new Offset3D(0, 0, 0);
        // The whole scene is scaled into 64x64 texels. With Filter.Linear, the blit averages
        // neighbouring scene pixels into each meter texel.
        blit.DstOffsets[1] = new Offset3D(64, 64, 1);
        vk.CmdBlitImage(cmd, src, ImageLayout.TransferSrcOptimal,
                        meterImage, ImageLayout.TransferDstOptimal, 1, &blit, Filter.Linear);

        var toRead = stackalloc silkvk.ImageMemoryBarrier[2];
        // The scene colour goes back to ShaderReadOnlyOptimal, the layout it was in before the
        // meter ran, so later fragment passes can sample it.
        toRead[0] = ColorBarrier(src, ImageLayout.TransferSrcOptimal, ImageLayout.ShaderReadOnlyOptimal,
                                 AccessFlags.TransferReadBit, AccessFlags.ShaderReadBit);
        // The meter image becomes a transfer source for the buffer copy below.
        toRead[1] = ColorBarrier(meterImage, ImageLayout.TransferDstOptimal, ImageLayout.TransferSrcOptimal,
                                 AccessFlags.TransferWriteBit, AccessFlags.TransferReadBit);
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.TransferBit,
                              PipelineStageFlags.TransferBit | PipelineStageFlags.FragmentShaderBit,
                              0, 0, null, 0, null, 2, toRead);

        // A zero row length and image height mean tightly packed rows. For R16G16B16A16Sfloat that
        // is 64*64*8 = 32768 bytes, which LuminanceBytes must cover.
        silkvk.BufferImageCopy copy = new silkvk.BufferImageCopy
        {
            BufferOffset = 0,
            BufferRowLength = 0,   // tightly packed
            BufferImageHeight = 0,
            ImageSubresource = new silkvk.ImageSubresourceLayers(ImageAspectFlags.ColorBit, 0, 0, 1),
            ImageOffset = new Offset3D(0, 0, 0),
            ImageExtent = new Extent3D(64, 64, 1),
        };
        vk.CmdCopyImageToBuffer(cmd, meterImage, ImageLayout.TransferSrcOptimal, buffer, 1, &copy);

        silkvk.BufferMemoryBarrier hostRead = new silkvk.BufferMemoryBarrier
        {
            SType = StructureType.BufferMemoryBarrier,
            SrcAccessMask = AccessFlags.TransferWriteBit,
            DstAccessMask = AccessFlags.HostReadBit,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Buffer = buffer,
            Offset = 0,
            Size = Vk.WholeSize,
        };
        // Makes the transfer write to the buffer available to host reads through the mapped
        // pointer.
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.TransferBit, PipelineStageFlags.HostBit, 0,
                              0, null, 1, &hostRead, 0, null);
    }

    private unsafe LuminanceMeter? EnsureLuminanceMeter(int key)
    {
        // One meter per key. A meter is stored only after it is fully created, so a hit is always
        // complete.
        if (_luminanceMeters.TryGetValue(key, out LuminanceMeter? meter))
            return meter;

        LuminanceMeter created = new LuminanceMeter();
        try
        {
            // The filter is applied by the blit, not by a sampler — so the format must be
            // blittable with a linear filter.
            silkvk.FormatFeatureFlags required = FormatFeatureFlags.BlitSrcBit | FormatFeatureFlags.BlitDstBit | FormatFeatureFlags.SampledImageFilterLinearBit;
            _ctx.Api.GetPhysicalDeviceFormatProperties(_ctx.PhysicalDevice, silkvk.Format.R16G16B16A16Sfloat, out silkvk.FormatProperties luminanceProps);
            // Checked before any allocation, so an unsupported format fails without creating
            // anything.
            if ((luminanceProps.OptimalTilingFeatures & required) != required)
                throw new NotSupportedException($"{silkvk.Format.R16G16B16A16Sfloat} cannot be blitted with a linear filter");

            (created.Image, created.ImageMemory) = _ctx.CreateImage(
                64, 64, silkvk.Format.R16G16B16A16Sfloat,
                silkvk.ImageTiling.Optimal,
                ImageUsageFlags.TransferSrcBit | ImageUsageFlags.TransferDstBit,
                MemoryPropertyFlags.DeviceLocalBit);

            // Four buffers per meter, each mapped once for its whole lifetime. HostCoherent memory
            // needs no explicit flush or invalidate.
            for (int i = 0; i < 4; i++)
            {
                ref silkvk.Buffer buffer = ref created.Buffers[i];
                ref silkvk.DeviceMemory memory = ref created.Memories[i];
                (buffer, memory) = _ctx.CreateBuffer(LuminanceBytes, BufferUsageFlags.TransferDstBit,
                    MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
                void* mapped;
                var mapRes = _ctx.Api.MapMemory(_ctx.Device, created.Memories[i], 0, LuminanceBytes, MemoryMapFlags.None, &mapped);
                if (mapRes != Result.Success)
                    throw new InvalidOperationException($"MapMemory failed: {mapRes}");
                // The pointer stays valid until DestroyLuminanceMeter clears it.
                created.Mapped[i] = (IntPtr)mapped;
            }
        }
        catch (Exception ex)
        {
            // No luminance → no auto exposure.
            Logger.Warn("VkRenderStateManager: scene luminance meter not created ({Msg}) — auto exposure is off", ex.Message);
            _luminanceUnsupported = true;
            // DestroyLuminanceMeter skips zero handles, so a partly built meter is released
            // safely.
            DestroyLuminanceMeter(created);
            return null;
        }

        // Only a fully built meter is cached. After a failure nothing is stored, and the caller
        // gets null.
        _luminanceMeters[key] = created;
        return created;
    }

    /// <summary>
    /// Освобождает все экземпляры измерителя.
    /// </summary>
    internal void DisposeLuminanceMeters()
    {
        // Сначала разбираются запросы на освобождение, стоящие в очереди.
        DrainLuminanceReleases();
        // Queued releases are drained first. They remove their keys from the dictionary, so no
        // meter is destroyed twice.
        foreach (LuminanceMeter meter in _luminanceMeters.Values)
            DestroyLuminanceMeter(meter);
        _luminanceMeters.Clear();
    }

    /// <summary>
    /// Освобождает экземпляры, чьи ключи поставлены в очередь на освобождение.
    /// </summary>
    private void DrainLuminanceReleases()
    {
        // Keys with no meter, or keys queued twice, are skipped by the Remove check.
        while (_luminanceReleases.TryDequeue(out int key))
        {
            if (_luminanceMeters.Remove(key, out LuminanceMeter? meter))
                DestroyLuminanceMeter(meter);
        }
    }

    private void DestroyLuminanceMeter(LuminanceMeter? meter)
    {
        if (meter is null)
            return;
        if (meter.Image.Handle != 0)
            _ctx.DeferDestroyImage(meter.Image);
        if (meter.ImageMemory.Handle != 0)
            _ctx.DeferFreeMemory(meter.ImageMemory);
        for (int i = 0; i < 4; i++)
        {
            // The mapped pointer is cleared before the memory is handed to deferred freeing, so no
            // reader keeps a pointer into freed memory.
            meter.Mapped[i] = IntPtr.Zero;
            if (meter.Buffers[i].Handle != 0)
                _ctx.DeferDestroyBuffer(meter.Buffers[i], meter.Memories[i]);
            else if (meter.Memories[i].Handle != 0)
                _ctx.DeferFreeMemory(meter.Memories[i]);
        }
        // Resets the count to zero so that no reads are counted against a released meter.
        meter.Count = 0;
    }

    private static silkvk.ImageMemoryBarrier ColorBarrier(silkvk.Image image, ImageLayout oldLayout,
                                                          ImageLayout newLayout, AccessFlags srcAccess,
                                                          AccessFlags dstAccess)
        => new silkvk.ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = oldLayout,
            NewLayout = newLayout,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new silkvk.ImageSubresourceRange(ImageAspectFlags.ColorBit, 0, 1, 0, 1),
            SrcAccessMask = srcAccess,
            DstAccessMask = dstAccess,
        };

    public bool DrawSceneTemporalResolve(int currentTextureId, int historyTextureId, Size size,
                                         float blend, float[]? reprojection = null, bool noisy = false,
                                         bool crispFixtures = false, float[]? changedRegion = null)
    {
        // One-shot — see _taaDepthFresh. Set before any early return below, so a TAA pass that
        // the caller skips or cannot run still consumes the snapshot.
        bool depthFreshRead = _taaDepthFresh;
        _taaDepthFresh = false;
        if (!_hasActiveFrame)
            return false;
        VkRenderTarget? target = _inlineOffscreenTarget;
        // The resolve draws only into the inline offscreen target, and its render pass selects the
        // pipeline.
        if (target == null)
            return false;
        // Zero texture ids and an empty size are rejected before any texture lookup or pipeline
        // creation.
        if (currentTextureId == 0 || historyTextureId == 0 || size.Width <= 0 || size.Height <= 0)
            return false;

        VkTexture? currentTex = _graphicsDevice?.ResolveTexture(currentTextureId);
        VkTexture? historyTex = _graphicsDevice?.ResolveTexture(historyTextureId);
        if (currentTex == null || historyTex == null)
            return false;

        VkSceneTaaPipeline? scenePipeline = EnsureSceneTaaPipeline(target);
        if (scenePipeline == null || !scenePipeline.IsValid)
            return false;

        // The reprojected compare is handed over only when the snapshot is fresh this frame and
        // has the dimensions this resolve draws into; otherwise the neighbourhood clamp alone does
        // the temporal rejection.
        bool depthReprojection = depthFreshRead
            && reprojection is { Length: 16 }
            && _taaDepthView.Handle != 0
            && _taaDepthWidth == size.Width
            && _taaDepthHeight == size.Height;

        // The depth gate against the previous frame: both snapshots must be fresh this frame,
        // cover the current viewport, and the previous one must have received a copy
        // (`_taaPrevDepthValid`).
        bool depthRejection = depthFreshRead && _taaPrevDepthValid && !TaaDepthRejectDisabled
            && _taaPrevDepthView.Handle != 0 && _taaDepthView.Handle != 0
            && _taaDepthWidth == size.Width && _taaDepthHeight == size.Height;
        // Packs the snapshot generation and the slot parity into one id, so every resize and every
        // slot swap yields a different value. For example, generation 3 with parity 1 gives 3*2+1
        // = 7, and the next swap gives 6.
        int depthGeneration = _taaDepthGeneration * 2 + _taaDepthParity;
        ImageView depthCurrentView = _taaDepthView;
        ImageView depthPreviousView = _taaPrevDepthView;
        Sampler depthSampler = _taaDepthSampler;
        if (depthCurrentView.Handle == 0 || depthPreviousView.Handle == 0 || depthSampler.Handle == 0)
        {
            // No snapshot: the current texture stands in for both slots, with both depth tests off.
            depthReprojection = false;
            depthRejection = false;
            // -1 marks "no depth snapshot bound", so the pipeline does not treat the colour views
            // bound here as a snapshot pair.
            depthGeneration = -1;
            // The pipeline still needs valid descriptors in both depth slots. The current colour
            // view fills them, and the depth tests are off so nothing reads it as depth.
            depthCurrentView = currentTex.VkImageView;
            depthPreviousView = currentTex.VkImageView;
            depthSampler = currentTex.VkSampler;
        }

        SetViewport(size);
        // The first two arguments are the texel size in UV units. For example, a 1920-wide target
        // gives 1/1920, about 0.00052.
        scenePipeline.Draw(_activeCmd, 1.0f / size.Width, 1.0f / size.Height, blend,
                           depthReprojection ? reprojection : null,
                           currentTex.DebugId, currentTex.VkImageView, currentTex.VkSampler,
                           historyTex.DebugId, historyTex.VkImageView, historyTex.VkSampler,
                           depthGeneration, depthCurrentView, depthPreviousView, depthSampler,
                           noisy, crispFixtures, depthRejection, changedRegion, allowFixturePolish: true);
        return true;
    }

    /// <summary>
    /// Records a copy of the current target's depth attachment into the snapshot slot
    /// that is not currently bound — the TAA resolve still reading the previous slot
    /// stays undisturbed. No-op (returns false) when the target carries no readable
    /// depth, or when no image could be created; the caller then skips the reprojected
    /// compare with this frame exactly as it does on a fresh target.
    /// </summary>
    unsafe bool RecordTemporalDepthSnapshot(VkRenderTarget? target)
    {
        // Cleared up front so any early return below leaves no fresh flag from an earlier frame
        // for the resolve to consume.
        _taaDepthFresh = false;
        if (target == null || !target.HasDepthAttachment || target.IsMultisampled)
            return false;
        if (target.DepthImage.Handle == 0 || _activeCmd.Handle == 0)
            return false;
        // Passing false records the initial layout transition into the open command buffer ahead
        // of the copy barrier, so a newly created pair is already in ShaderReadOnlyOptimal when
        // toCopy expects it.
        if (!EnsureTaaDepthImage(target.Width, target.Height, transitionNow: false))
            return false;

        // Slot swap first: the resolve now draws the previous frame's slot and the copy below
        // refills the other one.
        (_taaDepthImage, _taaPrevDepthImage) = (_taaPrevDepthImage, _taaDepthImage);
        (_taaDepthMemory, _taaPrevDepthMemory) = (_taaPrevDepthMemory, _taaDepthMemory);
        (_taaDepthView, _taaPrevDepthView) = (_taaPrevDepthView, _taaDepthView);
        // The parity flips with every swap, so the packed depth generation tells the two
        // orientations of the same image pair apart.
        _taaDepthParity ^= 1;
        // The compare may read the previous slot only once it has actually received a copy.
        _taaPrevDepthValid = _taaDepthWritten;
        // The slot about to be refilled is not counted as written until the copy below has been
        // recorded.
        _taaDepthWritten = false;

        Vk vk = _ctx.Api;
        silkvk.ImageAspectFlags depthAspect = _ctx.DepthAspectFlags;
        CommandBuffer cmd = _activeCmd;

        // Attachment write done -> transfer -> TAA sample.
        var toCopy = stackalloc silkvk.ImageMemoryBarrier[2];
        // The old layout is ShaderReadOnlyOptimal because creation and every earlier snapshot
        // leave both slots in that layout.
        toCopy[0] = DepthBarrier(_taaDepthImage, depthAspect,
                                 ImageLayout.ShaderReadOnlyOptimal, ImageLayout.TransferDstOptimal,
                                 AccessFlags.ShaderReadBit, AccessFlags.TransferWriteBit);
        // Assumes the target's depth is in DepthStencilAttachmentOptimal after the scene pass. The
        // second barrier below returns it to that layout so later passes see it unchanged.
        toCopy[1] = DepthBarrier(target.DepthImage, depthAspect,
                                 ImageLayout.DepthStencilAttachmentOptimal, ImageLayout.TransferSrcOptimal,
                                 AccessFlags.DepthStencilAttachmentReadBit | AccessFlags.DepthStencilAttachmentWriteBit,
                                 AccessFlags.TransferReadBit);
        vk.CmdPipelineBarrier(cmd,
                              PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.EarlyFragmentTestsBit | PipelineStageFlags.LateFragmentTestsBit,
                              PipelineStageFlags.TransferBit,
                              0, 0, null, 0, null, 2, toCopy);

        // 1:1 — the snapshot lines up with the TAA history/output pixel grid by construction.
        var depthCopyRegion = new silkvk.ImageCopy
        {
            SrcSubresource = new silkvk.ImageSubresourceLayers() { AspectMask = ImageAspectFlags.DepthBit, MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1 },
            DstSubresource = new silkvk.ImageSubresourceLayers() { AspectMask = ImageAspectFlags.DepthBit, MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1 },
            Extent = new silkvk.Extent3D { Width = (uint)target.Width, Height = (uint)target.Height, Depth = 1 },
        };
        vk.CmdCopyImage(cmd, target.DepthImage, ImageLayout.TransferSrcOptimal,
                        _taaDepthImage, ImageLayout.TransferDstOptimal, 1, &depthCopyRegion);

        var backToTarget = stackalloc silkvk.ImageMemoryBarrier[2];
        backToTarget[0] = DepthBarrier(_taaDepthImage, depthAspect,
                                       ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal,
                                       AccessFlags.TransferWriteBit, AccessFlags.ShaderReadBit);
        // The target's depth goes back to attachment layout and access, so passes after the
        // snapshot can keep depth testing against it.
        backToTarget[1] = DepthBarrier(target.DepthImage, depthAspect,
                                       ImageLayout.TransferSrcOptimal, ImageLayout.DepthStencilAttachmentOptimal,
                                       AccessFlags.TransferReadBit,
                                       AccessFlags.DepthStencilAttachmentWriteBit | AccessFlags.DepthStencilAttachmentReadBit);
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.TransferBit,
                              PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.EarlyFragmentTestsBit | PipelineStageFlags.LateFragmentTestsBit,
                              0, 0, null, 0, null, 2, backToTarget);

        // Set only after the whole copy is recorded. The next DrawSceneTemporalResolve reads this
        // flag once and clears it.
        _taaDepthFresh = true;
        _taaDepthWritten = true;
        // Every successful snapshot restarts the idle timer that ReleaseIdleTemporalDepthSnapshot
        // checks.
        _taaDepthLastUseTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        return true;
    }

    /// <summary>
    /// Releases the scene-depth snapshot once it has not been used for <paramref name="idleSeconds"/>.
    /// Returns true when it was freed.
    /// </summary>
    public bool ReleaseIdleTemporalDepthSnapshot(double idleSeconds)
    {
        if (_taaDepthImage.Handle == 0)
            return false;   // not provisioned — nothing to free
        // The idle limit is converted to Stopwatch ticks. For example, with a Frequency of
        // 10,000,000 and idleSeconds 2, the snapshot is kept until 20,000,000 ticks have passed
        // since the last use.
        if (System.Diagnostics.Stopwatch.GetTimestamp() - _taaDepthLastUseTicks < idleSeconds * System.Diagnostics.Stopwatch.Frequency)
            return false;
        Logger.Info<int, int>("VkRenderStateManager: снимок глубины TAA {W}x{H} отдан — сглаживанию он не нужен", _taaDepthWidth, _taaDepthHeight);
        DestroyTaaDepthImage();
        return true;
    }

    /// <summary>
    /// (Re)creates the depth snapshots, their sampled views and the shared clamp-to-edge
    /// sampler for the given extent. Failure is latched (`_taaDepthFailed`) so a resource
    /// shortage does not retry the allocation every frame. transitionNow=true records and
    /// submits the layout transition in a single-time command buffer; false only issues a
    /// barrier into the already-open command buffer.
    /// </summary>
    unsafe bool EnsureTaaDepthImage(int width, int height, bool transitionNow)
    {
        // Fast path: both slots exist and match the requested extent. A size change falls through
        // and rebuilds both slots.
        if (_taaDepthImage.Handle != 0 && _taaPrevDepthImage.Handle != 0 && _taaDepthWidth == width && _taaDepthHeight == height)
            return true;
        // Once creation has failed, the latch keeps every later call returning false.
        // DestroyTaaDepthImage does not reset it.
        if (_taaDepthFailed || width <= 0 || height <= 0)
            return false;
        // The old pair is released first so that a resize never holds two pairs at once.
        DestroyTaaDepthImage();

        try
        {
            silkvk.Format depthFormat = _ctx.DepthFormat;
            _ctx.Api.GetPhysicalDeviceFormatProperties(_ctx.PhysicalDevice, depthFormat, out silkvk.FormatProperties depthProps);
            if ((depthProps.OptimalTilingFeatures & FormatFeatureFlags.SampledImageBit) == 0)
                throw new NotSupportedException($"depth format {depthFormat} is not sampleable");

            // Both snapshots share one shape: the ping-pong swap exchanges image, memory AND view
            // together, so the two must stay fully interchangeable.
            (_taaDepthImage, _taaDepthMemory) = _ctx.CreateImage((uint)width, (uint)height,
                depthFormat, ImageTiling.Optimal,
                ImageUsageFlags.TransferDstBit | ImageUsageFlags.SampledBit, MemoryPropertyFlags.DeviceLocalBit);
            _taaDepthView = _ctx.CreateImageView(_taaDepthImage, depthFormat, ImageAspectFlags.DepthBit, 1, ImageViewType.Type2D);
            (_taaPrevDepthImage, _taaPrevDepthMemory) = _ctx.CreateImage((uint)width, (uint)height,
                depthFormat, ImageTiling.Optimal,
                ImageUsageFlags.TransferDstBit | ImageUsageFlags.SampledBit, MemoryPropertyFlags.DeviceLocalBit);
            _taaPrevDepthView = _ctx.CreateImageView(_taaPrevDepthImage, depthFormat, ImageAspectFlags.DepthBit, 1, ImageViewType.Type2D);

            // Sampling outside [0,1] would wrap around; the clamp makes an off-screen history
            // position read the edge instead.
            if (_taaDepthSampler.Handle == 0)
                _taaDepthSampler = _ctx.CreateSampler(silkvk.Filter.Nearest, silkvk.Filter.Nearest, SamplerAddressMode.ClampToEdge, SamplerAddressMode.ClampToEdge, 1);

            _taaDepthWidth = width;
            _taaDepthHeight = height;
            // A new generation gives the new views a new packed id, so pipeline cache entries for
            // the retired pair cannot match them.
            _taaDepthGeneration++;
        }
        catch (Exception ex)
        {
            Logger.Warn<int, int, string>("VkRenderStateManager: TAA depth snapshot {W}x{H} not created ({Msg}) — history will not be reprojected", width, height, ex.Message);
            _taaDepthFailed = true;
            // Releases whichever of the four handles were created before the failure.
            DestroyTaaDepthImage();
            return false;
        }

        var toSample = stackalloc silkvk.ImageMemoryBarrier[2];
        toSample[0] = DepthBarrier(_taaDepthImage, _ctx.DepthAspectFlags,
                                   ImageLayout.Undefined, ImageLayout.ShaderReadOnlyOptimal,
                                   AccessFlags.None, AccessFlags.ShaderReadBit);
        toSample[1] = DepthBarrier(_taaPrevDepthImage, _ctx.DepthAspectFlags,
                                   ImageLayout.Undefined, ImageLayout.ShaderReadOnlyOptimal,
                                   AccessFlags.None, AccessFlags.ShaderReadBit);
        // A single-time submit is needed when no frame command buffer is open. Otherwise the
        // barrier goes into _activeCmd ahead of the snapshot copy.
        if (transitionNow)
        {
            CommandBuffer cmd = _ctx.BeginSingleTimeCommands("EnsureTaaDepthImage");
            if (cmd.Handle == 0)
                return false;
            _ctx.Api.CmdPipelineBarrier(cmd, PipelineStageFlags.TopOfPipeBit, PipelineStageFlags.FragmentShaderBit, 0,
                                        0, null, 0, null, 2, toSample);
            _ctx.EndSingleTimeCommands(cmd, "EnsureTaaDepthImage", false);
        }
        else
        {
            _ctx.Api.CmdPipelineBarrier(_activeCmd, PipelineStageFlags.TopOfPipeBit, PipelineStageFlags.FragmentShaderBit, 0,
                                        0, null, 0, null, 2, toSample);
        }
        return true;
    }

    private void DestroyTaaDepthImage()
    {
        if (_taaDepthView.Handle != 0 || _taaPrevDepthView.Handle != 0)
        {
            // The generation is captured before anything is released, because the cached entries
            // to evict are keyed by the generation the views were created under.
            int retiredGeneration = _taaDepthGeneration;
            lock (_sceneTaaLock)
            {
                // A pipeline caches its last-bound snapshot views; evict the retired pair's cache
                // entries before those views are destroyed.
                foreach (VkSceneTaaPipeline pipeline in _sceneTaaPipelines.Values)
                    pipeline?.EvictDepth(retiredGeneration);
            }

            if (_taaDepthView.Handle != 0)
                _ctx.DeferDestroyImageView(_taaDepthView);
            if (_taaPrevDepthView.Handle != 0)
                _ctx.DeferDestroyImageView(_taaPrevDepthView);
        }
        if (_taaDepthImage.Handle != 0)
            _ctx.DeferDestroyImage(_taaDepthImage);
        if (_taaDepthMemory.Handle != 0)
            _ctx.DeferFreeMemory(_taaDepthMemory);
        if (_taaPrevDepthImage.Handle != 0)
            _ctx.DeferDestroyImage(_taaPrevDepthImage);
        if (_taaPrevDepthMemory.Handle != 0)
            _ctx.DeferFreeMemory(_taaPrevDepthMemory);
        // Zeroing every handle makes the Handle checks in the resolve, the snapshot and the fast
        // path all report "no snapshot" until the pair is rebuilt.
        _taaDepthView = default;
        _taaDepthImage = default;
        _taaDepthMemory = default;
        _taaPrevDepthView = default;
        _taaPrevDepthImage = default;
        _taaPrevDepthMemory = default;
        _taaDepthWritten = false;
        // With no snapshot pair there is no valid previous slot. The first copy after a rebuild
        // therefore cannot enable depth rejection.
        _taaPrevDepthValid = false;
        _taaDepthWidth = 0;
        _taaDepthHeight = 0;
        _taaDepthFresh = false;
    }

    private static silkvk.ImageMemoryBarrier DepthBarrier(silkvk.Image image, ImageAspectFlags aspect,
                                                          ImageLayout oldLayout, ImageLayout newLayout,
                                                          AccessFlags srcAccess, AccessFlags dstAccess)
        => new silkvk.ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = oldLayout,
            NewLayout = newLayout,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new silkvk.ImageSubresourceRange { AspectMask = aspect, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 },
            SrcAccessMask = srcAccess,
            DstAccessMask = dstAccess,
        };

    private VkSceneTaaPipeline? EnsureSceneTaaPipeline(VkRenderTarget target)
    {
        (TextureFormat, bool) key = (target.ColorFormat, target.HasDepthAttachment);
        // The same lock guards DestroyTaaDepthImage's eviction pass over these pipelines.
        lock (_sceneTaaLock)
        {
            // The cache key is (colour format, has depth), so targets that share both reuse one
            // pipeline.
            if (_sceneTaaPipelines.TryGetValue(key, out VkSceneTaaPipeline? existing))
                return existing;

            VkSceneTaaPipeline? pipeline = null;
            try
            {
                if (target.VkRenderPass.Handle != 0)
                {
                    pipeline = new VkSceneTaaPipeline(_ctx);
                    pipeline.Create(target.VkRenderPass);
                    if (!pipeline.IsValid)
                    {
                        pipeline.Dispose();
                        pipeline = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkRenderStateManager: failed to create scene TAA pipeline");
                pipeline?.Dispose();
                pipeline = null;
            }

            // A null result is cached too, so a failed creation is not retried for this key on
            // every frame.
            _sceneTaaPipelines[key] = pipeline;
            return pipeline;
        }
    }

    public bool ScreenSpaceAoInFrame { get; private set; }
    public int HazeLightsInFrame { get; private set; }
    public (int ActiveSpots, int MaxDepth) LightTreeInFrame { get; private set; }

    /// <summary>
    /// Releases the scene-colour snapshot and the screen-AO depth snapshot once each has not been
    /// wanted for more than 300 frames.
    /// </summary>
    private void ReleaseIdleScreenAoSnapshot()
    {
        VkScreenColorSnapshot? color = _ctx.ScreenColorIfCreated;
        // A colour snapshot is released once it has gone unwanted for more than 300 frames. The
        // subtraction counts the frames since it was last wanted.
        if (color is not null && color.HasData && _ctx.FrameCounter - _screenColorLastWantedFrame > 300)
        {
            color.Release();
            // The reflection snapshot steps down together with the colour it read.
            _ctx.ScreenReflectionHalfIfCreated?.Release();
        }

        VkScreenAoDepth? depth = _ctx.ScreenAoDepthIfCreated;
        if (depth is null || !depth.HasAny)
            return;
        if (_ctx.FrameCounter - _screenAoLastWantedFrame <= 300)
            return;
        depth.Release();
        // Clearing the owner and the view means the next AO request records a new depth snapshot
        // instead of reusing the released one.
        _screenAoOwner = null;
        _screenAoSnapshotView = default;
    }

    /// <summary>
    /// Marks the scene-colour retake as pending when it was scheduled for this frame and for the
    /// currently active frame key. No GPU work is issued here.
    /// </summary>
    public void RequestScreenColorFromCurrentTarget()
    {
        // The retake goes ahead only if it was scheduled for this exact frame. A request from a
        // later frame does nothing.
        if (_inlineOffscreenTarget == null || _screenColorRetakeFrame != _ctx.FrameCounter)
            return;

        // When there is no swapchain manager, the key "offscreen" is compared instead. The retake
        // must have been scheduled under that same key.
        string activeFrameKey = _ctx.SwapchainManager?.ActiveFrameKey ?? "offscreen";
        if (activeFrameKey != _screenColorRetakeKey) return;
        _screenColorRetakePending = true;
    }

    /// <summary>
    /// Records the pending scene-colour retake for the target. When a deferred depth AO copy is
    /// scheduled for this frame, that copy and the half-resolution reflections are recorded first.
    /// </summary>
    private void RecordScreenColorRetake(VkRenderTarget target)
    {
        if (!_screenColorRetakePending)
            return;
        // One-shot: the request is consumed even if nothing is recorded below.
        _screenColorRetakePending = false;

        VkRenderTarget? aoTarget = _screenAoDeferredTarget;
        bool aoThisFrame = aoTarget != null && _screenAoDeferredFrame == _ctx.FrameCounter;
        // The deferred AO target is consumed on every call, so a schedule from an earlier frame is
        // never recorded late.
        _screenAoDeferredTarget = null;

        VkTexture? colorSource;
        if (_activeCmd.Handle == 0 || target?.ColorTexture is not VkTexture t)
            return;
        else
            colorSource = t;

        try
        {
            // The order matters. The depth snapshot is recorded first, because the half-resolution
            // reflections read it. The colour copy follows.
            if (aoThisFrame)
            {
                if (!RecordDepthSnapshot(aoTarget!, in _screenAoDeferredView))
                {
                    // If the depth snapshot fails, the colour copy for this frame is skipped as
                    // well. The full-size flag is cleared so no full-size colour is expected.
                    _screenColorFullSizeExpected = false;
                    return;
                }

                // Ownership and its frame are recorded only after the depth snapshot succeeds.
                _screenAoOwner = _screenAoDeferredKey;
                _screenAoOwnerFrame = _ctx.FrameCounter;
                RecordHalfResReflections(aoTarget!, in _screenAoDeferredView);
            }
            _screenColorFullSizeExpected = _ctx.ScreenColor.Record(_activeCmd, colorSource, target!.Width, target.Height);
            if (aoThisFrame)
                _screenAoSnapshotView = _screenAoDeferredView.WithReflections(_screenColorFullSizeExpected);
        }
        catch (Exception ex)
        {
            // Any exception leaves the full-size colour flag cleared, so the frame's colour is not
            // treated as full size.
            _screenColorFullSizeExpected = false;
            Logger.Error(ex, "VkRSM.RecordScreenColorRetake failed");
        }
    }

    /// <summary>
    /// Records the half-resolution reflection cover of this frame's snapshot depth, or
    /// invalidates it when reflections are off or the record fails.
    /// </summary>
    private void RecordHalfResReflections(VkRenderTarget target, in TorveRia.Common.Graphics.ScreenAoView view)
    {
        VkScreenReflectionHalf? half = _ctx.ScreenReflectionHalfIfCreated;

        // If reflections are off, any earlier half-resolution result is invalidated, so stale
        // reflections are never read.
        if (!view.Reflections || !VkFixtureLightBuffer.HalfResReflectionsOn)
        {
            half?.Invalidate();
            return;
        }

        VkSwapchainManager? sw = _ctx.SwapchainManager;
        // The frame boundary is marked on the command buffer just before the reflection work is
        // recorded.
        sw?.MarkActiveFrameBoundary(_activeCmd);

        if (!_ctx.ScreenReflectionHalf.Record(_activeCmd, _ctx.ScreenAoDepth, in view, target.Width, target.Height))
        {
            // On a failed record, the snapshot is invalidated rather than left holding a partial
            // result.
            _ctx.ScreenReflectionHalfIfCreated?.Invalidate();
            return;
        }
        sw?.MarkActiveFrame(_activeCmd, "отражения ½");
    }
}
