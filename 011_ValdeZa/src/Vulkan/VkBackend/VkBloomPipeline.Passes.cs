/*
 * Records a layered bloom into a Vulkan command buffer: each active glow layer (objects, then
 * fixtures) reduces a copy of the frame through a chain of smaller images, upsamples back into the
 * first chain image, then blends that onto the frame in a composite pass. RecordLayers sets the
 * order: optional fixture statistics once, then per layer an optional re-copy of the frame, the
 * chain, optional streaks, a frame transition and the composite. Each chain and statistics pass is
 * a full-screen triangle wrapped by BeginWrite and EndWrite barriers. Fields such as
 * _referenceBlock, _glowHeight, _linearGlow and _frameStats carry per-frame state between these
 * calls. The remaining methods pick the chain format and build images, framebuffers and render
 * passes.
 */
using TorveRia.Common;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Silk.NET.Vulkan;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Послойный свет: цепочка пониженного разрешения + блюр + наложение на кадр.
///
/// Каждый проход цепочки — свой <see cref="RenderPass"/>, переводящий картинку
/// из <see cref="ImageLayout.Undefined"/>: в такую картинку разрешена только
/// запись с нуля.
/// </summary>
internal sealed partial class VkBloomPipeline : IDisposable
{
    /// <summary>Записывает слои свечения (объекты, приборы) и наложение каждого
    /// из них на кадр.</summary>
    private void RecordLayers(CommandBuffer cmd, Image frame, Extent2D extent,
        in BloomSettings settings, RenderPass compositeRenderPass, Framebuffer fb,
        ImageLayout compositedLayout, string diagName)
    {
        // Outside legacy rules the block is at least GlowScale.ThresholdBlock(_height, 8). It is
        // kept in a field because RecordChain and RecordStreakStats both push it as TexelX.
        _referenceBlock = LegacyPixelRules
            ? settings.SafeReferenceBlock
            : Math.Max(settings.SafeReferenceBlock, GlowScale.ThresholdBlock(_height, 8));
        // Set before any chain is recorded, because LevelsFor reads _glowHeight to size every
        // layer.
        _glowHeight = GlowSizingHeight(settings);

        // There are at most two slots. Objects fill the first slot, so fixture glow is always
        // composited after object glow.
        Span<GlowLayer> layers = stackalloc GlowLayer[2];
        var pending = 0;

        if (settings.ObjectGlowActive)
        {
            layers[pending++] = GlowLayer.Objects(settings);
        }

        if (settings.FixtureGlowActive)
        {
            layers[pending++] = GlowLayer.Fixtures(settings);
        }

        // These three values track the frame's last layout, access and stage through the loop.
        // They start as a transfer read in TransferSrcOptimal, which is the state
        // CopyFrameToSource leaves the frame in.
        var layout = ImageLayout.TransferSrcOptimal;
        var access = AccessFlags.TransferReadBit;
        var stage = PipelineStageFlags.TransferBit;

        // Ни один слой не осветил кадр: кадр всё равно переводится в итоговую раскладку.
        if (pending == 0)
        {
            // The destination access is zero and the stage is bottom-of-pipe, so this barrier only
            // changes the layout to compositedLayout and records nothing else.
            TransitionImageLayout(cmd, frame, layout, compositedLayout,
                access, 0, stage, PipelineStageFlags.BottomOfPipeBit);
            return;
        }

        // Recorded once per frame, before any layer. It runs only when fixtures glow, auto streaks
        // are on and _streakNormalization holds, which requires the float16 chain format. It
        // yields a default view when its pipelines or images are missing.
        _frameStats = settings.FixtureGlowActive && settings.StreakAuto && _streakNormalization
            ? RecordStreakStats(cmd, settings)
            : default;

        for (var i = 0; i < pending; i++)
        {
            var layer = layers[i];
            // Recomputed for each layer, because objects and fixtures choose linear light
            // separately. RecordChain (R3) and RecordComposite read the result.
            _linearGlow = LinearGlowAvailable(LayerWantsLinear(layer, settings));

            // The composite pass of the previous layer wrote into the frame, so the first layer
            // reads _sourceImage as it is. Any later linear layer copies the frame again before
            // its chain, so its prefilter sees the frame with earlier glow already blended in.
            if (_linearGlow && i > 0)
            {
                // Passing fragment and compute stages makes the overwrite of _sourceImage wait for
                // earlier shader reads of it. After the copy the frame is again a transfer source,
                // so the tracked state is reset to match.
                CopyFrameToSource(cmd, frame, extent, layout, stage, access,
                    PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit);
                layout = ImageLayout.TransferSrcOptimal;
                access = AccessFlags.TransferReadBit;
                stage = PipelineStageFlags.TransferBit;
            }

            // Only the fixtures layer receives the statistics view. The objects layer gets a
            // default view, which turns off correction in RecordChain.
            RecordChain(cmd, layer, layer.IsFixtures ? _frameStats : default);
            // The && short-circuits, so RecordStreaks runs only for a positive share. Its result
            // decides whether the composite samples _streakAccum.
            var streaks = layer.StreakIntensityShare > 0f && RecordStreaks(cmd, settings);

            // The composite pass loads the frame and expects ColorAttachmentOptimal on entry. This
            // barrier moves the frame there from whatever state the previous step left it in.
            TransitionImageLayout(cmd, frame,
                layout, ImageLayout.ColorAttachmentOptimal,
                access, AccessFlags.ColorAttachmentReadBit | AccessFlags.ColorAttachmentWriteBit,
                stage, PipelineStageFlags.ColorAttachmentOutputBit);
            RecordComposite(cmd, compositeRenderPass, fb, extent, layer, streaks);

            // The next layer's barriers start from compositedLayout and this composite's
            // color-attachment write.
            _ctx.InsertDiagRenderPassBarrier(cmd, diagName);
            layout = compositedLayout;
            access = AccessFlags.ColorAttachmentWriteBit;
            stage = PipelineStageFlags.ColorAttachmentOutputBit;
        }
    }

