/*
 * Bakes light from fixtures for a job's sample points on the GPU, one chunk per call to Run, so a
 * caller can spread the work over many calls. Run turns the job away early, or returns Wait, until
 * the scene's ray structures, its trace set and the bake pipeline are ready; it builds its own
 * resources on first use. It then uploads a chunk of points, rebuilds the fixture light set with
 * temporary settings and draws once into four 512-wide integer images. After the draw it copies
 * those images to a mapped buffer and unpacks 16 uints per point into job.Entries. State kept
 * between calls (the failure flag, the BLAS wait timer and the seed counter) carries across jobs,
 * and Dispose releases everything EnsureResources made.
 */
using System;
using System.Runtime.InteropServices;
using NLog;
using Silk.NET.Vulkan;
using OpenTK.Mathematics;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Device = Silk.NET.Vulkan.Device;
using Buffer = Silk.NET.Vulkan.Buffer;
using System.Diagnostics;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Выжигатель света приборов. Сам владеет render pass'ом запекания, буфером точек и буфером
/// возврата; если ресурсы или конвейер не завелись, Run отдаёт «Недоступно».
/// </summary>
internal sealed class VkLightBaker : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>Ширина растра.</summary>
    internal const int Width = 512;

    /// <summary>
    /// Lower bound on points per chunk, used both when clamping the job's requested size and when
    /// picking the next one. A chunk can still be smaller when fewer points remain. Width*MaxRows =
    /// 131072 is the most points one chunk holds, at one texel per point.
    /// </summary>
    private const int MinChunk = 1024;

    /// <summary>Высота растра в рядах.</summary>
    internal const int MaxRows = 256;

    /// <summary>
    /// Milliseconds of Environment.TickCount64 that Run keeps returning Wait while the BLAS build
    /// queue is non-empty. After that it bakes with whatever has been built.
    /// </summary>
    private const long BlasWaitMs = 20_000;

    private readonly VkContext _ctx;

    private RenderPass _pass;

    private DescriptorSetLayout _pointsLayout;

    private DescriptorPool _pool;
    private DescriptorSet _set;

    private VkLightBakePipeline _pipeline;

    private Framebuffer _framebuffer;

    /// <summary>
    /// Host-visible storage buffer of 4 MiB, mapped once and left mapped. It holds one chunk at two
    /// Vector4 (32 bytes) per point, so 131072 points fill it exactly.
    /// </summary>
    private Buffer _points;
    private DeviceMemory _pointsMemory;
    private nint _pointsMapped;

    /// <summary>
    /// Transfer target holding all four output layers back to back, each 512×256 texels of 16
    /// bytes, kept mapped so the CPU can read it after each run.
    /// </summary>
    private Buffer _readback;
    private DeviceMemory _readbackMemory;
    private nint _readbackMapped;

    /// <summary>
    /// Set when resource creation or a direct pipeline build fails. From then on every Run fails at
    /// once and nothing is retried.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// TickCount64 value at which the current wait for the BLAS queue began; zero means no wait is
    /// in progress.
    /// </summary>
    private long _blasWaitSince;
    /// <summary>
    /// Never cleared, so the stalled-queue warning is logged at most once per baker.
    /// </summary>
    private bool _blasWaitLogged;
    /// <summary>
    /// Feeds Seed.x through counter*5 % 64. For example, counters 0, 1 and 2 give 0, 5 and 10, and
    /// counter 13 gives 65 % 64 = 1.
    /// </summary>
    private int _seedCounter;

    /// <summary>
    /// Four R32G32B32A32Uint colour targets, one per output layer. Index i is attachment i, copy
    /// layer i and entry slots i*4..i*4+3 of every point.
    /// </summary>
    private readonly Image[] _images = new Image[4];
    private readonly DeviceMemory[] _imageMemory = new DeviceMemory[4];
    private readonly ImageView[] _views = new ImageView[4];

    public VkLightBaker(VkContext ctx)
    {
        // Only stores the context; no GPU object exists until a Run reaches EnsureResources.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    private static string WarmupKey(VkRenderPassRecipe recipe)
    {
        // Prefixing the recipe key gives this bake its own warm-up entry for each render-pass
        // recipe.
        return "light-bake|" + recipe.Key;
    }

    private static void WarmCreate(VkContext ctx, DescriptorSetLayout layout, RenderPass renderPass)
    {
        // Builds a throwaway pipeline only to prove it can be built for the given render pass; it
        // is disposed on return, and the exception reports failure to whoever runs the callback.
        using var pipeline = new VkLightBakePipeline(ctx, layout);
        pipeline.Create(renderPass);
        if (!pipeline.IsValid)
        {
            throw new InvalidOperationException("конвейер запекания не собрался");
        }
    }

    public unsafe TorveRia.Common.Interfaces.Graphics.FixtureLightBakeStep Run(TorveRia.Common.Interfaces.Graphics.FixtureLightBakeJob job, VkTexture lightTexture, float falloffReference)
    {
        // A missing job returns Unavailable without logging or touching any state.
        if (job == null)
        {
            return FixtureLightBakeStep.Unavailable;
        }
        // A finished job reports Done before any resource or scene check.
        if (job.IsComplete)
        {
            return FixtureLightBakeStep.Done;
        }
        if (_failed)
        {
            return Fail(job, "ресурсы запекания не завелись");
        }
        if (!_ctx.RayQuerySupported)
        {
            return Fail(job, "нет трассировки лучей (ray query)");
        }
        // Jobs with no fixtures or more than 65533 are refused. The count also reaches the shader
        // as a float in LightMultiplyFixtures.w.
        if (job.Fixtures.Length == 0 || job.Fixtures.Length > 65533)
        {
            return Fail(job, "приборов запекания " + job.Fixtures.Length);
        }

        // UvFlags.W is rounded to the nearest integer and bit 0 is tested. For example, W = 0.9
        // gives 1 and sets the flag, while W = 2.2 gives 2 and does not. One such fixture makes
        // the whole chunk depend on scene ray structures.
        var needsBlas = false;
        foreach (var fx in job.Fixtures)
        {
            if (((int)(fx.UvFlags.W + 0.5f) & 1) != 0)
            {
                needsBlas = true;
                break;
            }
        }

        var rt = _ctx.SceneRayTracing;
        if (needsBlas)
        {
            // A missing or unready top-level structure yields Wait, not failure, so the caller can
            // simply retry.
            if (rt == null || !rt.TlasReady)
            {
                job.LastProblem = "ждём структуру лучей сцены";
                return FixtureLightBakeStep.Wait;
            }
        }

        // If the queue is first seen non-empty at tick 1000, that tick is stored and calls before
        // 21000 return Wait. From 21000 on, the bake proceeds despite the queue and logs once.
        if (needsBlas && SceneRayTracingBuildStatus.Queued > 0)
        {
            var now = Environment.TickCount64;
            if (_blasWaitSince == 0)
            {
                _blasWaitSince = now;
            }

            if (now - _blasWaitSince < BlasWaitMs)
            {
                job.LastProblem = "ждём структуру лучей сцены";
                return FixtureLightBakeStep.Wait;
            }

            if (!_blasWaitLogged)
            {
                _blasWaitLogged = true;
                Logger.Warn("Запекание света приборов: очередь BLAS стоит ({Queued}) — считаем по собранным заслонкам",
                    SceneRayTracingBuildStatus.Queued);
            }
        }
        else
        {
            // Any call that needs no BLAS, or finds the queue empty, restarts the 20-second
            // allowance for the next stall.
            _blasWaitSince = 0;
        }

        // Descriptor set 2 comes from scene reflection; a zero handle means it is not built yet,
        // so the bake waits.
        var rtSet = _ctx.SceneReflection.CurrentSet;
        if (rtSet.Handle == 0)
        {
            job.LastProblem = "ждём набор трассировки";
            return FixtureLightBakeStep.Wait;
        }

        // Builds the render pass, images, buffers and points descriptor set on first use; a false
        // result has already set _failed.
        if (!EnsureResources())
        {
            return Fail(job, "ресурсы запекания не завелись");
        }

        // Looks up the description registered in EnsureResources, which warm-up needs in order to
        // build against an equivalent pass.
        var recipe = _ctx.RenderPassRecipe(_pass);
        if (_pipeline == null)
        {
            // While warm-up is enabled and a recipe exists, the pipeline is first compiled through
            // the warm-up service and Run waits for it.
            if (recipe != null && !VkPipelineWarmup.Disabled)
            {
                // Пока конвейер собирается в прогреве — ждём.
                var ctx = _ctx;
                var layout = _pointsLayout;
                // Both layouts are read here, on the calling thread, before the request is made;
                // the values are discarded.
                _ = _ctx.FixtureLights.Layout;
                _ = _ctx.SceneReflection.Layout;
                var warmup = _ctx.PipelineWarmup.Request(WarmupKey(recipe), "запекание света приборов", recipe,
                    renderPass => WarmCreate(ctx, layout, renderPass));
                // Running gives Wait, Failed gives Unavailable, and any other state falls through
                // to the direct build below.
                if (warmup == VkWarmupState.Running)
                {
                    job.LastProblem = "собирается шейдер запекания";
                    return FixtureLightBakeStep.Wait;
                }

                if (warmup == VkWarmupState.Failed)
                {
                    return Fail(job, "шейдер запекания не собрался");
                }
            }

            // The pipeline used for drawing is always built here, synchronously, whether warm-up
            // finished, is disabled or has no recipe.
            var created = new VkLightBakePipeline(_ctx, _pointsLayout);
            created.Create(_pass);
            if (!created.IsValid)
            {
                created.Dispose();
                // A failed direct build also sets _failed, so later calls stop at the _failed
                // check.
                _failed = true;
                return Fail(job, "шейдер запекания не собрался");
            }

            _pipeline = created;
        }

        // A request of 500 becomes 1024, and 200000 becomes 131072. With only 300 points left the
        // chunk is 300, giving rows = (300+511)/512 = 1, which the next line makes 2.
        var chunk = Math.Clamp(job.ChunkPoints, MinChunk, Width * MaxRows);
        chunk = Math.Min(chunk, job.PointCount - job.Done);
        var rows = (chunk + Width - 1) / Width;
        // Rounds the row count up to even: 3 becomes 4, 2 stays 2.
        rows += rows & 1;
        // По две Vector4 на точку.
        var pointSpan = job.Points.AsSpan(job.Done * 2, chunk * 2);
        // The 4 MiB destination limit is the points buffer size, which the largest chunk (131072 ×
        // 32 bytes) exactly fills.
        fixed (Vector4* src = &pointSpan.GetPinnableReference())
        {
            System.Buffer.MemoryCopy(src, (void*)_pointsMapped, 4L * 1024 * 1024, (long)chunk * 2 * 16);
        }

        var lightData = _ctx.FixtureLights;
        var baked = lightData.Baked;
        var shadows = lightData.FixtureShadows;
        var fadeDistance = lightData.ShadowFadeDistance;
        var beams = lightData.VolumetricBeams;
        var frame = lightData.VolumetricFrame;
        // These overrides last only for this Update call. The finally restores the previous values
        // even if Update throws, so other users of FixtureLights keep their own settings.
        try
        {
            lightData.Baked = null;
            lightData.FixtureShadows = true;
            lightData.ShadowFadeDistance = 0f;
            lightData.VolumetricBeams = null;
            lightData.VolumetricFrame = default;
            lightData.Update(lightTexture, job.Fixtures, job.Fixtures.Length, 1f, 1f, true, false);
        }
        finally
        {
            lightData.Baked = baked;
            lightData.FixtureShadows = shadows;
            lightData.ShadowFadeDistance = fadeDistance;
            lightData.VolumetricBeams = beams;
            lightData.VolumetricFrame = frame;
        }

        // The set is read after Update, which supplies set 1 for this draw; a zero handle means
        // Wait, and the uploaded points are simply sent again next time.
        var lightSet = lightData.CurrentSet;
        if (lightSet.Handle == 0)
        {
            job.LastProblem = "набор света не готов";
            return FixtureLightBakeStep.Wait;
        }

        // Times recording and EndDedicatedCommands together; the result drives the next chunk
        // size.
        var stopwatch = Stopwatch.StartNew();
        var vk = _ctx.Api;
        var cmd = _ctx.BeginDedicatedCommands("Run");
        if (cmd.Handle == 0)
        {
            return Fail(job, "командный буфер не выдался");
        }

        var clearValues = stackalloc ClearValue[4];
        // The render area covers only the rows this chunk needs. Texels past the chunk in the last
        // row, and rows below, are never copied into Entries.
        var beginInfo = new RenderPassBeginInfo
        {
            SType = StructureType.RenderPassBeginInfo,
            RenderPass = _pass,
            Framebuffer = _framebuffer,
            RenderArea = new Rect2D(new Offset2D(0, 0), new Extent2D(Width, (uint)rows)),
            ClearValueCount = 4,
            PClearValues = clearValues,
        };
        vk.CmdBeginRenderPass(cmd, &beginInfo, SubpassContents.Inline);

        var viewport = new Viewport
        {
            X = 0f,
            Y = 0f,
            Width = Width,
            Height = rows,
            MinDepth = 0f,
            MaxDepth = 1f,
        };
        // Viewport and scissor are set on the command buffer and match the render area.
        vk.CmdSetViewport(cmd, 0, 1, &viewport);
        var scissor = new Rect2D(new Offset2D(0, 0), new Extent2D(Width, (uint)rows));
        vk.CmdSetScissor(cmd, 0, 1, &scissor);
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline.Handle);

        // Set order is fixed: 0 holds the points buffer, 1 the light set and 2 the trace set. Only
        // set 2 supplies dynamic offsets, at most two of them.
        var sets = stackalloc DescriptorSet[3];
        sets[0] = _set;
        sets[1] = lightSet;
        sets[2] = rtSet;
        var dynamicOffsets = stackalloc uint[2];
        var offsetCount = _ctx.SceneReflection.FillDynamicOffsets(dynamicOffsets);
        vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipeline.Layout, 0, 3, sets, offsetCount, dynamicOffsets);

        // Traced for a job with HiddenReach −3, ShadowSeeds 40 and 12 fixtures: reach becomes 0,
        // seeds 16, and fixtures 12. Extra holds the chunk size, the raster width and the light
        // set's slot base.
        var pushConstants = new VkLightBakePipeline.PushConstants
        {
            LightPosSeeds = new Vector4(Math.Max(job.HiddenReach, 0f), 0f, 0f, Math.Clamp(job.ShadowSeeds, 1, 16)),
            LightMultiplyFixtures = new Vector4(0f, 0f, 0f, job.Fixtures.Length),
            Extra = new Vector4(chunk, Width, 0f, lightData.CurrentSlotBase),
            Seed = new Vector4(_seedCounter++ * 5 % 64, 0f, 0f, 0f),
        };
        // 64 bytes is the four Vector4 fields of PushConstants, visible to both the vertex and
        // fragment stages.
        vk.CmdPushConstants(cmd, _pipeline.Layout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, 64, &pushConstants);
        // Three vertices, one instance and no vertex buffers are bound.
        vk.CmdDraw(cmd, 3, 1, 0, 0);
        vk.CmdEndRenderPass(cmd);

        // Layer l lands at byte l*512*256*16, rows packed at 512 texels, so texel index equals
        // point index within the chunk.
        for (var layer = 0; layer < 4; layer++)
        {
            var region = new BufferImageCopy
            {
                BufferOffset = (ulong)layer * Width * MaxRows * 16,
                ImageSubresource = new ImageSubresourceLayers(ImageAspectFlags.ColorBit, 0, 0, 1),
                ImageExtent = new Extent3D(Width, (uint)rows, 1),
            };
            vk.CmdCopyImageToBuffer(cmd, _images[layer], ImageLayout.TransferSrcOptimal, _readback, 1, &region);
        }

        // Makes the transfer writes visible to host reads of the mapped readback memory.
        var memWrite = new MemoryBarrier
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = AccessFlags.TransferWriteBit,
            DstAccessMask = AccessFlags.HostReadBit,
        };
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.TransferBit, PipelineStageFlags.HostBit,
            DependencyFlags.None, 1, &memWrite, 0u, null, 0u, null);
        _ctx.EndDedicatedCommands(cmd, "Run");
        var dispatchMs = stopwatch.Elapsed.TotalMilliseconds;

        var entries = job.Entries;
        var map = (uint*)_readbackMapped;
        // For point p = 600 in layer 1, the source is byte (131072 + 600)*16, which is row 1,
        // column 88. It lands in entries[(Done + 600)*16 + 4..7].
        for (var p = 0; p < chunk; p++)
        {
            var dst = (job.Done + p) * 16L;
            for (var l = 0; l < 4; l++)
            {
                var src = (uint*)((nint)map + (nint)((l * (long)Width * MaxRows + p) * 4L * 4L));
                entries[dst + l * 4] = src[0];
                entries[dst + l * 4 + 1] = src[1];
                entries[dst + l * 4 + 2] = src[2];
                entries[dst + l * 4 + 3] = src[3];
            }
        }

        // Done moves only after the whole chunk has been copied; any earlier return leaves it
        // unchanged so the same points are baked again.
        job.Done += chunk;

        // With chunk 4096, 8 ms and TargetChunkMs 20, per ≈ 0.00195 and size ≈ 10240, which is
        // clamped to [2048, 8192], giving 8192. The size can at most double or halve per call,
        // within 1024..131072. A zero time picks chunk*2.
        var per = dispatchMs / Math.Max(chunk, 1);
        var size = per > 0 ? (int)(job.TargetChunkMs / per) : chunk * 2;
        job.ChunkPoints = Math.Clamp(size, Math.Max(MinChunk, chunk / 2), Math.Min(Width * MaxRows, Math.Max(chunk * 2, MinChunk)));
        job.LastProblem = null;
        return job.IsComplete
            ? FixtureLightBakeStep.Done
            : FixtureLightBakeStep.Progress;
    }

    /// <summary>
    /// Records the reason on the job, logs a warning and returns Unavailable. It does not set
    /// _failed, so checks such as the ray query check run again on the next call.
    /// </summary>
    private static FixtureLightBakeStep Fail(FixtureLightBakeJob job, string why)
    {
        job.LastProblem = why;
        Logger.Warn("Запекание света приборов: {Why}", why);
        return FixtureLightBakeStep.Unavailable;
    }

    private unsafe bool EnsureResources()
    {
        // The framebuffer is created last, so a non-zero handle means every other resource already
        // exists.
        if (_framebuffer.Handle != 0)
        {
            return true;
        }

        try
        {
            var vk = _ctx.Api;
            var device = _ctx.Device;

            var atts = stackalloc AttachmentDescription[4];
            var color0 = stackalloc AttachmentReference[4];
            for (int i = 0; i < 4; i++)
            {
                // Load is DontCare, so old contents are irrelevant. The final layout
                // TransferSrcOptimal is the layout the copies in Run expect.
                atts[i] = new AttachmentDescription
                {
                    Format = Format.R32G32B32A32Uint,
                    Samples = SampleCountFlags.Count1Bit,
                    LoadOp = AttachmentLoadOp.DontCare,
                    StoreOp = AttachmentStoreOp.Store,
                    StencilLoadOp = AttachmentLoadOp.DontCare,
                    StencilStoreOp = AttachmentStoreOp.DontCare,
                    InitialLayout = ImageLayout.Undefined,
                    FinalLayout = ImageLayout.TransferSrcOptimal,
                };
                color0[i] = new AttachmentReference((uint)i, ImageLayout.ColorAttachmentOptimal);
            }

            var subpass = new SubpassDescription
            {
                PipelineBindPoint = PipelineBindPoint.Graphics,
                ColorAttachmentCount = 4,
                PColorAttachments = color0,
            };
            // Orders the colour writes before the transfer reads that copy the attachments out
            // after the pass.
            var dependencies = new SubpassDependency
            {
                SrcSubpass = 0,
                DstSubpass = Vk.SubpassExternal,
                SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
                DstStageMask = PipelineStageFlags.TransferBit,
                SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = AccessFlags.TransferReadBit,
            };
            var createInfo = new RenderPassCreateInfo
            {
                SType = StructureType.RenderPassCreateInfo,
                AttachmentCount = 4,
                PAttachments = atts,
                SubpassCount = 1,
                PSubpasses = &subpass,
                DependencyCount = 1,
                PDependencies = &dependencies,
            };
            RenderPass renderPass;
            if (vk.CreateRenderPass(device, &createInfo, null, &renderPass) != Result.Success)
            {
                throw new System.InvalidOperationException("render pass");
            }

            _pass = renderPass;
            // Registration is what RenderPassRecipe in Run looks up for warm-up.
            _ctx.RegisterRenderPassRecipe(_pass, &createInfo);
            for (int i = 0; i < 4; i++)
            {
                var (handle, memory) = _ctx.CreateImage(Width, MaxRows, Format.R32G32B32A32Uint, ImageTiling.Optimal,
                    ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.TransferSrcBit,
                    MemoryPropertyFlags.DeviceLocalBit, 1, SampleCountFlags.Count1Bit, 1, ImageCreateFlags.None);
                _images[i] = handle;
                _imageMemory[i] = memory;
                _views[i] = _ctx.CreateImageView(_images[i], Format.R32G32B32A32Uint, ImageAspectFlags.ColorBit, 1,
                    ImageViewType.Type2D, 1);
            }

            var attachments2 = stackalloc ImageView[4];
            for (int i = 0; i < 4; i++)
            {
                attachments2[i] = _views[i];
            }

            FramebufferCreateInfo framebufferCreateInfo = new FramebufferCreateInfo
            {
                SType = StructureType.FramebufferCreateInfo,
                RenderPass = _pass,
                AttachmentCount = 4,
                PAttachments = attachments2,
                Width = Width,
                Height = MaxRows,
                Layers = 1,
            };

            // The size matches the MemoryCopy limit in Run; host-coherent memory needs no flush
            // after the copy.
            var pointsBuffer = _ctx.CreateBuffer(4L * 1024 * 1024,
                BufferUsageFlags.StorageBufferBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            _points = pointsBuffer.Item1;
            _pointsMemory = pointsBuffer.Item2;
            void* pointsMapped;
            if (vk.MapMemory(device, _pointsMemory, 0, 4L * 1024 * 1024, 0, &pointsMapped) != Result.Success)
            {
                throw new System.InvalidOperationException("map points");
            }

            _pointsMapped = (nint)pointsMapped;
            // Возврат: четыре слоя 512×256 по 16 байт на пиксель.
            const ulong ReadbackSize = 4UL * Width * MaxRows * 16;
            // Four layers of 512×256 texels at 16 bytes each make 8 MiB.
            var readbackBuffer = _ctx.CreateBuffer(ReadbackSize,
                BufferUsageFlags.TransferDstBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            _readback = readbackBuffer.Item1;
            _readbackMemory = readbackBuffer.Item2;
            void* readbackMapped;
            if (vk.MapMemory(device, _readbackMemory, 0, ReadbackSize, 0, &readbackMapped) != Result.Success)
            {
                throw new System.InvalidOperationException("map readback");
            }

            _readbackMapped = (nint)readbackMapped;

            // Layout набора точек: binding 0 — SSBO точек для фрагментного шейдера.
            var binding = new DescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorType = DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit,
            };
            var layoutInfo = new DescriptorSetLayoutCreateInfo
            {
                SType = StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = 1,
                PBindings = &binding,
            };
            fixed (DescriptorSetLayout* layoutPtr = &_pointsLayout)
            {
                if (vk.CreateDescriptorSetLayout(device, &layoutInfo, null, layoutPtr) != Result.Success)
                {
                    throw new System.InvalidOperationException("set layout");
                }
            }

            // The pool holds exactly one set with one storage buffer, enough for the single points
            // set.
            var poolSize = new DescriptorPoolSize { Type = DescriptorType.StorageBuffer, DescriptorCount = 1 };
            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                MaxSets = 1,
                PoolSizeCount = 1,
                PPoolSizes = &poolSize,
            };
            if (vk.CreateDescriptorPool(device, &poolInfo, null, out _pool) != Result.Success)
            {
                throw new System.InvalidOperationException("pool");
            }

            // A local copy gives a stable address for PSetLayouts.
            var layout = _pointsLayout;
            var allocateInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _pool,
                DescriptorSetCount = 1,
                PSetLayouts = &layout,
            };
            if (vk.AllocateDescriptorSets(device, &allocateInfo, out _set) != Result.Success)
            {
                throw new System.InvalidOperationException("set");
            }

            var info = new DescriptorBufferInfo
            {
                Buffer = _points,
                Offset = 0,
                Range = Vk.WholeSize,
            };
            var write = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = _set,
                DstBinding = 0,
                DescriptorCount = 1,
                DescriptorType = DescriptorType.StorageBuffer,
                PBufferInfo = &info,
            };
            vk.UpdateDescriptorSets(device, 1, &write, 0, null);

            fixed (Framebuffer* framebufferPtr = &_framebuffer)
            {
                if (vk.CreateFramebuffer(device, &framebufferCreateInfo, null, framebufferPtr) != Result.Success)
                {
                    throw new System.InvalidOperationException("framebuffer");
                }
            }

            return true;
        }
        catch (System.Exception ex)
        {
            _failed = true;
            Logger.Error(ex, "VkLightBaker: ресурсы запекания не завелись");
            return false;
        }
    }

    /// <summary>
    /// Releases the pipeline first, then the framebuffer before the views and images it uses.
    /// Buffers are unmapped before their memory is freed.
    /// </summary>
    public unsafe void Dispose()
    {
        var vk = _ctx.Api;
        var device = _ctx.Device;
        _pipeline?.Dispose();
        _pipeline = null;
        if (_framebuffer.Handle != 0)
        {
            vk.DestroyFramebuffer(device, _framebuffer, null);
        }
        _framebuffer = default;

        for (int i = 0; i < 4; i++)
        {
            if (_views[i].Handle != 0)
            {
                vk.DestroyImageView(device, _views[i], null);
            }
            if (_images[i].Handle != 0)
            {
                vk.DestroyImage(device, _images[i], null);
            }
            if (_imageMemory[i].Handle != 0)
            {
                vk.FreeMemory(device, _imageMemory[i], null);
            }
            _views[i] = default;
            _images[i] = default;
            _imageMemory[i] = default;
        }

        if (_pointsMapped != IntPtr.Zero)
        {
            vk.UnmapMemory(device, _pointsMemory);
        }
        if (_points.Handle != 0)
        {
            vk.DestroyBuffer(device, _points, null);
        }
        if (_pointsMemory.Handle != 0)
        {
            vk.FreeMemory(device, _pointsMemory, null);
        }
        if (_readbackMapped != IntPtr.Zero)
        {
            vk.UnmapMemory(device, _readbackMemory);
        }
        if (_readback.Handle != 0)
        {
            vk.DestroyBuffer(device, _readback, null);
        }
        if (_readbackMemory.Handle != 0)
        {
            vk.FreeMemory(device, _readbackMemory, null);
        }
        _pointsMapped = _readbackMapped = IntPtr.Zero;
        _points = _readback = default;

        if (_pool.Handle != 0)
        {
            // The pool goes through the context rather than a direct destroy call, so the one set
            // allocated from it goes with it.
            _ctx.DestroyDescriptorPoolNow(_pool);
        }
        _pool = default;
        if (_pointsLayout.Handle != 0)
        {
            vk.DestroyDescriptorSetLayout(device, _pointsLayout, null);
        }
        _pointsLayout = default;
        if (_pass.Handle != 0)
        {
            // The recipe is unregistered while the pass handle is still valid, so no lookup can
            // find a destroyed pass.
            _ctx.UnregisterRenderPassRecipe(_pass);
            vk.DestroyRenderPass(device, _pass, null);
        }
        _pass = default;
    }
}
