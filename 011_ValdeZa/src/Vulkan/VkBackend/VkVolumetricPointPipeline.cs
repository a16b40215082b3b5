/*
 * Records one point-list draw into the first color texture of a render target. The first
 * successful Draw lazily builds the descriptor set layout, pipeline layout, descriptor pool, a
 * persistently mapped 16-byte uniform buffer, the render pass and the graphics pipeline. The
 * pipeline is built from the shader passed on that first call, and later calls reuse it whatever
 * shader they pass. Each Draw then writes the target size into the uniform buffer and allocates a
 * fresh descriptor set that points at it and at the two storage buffers. It then records and
 * submits a single-time command buffer that clears the target, draws and leaves the image in
 * shader-read layout.
 */
using TorveRia.Common;
using Silk.NET.Vulkan;
using TorveRia.Common.Enums.Graphics;
using OpenTK.Mathematics;
using System;
using System.Runtime.InteropServices;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Volumetric 3D point-sprite pipeline. One Vulkan draw per call.
    ///
    /// Shader layout:
    ///   binding 0 — UBO (screenW, screenH, 0, 0)
    ///   binding 1 — SSBO: vec4 per point
    ///   binding 2 — SSBO: vec4 per point (color)
    /// </summary>
    internal sealed class VkVolumetricPointPipeline : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared context that supplies the Vk API, the device, command buffer helpers, layout
        /// transitions, draw tracking and deferred destruction; every Vulkan object here is created
        /// on its device.
        /// </summary>
        private readonly VkContext _ctx;

        /// <summary>
        /// These five handles stay zero until EnsureInitialized creates them, which lets Dispose
        /// skip the ones never built.
        /// </summary>
        private Silk.NET.Vulkan.DescriptorSetLayout _dsetLayout;
        private Silk.NET.Vulkan.PipelineLayout _pipelineLayout;
        private Silk.NET.Vulkan.DescriptorPool _dsetPool;
        private Silk.NET.Vulkan.RenderPass _renderPass;
        private Silk.NET.Vulkan.Pipeline _pipeline;
        /// <summary>
        /// Set only after all six creation steps succeed, so a throw in any step makes the next
        /// Draw run the whole initialization again.
        /// </summary>
        private bool _initialized;
        private bool _disposed;

        // UBO (16 bytes — screenW / screenH / padding)
        private Silk.NET.Vulkan.Buffer _uboBuffer;
        private Silk.NET.Vulkan.DeviceMemory _uboMemory;
        /// <summary>
        /// Pointer from MapMemory, kept for the object's lifetime; because the memory is
        /// host-coherent, writes through it need no explicit flush.
        /// </summary>
        private IntPtr _uboMapped;
        /// <summary>
        /// Four floats, 4 × 4 = 16 bytes, used as the buffer size, the mapped size and the
        /// descriptor range for binding 0.
        /// </summary>
        private const int UboSize = 4 * sizeof(float);

        /// <summary>
        /// Framebuffer cache for the target textures.
        /// </summary>
        private readonly VkTargetFramebufferCache _fbCache;

        /// <summary>
        /// Only the framebuffer cache is created here; every Vulkan object waits for the first
        /// Draw, which needs a shader to build the pipeline.
        /// </summary>
        public VkVolumetricPointPipeline(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _fbCache = new VkTargetFramebufferCache(_ctx);
        }

        /// <summary>
        /// Submit one volumetric draw: <paramref name="pointCount"/> vertices
        /// from the supplied storage buffers, binding 1 / binding 2 from the
        /// supplied <see cref="VkStorageBuffer{Vector4}"/> instances.
        /// </summary>
        public unsafe void Draw(
            VkShaderProgram shader,
            VkRenderTarget renderTarget,
            VkStorageBuffer<Vector4> uvBuf,
            VkStorageBuffer<Vector4> colorBuf,
            int pointCount)
        {
            // Invalid arguments or a count of zero or less return silently: nothing is recorded
            // and HasContent is left unchanged.
            if (shader == null || renderTarget == null || uvBuf == null ||
                colorBuf == null || pointCount <= 0)
                return;
            if (!shader.IsCompiled)
            {
                Logger.Warn("VkVolumetricPointPipeline.Draw: shader '{Name}' not compiled — skipping", shader.Name);
                return;
            }

            // After the first success this returns true at once and ignores the shader argument.
            if (!EnsureInitialized(shader)) return;

            // Only color attachment 0 is drawn into; a target without one is skipped.
            VkTexture dst = renderTarget.GetColorTexture(0);
            if (dst == null) return;

            // These two values drive the uniform data, the render area, the viewport and the
            // scissor, so all four always agree.
            int width  = renderTarget.Width;
            int height = renderTarget.Height;

            // Write UBO
            unsafe
            {
                // For a 1920×1080 target the buffer becomes {1920, 1080, 0, 0}; the single buffer
                // is overwritten on every call, before any commands are recorded.
                float* p = (float*)_uboMapped;
                p[0] = width;
                p[1] = height;
                p[2] = 0f;
                p[3] = 0f;
            }

            // Allocate descriptor set (with retry on pool-exhaustion)
            DescriptorSet dset;
            DescriptorSetAllocateInfo dsai = new DescriptorSetAllocateInfo
            {
                SType              = Silk.NET.Vulkan.StructureType.DescriptorSetAllocateInfo,
                DescriptorPool     = _dsetPool,
                DescriptorSetCount = 1,
            };
            unsafe
            {
                // _dsetLayout is a field of a heap object, so it must be pinned before its address
                // can be handed to Vulkan.
                fixed (DescriptorSetLayout* dsetLayoutPtr = &_dsetLayout)
                {
                    dsai.PSetLayouts = dsetLayoutPtr;
                    Silk.NET.Vulkan.Result allocResult = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &dsai, &dset);
                    if (allocResult != Silk.NET.Vulkan.Result.Success)
                    {
                        Logger.Warn("VkVolumetricPointPipeline: descriptor set alloc failed ({Result}); recreating pool", allocResult);
                        // Sets allocated here are not freed individually, so the pool fills up
                        // after its set count; the old pool goes to deferred destruction and a
                        // larger one replaces it.
                        RecreateDescriptorPool();
                        dsai.DescriptorPool = _dsetPool;
                        // The allocate info must point at the new pool before this single retry; a
                        // second failure drops the draw.
                        allocResult = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &dsai, &dset);
                        if (allocResult != Silk.NET.Vulkan.Result.Success)
                        {
                            Logger.Error("VkVolumetricPointPipeline: descriptor set alloc failed twice — skipping draw");
                            return;
                        }
                    }
                }
            }

            DescriptorBufferInfo uboInfo = new DescriptorBufferInfo
            {
                Buffer = _uboBuffer, Offset = 0, Range = UboSize,
            };
            // The range covers the whole storage buffer rather than pointCount entries, so the
            // shader can address any element of it.
            DescriptorBufferInfo uvInfo = new DescriptorBufferInfo
            {
                Buffer = uvBuf.VulkanBuffer, Offset = 0, Range = uvBuf.SizeBytes,
            };
            DescriptorBufferInfo colorInfo = new DescriptorBufferInfo
            {
                Buffer = colorBuf.VulkanBuffer, Offset = 0, Range = colorBuf.SizeBytes,
            };

            // The buffer infos and this array are stack locals whose addresses stay valid until
            // UpdateDescriptorSets returns.
            WriteDescriptorSet* writes = stackalloc WriteDescriptorSet[3];
            writes[0] = new WriteDescriptorSet
            {
                SType           = Silk.NET.Vulkan.StructureType.WriteDescriptorSet,
                DstSet          = dset,
                DstBinding      = 0,
                DescriptorCount = 1,
                DescriptorType  = DescriptorType.UniformBuffer,
                PBufferInfo     = &uboInfo,
            };
            writes[1] = new WriteDescriptorSet
            {
                SType           = Silk.NET.Vulkan.StructureType.WriteDescriptorSet,
                DstSet          = dset,
                DstBinding      = 1,
                DescriptorCount = 1,
                DescriptorType  = DescriptorType.StorageBuffer,
                PBufferInfo     = &uvInfo,
            };
            writes[2] = new WriteDescriptorSet
            {
                SType           = Silk.NET.Vulkan.StructureType.WriteDescriptorSet,
                DstSet          = dset,
                DstBinding      = 2,
                DescriptorCount = 1,
                DescriptorType  = DescriptorType.StorageBuffer,
                PBufferInfo     = &colorInfo,
            };
            // All three bindings are written on every call because each Draw uses a newly
            // allocated set.
            _ctx.Api.UpdateDescriptorSets(_ctx.Device, 3, writes, 0, null);

            // Framebuffer for this target, cached.
            Silk.NET.Vulkan.Result fbResult = _fbCache.GetOrCreate(dst, _renderPass, width, height, out Framebuffer framebuffer);
            // The cache is keyed on the destination texture and this render pass, so repeated
            // draws into one target reuse a framebuffer.
            if (fbResult != Silk.NET.Vulkan.Result.Success)
            {
                Logger.Warn("VkVolumetricPointPipeline: framebuffer create failed ({Result})", fbResult);
                return;
            }

            CommandBuffer cmd = _ctx.BeginSingleTimeCommands("Draw");
            // A zero handle means no command buffer could be started; the draw is dropped and the
            // target keeps its old state.
            if (cmd.Handle == 0) return;

            Vk vk = _ctx.Api;

            // The render pass declares ColorAttachmentOptimal as its initial layout, so the image
            // must already be in that layout when the pass begins.
            if (dst.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
            {
                _ctx.TransitionImageLayoutInCmd(cmd, dst.VkImage, dst.CurrentLayout, ImageLayout.ColorAttachmentOptimal);
                dst.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
            }

            // The attachment's load op is Clear, so every Draw wipes the whole target to
            // transparent black before drawing; nothing carries over between calls.
            ClearValue clearValue = new ClearValue
            {
                Color = new ClearColorValue(0f, 0f, 0f, 0f),
            };

            RenderPassBeginInfo rpBegin = new RenderPassBeginInfo
            {
                SType           = Silk.NET.Vulkan.StructureType.RenderPassBeginInfo,
                RenderPass      = _renderPass,
                Framebuffer     = framebuffer,
                RenderArea      = new Rect2D
                {
                    Offset = new Offset2D(0, 0),
                    Extent = new Extent2D((uint)width, (uint)height),
                },
                ClearValueCount = 1,
                PClearValues    = &clearValue,
            };

            // The context is told about the render pass before it begins and after it ends,
            // bracketing the pass.
            _ctx.NotifyRenderPassBegin(cmd);
            vk.CmdBeginRenderPass(cmd, &rpBegin, SubpassContents.Inline);

            // Viewport and scissor are dynamic states of the pipeline, so they must be set inside
            // every pass before drawing.
            Viewport vp = new Viewport
            {
                X = 0, Y = 0, Width = width, Height = height, MinDepth = 0f, MaxDepth = 1f,
            };
            vk.CmdSetViewport(cmd, 0, 1, &vp);
            Rect2D scissor = new Rect2D
            {
                Offset = new Offset2D(0, 0),
                Extent = new Extent2D((uint)width, (uint)height),
            };
            vk.CmdSetScissor(cmd, 0, 1, &scissor);

            vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
            vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &dset, 0, null);
            // No vertex buffers are bound and the vertex input state is empty, so the vertex stage
            // must get per-point data from bindings 1 and 2.
            vk.CmdDraw(cmd, (uint)pointCount, 1, 0, 0);
            _ctx.TrackDrawCall(pointCount, 1);

            vk.CmdEndRenderPass(cmd);
            _ctx.NotifyRenderPassEnd(cmd);

            // This matches the render pass's final layout, which the pass applies when it ends;
            // recording it lets the next Draw know to transition back.
            dst.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;

            _ctx.EndSingleTimeCommands(cmd, "Draw", true);
            // Reached only when the command buffer was recorded and handed to
            // EndSingleTimeCommands.
            renderTarget.HasContent = true;
        }

        // =================================================================
        // Lifecycle — lazy init
        // =================================================================

        private bool EnsureInitialized(VkShaderProgram shader)
        {
            if (_initialized) return true;

            try
            {
                // The order matters: the pipeline layout needs the set layout, and the pipeline
                // needs both the pipeline layout and the render pass.
                CreateDescriptorSetLayout();
                CreatePipelineLayout();
                // Each set uses one uniform and two storage descriptors, so 256 sets reserve 256
                // and 512 of them.
                CreateDescriptorPool(maxSets: 256);
                CreateUbo();
                CreateRenderPass();
                CreatePipeline(shader);
                _initialized = true;
                return true;
            }
            catch (Exception ex)
            {
                // Any creation failure is logged and reported as false, and Draw then returns
                // without drawing.
                Logger.Error(ex, "VkVolumetricPointPipeline.EnsureInitialized failed");
                return false;
            }
        }

        /// <summary>
        /// The buffer is host-visible and host-coherent and stays mapped until Dispose, so Draw can
        /// write the screen size directly each call.
        /// </summary>
        private unsafe void CreateUbo()
        {
            (Silk.NET.Vulkan.Buffer buf, DeviceMemory mem) = _ctx.CreateBuffer(
                UboSize,
                Silk.NET.Vulkan.BufferUsageFlags.UniformBufferBit,
                Silk.NET.Vulkan.MemoryPropertyFlags.HostVisibleBit | Silk.NET.Vulkan.MemoryPropertyFlags.HostCoherentBit);
            _uboBuffer = buf;
            _uboMemory = mem;
            void* mapped;
            _ctx.Api.MapMemory(_ctx.Device, _uboMemory, 0, UboSize, 0, &mapped);
            _uboMapped = (IntPtr)mapped;
        }

        /// <summary>
        /// All three bindings are visible to the vertex stage only, so a fragment shader cannot
        /// read them through this layout.
        /// </summary>
        private unsafe void CreateDescriptorSetLayout()
        {
            DescriptorSetLayoutBinding* bindings = stackalloc DescriptorSetLayoutBinding[3];
            bindings[0] = new DescriptorSetLayoutBinding
            {
                Binding         = 0,
                DescriptorType  = DescriptorType.UniformBuffer,
                DescriptorCount = 1,
                StageFlags      = ShaderStageFlags.VertexBit,
            };
            bindings[1] = new DescriptorSetLayoutBinding
            {
                Binding         = 1,
                DescriptorType  = DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags      = ShaderStageFlags.VertexBit,
            };
            bindings[2] = new DescriptorSetLayoutBinding
            {
                Binding         = 2,
                DescriptorType  = DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags      = ShaderStageFlags.VertexBit,
            };
            DescriptorSetLayoutCreateInfo ci = new DescriptorSetLayoutCreateInfo
            {
                SType        = Silk.NET.Vulkan.StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = 3,
                PBindings    = bindings,
            };
            fixed (DescriptorSetLayout* pLayout = &_dsetLayout)
            {
                Silk.NET.Vulkan.Result r = _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &ci, null, pLayout);
                if (r != Silk.NET.Vulkan.Result.Success)
                    throw new InvalidOperationException($"CreateDescriptorSetLayout failed: {r}");
            }
        }

        /// <summary>
        /// One descriptor set layout and no push-constant ranges; the layout is also bound at set 0
        /// in Draw.
        /// </summary>
        private unsafe void CreatePipelineLayout()
        {
            fixed (DescriptorSetLayout* pLayouts = &_dsetLayout)
            {
                PipelineLayoutCreateInfo ci = new PipelineLayoutCreateInfo
                {
                    SType          = Silk.NET.Vulkan.StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts    = pLayouts,
                };
                fixed (PipelineLayout* pLayout = &_pipelineLayout)
                {
                    Silk.NET.Vulkan.Result r = _ctx.Api.CreatePipelineLayout(_ctx.Device, &ci, null, pLayout);
                    if (r != Silk.NET.Vulkan.Result.Success)
                        throw new InvalidOperationException($"CreatePipelineLayout failed: {r}");
                }
            }
        }

        /// <summary>
        /// The storage count is twice the set count because bindings 1 and 2 are both storage
        /// buffers.
        /// </summary>
        private unsafe void CreateDescriptorPool(uint maxSets)
        {
            DescriptorPoolSize* sizes = stackalloc DescriptorPoolSize[2];
            sizes[0] = new DescriptorPoolSize
            {
                Type            = DescriptorType.UniformBuffer,
                DescriptorCount = maxSets,
            };
            sizes[1] = new DescriptorPoolSize
            {
                Type            = DescriptorType.StorageBuffer,
                DescriptorCount = maxSets * 2,   // two storage buffers per draw
            };
            DescriptorPoolCreateInfo ci = new DescriptorPoolCreateInfo
            {
                SType         = Silk.NET.Vulkan.StructureType.DescriptorPoolCreateInfo,
                MaxSets       = maxSets,
                PoolSizeCount = 2,
                PPoolSizes    = sizes,
            };
            fixed (DescriptorPool* pPool = &_dsetPool)
            {
                Silk.NET.Vulkan.Result r = _ctx.Api.CreateDescriptorPool(_ctx.Device, &ci, null, pPool);
                if (r != Silk.NET.Vulkan.Result.Success)
                    throw new InvalidOperationException($"CreateDescriptorPool failed: {r}");
            }
        }

        /// <summary>
        /// The replacement holds 1024 sets, so 1024 uniform and 2048 storage descriptors; the old
        /// pool is destroyed later rather than at once.
        /// </summary>
        private void RecreateDescriptorPool()
        {
            if (_dsetPool.Handle != 0)
                _ctx.DeferDestroyDescriptorPool(_dsetPool);
            CreateDescriptorPool(maxSets: 1024);
        }

        /// <summary>
        /// One R8G8B8A8Unorm color attachment with no depth; the framebuffers used with this pass
        /// must match this format and sample count.
        /// </summary>
        private unsafe void CreateRenderPass()
        {
            // Clear-then-Store means earlier contents are discarded and the result is kept; the
            // final layout leaves the image ready to be sampled.
            AttachmentDescription colorAttachment = new AttachmentDescription
            {
                Format          = Format.R8G8B8A8Unorm,
                Samples         = SampleCountFlags.Count1Bit,
                LoadOp          = AttachmentLoadOp.Clear,
                StoreOp         = AttachmentStoreOp.Store,
                StencilLoadOp   = AttachmentLoadOp.DontCare,
                StencilStoreOp  = AttachmentStoreOp.DontCare,
                InitialLayout   = ImageLayout.ColorAttachmentOptimal,
                FinalLayout     = ImageLayout.ShaderReadOnlyOptimal,
            };

            AttachmentReference colorRef = new AttachmentReference
            {
                Attachment = 0,
                Layout     = ImageLayout.ColorAttachmentOptimal,
            };

            SubpassDescription subpass = new SubpassDescription
            {
                PipelineBindPoint    = PipelineBindPoint.Graphics,
                ColorAttachmentCount = 1,
                PColorAttachments    = &colorRef,
            };

            RenderPassCreateInfo ci = new RenderPassCreateInfo
            {
                SType           = Silk.NET.Vulkan.StructureType.RenderPassCreateInfo,
                AttachmentCount = 1,
                PAttachments    = &colorAttachment,
                SubpassCount    = 1,
                PSubpasses      = &subpass,
            };
            fixed (RenderPass* pRenderPass = &_renderPass)
            {
                Silk.NET.Vulkan.Result r = _ctx.Api.CreateRenderPass(_ctx.Device, &ci, null, pRenderPass);
                if (r != Silk.NET.Vulkan.Result.Success)
                    throw new InvalidOperationException($"CreateRenderPass failed: {r}");
            }
        }

        /// <summary>
        /// Both a vertex and a fragment module are required; a missing one throws, and
        /// EnsureInitialized turns that into a false return.
        /// </summary>
        private unsafe void CreatePipeline(VkShaderProgram shader)
        {
            ShaderModule vertModule = shader.GetModule(ShaderStageType.Vertex);
            ShaderModule fragModule = shader.GetModule(ShaderStageType.Fragment);
            if (vertModule.Handle == 0 || fragModule.Handle == 0)
                throw new InvalidOperationException($"VkVolumetricPointPipeline: shader '{shader.Name}' missing stages");

            // The entry-point name is copied to unmanaged ANSI memory because Vulkan needs a
            // null-terminated byte string; the finally block frees it whether creation succeeds or
            // throws.
            IntPtr entryPtr = Marshal.StringToHGlobalAnsi("main");
            try
            {
                PipelineShaderStageCreateInfo* stages = stackalloc PipelineShaderStageCreateInfo[2];
                stages[0] = new PipelineShaderStageCreateInfo
                {
                    SType  = Silk.NET.Vulkan.StructureType.PipelineShaderStageCreateInfo,
                    Stage  = ShaderStageFlags.VertexBit,
                    Module = vertModule,
                    PName  = (byte*)entryPtr,
                };
                stages[1] = new PipelineShaderStageCreateInfo
                {
                    SType  = Silk.NET.Vulkan.StructureType.PipelineShaderStageCreateInfo,
                    Stage  = ShaderStageFlags.FragmentBit,
                    Module = fragModule,
                    PName  = (byte*)entryPtr,
                };

                PipelineVertexInputStateCreateInfo vertexInput = new PipelineVertexInputStateCreateInfo
                {
                    SType = Silk.NET.Vulkan.StructureType.PipelineVertexInputStateCreateInfo,
                };

                // Each vertex becomes one point primitive, so pointCount vertices produce
                // pointCount points.
                PipelineInputAssemblyStateCreateInfo inputAssembly = new PipelineInputAssemblyStateCreateInfo
                {
                    SType    = Silk.NET.Vulkan.StructureType.PipelineInputAssemblyStateCreateInfo,
                    Topology = PrimitiveTopology.PointList,
                };

                // The viewport state must still declare a count of one, but these 1×1 values are
                // replaced by the dynamic viewport and scissor set in Draw.
                Viewport dummyVp = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
                Rect2D   dummySc = new Rect2D { Extent = new Extent2D(1, 1) };
                PipelineViewportStateCreateInfo viewportState = new PipelineViewportStateCreateInfo
                {
                    SType         = Silk.NET.Vulkan.StructureType.PipelineViewportStateCreateInfo,
                    ViewportCount = 1, PViewports = &dummyVp,
                    ScissorCount  = 1, PScissors  = &dummySc,
                };

                PipelineRasterizationStateCreateInfo rasterState = new PipelineRasterizationStateCreateInfo
                {
                    SType = Silk.NET.Vulkan.StructureType.PipelineRasterizationStateCreateInfo,
                    PolygonMode = PolygonMode.Fill,
                    LineWidth   = 1.0f,
                    CullMode    = CullModeFlags.None,
                    FrontFace   = FrontFace.CounterClockwise,
                };

                PipelineMultisampleStateCreateInfo msState = new PipelineMultisampleStateCreateInfo
                {
                    SType                = Silk.NET.Vulkan.StructureType.PipelineMultisampleStateCreateInfo,
                    RasterizationSamples = SampleCountFlags.Count1Bit,
                };

                // With blending off, each fragment overwrites the pixel, so where points overlap
                // the one rasterized last wins.
                PipelineColorBlendAttachmentState blendAttach = new PipelineColorBlendAttachmentState
                {
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit
                                   | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                    BlendEnable    = false,
                };
                PipelineColorBlendStateCreateInfo colorBlend = new PipelineColorBlendStateCreateInfo
                {
                    SType           = Silk.NET.Vulkan.StructureType.PipelineColorBlendStateCreateInfo,
                    AttachmentCount = 1,
                    PAttachments    = &blendAttach,
                };

                DynamicState* dyn = stackalloc DynamicState[2];
                dyn[0] = DynamicState.Viewport;
                dyn[1] = DynamicState.Scissor;
                PipelineDynamicStateCreateInfo dynState = new PipelineDynamicStateCreateInfo
                {
                    SType             = Silk.NET.Vulkan.StructureType.PipelineDynamicStateCreateInfo,
                    DynamicStateCount = 2, PDynamicStates = dyn,
                };

                // Depth testing and writing are off; the render pass has no depth attachment
                // anyway.
                PipelineDepthStencilStateCreateInfo depthState = new PipelineDepthStencilStateCreateInfo
                {
                    SType            = Silk.NET.Vulkan.StructureType.PipelineDepthStencilStateCreateInfo,
                    DepthTestEnable  = false,
                    DepthWriteEnable = false,
                };

                GraphicsPipelineCreateInfo gpci = new GraphicsPipelineCreateInfo
                {
                    SType               = Silk.NET.Vulkan.StructureType.GraphicsPipelineCreateInfo,
                    StageCount          = 2, PStages = stages,
                    PVertexInputState   = &vertexInput,
                    PInputAssemblyState = &inputAssembly,
                    PViewportState      = &viewportState,
                    PRasterizationState = &rasterState,
                    PMultisampleState   = &msState,
                    PColorBlendState    = &colorBlend,
                    PDepthStencilState  = &depthState,
                    PDynamicState       = &dynState,
                    Layout              = _pipelineLayout,
                    RenderPass          = _renderPass,
                    Subpass             = 0,
                };

                fixed (Pipeline* pPipeline = &_pipeline)
                {
                    // Creation goes through the context's pipeline cache; a failure throws and
                    // leaves _initialized false.
                    Silk.NET.Vulkan.Result r = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &gpci, null, pPipeline);
                    if (r != Silk.NET.Vulkan.Result.Success)
                        throw new InvalidOperationException($"CreateGraphicsPipelines failed: {r}");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(entryPtr);
            }
        }

        // =================================================================
        // Dispose
        // =================================================================

        public unsafe void Dispose()
        {
            // The flag makes a second Dispose call a no-op.
            if (_disposed) return;
            _disposed = true;

            _fbCache.Dispose();

            // The memory is unmapped before the buffer is destroyed and the memory freed.
            if (_uboMapped != IntPtr.Zero)
            {
                _ctx.Api.UnmapMemory(_ctx.Device, _uboMemory);
                _uboMapped = IntPtr.Zero;
            }
            if (_uboBuffer.Handle != 0)
                _ctx.Api.DestroyBuffer(_ctx.Device, _uboBuffer, null);
            if (_uboMemory.Handle != 0)
                _ctx.Api.FreeMemory(_ctx.Device, _uboMemory, null);

            if (_pipeline.Handle != 0)
                _ctx.Api.DestroyPipeline(_ctx.Device, _pipeline, null);
            if (_pipelineLayout.Handle != 0)
                _ctx.Api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null);
            if (_dsetLayout.Handle != 0)
                _ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _dsetLayout, null);
            // The pool is destroyed immediately here, unlike the deferred destruction used when it
            // is replaced during Draw.
            if (_dsetPool.Handle != 0)
                _ctx.DestroyDescriptorPoolNow(_dsetPool);
            if (_renderPass.Handle != 0)
                _ctx.Api.DestroyRenderPass(_ctx.Device, _renderPass, null);
        }
    }
}