    /// <summary>
    /// Destroys each cached composite framebuffer whose handle is non-zero, then empties the cache
    /// so no stale handle stays in it.
    /// </summary>
    public unsafe void InvalidateSwapchainFramebuffers()
    {
        foreach (var fb in _compositeFBCache.Values)
        {
            if (fb.Handle != 0)
            {
                _ctx.Api.DestroyFramebuffer(_ctx.Device, fb, null);
            }
        }

        _compositeFBCache.Clear();
    }

    // ----- cross-pass barriers -----

    private unsafe void CopyFrameToSource(CommandBuffer cmd, Image frame, Extent2D extent,
        ImageLayout frameLayout, PipelineStageFlags frameStage, AccessFlags frameAccess,
        PipelineStageFlags sourceReadStages = PipelineStageFlags.TopOfPipeBit)
    {
        Vk vk = _ctx.Api;
        // The frame moves from the caller's tracked state into a transfer source for the copy.
        TransitionImageLayout(cmd, frame, frameLayout, ImageLayout.TransferSrcOptimal,
            frameAccess, AccessFlags.TransferReadBit, frameStage, PipelineStageFlags.TransferBit);
        // Moving from Undefined discards what _sourceImage held. sourceReadStages controls what
        // the write waits for; the default top-of-pipe waits for nothing.
        TransitionImageLayout(cmd, _sourceImage, ImageLayout.Undefined, ImageLayout.TransferDstOptimal,
            0, AccessFlags.TransferWriteBit, sourceReadStages, PipelineStageFlags.TransferBit);

        // Copies mip 0, layer 0 from the top-left corner, clamped to both sizes. For example, a
        // 1920x1080 frame and a 1280x720 pipeline copy 1280x720.
        var copyRegion = new ImageCopy
        {
            SrcSubresource = new ImageSubresourceLayers
            {
                AspectMask = ImageAspectFlags.ColorBit,
                MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1
            },
            DstSubresource = new ImageSubresourceLayers
            {
                AspectMask = ImageAspectFlags.ColorBit,
                MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1
            },
            Extent = new Extent3D(Math.Min(extent.Width, _width), Math.Min(extent.Height, _height), 1)
        };
        vk.CmdCopyImage(cmd, frame, ImageLayout.TransferSrcOptimal, _sourceImage, ImageLayout.TransferDstOptimal, 1, &copyRegion);
        // Leaves _sourceImage ready for sampling by the prefilter and the statistics passes. The
        // frame stays in TransferSrcOptimal.
        TransitionImageLayout(cmd, _sourceImage, ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal,
            AccessFlags.TransferWriteBit, AccessFlags.ShaderReadBit,
            PipelineStageFlags.TransferBit, PipelineStageFlags.FragmentShaderBit);
    }

