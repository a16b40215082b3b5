/*
 * Renders per-pixel motion vectors for meshes that move on their own into an RGBA16F image, using
 * a separate render pass recorded outside the scene pass. Call EnsureImage first whenever the
 * render size may change. It builds the render pass, descriptor pool and pipeline once, then
 * recreates the image, view and framebuffer, and moves the image to shader-read-only. Record then
 * clears the target, binds a descriptor set holding the scene depth, and draws each
 * ObjectMotionDraw with its two matrices pushed as constants. Any creation error disables the pass
 * for the rest of the session, and replaced GPU objects go through the context's deferred
 * destruction.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend.Fsr3
{
    /// <summary>
    /// Описание одного сдвинутого объектом меша для векторов движения.
    /// </summary>
    internal readonly struct ObjectMotionDraw
    {
        /// <summary>
        /// Only stores the arguments. Record reads them per entry: both buffer handles must be
        /// non-zero and the index count at least three, or the entry is skipped.
        /// </summary>
        public ObjectMotionDraw(global::Silk.NET.Vulkan.Buffer vertexBuffer, ulong vertexOffset,
                                global::Silk.NET.Vulkan.Buffer indexBuffer, ulong indexOffset, uint indexCount,
                                Matrix4 mvp, Matrix4 prevClip)
        {
            VertexBuffer = vertexBuffer;
            VertexOffset = vertexOffset;
            IndexBuffer = indexBuffer;
            IndexOffset = indexOffset;
            IndexCount = indexCount;
            Mvp = mvp;
            PrevClip = prevClip;
        }

        /// <summary>
        /// Bound at binding 0 with VertexOffset as the byte offset. Each vertex is read with the
        /// scene's 32-byte stride, and only the position at byte 20 is used.
        /// </summary>
        public global::Silk.NET.Vulkan.Buffer VertexBuffer { get; }
        public ulong VertexOffset { get; }
        /// <summary>
        /// Indices are read as 32-bit unsigned values starting at IndexOffset bytes, and the draw
        /// uses first index 0 and vertex offset 0.
        /// </summary>
        public global::Silk.NET.Vulkan.Buffer IndexBuffer { get; }
        public ulong IndexOffset { get; }
        /// <summary>
        /// Passed to the draw unchanged and also reported to the context's draw-call counter. With
        /// a triangle-list topology, each group of three indices forms one triangle.
        /// </summary>
        public uint IndexCount { get; }

        /// <summary>
        /// Полная матрица MVP, как у прохода сцены (Y-флип и разводку Z делает вершинный шейдер).
        /// </summary>
        public Matrix4 Mvp { get; }

        /// <summary>Вершина → клип прошлого кадра.</summary>
        public Matrix4 PrevClip { get; }
    }

    /// <summary>
    /// Проход с векторами движения сдвинутых объектом мешей под полным MVP.
    /// <para/>
    /// Свой рендер-пасс, а не подпроход прохода сцены.
    /// </summary>
    internal sealed class VkObjectMotionPass : IDisposable
    {
        /// <summary>
        /// rgba16f: rg — сдвиг в uv, b = 1 — признак своего вектора.
        /// </summary>
        internal const Format MotionFormat = Format.R16G16B16A16Sfloat;

        /// <summary>
        /// Used for the one-time disable message in Fail and for descriptor-set allocation
        /// warnings.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>Две mat4 (MVP, PrevClip) + vec4 params, 144 байта.</summary>
        internal const uint PushSize = 144;

        /// <summary>Шаг вершины в формате сцены, 32 байта.</summary>
        private const uint VertexStride = 32;

        /// <summary>Смещение позиции в вершине сцены.</summary>
        private const uint PositionOffset = 20;

        /// <summary>
        /// Supplies the Vulkan API, the device, the shader compiler, the pipeline cache and the
        /// deferred-destruction queues used throughout. It is never null, because the constructor
        /// rejects null.
        /// </summary>
        private readonly VkContext _ctx;
        /// <summary>
        /// Makes Dispose run only once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Set only by Fail and never cleared. Once it is true, EnsureImage and Record return false
        /// immediately.
        /// </summary>
        private bool _failed;

        /// <summary>Образ векторов движения и его рендер-цель.</summary>
        private Image _image;
        /// <summary>
        /// Memory bound to _image. It is freed together with the image in DestroyImage, either
        /// immediately or through the context's deferred queue.
        /// </summary>
        private DeviceMemory _memory;
        private ImageView _view;
        /// <summary>
        /// Wraps only _view and is tied to _renderPass, so it is recreated with every new image
        /// while the render pass survives resizes.
        /// </summary>
        private Framebuffer _framebuffer;
        /// <summary>
        /// Size of the current image. DestroyImage resets both to 0, so a matching size together
        /// with a non-zero image handle means the image can be reused.
        /// </summary>
        private int _w;
        private int _h;

        /// <summary>
        /// The render pass, set layout, pipeline layout, pool, pipeline and shader modules are
        /// built once by EnsurePipeline and released only in Dispose.
        /// </summary>
        private RenderPass _renderPass;
        private DescriptorSetLayout _setLayout;
        private PipelineLayout _pipelineLayout;
        private DescriptorPool _pool;
        private DescriptorSet _set;
        /// <summary>
        /// Handle of the depth view the cached _set was written for. A value of 0 means no set is
        /// cached.
        /// </summary>
        private ulong _setDepthView;
        private Pipeline _pipeline;
        private ShaderModule _vert;
        private ShaderModule _frag;

        /// <summary>
        /// Only stores the context. No GPU objects exist until the first EnsureImage.
        /// </summary>
        internal VkObjectMotionPass(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        /// <summary>Вид векторов движения (или пусто, если образ ещё не создан).</summary>
        internal ImageView View => _view;

        /// <summary>Образ векторов движения.</summary>
        internal Image Image => _image;

        /// <summary>Отключён ли проход до конца сеанса.</summary>
        internal bool Failed => _failed;

        /// <summary>Сколько mesh-записей нарисовал последний <see cref="Record"/>.</summary>
        internal int LastDrawn { get; private set; }

        /// <summary>
        /// Готовит образ под заданный размер: пересоздаётся лишь при его смене. При неудаче проход
        /// отключается до конца сеанса (<see cref="Failed"/>), старые ресурсы удаляются отложенно.
        /// </summary>
        internal unsafe bool EnsureImage(CommandBuffer cmd, int w, int h)
        {
            // After a failure, the pass refuses to build anything for the rest of the session,
            // even when the size changes.
            if (_failed)
                return false;

            // Reuse example: a previous call with 1920x1080 and a call now with 1920x1080 returns
            // true without recording a barrier. Any other size goes on to recreate the image.
            if (_image.Handle != 0 && _w == w && _h == h)
                return true;

            try
            {
                // Must run before the framebuffer is created, because the framebuffer refers to
                // _renderPass. On the first call it builds the whole pipeline. Later calls return
                // at once.
                EnsurePipeline();
                // Hands the old image, view, framebuffer and descriptor set to deferred
                // destruction, because command buffers still in flight may reference them. This
                // also resets _w and _h.
                DestroyImage(true);

                // Device-local memory with optimal tiling. The image is only written by the GPU
                // and read by later shader or transfer work, so the CPU never maps it.
                var created = _ctx.CreateImage((uint)w, (uint)h, MotionFormat,
                    ImageTiling.Optimal,
                    // color-attachment — рисуем; sampled — FSR 3 читает; transfer-src — копирование.
                    ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit | ImageUsageFlags.TransferSrcBit,
                    MemoryPropertyFlags.DeviceLocalBit);
                _image = created.image;
                _memory = created.memory;
                _view = _ctx.CreateImageView(_image, MotionFormat, ImageAspectFlags.ColorBit);

                // Copied into a local so its address can be taken for PAttachments while the
                // create call runs.
                var attachment = _view;
                var fci = new FramebufferCreateInfo
                {
                    SType = StructureType.FramebufferCreateInfo,
                    RenderPass = _renderPass,
                    AttachmentCount = 1,
                    PAttachments = &attachment,
                    Width = (uint)w,
                    Height = (uint)h,
                    Layers = 1
                };
                // The field is pinned so the driver can write the new handle straight into
                // _framebuffer. A non-success result throws and is caught below.
                fixed (Framebuffer* fbPtr = &_framebuffer)
                    Check(_ctx.Api.CreateFramebuffer(_ctx.Device, &fci, null, fbPtr), "framebuffer");

                // The size is recorded only after every object has been created, so a failed
                // attempt never looks like a reusable image of that size.
                _w = w;
                _h = h;

                // undefined → shader-read-only: образ можно читать ещё до первой записи.
                var toRead = Barrier(_image, ImageLayout.Undefined, ImageLayout.ShaderReadOnlyOptimal,
                    0, AccessFlags.ShaderReadBit);
                // Recorded into the caller's command buffer. The new layout takes effect only when
                // that buffer executes, so the caller must submit it before any work that reads
                // the image. The destination stages cover fragment and compute readers.
                _ctx.Api.CmdPipelineBarrier(cmd, PipelineStageFlags.TopOfPipeBit,
                    PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit, 0,
                    0, null, 0, null, 1, &toRead);

                return true;
            }
            catch (Exception ex)
            {
                // Disables the pass permanently and logs the size and the exception message. The
                // partly created objects are then queued for deferred destruction.
                Fail("изображение " + w + "x" + h + ": " + ex.Message);
                DestroyImage(true);
                return false;
            }
        }

        /// <summary>
        /// Пишет вектор движения каждого сдвинутого меша в образ одним проходом по полному MVP. Меши в
        /// буферах сцены, читается только позиция со смещением <see cref="PositionOffset"/>.
        /// <para/>
        /// На выходе образ в shader-read-only. Вызывать вне рендер-прохода сцены.
        /// </summary>
        /// <returns>
        /// <c>true</c> — в образе записан хотя бы один меш.
        /// </returns>
        internal unsafe bool Record(CommandBuffer cmd, ImageView depthView, Sampler depthSampler,
                                    int renderW, int renderH, IReadOnlyList<ObjectMotionDraw> draws)
        {
            // Reset first, so every early return reports zero drawn meshes.
            LastDrawn = 0;
            // Returns false before touching the command buffer, which leaves the image as it was:
            // shader-read-only from EnsureImage, or the result of an earlier Record.
            if (_failed || _image.Handle == 0 || draws == null || draws.Count == 0)
                return false;
            // The render size may be smaller than the image but never larger. For example, with a
            // 2560x1440 image, a 1920x1080 render is accepted, while 2560x1600 returns false.
            if (renderW <= 0 || renderH <= 0 || renderW > _w || renderH > _h)
                return false;

            // Allocation failure is not treated as fatal. This frame is skipped and the next call
            // tries to allocate again.
            var set = EnsureSet(depthView, depthSampler);
            if (set.Handle == 0)
                return false;

            var vk = _ctx.Api;

            // Цель очищается нулями: где нет сдвинутых мешей, векторы нулевые.
            var clear = new ClearValue
            {
                Color = new ClearColorValue(0f, 0f, 0f, 0f)
            };
            // The render area covers only renderW x renderH. The clear and all drawing stay inside
            // it, so pixels of a larger image outside that area are left as they were.
            var begin = new RenderPassBeginInfo
            {
                SType = StructureType.RenderPassBeginInfo,
                RenderPass = _renderPass,
                Framebuffer = _framebuffer,
                RenderArea = new Rect2D
                {
                    Offset = new Offset2D(0, 0),
                    Extent = new Extent2D((uint)renderW, (uint)renderH)
                },
                ClearValueCount = 1,
                PClearValues = &clear
            };
            // Starts the render pass's clear to zero, so pixels no mesh reaches end with motion
            // zero and a marker b of zero.
            vk.CmdBeginRenderPass(cmd, &begin, SubpassContents.Inline);

            // Viewport and scissor are dynamic states of the pipeline. They are set here to the
            // render size because the pipeline was built with 1x1 placeholders.
            var viewport = new Viewport
            {
                X = 0,
                Y = 0,
                Width = renderW,
                Height = renderH,
                MinDepth = 0,
                MaxDepth = 1
            };
            vk.CmdSetViewport(cmd, 0, 1, &viewport);
            var scissor = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)renderW, (uint)renderH));
            vk.CmdSetScissor(cmd, 0, 1, &scissor);
            vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
            // Set 0 holds the scene depth as a combined image sampler, which the fragment shader
            // reads to reject occluded pixels.
            vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &set, 0, null);

            // params.xy — размер кадра отрисовки; zw не используются.
            byte* pc = stackalloc byte[(int)PushSize];
            // Push block layout: MVP occupies bytes 0 to 63, PrevClip bytes 64 to 127, and params
            // bytes 128 to 143, which gives 144 bytes. The params block is filled once because the
            // render size is the same for every draw.
            var par = (float*)(pc + 128);
            par[0] = renderW;
            par[1] = renderH;
            par[2] = 0;
            par[3] = 0;

            // Counts only entries that were actually drawn, so skipped entries do not make the
            // return value true.
            uint drawn = 0;
            for (int i = 0; i < draws.Count; i++)
            {
                var d = draws[i];
                // Entries with a null buffer or fewer than three indices are skipped silently
                // rather than failing the whole pass.
                if (d.VertexBuffer.Handle == 0 || d.IndexBuffer.Handle == 0 || d.IndexCount < 3)
                    continue;

                var mvp = d.Mvp;
                // Copies the 64 bytes of the OpenTK matrix in their in-memory order, without
                // transposing. The shader reads them as its mat4 MVP.
                Unsafe.CopyBlock(pc, &mvp, 64);
                var prev = d.PrevClip;
                Unsafe.CopyBlock(pc + 64, &prev, 64);

                // The whole 144-byte block is pushed for every draw, with both stages matching the
                // single range declared in the pipeline layout.
                vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                    0, PushSize, pc);

                var vb = d.VertexBuffer;
                ulong vOff = d.VertexOffset;
                vk.CmdBindVertexBuffers(cmd, 0, 1, &vb, &vOff);
                vk.CmdBindIndexBuffer(cmd, d.IndexBuffer, d.IndexOffset, IndexType.Uint32);
                // No depth attachment and no blending are used, so where two meshes cover the same
                // pixel, the mesh drawn later overwrites the earlier one's vector.
                vk.CmdDrawIndexed(cmd, d.IndexCount, 1, 0, 0, 0);
                _ctx.TrackDrawCall((int)d.IndexCount, 1);
                drawn++;
            }

            // Ending the pass applies the final layout transition to shader-read-only and the
            // outgoing subpass dependency, so readers in fragment or compute stages see the
            // written vectors.
            vk.CmdEndRenderPass(cmd);
            LastDrawn = (int)drawn;
            return drawn > 0;
        }

        #region Pipeline / set

        private unsafe void EnsurePipeline()
        {
            // The pipeline handle is written last, so a non-zero value means every object before
            // it was created too.
            if (_pipeline.Handle != 0)
                return;

            var vk = _ctx.Api;

            // Проход с очисткой цели (loadOp = clear). Зависимостями подпрохода фиксируем и вход,
            // и выход (→ shader-read-only).
            var attachment = new AttachmentDescription
            {
                Format = MotionFormat,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Clear,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.Undefined,
                FinalLayout = ImageLayout.ShaderReadOnlyOptimal
            };
            // During the subpass the image is in color-attachment layout. The pass moves it there
            // from undefined and afterwards to shader-read-only.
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
            // The incoming dependency makes earlier fragment, compute or transfer work on the
            // image finish before the pass writes it. The outgoing one makes the color writes
            // visible to later fragment and compute shader reads.
            SubpassDependency* deps = stackalloc SubpassDependency[2];
            deps[0] = new SubpassDependency
            {
                SrcSubpass = Vk.SubpassExternal,
                DstSubpass = 0,
                SrcStageMask = PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit
                               | PipelineStageFlags.TransferBit,
                DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit,
                SrcAccessMask = AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.ShaderReadBit
            };
            deps[1] = new SubpassDependency
            {
                SrcSubpass = 0,
                DstSubpass = Vk.SubpassExternal,
                SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
                DstStageMask = PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit,
                SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = AccessFlags.ShaderReadBit
            };
            var rpci = new RenderPassCreateInfo
            {
                SType = StructureType.RenderPassCreateInfo,
                AttachmentCount = 1,
                PAttachments = &attachment,
                SubpassCount = 1,
                PSubpasses = &subpass,
                DependencyCount = 2,
                PDependencies = deps
            };
            fixed (RenderPass* rpPtr = &_renderPass)
                Check(vk.CreateRenderPass(_ctx.Device, &rpci, null, rpPtr), "render pass");

            // The only binding is the scene depth, read in the fragment shader for the occlusion
            // test.
            var binding = new DescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };
            var dslci = new DescriptorSetLayoutCreateInfo
            {
                SType = StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = 1,
                PBindings = &binding
            };
            fixed (DescriptorSetLayout* dslPtr = &_setLayout)
                Check(vk.CreateDescriptorSetLayout(_ctx.Device, &dslci, null, dslPtr), "set layout");

            // Room for 16 sets. FreeDescriptorSetBit is required because replaced sets are
            // returned individually through the context's deferred free.
            var poolSize = new DescriptorPoolSize
            {
                Type = DescriptorType.CombinedImageSampler,
                DescriptorCount = 16
            };
            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                MaxSets = 16,
                PoolSizeCount = 1,
                PPoolSizes = &poolSize
            };
            fixed (DescriptorPool* poolPtr = &_pool)
                Check(vk.CreateDescriptorPool(_ctx.Device, &poolInfo, null, poolPtr), "pool");

            var pcr = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = PushSize
            };
            var setLayout = _setLayout;
            var plci = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 1,
                PSetLayouts = &setLayout,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pcr
            };
            fixed (PipelineLayout* layoutPtr = &_pipelineLayout)
                Check(vk.CreatePipelineLayout(_ctx.Device, &plci, null, layoutPtr), "pipeline layout");

            // Both stages are compiled at run time from the GLSL strings below, targeting Vulkan
            // 1.3.
            var compiler = _ctx.ShaderCompiler;
            var v = compiler.Compile(VertexShaderSource, ShaderStageType.VertexShader, Array.Empty<string>(),
                "vulkan1.3", "object_motion_vert");
            var f = compiler.Compile(FragmentShaderSource, ShaderStageType.FragmentShader, Array.Empty<string>(),
                "vulkan1.3", "object_motion_frag");
            // The message carries the vertex error if the vertex stage failed, and otherwise the
            // fragment error. The exception reaches EnsureImage, which disables the pass.
            if (!v.Success || !f.Success)
                throw new InvalidOperationException("shader compile failed: " + (v.Success ? f.Error : v.Error));

            _vert = _ctx.ShaderModuleFactory.CreateShaderModule(v.Spirv);
            _frag = _ctx.ShaderModuleFactory.CreateShaderModule(f.Spirv);

            // The entry-point name needs a native null-terminated string while the pipeline is
            // created. It is freed in the finally block whether or not creation succeeds.
            var entry = Marshal.StringToHGlobalAnsi("main");
            try
            {
                PipelineShaderStageCreateInfo* stages = stackalloc PipelineShaderStageCreateInfo[2];
                stages[0] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.VertexBit,
                    Module = _vert,
                    PName = (byte*)entry
                };
                stages[1] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.FragmentBit,
                    Module = _frag,
                    PName = (byte*)entry
                };

                // Scene vertices are 32 bytes apart. Position is three floats at byte 20, so it
                // ends exactly at byte 32, and the rest of the vertex is ignored.
                var binding2 = new VertexInputBindingDescription
                {
                    Binding = 0,
                    Stride = VertexStride,
                    InputRate = VertexInputRate.Vertex
                };
                var attr = new VertexInputAttributeDescription
                {
                    Binding = 0,
                    Location = 0,
                    Format = Format.R32G32B32Sfloat,
                    Offset = PositionOffset
                };
                var vertexInput = new PipelineVertexInputStateCreateInfo
                {
                    SType = StructureType.PipelineVertexInputStateCreateInfo,
                    VertexBindingDescriptionCount = 1,
                    PVertexBindingDescriptions = &binding2,
                    VertexAttributeDescriptionCount = 1,
                    PVertexAttributeDescriptions = &attr
                };
                var inputAssembly = new PipelineInputAssemblyStateCreateInfo
                {
                    SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                    Topology = PrimitiveTopology.TriangleList
                };
                // Placeholders only, because viewport and scissor are dynamic and Record sets the
                // real values.
                var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
                var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
                var viewportState = new PipelineViewportStateCreateInfo
                {
                    SType = StructureType.PipelineViewportStateCreateInfo,
                    ViewportCount = 1,
                    PViewports = &viewport,
                    ScissorCount = 1,
                    PScissors = &scissor
                };
                // Culling is off, so both faces of every triangle produce motion.
                var raster = new PipelineRasterizationStateCreateInfo
                {
                    SType = StructureType.PipelineRasterizationStateCreateInfo,
                    PolygonMode = PolygonMode.Fill,
                    LineWidth = 1,
                    CullMode = CullModeFlags.None,
                    FrontFace = FrontFace.CounterClockwise
                };
                var multisample = new PipelineMultisampleStateCreateInfo
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    RasterizationSamples = SampleCountFlags.Count1Bit
                };
                // No depth-stencil state is given because the pass has no depth attachment.
                // Occlusion is decided in the fragment shader instead.
                var attachBlend = new PipelineColorBlendAttachmentState
                {
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit
                                     | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                    BlendEnable = false
                };
                var colorBlend = new PipelineColorBlendStateCreateInfo
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                    AttachmentCount = 1,
                    PAttachments = &attachBlend
                };
                DynamicState* dynStates = stackalloc DynamicState[2]
                    { DynamicState.Viewport, DynamicState.Scissor };
                var dyn = new PipelineDynamicStateCreateInfo
                {
                    SType = StructureType.PipelineDynamicStateCreateInfo,
                    DynamicStateCount = 2,
                    PDynamicStates = dynStates
                };
                var gpci = new GraphicsPipelineCreateInfo
                {
                    SType = StructureType.GraphicsPipelineCreateInfo,
                    StageCount = 2,
                    PStages = stages,
                    PVertexInputState = &vertexInput,
                    PInputAssemblyState = &inputAssembly,
                    PViewportState = &viewportState,
                    PRasterizationState = &raster,
                    PMultisampleState = &multisample,
                    PColorBlendState = &colorBlend,
                    PDynamicState = &dyn,
                    Layout = _pipelineLayout,
                    RenderPass = _renderPass,
                    Subpass = 0
                };
                fixed (Pipeline* pipePtr = &_pipeline)
                    Check(vk.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &gpci,
                        null, pipePtr), "pipeline");
            }
            finally
            {
                Marshal.FreeHGlobal(entry);
            }
        }

        /// <summary>
        /// Returns the cached set when it was written for the same depth view handle. The sampler
        /// is not part of that key, so a different sampler passed with the same view keeps the
        /// existing set.
        /// </summary>
        private unsafe DescriptorSet EnsureSet(ImageView depthView, Sampler sampler)
        {
            if (_set.Handle != 0 && _setDepthView == depthView.Handle)
                return _set;

            // Набор пересоздаётся только при смене вида глубины; старый освобождается отложенно.
            if (_set.Handle != 0)
            {
                // The old set may still be referenced by frames in flight, so it is freed later
                // through the context.
                _ctx.DeferFreeDescriptorSet(_pool, _set);
                _set = default;
            }

            var layout = _setLayout;
            var alloc = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _pool,
                DescriptorSetCount = 1,
                PSetLayouts = &layout
            };
            DescriptorSet set;
            var result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &alloc, &set);
            // Returns an empty handle after logging, and Record treats that as "draw nothing this
            // frame". The pass is not disabled.
            if (result != Result.Success)
            {
                Logger.Warn("VkObjectMotionPass: AllocateDescriptorSets failed: {Result}", result);
                return default;
            }

            // The shader reads the depth image in shader-read-only layout, so the caller must have
            // the depth image in that layout when the command buffer executes.
            var info = new DescriptorImageInfo
            {
                Sampler = sampler,
                ImageView = depthView,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal
            };
            var write = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = 0,
                DescriptorCount = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                PImageInfo = &info
            };
            _ctx.Api.UpdateDescriptorSets(_ctx.Device, 1, &write, 0, null);

            // The set and the depth view handle are stored only after the write, so a cached set
            // always describes that view.
            _set = set;
            _setDepthView = depthView.Handle;
            return set;
        }

        #endregion

        /// <summary>
        /// Later calls return immediately, so only the first reason is logged.
        /// </summary>
        private void Fail(string reason)
        {
            if (_failed)
                return;
            _failed = true;
            Logger.Warn("FSR 3: векторы движения объектов выключены до конца сеанса — {Reason}", reason);
        }

        /// <summary>
        /// Builds a barrier for mip 0, layer 0 of a color image, with no queue-family transfer.
        /// </summary>
        private static ImageMemoryBarrier Barrier(Image image, ImageLayout oldLayout, ImageLayout newLayout,
                                                  AccessFlags src, AccessFlags dst)
        {
            return new ImageMemoryBarrier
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
                SrcAccessMask = src,
                DstAccessMask = dst
            };
        }

        /// <summary>
        /// Turns any non-success result into an exception naming the object. The exception is
        /// caught only in EnsureImage.
        /// </summary>
        private static void Check(Result r, string what)
        {
            if (r != Result.Success)
                throw new InvalidOperationException($"VkObjectMotionPass: {what} failed: {r}");
        }

        /// <summary>
        /// Освобождает образ и ресурсы, зависящие от его размера. При <paramref name="deferred"/> удаление
        /// откладывается, пока кадры в полёте ещё могут их использовать.
        /// </summary>
        internal unsafe void DestroyImage(bool deferred)
        {
            // The API and device are copied into locals so the deferred framebuffer lambda
            // captures them instead of reading the context later.
            var vk = _ctx.Api;
            var device = _ctx.Device;

            // With deferred set to false the handle is simply dropped. In Dispose the sets are
            // then released when the pool itself is destroyed right afterwards.
            if (_set.Handle != 0)
            {
                if (deferred)
                    _ctx.DeferFreeDescriptorSet(_pool, _set);
                _set = default;
                _setDepthView = 0;
            }

            if (_framebuffer.Handle != 0)
            {
                // Copied into a local so the deferred lambda destroys this framebuffer, not
                // whatever _framebuffer holds when the lambda runs.
                var fb = _framebuffer;
                if (deferred)
                    _ctx.DeferAction(() => vk.DestroyFramebuffer(device, fb, null));
                else
                    vk.DestroyFramebuffer(device, fb, null);
                _framebuffer = default;
            }

            if (_view.Handle != 0)
            {
                if (deferred)
                    _ctx.DeferDestroyImageView(_view);
                else
                    vk.DestroyImageView(device, _view, null);
                _view = default;
            }

            if (_image.Handle != 0)
            {
                if (deferred)
                    _ctx.DeferDestroyImage(_image);
                else
                    vk.DestroyImage(device, _image, null);
                _image = default;
            }

            if (_memory.Handle != 0)
            {
                if (deferred)
                    _ctx.DeferFreeMemory(_memory);
                else
                {
                    // On the immediate path the freed handle is also reported to the context's
                    // memory bookkeeping. The deferred path leaves that to the context.
                    vk.FreeMemory(device, _memory, null);
                    _ctx.RecordMemoryFreed(_memory.Handle);
                }

                _memory = default;
            }

            // Resetting the size makes the next EnsureImage create a new image even when the size
            // matches the old one.
            _w = _h = 0;
        }

        public unsafe void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed)
                return;
            _disposed = true;

            var vk = _ctx.Api;
            var device = _ctx.Device;

            // Destruction is immediate, so the caller must ensure the GPU no longer uses these
            // objects.
            DestroyImage(false);

            // Destroying the pool right away also releases every set still allocated from it.
            if (_pool.Handle != 0)
                _ctx.DestroyDescriptorPoolNow(_pool);

            // The pipeline is destroyed before its layout, and the set layout, render pass and
            // shader modules after it.
            if (_pipeline.Handle != 0)
                vk.DestroyPipeline(device, _pipeline, null);
            if (_pipelineLayout.Handle != 0)
                vk.DestroyPipelineLayout(device, _pipelineLayout, null);
            if (_setLayout.Handle != 0)
                vk.DestroyDescriptorSetLayout(device, _setLayout, null);
            if (_renderPass.Handle != 0)
                vk.DestroyRenderPass(device, _renderPass, null);
            if (_vert.Handle != 0)
                vk.DestroyShaderModule(device, _vert, null);
            if (_frag.Handle != 0)
                vk.DestroyShaderModule(device, _frag, null);

            _pool = default;
            _pipeline = default;
            _pipelineLayout = default;
            _setLayout = default;
            _renderPass = default;
            _frag = _vert = default;
        }

        #region Шейдеры

        /// <summary>
        /// Вершинный шейдер: позиция по полному MVP с Y-флипом и разводкой Z как у мешей сцены,
        /// плюс клип прошлого кадра для вектора движения.
        /// </summary>
        internal const string VertexShaderSource = @"#version 450
// Векторы движения сдвинутых мешей.
layout(push_constant) uniform PC
{
    mat4 MVP;       // как у прохода сцены (со сдвигом камеры FSR)
    mat4 PrevClip;  // вершина -> клип прошлого кадра
    vec4 params;    // xy — размер кадра
} pc;
layout(location = 0) in vec3 aPosition;
layout(location = 0) out vec4 vPrevClip;
invariant gl_Position;

void main()
{
    vec4 clip = pc.MVP * vec4(aPosition, 1.0);
    vPrevClip = pc.PrevClip * vec4(aPosition, 1.0);
    // OpenGL clip space -> Vulkan: Y flip, Z remap [-w,w] -> [0,w] (как у мешей сцены)
    clip.y = -clip.y;
    clip.z = (clip.z + clip.w) * 0.5;
    gl_Position = clip;
}
";

        /// <summary>
        /// Keeps a fragment only if its depth is within a slope-based tolerance of the scene depth
        /// at the same pixel and the vertex lies in front of the previous camera, meaning clip w is
        /// above 1e-6. Example: at 1920x1080, the fragment at (960.5, 540.5) has uv (0.50026,
        /// 0.50046). If the previous clip point has x/w = 0.1 and y/w = 0, prevUv is (0.55, 0.5),
        /// and the output rg is about (0.0497, -0.0005), with b and a set to 1.
        /// </summary>
        internal const string FragmentShaderSource = @"#version 450
// Векторы движения сдвинутых мешей: rg — прошлое минус текущее в uv, b = 1 — свой вектор.
layout(set = 0, binding = 0) uniform sampler2D sceneDepth;
layout(push_constant) uniform PC
{
    mat4 MVP;
    mat4 PrevClip;
    vec4 params;
} pc;
layout(location = 0) in vec4 vPrevClip;
layout(location = 0) out vec4 outMotion;

void main()
{
    float z = gl_FragCoord.z;
    // Допуск — по наклону поверхности: та же поверхность сходится с глубиной кадра почти до бита,
    // а стена перед мешем ближе на много больше.
    float tol = 1e-6 + 2.0 * fwidth(z);
    float d = texelFetch(sceneDepth, ivec2(gl_FragCoord.xy), 0).r;
    if (z > d + tol || vPrevClip.w <= 1e-6)
        discard;
    vec2 uv = gl_FragCoord.xy / pc.params.xy;
    vec2 prevUv = vec2(vPrevClip.x / vPrevClip.w * 0.5 + 0.5, 0.5 - vPrevClip.y / vPrevClip.w * 0.5);
    outMotion = vec4(prevUv - uv, 1.0, 1.0);
}
";

        #endregion
    }
}
