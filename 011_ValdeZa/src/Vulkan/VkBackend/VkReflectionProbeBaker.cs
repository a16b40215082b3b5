/*
 * Bakes reflection-probe lighting on the GPU one chunk at a time. Each Run call copies the job's
 * next points into a mapped storage buffer, draws into a float image Width texels wide whose rows
 * cover the chunk, copies the image into a mapped readback buffer and appends the colors to the
 * job. Run returns NeedFrame while the ray tracing structures, descriptor sets or pipeline warmup
 * are not ready, Error on lasting failures, and Advance or Complete after a chunk. GPU resources
 * are created on the first call that gets past those waits and are kept until Dispose. After each
 * chunk, the chunk size adapts toward the job's target time.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>Запекание пробы отражения: точки обрабатываются частями, результат копится в задании.</summary>
    internal sealed class VkReflectionProbeBaker : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Readback texel k (row k / Width, column k % Width) is taken as the color of the chunk's
        /// k-th point.
        /// </summary>
        internal const int Width = 512;
        /// <summary>Ёмкость чанка запекания в строках по Width точек.</summary>
        internal const int MaxRows = 256;
        /// <summary>
        /// Smallest chunk Run uses: both the requested and the adaptive size are raised to it,
        /// unless fewer points remain.
        /// </summary>
        private const int MinChunk = 1024;
        /// <summary>
        /// Longest time, in milliseconds, that Run keeps returning NeedFrame while scene ray
        /// tracing builds are queued; after that the chunk is baked against whatever structure
        /// exists.
        /// </summary>
        private const long BlasWaitMs = 20000L;

        private readonly VkContext _ctx;
        private RenderPass _pass;
        private DescriptorSetLayout _pointsLayout;
        private DescriptorPool _pool;
        /// <summary>
        /// The only set in _pool, bound as set 0 and pointing at the whole _points buffer.
        /// </summary>
        private DescriptorSet _set;
        private VkReflectionProbeBakePipeline _pipeline;
        private Image _image;
        private DeviceMemory _imageMemory;
        private ImageView _view;
        private Framebuffer _framebuffer;
        private Silk.NET.Vulkan.Buffer _points;
        private DeviceMemory _pointsMemory;
        /// <summary>
        /// Persistent host pointer from MapMemory, kept until Dispose unmaps it; nonzero means
        /// mapped, as with _readbackMapped.
        /// </summary>
        private nint _pointsMapped;
        private Silk.NET.Vulkan.Buffer _readback;
        private DeviceMemory _readbackMemory;
        private nint _readbackMapped;
        /// <summary>
        /// Set once resource or direct pipeline creation fails; from then on every Run returns
        /// Error without retrying.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// TickCount64 value when the current wait on queued builds began; 0 means no wait is
        /// running.
        /// </summary>
        private long _blasWaitSince;

        public VkReflectionProbeBaker(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        /// <summary>
        /// Prefixing the recipe key gives this pipeline its own warmup entry for a given render
        /// pass recipe.
        /// </summary>
        private static string WarmupKey(VkRenderPassRecipe recipe)
        {
            return "probe-bake|" + recipe.Key;
        }

        /// <summary>
        /// Bakes at most one chunk per call, and callers repeat it on later frames until it returns
        /// Complete or Error. Each early NeedFrame or Error return leaves job.Done unchanged, so
        /// the same chunk is tried again.
        /// </summary>
        public unsafe FixtureLightBakeStep Run(ReflectionProbeBakeJob job, VkTexture lightTexture)
        {
            if (job == null)
            {
                return FixtureLightBakeStep.Error;
            }
            if (job.IsComplete)
            {
                return FixtureLightBakeStep.Complete;
            }
            if (_failed)
            {
                return Fail(job, "ресурсы запекания проб не завелись");
            }
            if (!_ctx.RayQuerySupported)
            {
                return Fail(job, "нет трассировки лучей (ray query)");
            }
            var rtx = _ctx.SceneRayTracing;
            // Структура лучей сцены ещё не готова — ждём следующего кадра.
            if (rtx == null || !rtx.TlasReady)
            {
                job.LastProblem = "ждём структуру лучей сцены";
                return FixtureLightBakeStep.NeedFrame;
            }
            // Сборка структуры ещё в очереди: ждём не дольше BlasWaitMs, дальше запекаем как есть.
            if (SceneRayTracingBuildStatus.Queued > 0L)
            {
                long blasNow = Environment.TickCount64;
                if (_blasWaitSince == 0L)
                {
                    _blasWaitSince = blasNow;
                }
                if (blasNow - _blasWaitSince < BlasWaitMs)
                {
                    job.LastProblem = "ждём структуру лучей сцены";
                    return FixtureLightBakeStep.NeedFrame;
                }
            }
            else
            {
                // Resetting here lets the next queued build start a fresh wait of BlasWaitMs.
                _blasWaitSince = 0L;
            }
            var sceneSet = _ctx.SceneReflection.CurrentSet;
            if (sceneSet.Handle == 0)
            {
                job.LastProblem = "ждём набор трассировки";
                return FixtureLightBakeStep.NeedFrame;
            }
            // Comes before the pipeline step because the pipeline is built against _pass and
            // _pointsLayout, which EnsureResources creates.
            if (!EnsureResources())
            {
                return Fail(job, "ресурсы запекания проб не завелись");
            }
            // A null recipe skips the warmup, and the pipeline is then built directly.
            VkRenderPassRecipe recipe = _ctx.RenderPassRecipe(_pass);
            if (_pipeline == null)
            {
                // Сначала прогрев конвейера в фоне; пока он собирается — ждём кадр.
                if (recipe != null && !VkPipelineWarmup.Disabled)
                {
                    // The delegate captures this copy of the layout handle, not the field.
                    var pt = _pointsLayout;
                    _ = _ctx.FixtureLights.Layout;
                    _ = _ctx.SceneReflection.Layout;
                    // The delegate builds a throwaway pipeline against the render pass it is given
                    // and disposes it at once; an invalid build throws from the delegate.
                    VkWarmupState bake = _ctx.PipelineWarmup.Request(WarmupKey(recipe), "запекание проб отражений",
                        recipe,
                        delegate(RenderPass p)
                        {
                            using (VkReflectionProbeBakePipeline made = new VkReflectionProbeBakePipeline(
                                _ctx, pt))
                            {
                                made.Create(p);
                                if (!made.IsValid)
                                {
                                    throw new InvalidOperationException("конвейер запекания проб не собрался");
                                }
                            }
                        });
                    // No chunk is baked while the background build runs. A Failed warmup returns
                    // Error but does not set _failed.
                    if (bake == VkWarmupState.Running)
                    {
                        job.LastProblem = "собирается шейдер запекания проб";
                        return FixtureLightBakeStep.NeedFrame;
                    }
                    if (bake == VkWarmupState.Failed)
                    {
                        return Fail(job, "шейдер запекания проб не собрался");
                    }
                }
                // Reached when the warmup has finished or was skipped; the pipeline that is kept
                // is then built synchronously here.
                var pipeline = new VkReflectionProbeBakePipeline(_ctx, _pointsLayout);
                pipeline.Create(_pass);
                if (!pipeline.IsValid)
                {
                    pipeline.Dispose();
                    // Unlike a warmup failure, a failed direct build sets _failed, so later calls
                    // return Error without building again.
                    _failed = true;
                    return Fail(job, "шейдер запекания проб не собрался");
                }
                _pipeline = pipeline;
            }
            // 131072 equals MaxRows * Width, the capacity of the image, the points buffer and the
            // readback buffer, so a chunk always fits. Example: ChunkPoints 0 with 700 points left
            // gives 1024, then 700, so rows = (700 + 511) / 512 = 2.
            int count = Math.Clamp(job.ChunkPoints, MinChunk, 131072);
            count = Math.Min(count, job.PointCount - job.Done);
            int rows = (count + Width - 1) / Width;
            // Точки чанка — в буфер точек.
            Span<Vector4> src = job.Points.AsSpan(job.Done * 2, count * 2);
            fixed (Vector4* pinnedSrc = &src.GetPinnableReference())
            {
                System.Buffer.MemoryCopy(pinnedSrc, (void*)_pointsMapped, 32L * MaxRows * Width, count * 2L * 16);
            }
            // Свет задания — без запечённого света и объёмных лучей; прежнее состояние возвращается.
            VkFixtureLightBuffer lights = _ctx.FixtureLights;
            // The shared light buffer is filled with this job's fixtures. The finally block
            // restores the three saved properties even if Update throws, so other users of
            // FixtureLights still see their own baked data and beams.
            BakedFixtureLightData savedBaked = lights.Baked;
            VolumetricBeam[] savedBeams = lights.VolumetricBeams;
            VolumetricBeamFrame savedFrame = lights.VolumetricFrame;
            try
            {
                lights.Baked = null;
                lights.VolumetricBeams = null;
                lights.VolumetricFrame = default;
                lights.Update(lightTexture, job.Fixtures, job.Fixtures.Length, job.FixtureIntensity, job.LegacyMix,
                    lightTexture != null, false);
            }
            finally
            {
                lights.Baked = savedBaked;
                lights.VolumetricBeams = savedBeams;
                lights.VolumetricFrame = savedFrame;
            }
            // CurrentSet is read after Update, so it reflects the job's fixtures.
            DescriptorSet lightSet = lights.CurrentSet;
            if (lightSet.Handle == 0)
            {
                job.LastProblem = "набор света не готов";
                return FixtureLightBakeStep.NeedFrame;
            }
            // Таймер охватывает запись и выполнение команд чанка.
            var stopwatch = Stopwatch.StartNew();
            Vk api = _ctx.Api;
            // A command buffer that was not issued returns Error without advancing Done.
            CommandBuffer cmd = _ctx.BeginDedicatedCommands("Run");
            if (cmd.Handle == 0)
            {
                return Fail(job, "командный буфер не выдался");
            }
            ClearValue clear = new ClearValue();
            // The render area, viewport and scissor cover only the first rows of the MaxRows-high
            // image; the rows below are not drawn.
            RenderPassBeginInfo begin = new RenderPassBeginInfo()
            {
                SType = StructureType.RenderPassBeginInfo,
                RenderPass = _pass,
                Framebuffer = _framebuffer,
                RenderArea = new Rect2D(new Offset2D(0, 0), new Extent2D(Width, (uint)rows)),
                ClearValueCount = 1,
                PClearValues = &clear
            };
            api.CmdBeginRenderPass(cmd, &begin, SubpassContents.Inline);
            Viewport viewport = new Viewport()
            {
                X = 0.0f,
                Y = 0.0f,
                Width = Width,
                Height = rows,
                MinDepth = 0.0f,
                MaxDepth = 1.0f
            };
            api.CmdSetViewport(cmd, 0, 1, &viewport);
            Rect2D scissor = new Rect2D(new Offset2D(0, 0), new Extent2D(Width, (uint)rows));
            api.CmdSetScissor(cmd, 0, 1, &scissor);
            api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline.Handle);
            // Bound as sets 0, 1 and 2 of _pipeline.Layout: points, lights, scene. dyn has room
            // for two dynamic offsets, and FillDynamicOffsets returns how many it wrote.
            DescriptorSet* sets = stackalloc DescriptorSet[3]
            {
                _set, lightSet, sceneSet
            };
            uint* dyn = stackalloc uint[2];
            uint dynCount = _ctx.SceneReflection.FillDynamicOffsets(dyn);
            api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipeline.Layout, 0,
                3, sets, dynCount, dyn);
            // Only the first probe's center is pushed as the light position, and a job with no
            // probes uses the origin. Eye stays zero.
            Vector3 lampPos = job.Probes.Length > 0 ? job.Probes[0].Center : Vector3.Zero;
            VkReflectionProbeBakePipeline.PushConstants pc = new VkReflectionProbeBakePipeline.PushConstants()
            {
                LightPos = new Vector4(lampPos, 0.0f),
                LightMultiply = new Vector4(job.LampMultiply, 0.0f),
                Extra = new Vector4(count, Width, 0.0f, lights.CurrentSlotBase),
            };
            // 64 bytes is the size of the four Vector4 fields of PushConstants.
            api.CmdPushConstants(cmd, _pipeline.Layout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                0, 64, &pc);
            // Draws three vertices with no vertex buffer bound, so vertex positions come from the
            // shader.
            api.CmdDraw(cmd, 3, 1, 0, 0);
            api.CmdEndRenderPass(cmd);
            BufferImageCopy copy = new BufferImageCopy()
            {
                BufferOffset = 0,
                ImageSubresource = new ImageSubresourceLayers(ImageAspectFlags.ColorBit, 0, 0, 1),
                ImageExtent = new Extent3D(Width, (uint)rows, 1),
            };
            // The render pass leaves the image in TransferSrcOptimal, so the copy needs no extra
            // transition. A zero BufferRowLength packs rows tightly, so the chunk's texel k lands
            // at byte k * 16.
            api.CmdCopyImageToBuffer(cmd, _image, ImageLayout.TransferSrcOptimal, _readback, 1, &copy);
            MemoryBarrier copyBarrier = new MemoryBarrier()
            {
                SType = StructureType.MemoryBarrier,
                SrcAccessMask = AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.HostReadBit,
            };
            // Makes the copy's writes visible to host reads of the mapped readback buffer.
            api.CmdPipelineBarrier(cmd, PipelineStageFlags.TransferBit, PipelineStageFlags.HostBit, 0,
                1, &copyBarrier, 0, null, 0, null);
            // The readback buffer is read right after this returns, so the copy must be finished
            // by then.
            _ctx.EndDedicatedCommands(cmd, "Run");
            double ms = stopwatch.Elapsed.TotalMilliseconds;
            // Считанные цвета — в результат задания.
            fixed (float* dst = job.Colors)
            {
                System.Buffer.MemoryCopy((void*)_readbackMapped, (byte*)dst + job.Done * 4L * 4,
                    (job.Colors.Length - job.Done * 4L) * 4, count * 16L);
            }
            job.Done += count;
            // Example: 4096 points in 8 ms is 0.00195 ms per point. With TargetChunkMs 16,
            // adaptive is 8192, clamped to [max(1024, 2048), min(131072, 8192)] = 8192. A chunk
            // grows at most twofold per step and shrinks to no less than half, or to MinChunk.
            double perPoint = ms / Math.Max(count, 1);
            // A zero elapsed time would divide by zero, so the size simply doubles.
            int adaptive = perPoint > 0 ? (int)(job.TargetChunkMs / perPoint) : count * 2;
            int lower = Math.Max(MinChunk, count / 2);
            job.ChunkPoints = Math.Clamp(adaptive, lower, Math.Max(lower, Math.Min(131072, count * 2)));
            job.LastProblem = null;
            return job.IsComplete ? FixtureLightBakeStep.Complete : FixtureLightBakeStep.Advance;
        }

        /// <summary>
        /// Records the reason on the job and logs a warning; Done and the other progress fields
        /// stay as they were.
        /// </summary>
        private static FixtureLightBakeStep Fail(ReflectionProbeBakeJob job, string why)
        {
            job.LastProblem = why;
            Logger.Warn("Запекание проб отражений: {Why}", why);
            return FixtureLightBakeStep.Error;
        }

        /// <summary>
        /// Creates, in order, the render pass, the image and its view, the two mapped buffers, the
        /// descriptor layout, pool and set, and the framebuffer. The framebuffer comes last, so a
        /// nonzero framebuffer handle means everything exists. A failure throws to the catch, which
        /// sets _failed; objects created before it are left for Dispose.
        /// </summary>
        private unsafe bool EnsureResources()
        {
            if (_framebuffer.Handle != 0)
            {
                return true;
            }
            try
            {
                Vk api = _ctx.Api;
                Device device = _ctx.Device;
                // Old contents are not loaded. Store and the final TransferSrcOptimal layout let
                // Run copy the image out right after the pass.
                AttachmentDescription attachment = new AttachmentDescription()
                {
                    Format = Format.R32G32B32A32Sfloat,
                    Samples = SampleCountFlags.Count1Bit,
                    LoadOp = AttachmentLoadOp.DontCare,
                    StoreOp = AttachmentStoreOp.Store,
                    StencilLoadOp = AttachmentLoadOp.DontCare,
                    StencilStoreOp = AttachmentStoreOp.DontCare,
                    InitialLayout = ImageLayout.Undefined,
                    FinalLayout = ImageLayout.TransferSrcOptimal
                };
                AttachmentReference reference = new AttachmentReference(0, ImageLayout.ColorAttachmentOptimal);
                SubpassDescription subpass = new SubpassDescription()
                {
                    PipelineBindPoint = PipelineBindPoint.Graphics,
                    ColorAttachmentCount = 1,
                    PColorAttachments = &reference
                };
                // External dependency: color writes finish before the transfer stage reads the
                // image for the copy.
                SubpassDependency dependency = new SubpassDependency()
                {
                    SrcSubpass = 0,
                    DstSubpass = Vk.SubpassExternal,
                    SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
                    DstStageMask = PipelineStageFlags.TransferBit,
                    SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
                    DstAccessMask = AccessFlags.TransferReadBit
                };
                RenderPassCreateInfo createInfo = new RenderPassCreateInfo()
                {
                    SType = StructureType.RenderPassCreateInfo,
                    AttachmentCount = 1,
                    PAttachments = &attachment,
                    SubpassCount = 1,
                    PSubpasses = &subpass,
                    DependencyCount = 1,
                    PDependencies = &dependency
                };
                fixed (RenderPass* p = &_pass)
                {
                    if (api.CreateRenderPass(device, &createInfo, null, p) != Result.Success)
                    {
                        throw new InvalidOperationException("render pass");
                    }
                }
                // Registers the create info so that RenderPassRecipe(_pass) in Run can hand the
                // warmup a matching recipe; Dispose unregisters it.
                _ctx.RegisterRenderPassRecipe(_pass, &createInfo);
                (_image, _imageMemory) = _ctx.CreateImage(Width, MaxRows, Format.R32G32B32A32Sfloat,
                    ImageTiling.Optimal,
                    ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.TransferSrcBit,
                    MemoryPropertyFlags.DeviceLocalBit, 1, SampleCountFlags.Count1Bit);
                _view = _ctx.CreateImageView(_image, Format.R32G32B32A32Sfloat, ImageAspectFlags.ColorBit, 1);
                // Две vec4 на точку, Width x MaxRows точек.
                const ulong maxPointBytes = (ulong)MaxRows * Width * 32UL;
                // Обратно читается одна vec4 на точку.
                const ulong maxReadbackBytes = (ulong)Width * MaxRows * 16UL;
                (_points, _pointsMemory) = _ctx.CreateBuffer(maxPointBytes, BufferUsageFlags.StorageBufferBit,
                    MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
                void* mapped;
                if (api.MapMemory(device, _pointsMemory, 0, maxPointBytes, MemoryMapFlags.None, &mapped)
                    != Result.Success)
                {
                    throw new InvalidOperationException("map points");
                }
                _pointsMapped = (nint)mapped;
                (_readback, _readbackMemory) = _ctx.CreateBuffer(maxReadbackBytes, BufferUsageFlags.TransferDstBit,
                    MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
                if (api.MapMemory(device, _readbackMemory, 0, maxReadbackBytes, MemoryMapFlags.None, &mapped)
                    != Result.Success)
                {
                    throw new InvalidOperationException("map readback");
                }
                _readbackMapped = (nint)mapped;
                // Only the fragment stage reads the points buffer.
                DescriptorSetLayoutBinding binding = new DescriptorSetLayoutBinding()
                {
                    Binding = 0,
                    DescriptorType = DescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = ShaderStageFlags.FragmentBit
                };
                DescriptorSetLayoutCreateInfo layoutInfo = new DescriptorSetLayoutCreateInfo()
                {
                    SType = StructureType.DescriptorSetLayoutCreateInfo,
                    BindingCount = 1,
                    PBindings = &binding
                };
                fixed (DescriptorSetLayout* p = &_pointsLayout)
                {
                    if (api.CreateDescriptorSetLayout(device, &layoutInfo, null, p) != Result.Success)
                    {
                        throw new InvalidOperationException("set layout");
                    }
                }
                DescriptorPoolSize poolSize = new DescriptorPoolSize()
                {
                    Type = DescriptorType.StorageBuffer,
                    DescriptorCount = 1
                };
                // The pool holds exactly the one set allocated below.
                DescriptorPoolCreateInfo poolInfo = new DescriptorPoolCreateInfo()
                {
                    SType = StructureType.DescriptorPoolCreateInfo,
                    MaxSets = 1,
                    PoolSizeCount = 1,
                    PPoolSizes = &poolSize
                };
                fixed (DescriptorPool* p = &_pool)
                {
                    if (api.CreateDescriptorPool(device, &poolInfo, null, p) != Result.Success)
                    {
                        throw new InvalidOperationException("pool");
                    }
                }
                DescriptorSetLayout layout = _pointsLayout;
                DescriptorSetAllocateInfo allocInfo = new DescriptorSetAllocateInfo()
                {
                    SType = StructureType.DescriptorSetAllocateInfo,
                    DescriptorPool = _pool,
                    DescriptorSetCount = 1,
                    PSetLayouts = &layout
                };
                fixed (DescriptorSet* p = &_set)
                {
                    if (api.AllocateDescriptorSets(device, &allocInfo, p) != Result.Success)
                    {
                        throw new InvalidOperationException("set");
                    }
                }
                DescriptorBufferInfo bufferInfo = new DescriptorBufferInfo()
                {
                    Buffer = _points,
                    Offset = 0,
                    Range = Vk.WholeSize
                };
                WriteDescriptorSet write = new WriteDescriptorSet()
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = _set,
                    DstBinding = 0,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.StorageBuffer,
                    PBufferInfo = &bufferInfo
                };
                // Points the set at the whole points buffer once. The buffer is never recreated,
                // so the set is not updated again.
                api.UpdateDescriptorSets(device, 1, &write, 0, null);
                ImageView view = _view;
                FramebufferCreateInfo framebufferInfo = new FramebufferCreateInfo()
                {
                    SType = StructureType.FramebufferCreateInfo,
                    RenderPass = _pass,
                    AttachmentCount = 1,
                    PAttachments = &view,
                    Width = Width,
                    Height = MaxRows,
                    Layers = 1
                };
                fixed (Framebuffer* p = &_framebuffer)
                {
                    if (api.CreateFramebuffer(device, &framebufferInfo, null, p) != Result.Success)
                    {
                        throw new InvalidOperationException("framebuffer");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                _failed = true;
                Logger.Error(ex, "VkReflectionProbeBaker: ресурсы запекания проб не завелись");
                return false;
            }
        }

        /// <summary>
        /// The pipeline goes first. Each object is then destroyed before the object or memory it
        /// depends on: framebuffer before view, view before image, image before its memory, and
        /// each buffer is unmapped before its memory is freed. Every step checks its handle, so a
        /// partial EnsureResources is handled.
        /// </summary>
        public unsafe void Dispose()
        {
            Vk api = _ctx.Api;
            Device device = _ctx.Device;
            _pipeline?.Dispose();
            _pipeline = null;
            if (_framebuffer.Handle != 0) { api.DestroyFramebuffer(device, _framebuffer, null); }
            _framebuffer = default;
            if (_view.Handle != 0) { api.DestroyImageView(device, _view, null); }
            if (_image.Handle != 0) { api.DestroyImage(device, _image, null); }
            if (_imageMemory.Handle != 0) { api.FreeMemory(device, _imageMemory, null); }
            _view = default;
            _image = default;
            _imageMemory = default;
            if (_pointsMapped != 0) { api.UnmapMemory(device, _pointsMemory); }
            if (_points.Handle != 0) { api.DestroyBuffer(device, _points, null); }
            if (_pointsMemory.Handle != 0) { api.FreeMemory(device, _pointsMemory, null); }
            if (_readbackMapped != 0) { api.UnmapMemory(device, _readbackMemory); }
            if (_readback.Handle != 0) { api.DestroyBuffer(device, _readback, null); }
            if (_readbackMemory.Handle != 0) { api.FreeMemory(device, _readbackMemory, null); }
            _pointsMapped = _readbackMapped = 0;
            _readback = _points = default;
            // Destroying the pool also frees _set.
            if (_pool.Handle != 0) { _ctx.DestroyDescriptorPoolNow(_pool); }
            _pool = default;
            if (_pointsLayout.Handle != 0) { api.DestroyDescriptorSetLayout(device, _pointsLayout, null); }
            _pointsLayout = default;
            // The recipe is unregistered before the render pass handle is destroyed.
            if (_pass.Handle != 0) { _ctx.UnregisterRenderPassRecipe(_pass); api.DestroyRenderPass(device, _pass, null); }
            _pass = default;
        }
    }
}