    // ----- layers -----

    /// <summary>Число проходов-уровней слоя по заданию в процентах и опорному размеру.</summary>
    private int LevelsFor(float sizePercent)
    {
        // Levels = round(log2(max(2, percent/100 × reference))) − _haloShift, clamped to [1,
        // _chain.Length]. For example, 5% of 1080 is 54; log2 is about 5.75 and rounds to 6; with
        // _haloShift 1 that gives 5 levels.
        var reference = _glowHeight > 0 ? _glowHeight : _height;
        return Math.Clamp(
            (int)MathF.Round(MathF.Log2(MathF.Max(2f, sizePercent * 0.01f * reference))) - _haloShift,
            1, _chain.Length);
    }

    /// <summary>Смещение уровня, отвечающее делителю картинки резки.</summary>
    private static int ShiftOf(int divider) => divider switch
    {
        4 => 2,
        2 => 1,
        1 => 0,
        _ => 3,
    };

    /// <summary>Цепочка одного слоя: его порог, маска и уровни пониженного разрешения
    /// с обратным подъёмом в <c>_chain[0]</c>.</summary>
    private void RecordChain(CommandBuffer cmd, in GlowLayer layer, ImageView stats)
    {
        // The first pass prefilters the source. TexelX carries the reference block, and P1 is half
        // the clamped threshold plus 0.0001, so a threshold of 0.8 gives 0.4001.
        var levels = LevelsFor(layer.SizePercent);
        var p = new PushBlock
        {
            TexelX = _referenceBlock,
            TexelY = 1f / _height,

            SrcW = _width,
            SrcH = _height,
            P0 = Math.Clamp(layer.Threshold, 0f, 1f),
            P1 = Math.Clamp(layer.Threshold, 0f, 1f) * 0.5f + 0.0001f,
            P2 = _haloDivider,
            Q0 = layer.MaskMin,
            Q1 = layer.MaskMax,
            P3 = layer.BaseR,
            Q2 = layer.BaseG,
            Q3 = layer.BaseB,
        };

        // With a valid statistics view, R0 is 1 and the statistics become the second input.
        // Otherwise _sourceView is bound in both slots.
        var corrected = stats.Handle != 0;
        p.R0 = corrected ? 1f : 0f;

        // In this case TexelY no longer holds 1/_height. It holds a scale of at least 1 outside
        // legacy rules, and R1 is set to 2.
        if (corrected && layer.IsFixtures && !NearHaloDisabled)
        {
            p.TexelY = LegacyPixelRules ? 1f : MathF.Max(1f, GlowScale.K(_height));
            p.R1 = 2f;
        }

        p.R3 = _linearGlow ? 1f : 0f;

        // Starting from Undefined with the clearing pass is valid because the prefilter rewrites
        // _chain[0] completely.
        BeginWrite(cmd, _chain[0].Image, ImageLayout.Undefined);
        RecordPass(cmd, _chainRenderPass, _chain[0],
            _prefilterPipeline, _sourceView,
            corrected ? stats : _sourceView, p);
        EndWrite(cmd, _chain[0].Image);

        // Each level reads the level above it, using that level's texel size. With a single level
        // the loop is skipped and only the prefilter result remains.
        for (var i = 1; i < levels; i++)
        {
            p = new PushBlock
            {
                TexelX = 1f / _chain[i - 1].Width,
                TexelY = 1f / _chain[i - 1].Height,
                SrcW = _chain[i - 1].Width,
                SrcH = _chain[i - 1].Height
            };
            BeginWrite(cmd, _chain[i].Image, ImageLayout.Undefined);
            RecordPass(cmd, _chainRenderPass, _chain[i],
                _downsamplePipeline, _chain[i - 1].View, _chain[i - 1].View, p);
            EndWrite(cmd, _chain[i].Image);
        }

        // The upsample runs from the smallest level back up. It uses the Load pass and enters from
        // ShaderReadOnlyOptimal, so level i−1 keeps its downsampled contents while level i is
        // drawn on top. The sum ends in _chain[0].
        for (var i = levels - 1; i >= 1; i--)
        {
            p = new PushBlock
            {
                TexelX = 1f / _chain[i].Width,
                TexelY = 1f / _chain[i].Height,
                SrcW = _chain[i].Width,
                SrcH = _chain[i].Height,
                P2 = 1f
            };
            BeginWrite(cmd, _chain[i - 1].Image, ImageLayout.ShaderReadOnlyOptimal);
            RecordPass(cmd, _chainRenderPassLoad, _chain[i - 1],
                _upsamplePipeline, _chain[i].View, _chain[i].View, p);
            EndWrite(cmd, _chain[i - 1].Image);
        }
    }

    /// <summary>Статистика кадра для коррекции горячей картинки: сетка ячеек →
    /// редукция пирамидой → сглаженный во времени снимок.</summary>
    private ImageView RecordStreakStats(CommandBuffer cmd, in BloomSettings s)
    {
        // If any statistics pipeline or image is missing, this returns a null view. RecordChain
        // then sees handle 0 and skips correction.
        if (_streakStatsPipeline.Handle == 0 || _statsReducePipeline.Handle == 0
            || _statsSmoothPipeline.Handle == 0 || _statsLevels is null || _statsSmooth is null)
        {
            return default;
        }

        // The cell pass reads the source and uses the same fixture base colours through
        // GlowLayer.BaseOf.
        var p = new PushBlock
        {
            TexelX = _referenceBlock,
            TexelY = LegacyPixelRules ? 1f : MathF.Max(1f, GlowScale.K(_height)),
            SrcW = _width,
            SrcH = _height,
            P0 = 8f,
            P3 = GlowLayer.BaseOf(s.FixtureBaseR),
            Q0 = 0.9f,
            Q1 = 2f,
            Q2 = GlowLayer.BaseOf(s.FixtureBaseG),
            Q3 = GlowLayer.BaseOf(s.FixtureBaseB),
        };

        BeginWrite(cmd, _statsCells.Image, ImageLayout.Undefined);
        RecordPass(cmd, _chainRenderPass, _statsCells, _streakStatsPipeline, _sourceView, _sourceView, p);
        EndWrite(cmd, _statsCells.Image);

        // Each reduction level reads the previous one. After the loop, src is the last level,
        // which CreateStatsImages always builds as 1x1.
        var src = _statsCells;
        for (var i = 0; i < _statsLevels.Length; i++)
        {
            var dst = _statsLevels[i];
            p = new PushBlock { SrcW = src.Width, SrcH = src.Height };
            BeginWrite(cmd, dst.Image, ImageLayout.Undefined);
            RecordPass(cmd, _chainRenderPass, dst, _statsReducePipeline, src.View, src.View, p);
            EndWrite(cmd, dst.Image);
            src = dst;
        }

        // Сглаживание по времени между кадрами, а не по числу кадров.
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // dt is the time in seconds since the previous call, or −1 on the first call.
        var dt = _statsLastTicks == 0
            ? -1f
            : (float)((double)(now - _statsLastTicks) / System.Diagnostics.Stopwatch.Frequency);
        _statsLastTicks = now;
        // Smoothing restarts when it is disabled, when no history exists, when dt is not positive,
        // or after a gap of more than one second. Restart sets P2 to 1 and feeds the fresh 1x1
        // reduction as the previous value.
        var restart = !StatsSmoothing || !_statsHistoryValid || dt <= 0f || dt > 1f;
        // Ping-pong: with _statsWrite at 0, this frame writes [0] and reads [1], and the flip
        // below makes the next frame write [1].
        var write = _statsWrite;
        var read = 1 - write;
        p = new PushBlock
        {
            SrcW = 1,
            SrcH = 1,

            // Две скорости сглаженной статистики: быстрая и медленная.
            P0 = StreakAuto.SmoothingAlpha(dt, 0.1f),
            P1 = StreakAuto.SmoothingAlpha(dt, 0.5f),
            P2 = restart ? 1f : 0f,
        };

        var prev = restart ? src.View : _statsSmooth[read].View;

        BeginWrite(cmd, _statsSmooth[write].Image, ImageLayout.Undefined);
        RecordPass(cmd, _chainRenderPass, _statsSmooth[write],
            _statsSmoothPipeline, src.View, prev, p);
        EndWrite(cmd, _statsSmooth[write].Image);

        // The flip must follow recording so the next frame reads the snapshot written now.
        _statsWrite = 1 - write;

        _statsHistoryValid = true;
        // Returns the snapshot just written; the fixture prefilter samples it later in this
        // command buffer.
        return _statsSmooth[write].View;
    }

    /// <summary>Проход наложения слоя целиком; стрики слоя накладываются здесь же,
    /// со своей долей интенсивности слоя.</summary>
    private void RecordComposite(CommandBuffer cmd, RenderPass rp, Framebuffer fb, Extent2D extent,
        in GlowLayer layer, bool streaks)
    {
        // Q1 = intensity × share × StreakLightGain (1 under legacy rules). For example, intensity
        // 2 and share 0.25 give 0.5 with unit gain. Without streaks it is 0.
        var p = new PushBlock
        {
            Q0 = MathF.Max(0f, layer.Intensity),
            Q1 = streaks
                ? MathF.Max(0f, layer.Intensity) * MathF.Max(0f, layer.StreakIntensityShare)
                    * (LegacyPixelRules ? 1f : GlowScale.StreakLightGain)
                : 0f,
        };

        var pipeline = layer.Blend == BloomBlendMode.Screen ? _compositeScreenPipeline : _compositeAddPipeline;
        // The linear pipeline replaces both blend pipelines: it halves Q0, encodes the blend in Q2
        // (2 for screen, 1 for add) and sets Q3 to 0.5.
        if (_linearGlow)
        {
            p.Q0 *= 0.5f;
            p.Q2 = layer.Blend == BloomBlendMode.Screen ? 2 : 1;
            p.Q3 = 0.5f;
            pipeline = _compositeLinearPipeline;
        }

        // Draws into the caller's framebuffer at the frame extent. Without streaks the second
        // input is _chain[0] again.
        RecordPassRaw(cmd, rp, fb, extent.Width, extent.Height,
            pipeline, _chain[0].View,
            streaks ? _streakAccum.View : _chain[0].View, p);
    }

    /// <summary>Путь свечения в линейном свете выбран настройкой слоя.</summary>
    internal static bool LayerWantsLinear(bool isFixtures, in BloomSettings settings)
        => isFixtures ? settings.Linear : settings.ObjectGlowLinear;

    /// <summary>
    /// Forwards the layer's IsFixtures flag to the public overload.
    /// </summary>
    private static bool LayerWantsLinear(in GlowLayer layer, in BloomSettings settings)
        => LayerWantsLinear(layer.IsFixtures, settings);

    /// <summary>Линейный путь свечения доступен, только если он не отключён, формат
    /// цепочки позволяет нормировку и создан линейный проход наложения.</summary>
    private bool LinearGlowAvailable(bool wanted)
        => wanted && !LinearGlowDisabled && _streakNormalization
            && _compositeLinearPipeline.Handle != 0;

    // ----- image building blocks -----

    /// <summary>Запись в картинку цепочки / статистики: не важно, что там стояло.</summary>
    private void BeginWrite(CommandBuffer cmd, Image image, ImageLayout oldLayout) =>
        TransitionImageLayout(cmd, image,
            oldLayout, ImageLayout.ColorAttachmentOptimal,
            AccessFlags.ShaderReadBit, AccessFlags.ColorAttachmentWriteBit,
            PipelineStageFlags.FragmentShaderBit, PipelineStageFlags.ColorAttachmentOutputBit);

    /// <summary>Запись закончена: картинка отдаётся выборке.</summary>
    private void EndWrite(CommandBuffer cmd, Image image) =>
        TransitionImageLayout(cmd, image,
            ImageLayout.ColorAttachmentOptimal, ImageLayout.ShaderReadOnlyOptimal,
            AccessFlags.ColorAttachmentWriteBit, AccessFlags.ShaderReadBit,
            PipelineStageFlags.ColorAttachmentOutputBit, PipelineStageFlags.FragmentShaderBit);

    /// <summary>
    /// Draws into the framebuffer and size stored with the target image.
    /// </summary>
    private void RecordPass(CommandBuffer cmd, RenderPass rp, in BloomImage dst,
        Pipeline pipeline, ImageView a, ImageView b, PushBlock pc) =>
        RecordPassRaw(cmd, rp, dst.Fb, dst.Width, dst.Height, pipeline, a, b, pc);

    /// <summary>Один полноэкранный проход (a — исходная картинка прохода, b — вторая).</summary>
    private unsafe void RecordPassRaw(CommandBuffer cmd, RenderPass rp, Framebuffer fb,
        uint width, uint height, Pipeline pipeline, ImageView a, ImageView b, PushBlock pc)
    {
        // Three vertices with no bound vertex buffer form one full-screen triangle. The clear
        // colour only has an effect in passes created with LoadOp.Clear.
        Vk vk = _ctx.Api;
        var extent = new Extent2D(width, height);
        var clear = new ClearValue
        {
            Color = new ClearColorValue(0f, 0f, 0f, 1f)
        };
        var rpBegin = new RenderPassBeginInfo
        {
            SType = StructureType.RenderPassBeginInfo,
            RenderPass = rp,
            Framebuffer = fb,
            RenderArea = new Rect2D { Extent = extent },
            ClearValueCount = 1,
            PClearValues = &clear
        };
        _ctx.NotifyRenderPassBegin(cmd);
        vk.CmdBeginRenderPass(cmd, &rpBegin, SubpassContents.Inline);
        var viewport = new Viewport
        {
            Width = width,
            Height = height,
            MinDepth = 0f,
            MaxDepth = 1f
        };
        vk.CmdSetViewport(cmd, 0, 1, &viewport);
        var scissor = new Rect2D { Extent = extent };
        vk.CmdSetScissor(cmd, 0, 1, &scissor);
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, pipeline);
        // The descriptor set is looked up or created for the pair (a, b) and bound at set 0.
        DescriptorSet ds = GetOrCreateDescriptor(a, b);
        vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &ds, 0, null);
        // Push constants reach only the fragment stage, PushBlockSize bytes from offset 0.
        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.FragmentBit, 0, PushBlockSize, &pc);
        vk.CmdDraw(cmd, 3, 1, 0, 0);
        vk.CmdEndRenderPass(cmd);
        _ctx.NotifyRenderPassEnd(cmd);
    }

    /// <summary>Declarative image transition (must be called inside the open command buffer).</summary>
    private unsafe void TransitionImageLayout(CommandBuffer cmd, Image image,
        ImageLayout oldLayout, ImageLayout newLayout,
        AccessFlags srcAccess, AccessFlags dstAccess,
        PipelineStageFlags srcStage, PipelineStageFlags dstStage)
    {
        Vk vk = _ctx.Api;
        // Covers the colour aspect of mip 0, layer 0 only, with no queue-family ownership
        // transfer.
        var barrier = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = oldLayout,
            NewLayout = newLayout,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = 1
            },
            SrcAccessMask = srcAccess,
            DstAccessMask = dstAccess
        };
        _ctx.Api.CmdPipelineBarrier(cmd, srcStage, dstStage,
            0, 0, null, 0, null, 1, &barrier);
    }

    public void Dispose()
    {
        // The _disposed flag makes repeated calls no-ops, so resources are destroyed once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        DestroyResources();
    }

    private unsafe Format PickChainFormat()
    {
        // Optimal tiling must support colour attachment, sampling and linear filtering for
        // R16G16B16A16Sfloat.
        _ctx.Api.GetPhysicalDeviceFormatProperties(_ctx.PhysicalDevice, Format.R16G16B16A16Sfloat, out var props);
        const uint required = (uint)(FormatFeatureFlags.ColorAttachmentBit
            | FormatFeatureFlags.SampledImageBit
            | FormatFeatureFlags.SampledImageFilterLinearBit);
        if (((uint)props.OptimalTilingFeatures & required) == required)
        {
            return Format.R16G16B16A16Sfloat;
        }

        Logger.Warn("VkBloomPipeline: R16G16B16A16_SFLOAT не поддержан, свечение считается в формате кадра");
        // The fallback to the swapchain format leaves _streakNormalization false. That disables
        // linear glow and fixture statistics.
        return _swapchainFormat;
    }

    private BloomImage CreateChainImage(uint width, uint height, RenderPass rp)
    {
        // Sizes are raised to at least 1, so shifted or divided sizes never produce an empty
        // image.
        var img = new BloomImage
        {
            Width = Math.Max(1, width),
            Height = Math.Max(1, height)
        };
        (img.Image, img.Memory) = _ctx.CreateImage(
            img.Width, img.Height, _chainFormat,
            ImageTiling.Optimal,
            ImageUsageFlags.SampledBit | ImageUsageFlags.ColorAttachmentBit,
            MemoryPropertyFlags.DeviceLocalBit);
        img.View = _ctx.CreateImageView(img.Image, _chainFormat,
            ImageAspectFlags.ColorBit, 1, ImageViewType.Type2D);
        // The framebuffer is built against rp and must be used with a compatible render pass.
        img.Fb = CreateFramebuffer(img.View, rp, img.Width, img.Height);
        return img;
    }

    private void CreateImages()
    {
        (_sourceImage, _sourceMemory) = _ctx.CreateImage(
            _width, _height, _swapchainFormat,
            ImageTiling.Optimal,
            ImageUsageFlags.TransferDstBit | ImageUsageFlags.SampledBit,
            MemoryPropertyFlags.DeviceLocalBit);
        // The source image uses the swapchain format and is only a copy target and a sampled
        // input.
        _sourceView = _ctx.CreateImageView(_sourceImage, _swapchainFormat,
            ImageAspectFlags.ColorBit, 1, ImageViewType.Type2D);

        // Level counting stops at 8 levels or when the smaller side shifted by levels + _haloShift
        // drops below 8 (+ binds before >>). For example, 1080 with _haloShift 1 reaches 7 levels:
        // 1080 >> 8 is 4.
        var levels = 1;
        var top = Math.Min(_width, _height);
        while (levels < 8 && (top >> levels + _haloShift) >= 8)
        {
            levels++;
        }

        _chain = new BloomImage[levels];
        for (var i = 0; i < levels; i++)
        {
            // Level i is the full size shifted by i + _haloShift, so with _haloShift 1 level 0 is
            // already at half size.
            _chain[i] = CreateChainImage(_width >> i + _haloShift, _height >> i + _haloShift, _chainRenderPass);
        }

        // All four streak images share this size, shifted by _dividerShift and kept at least 1.
        var refWidth = Math.Max(1u, _width >> _dividerShift);
        var refHeight = Math.Max(1u, _height >> _dividerShift);
        _streakSeed = CreateChainImage(refWidth, refHeight, _chainRenderPass);
        _streakA = CreateChainImage(refWidth, refHeight, _chainRenderPass);
        _streakB = CreateChainImage(refWidth, refHeight, _chainRenderPass);

        _streakAccum = CreateChainImage(refWidth, refHeight, _chainRenderPass);

        CreateStatsImages();

        _streakNormalization = _chainFormat == Format.R16G16B16A16Sfloat;
    }

    private void CreateStatsImages()
    {
        // Each cell covers 8 × step pixels, and the grid size is rounded up. For example,
        // 1920x1080 with step 1 gives 240x135 cells.
        var step = LegacyPixelRules ? 1 : GlowScale.ThresholdBlock(_height, 8);
        var cell = 8 * Math.Max(1, step);
        var cellX = (uint)Math.Max(1, (_width + cell - 1) / cell);
        var cellY = (uint)Math.Max(1, (_height + cell - 1) / cell);
        _statsCells = CreateChainImage(cellX, cellY, _chainRenderPass);

        var levels = new List<BloomImage>();
        for (uint w = cellX, h = cellY; w > 1 || h > 1;)
        {
            // Each level divides by 4, rounding up. From 240x135 this gives 60x34, 15x9, 4x3 and
            // finally 1x1.
            w = Math.Max(1, (w + 3) / 4);
            h = Math.Max(1, (h + 3) / 4);
            levels.Add(CreateChainImage(w, h, _chainRenderPass));
        }

        // When the grid is already 1x1 the loop never runs. One 1x1 level is added so the
        // reduction always ends at a 1x1 image.
        if (levels.Count == 0)
        {
            levels.Add(CreateChainImage(1, 1, _chainRenderPass));
        }

        _statsLevels = levels.ToArray();
        _statsSmooth = [CreateChainImage(1, 1, _chainRenderPass), CreateChainImage(1, 1, _chainRenderPass)];
        // The two 1x1 images hold smoothing history. Marking history invalid forces the next
        // statistics pass to restart.
        _statsHistoryValid = false;
    }

    private unsafe RenderPass CreateColorRenderPass(Format format, AttachmentLoadOp loadOp,
        ImageLayout finalLayout, PipelineStageFlags dstStage, AccessFlags dstAccess)
    {
        // The initial layout is ColorAttachmentOptimal, so callers must move the image there
        // before the pass begins, as BeginWrite and RecordLayers do.
        var attachment = new AttachmentDescription
        {
            Format = format,
            Samples = SampleCountFlags.Count1Bit,
            LoadOp = loadOp,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = ImageLayout.ColorAttachmentOptimal,
            FinalLayout = finalLayout
        };
        var colorRef = new AttachmentReference
        {
            Attachment = 0,
            Layout = ImageLayout.ColorAttachmentOptimal
        };
        var subpass = new SubpassDescription
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 1,
            PColorAttachments = &colorRef
        };
        // The first dependency orders earlier colour writes before this pass. The second makes its
        // writes visible to dstStage with dstAccess.
        var deps = stackalloc SubpassDependency[2];
        deps[0] = new SubpassDependency
        {
            SrcSubpass = Vk.SubpassExternal,
            DstSubpass = 0,
            SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
            DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
            DstAccessMask = AccessFlags.ColorAttachmentReadBit | AccessFlags.ColorAttachmentWriteBit
        };
        deps[1] = new SubpassDependency
        {
            SrcSubpass = 0,
            DstSubpass = Vk.SubpassExternal,
            SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
            DstStageMask = dstStage,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
            DstAccessMask = dstAccess
        };
        var rpInfo = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 1,
            PAttachments = &attachment,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 2,
            PDependencies = deps
        };
        var result = _ctx.Api.CreateRenderPass(_ctx.Device, &rpInfo, null, out var rp);
        if (result != Result.Success)
        {
            // Creation failure is thrown as InvalidOperationException with the Vulkan result.
            throw new InvalidOperationException($"Failed to create bloom render pass: {result}");
        }

        return rp;
    }

    private void CreateRenderPasses()
    {
        // The clearing pass serves the prefilter, downsample and statistics passes. The load pass
        // serves the upsample, which must keep the level's contents.
        _chainRenderPass = CreateColorRenderPass(_chainFormat,
            AttachmentLoadOp.Clear, ImageLayout.ColorAttachmentOptimal,
            PipelineStageFlags.FragmentShaderBit, AccessFlags.ShaderReadBit);
        _chainRenderPassLoad = CreateColorRenderPass(_chainFormat,
            AttachmentLoadOp.Load, ImageLayout.ColorAttachmentOptimal,
            PipelineStageFlags.FragmentShaderBit, AccessFlags.ShaderReadBit);
        // The composite pass loads the existing frame and ends in PresentSrcKhr.
        _compositeRenderPass = CreateColorRenderPass(_swapchainFormat,
            AttachmentLoadOp.Load, ImageLayout.PresentSrcKhr,
            PipelineStageFlags.BottomOfPipeBit | PipelineStageFlags.TransferBit | PipelineStageFlags.FragmentShaderBit,
            AccessFlags.TransferReadBit | AccessFlags.ShaderReadBit);
    }

    private void EnsureReadbackCompositeRenderPass()
    {
        // Created lazily once. After a failure the handle stays zero, so a later call tries again.
        if (_compositeRenderPassReadback.Handle != 0)
        {
            return;
        }

        try
        {
            // This pass matches the composite pass but ends in ShaderReadOnlyOptimal, so an
            // offscreen target can be sampled afterwards.
            _compositeRenderPassReadback = CreateColorRenderPass(_swapchainFormat,
                AttachmentLoadOp.Load, ImageLayout.ShaderReadOnlyOptimal,
                PipelineStageFlags.BottomOfPipeBit | PipelineStageFlags.TransferBit | PipelineStageFlags.FragmentShaderBit,
                AccessFlags.TransferReadBit | AccessFlags.ShaderReadBit);
        }
        catch (Exception ex)
        {
            // Failure is only logged; the exception does not leave this method.
            Logger.Warn(ex, "VkBloomPipeline: не создан проход наложения для офскрин-цели");
        }
    }
}
