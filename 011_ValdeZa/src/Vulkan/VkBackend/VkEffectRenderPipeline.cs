/*
 * Records one textured-quad draw per call into a target texture, running an effect shader with its
 * input textures and a std140-packed uniform buffer. The first Draw builds the render pass, quad
 * buffers, descriptor layout and pipeline from that call's shader, and all later draws reuse them.
 * Each draw takes the next uniform buffer slot, a per-slot vertex buffer when it brings vertices,
 * and a descriptor set; these are reset together when the frame counter or batch scope changes.
 * Input textures and the target are moved to the layouts the render pass expects before the pass
 * begins. Framebuffers are cached per target until the texture is evicted or the object is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using TorveRia.Common.Enums.Graphics;
using ValdeZa.Common.Enums;
using NLog;
using SilkBuffer = Silk.NET.Vulkan.Buffer;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Encapsulates a complete per-draw Vulkan render pipeline for post-processing effect shaders.
/// Each Draw() call creates a render pass, binds effect shader pipeline + descriptors, draws a quad.
/// </summary>
internal sealed partial class VkEffectRenderPipeline : IDisposable
{
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Binding number the uniform buffer takes in the descriptor set layout, next to the sampler
    /// bindings read from the shader. A shader must declare its uniform block at this binding for
    /// the write in UpdateDescriptorSet to reach it.
    /// </summary>
    private const int UboBinding = 15;
    /// <summary>
    /// Sets three sizes: each pooled uniform buffer, the byte array PackUboData fills, and the
    /// range the descriptor exposes. They agree because all three use this one constant.
    /// </summary>
    private const int MaxUboSize = 4096;
    /// <summary>
    /// Number of sets the descriptor allocator is built for, and the multiplier for its per-type
    /// descriptor counts in CreatePipeline.
    /// </summary>
    private const int MaxDescriptorSets = 64;
    /// <summary>
    /// Each vertex is three position floats followed by two UV floats, so a quad of four vertices
    /// takes 20 floats, or 80 bytes. The pipeline stride, the vertex upload size and Draw's length
    /// check all derive from this.
    /// </summary>
    private const int FloatsPerVertex = 5;

    private readonly VkContext _ctx;
    /// <summary>
    /// Resolves the texture ids in textureBindings into VkTexture objects, both for layout
    /// transitions and for descriptor image infos.
    /// </summary>
    private readonly VkGraphicsDevice _graphicsDevice;

    /// <summary>
    /// Created once in EnsureInitialized. The pipeline and every cached framebuffer are built
    /// against it, so Dispose destroys it after the pipeline.
    /// </summary>
    private Silk.NET.Vulkan.RenderPass _renderPass;
    private Pipeline _pipeline;
    private PipelineLayout _pipelineLayout;
    private DescriptorSetLayout _descriptorSetLayout;
    private VkDescriptorAllocator _descriptorAllocator;

    // UBO pool for per-draw UBO allocation (reused across frames)
    private readonly List<VkUniformBuffer> _uboPool = new();
    /// <summary>
    /// Next free slot in _uboPool for the current frame or batch scope. NextUboBuffer returns this
    /// slot and then increments it, so UploadVertexData reads one less than it to find the same
    /// slot.
    /// </summary>
    private int _uboIndex;
    /// <summary>
    /// Starts at -1, so the first draw in any active frame sees a changed counter and resets the
    /// pools.
    /// </summary>
    private long _lastFrameCounter = -1;
    /// <summary>
    /// Zero also means "no batch scope" in NextUboBuffer, so only a nonzero scope id that differs
    /// from the last one triggers a reset.
    /// </summary>
    private long _lastBatchScopeId;

    // Quad vertex/index buffers (host-visible for easy upload)
    private SilkBuffer _vertexBuffer;
    /// <summary>
    /// Memory backing the shared full-target quad. It is handed to DeferDestroyBuffer together with
    /// _vertexBuffer.
    /// </summary>
    private DeviceMemory _vertexMemory;
    /// <summary>
    /// One quad vertex buffer per UBO pool slot, for draws that bring their own vertices. It
    /// follows the UBO pool's reset rule, so draws recorded into one frame or batch scope don't
    /// overwrite each other's vertices before the GPU has read them.
    /// </summary>
    private readonly List<(SilkBuffer Buffer, DeviceMemory Memory)> _quadVertexPool = new();
    /// <summary>
    /// Holds the six uint16 indices that Draw uses for the quad's two triangles. It is shared by
    /// every draw, whether that draw binds _vertexBuffer or a pooled vertex buffer.
    /// </summary>
    private SilkBuffer _indexBuffer;
    private DeviceMemory _indexMemory;

    // Track which bindings are sampler2D for descriptor set population
    private readonly List<int> _samplerBindingIndices = new();
    /// <summary>
    /// Parallel to _samplerBindingIndices: entry s is the descriptor count, at least 1, of the
    /// binding at entry s. Both lists are filled once in CreatePipeline and read by every
    /// UpdateDescriptorSet.
    /// </summary>
    private readonly List<int> _samplerDescriptorCounts = new();

    private bool _initialized;
    private bool _disposed;

    // Framebuffer cache (shared RenderPass → one Framebuffer per target texture)
    private readonly Dictionary<(int texId, int width, int height), Framebuffer> _framebufferCache = new();

    // Registered eviction callback for framebuffer cleanup
    private readonly Action<int> _evictionCallback;

    /// <summary>
    /// Throws ArgumentNullException on a null context or device. The eviction callback is
    /// registered here and removed in Dispose, so the framebuffer cache is pruned for as long as
    /// the object is alive.
    /// </summary>
    internal VkEffectRenderPipeline(VkContext ctx, VkGraphicsDevice graphicsDevice)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _graphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));

        // Kept in a field so that Dispose hands the same delegate instance to
        // UnregisterTextureEviction.
        _evictionCallback = OnTextureEvicted;
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    /// <summary>
    /// Draws a post-processing effect: binds shader pipeline, updates descriptors, draws textured quad.
    /// </summary>
    internal unsafe void Draw(
        VkShaderProgram shader,
        VkTexture targetTex,
        IReadOnlyDictionary<int, int> textureBindings,
        float[]? vertexData)
    {
        // Null inputs, an uncompiled shader or a missing stage module end the draw quietly, before
        // any GPU object is created or any pool slot is used.
        if (shader == null || targetTex == null)
            return;

        if (!shader.IsCompiled)
            return;

        // Get shader modules from VkShaderProgram
        ShaderModule vertModule = shader.GetModule(ShaderStageType.VertexShader);
        ShaderModule fragModule = shader.GetModule(ShaderStageType.FragmentShader);

        // A zero handle means GetModule has no module for that stage, and the pipeline needs both
        // stages.
        if (vertModule.Handle == 0 || fragModule.Handle == 0)
            return;

        // Exceptions from lazy initialization, buffer creation or recording are logged with the
        // shader name and swallowed, so a failing effect skips only its own draw.
        try
        {
            // Only the first call builds anything. Later calls reuse the pipeline and descriptor
            // layout made from the first shader, even when they pass a different shader.
            EnsureInitialized(shader);

            // Stays zero when a creation step threw during the first call, because
            // EnsureInitialized marks itself done before building. Every later draw then returns
            // here.
            if (_pipeline.Handle == 0)
                return;

            // Allocate UBO buffer for this draw
            var uboBuffer = NextUboBuffer();

            // Pass vertex data goes to this draw's own quad vertex buffer; without it the shared
            // full-target quad is drawn.
            var vb = vertexData != null && vertexData.Length >= 4 * FloatsPerVertex
                ? UploadVertexData(vertexData)
                : _vertexBuffer;

            // Pack UBO data from shader.UboMembers + UniformCache
            int uboDataSize = PackUboData(shader, out var uboData);

            // Upload UBO data
            if (uboDataSize > 0)
            {
                // Pinning the managed array gives Upload a stable pointer. Only the packed prefix
                // of uboDataSize bytes is copied, not the full 4096-byte array.
                fixed (byte* ptr = uboData)
                {
                    uboBuffer.Upload((IntPtr)ptr, uboDataSize);
                }
            }

            // Update descriptor set with input textures + UBO
            var descriptorSet = UpdateDescriptorSet(shader, textureBindings, uboBuffer);
            // Zero when Allocate did not succeed. The draw returns before any command buffer is
            // begun, but its uniform buffer slot stays taken until the next reset.
            if (descriptorSet.Handle == 0)
                return;

            // Record and execute the effect draw command buffer
            var cmd = _ctx.BeginSingleTimeCommands("Draw");
            // A zero handle means no command buffer could be begun, and nothing has been recorded
            // yet.
            if (cmd.Handle == 0)
                return;

            // Transition input textures to ShaderReadOnlyOptimal before the render pass
            TransitionInputTextures(cmd, shader, textureBindings);

            // Transition target texture to ColorAttachmentOptimal for rendering
            if (targetTex.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
            {
                // Recorded before the render pass begins, because the pass declares
                // ColorAttachmentOptimal as the attachment's initial layout; CurrentLayout is then
                // updated on the CPU side to match. For example, a target last sampled as
                // ShaderReadOnlyOptimal gets exactly one barrier here.
                _ctx.TransitionImageLayoutInCmd(cmd, targetTex.VkImage,
                    targetTex.CurrentLayout, ImageLayout.ColorAttachmentOptimal);
                targetTex.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
            }

            // Create/cache framebuffer for the target texture
            var imageViewHandle = targetTex.VkImageView;
            // The key combines id and size, so a texture whose dimensions change under the same
            // DebugId gets a new framebuffer instead of one built for the old size. The old entry
            // stays until eviction or Dispose.
            var key = (targetTex.DebugId, targetTex.Width, targetTex.Height);
            if (!_framebufferCache.TryGetValue(key, out var framebuffer))
            {
                // imageViewHandle is a local so that its address can be taken for PAttachments; it
                // only has to live until CreateFramebuffer returns.
                var fbInfo = new FramebufferCreateInfo
                {
                    SType = StructureType.FramebufferCreateInfo,
                    RenderPass = _renderPass,
                    AttachmentCount = 1,
                    PAttachments = &imageViewHandle,
                    Width = (uint)targetTex.Width,
                    Height = (uint)targetTex.Height,
                    Layers = 1
                };
                if (_ctx.Api.CreateFramebuffer(_ctx.Device, in fbInfo, null, out framebuffer) != Result.Success)
                {
                    // Ends the command buffer begun above before returning, passing false where
                    // the success path passes true. The input and target transitions already
                    // recorded belong to that command buffer.
                    _ctx.EndSingleTimeCommands(cmd, "Draw", false);
                    return;
                }
                _framebufferCache[key] = framebuffer;
            }

            // No depth/stencil attachment → no clear value needed
            var clearValue = default(ClearValue);

            // The render area covers the whole target, matching the viewport and scissor set
            // below.
            var rpBegin = new RenderPassBeginInfo
            {
                SType = StructureType.RenderPassBeginInfo,
                RenderPass = _renderPass,
                Framebuffer = framebuffer,
                RenderArea = new Rect2D
                {
                    Offset = new Offset2D(0, 0),
                    Extent = new Extent2D((uint)targetTex.Width, (uint)targetTex.Height)
                },
                ClearValueCount = 1,
                PClearValues = &clearValue
            };

            _ctx.NotifyRenderPassBegin(cmd);
            _ctx.Api.CmdBeginRenderPass(cmd, in rpBegin, SubpassContents.Inline);

            // Viewport and scissor are dynamic states in the pipeline, so one pipeline serves
            // targets of any size. For example, a 640x360 target gets a 640x360 viewport here, and
            // the pipeline's baked 1x1 values are not used.
            var viewport = new Viewport
            {
                X = 0, Y = 0,
                Width = targetTex.Width, Height = targetTex.Height,
                MinDepth = 0, MaxDepth = 1
            };
            _ctx.Api.CmdSetViewport(cmd, 0, 1, in viewport);

            var scissor = new Rect2D
            {
                Offset = new Offset2D(0, 0),
                Extent = new Extent2D((uint)targetTex.Width, (uint)targetTex.Height)
            };
            _ctx.Api.CmdSetScissor(cmd, 0, 1, in scissor);

            var api = _ctx.Api;
            api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
            // Binds one set at index 0, matching the single set layout in the pipeline layout. No
            // dynamic offsets are passed, because the buffer descriptor is a plain UniformBuffer.
            api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, in descriptorSet, 0, null);
            ulong voff = 0;
            // vb is either the shared full-target quad or this draw's pooled buffer. It is bound
            // at binding 0, using the 20-byte stride set in CreatePipeline.
            api.CmdBindVertexBuffers(cmd, 0, 1, in vb, in voff);
            api.CmdBindIndexBuffer(cmd, _indexBuffer, 0, IndexType.Uint16);
            // Six indices from offset 0 draw the quad's two triangles, as a single instance.
            api.CmdDrawIndexed(cmd, 6, 1, 0, 0, 0);

            // Reports to the context the same index and instance counts passed to CmdDrawIndexed.
            _ctx.TrackDrawCall(6, 1);
            // The pass's FinalLayout moves the target to ShaderReadOnlyOptimal as the pass ends.
            // That is why the tracked layout below is set to ShaderReadOnlyOptimal without a
            // barrier.
            _ctx.Api.CmdEndRenderPass(cmd);
            _ctx.NotifyRenderPassEnd(cmd);

            // Diagnostic barrier
            _ctx.InsertDiagRenderPassBarrier(cmd, "EffectRenderPipeline");

            // Update target texture layout to ShaderReadOnlyOptimal (end of render pass)
            targetTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;

            // Ends the command buffer holding the input transitions, the target transition and the
            // pass, passing true.
            _ctx.EndSingleTimeCommands(cmd, "Draw", true);
        }
        catch (Exception ex)
        {
            // The draw is dropped. Pool slots it already took stay taken until NextUboBuffer next
            // resets.
            Logger.Error(ex, "VkEffectRenderPipeline.Draw failed for shader '{Name}'", shader.Name);
        }
    }

    // ==============================================================================
    // INITIALIZATION (lazy on first Draw)
    // ==============================================================================

    private void EnsureInitialized(VkShaderProgram shader)
    {
        // Initialization happens at most once per instance.
        if (_initialized)
            return;

        // Set before the three creation steps. If one of them throws, the exception reaches Draw's
        // catch and no later draw retries; those draws stop at the zero pipeline handle.
        _initialized = true;

        // The render pass is created first because CreatePipeline passes _renderPass into the
        // graphics pipeline it builds.
        CreateRenderPass();
        CreateQuadBuffers();
        CreatePipeline(shader);
    }

    /// <summary>
    /// Builds a single-subpass pass with one color attachment and no depth attachment. Its layouts
    /// and load operation decide what Draw must do before and after recording.
    /// </summary>
    private unsafe void CreateRenderPass()
    {
        // Load keeps the target's existing pixels, so the effect quad blends over them instead of
        // a cleared image, and Store keeps the result for later sampling. The format is fixed at
        // R8G8B8A8Unorm, and every cached framebuffer attaches a target view to this pass.
        var attachment = new AttachmentDescription
        {
            Format = Format.R8G8B8A8Unorm,
            Samples = SampleCountFlags.Count1Bit,
            LoadOp = AttachmentLoadOp.Load,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = ImageLayout.ColorAttachmentOptimal,
            FinalLayout = ImageLayout.ShaderReadOnlyOptimal
        };

        // Inside the subpass the attachment stays in ColorAttachmentOptimal, the same as
        // InitialLayout, so no transition happens as the pass starts.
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

        // The dependency array is stack memory that lives until this method returns, which covers
        // the CreateRenderPass call that reads PDependencies.
        var dependencies = stackalloc SubpassDependency[2];
        // External → subpass 0: ensure prior transfer and color writes complete before color attachment access
        dependencies[0] = new SubpassDependency
        {
            SrcSubpass = Vk.SubpassExternal,
            DstSubpass = 0,
            SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.TransferBit,
            DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
            SrcAccessMask = AccessFlags.TransferWriteBit | AccessFlags.ColorAttachmentWriteBit,
            DstAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.ColorAttachmentReadBit
        };
        // Subpass 0 → External: make color attachment WRITE visible to fragment shader reads
        dependencies[1] = new SubpassDependency
        {
            SrcSubpass = 0,
            DstSubpass = Vk.SubpassExternal,
            SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
            DstStageMask = PipelineStageFlags.FragmentShaderBit,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit
        };

        var rpInfo = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 1,
            PAttachments = &attachment,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 2,
            PDependencies = dependencies
        };

        // A failure throws. On the first Draw this lands in that Draw's catch and leaves both
        // _renderPass and _pipeline zero.
        var result = _ctx.Api.CreateRenderPass(_ctx.Device, in rpInfo, null, out var rp);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create effect render pass: {result}");

        _renderPass = rp;
    }

    /// <summary>
    /// Writes a caller's quad into the vertex buffer paired with the current UBO slot and returns
    /// that buffer. It must run after NextUboBuffer, or the slot arithmetic below points at the
    /// wrong slot.
    /// </summary>
    private unsafe SilkBuffer UploadVertexData(float[] vertexData)
    {
        // Falls back to the shared quad when the quad buffers were never created.
        if (_vertexBuffer.Handle == 0)
            return _vertexBuffer;

        // The slot NextUboBuffer just handed out for this draw.
        int slot = _uboIndex - 1;
        // Grows the pool lazily up to the slot. For example, with one pooled buffer and slot 2,
        // two 80-byte host-visible, coherent buffers are added, at indices 1 and 2.
        while (_quadVertexPool.Count <= slot)
            _quadVertexPool.Add(_ctx.CreateBuffer(4 * FloatsPerVertex * sizeof(float), BufferUsageFlags.VertexBufferBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit));
        var (buffer, memory) = _quadVertexPool[slot];

        // Extract and Y-flip UV coordinates for Vulkan coordinate system
        // Vulkan textures have origin at top-left, so we flip UV.Y = 1.0 - UV.Y
        var localVertexData = new float[Math.Min(vertexData.Length, 4 * FloatsPerVertex)];
        // At most 20 floats are kept, and any extra values in a longer array are ignored. The flip
        // below works on this copy, so the caller's array is left as it was.
        Array.Copy(vertexData, localVertexData, localVertexData.Length);

        // Flip Y coordinates in all vertices
        for (int i = 0; i < 4 && (i * FloatsPerVertex + 4) < localVertexData.Length; i++)
        {
            // For example, vertex 1 has its V at index 9, and a V of 0.25 becomes 0.75.
            int texIndex = i * FloatsPerVertex + 4; // UV.Y position
            localVertexData[texIndex] = 1.0f - localVertexData[texIndex];
        }

        // Vertex buffer is host-visible — direct memcpy, no command buffer needed
        void* pData;
        // Coherent memory needs no flush after the copy. If mapping fails, the buffer keeps
        // whatever it held before and is still returned.
        if (_ctx.Api.MapMemory(_ctx.Device, memory, 0, 4 * FloatsPerVertex * sizeof(float), 0, &pData) == Result.Success)
        {
            // Copies exactly 80 bytes. Draw only calls this method with 20 or more floats, so
            // localVertexData always holds that many.
            fixed (float* src = localVertexData)
                System.Buffer.MemoryCopy(src, pData, 4 * FloatsPerVertex * sizeof(float), 4 * FloatsPerVertex * sizeof(float));
            _ctx.Api.UnmapMemory(_ctx.Device, memory);
        }

        return buffer;
    }

    /// <summary>
    /// Builds the descriptor set layout, the descriptor allocator, the pipeline layout and the
    /// graphics pipeline from the given shader's sampler bindings and stage modules. It also
    /// records the sampler layout that UpdateDescriptorSet replays on every draw.
    /// </summary>
    private unsafe void CreatePipeline(VkShaderProgram shader)
    {
        var api = _ctx.Api;

        // Descriptor set layout: combined image samplers + UBO
        int totalBindings = (shader.SamplerBindings?.Count ?? 0) + 1;

        // One layout entry per sampler binding plus one for the uniform buffer. For example, two
        // samplers give three entries.
        var layoutBindings = stackalloc DescriptorSetLayoutBinding[totalBindings];
        int bindingIdx = 0;
        int totalSamplerDescriptors = 0;

        if (shader.SamplerBindings != null)
        {
            foreach (var sb in shader.SamplerBindings)
            {
                // A declared count of zero or less is treated as one descriptor. A count above one
                // marks an array, whose elements come from textureBindings keys Binding,
                // Binding+1, and so on.
                int descCount = sb.DescriptorCount > 0 ? sb.DescriptorCount : 1;
                layoutBindings[bindingIdx++] = new DescriptorSetLayoutBinding
                {
                    Binding = (uint)sb.Binding,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = (uint)descCount,
                    StageFlags = ShaderStageFlags.FragmentBit | ShaderStageFlags.VertexBit
                };
                _samplerBindingIndices.Add(sb.Binding);
                _samplerDescriptorCounts.Add(descCount);
                totalSamplerDescriptors += descCount;
            }
        }

        // Keeps the sampler pool size nonzero when the shader has no samplers, since Vulkan
        // requires each pool size to have a descriptor count above zero.
        totalSamplerDescriptors = Math.Max(totalSamplerDescriptors, 1);

        // UBO binding
        layoutBindings[bindingIdx++] = new DescriptorSetLayoutBinding
        {
            Binding = UboBinding,
            DescriptorType = DescriptorType.UniformBuffer,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit | ShaderStageFlags.VertexBit
        };

        // BindingCount comes from bindingIdx, which equals totalBindings once the sampler loop and
        // the uniform buffer entry are done.
        var layoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = (uint)bindingIdx,
            PBindings = layoutBindings
        };

        var result = api.CreateDescriptorSetLayout(_ctx.Device, in layoutInfo, null, out var layout);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create effect descriptor set layout: {result}");

        _descriptorSetLayout = layout;

        // Descriptor pool: 1 set per draw call, sized for this shader's bindings
        _descriptorAllocator = new VkDescriptorAllocator(_ctx, MaxDescriptorSets,
            new[]
            {
                new DescriptorPoolSize
                {
                    // Example: a shader with one single sampler and one 4-element array needs 5
                    // sampler descriptors per set. The pool then holds 64 × 5 = 320 combined image
                    // samplers and 64 uniform buffers.
                    Type = DescriptorType.CombinedImageSampler,
                    DescriptorCount = (uint)(MaxDescriptorSets * totalSamplerDescriptors)
                },
                new DescriptorPoolSize
                {
                    Type = DescriptorType.UniformBuffer,
                    DescriptorCount = MaxDescriptorSets
                }
            });
        // The allocator's pool must exist before the first Allocate in UpdateDescriptorSet.
        // NextUboBuffer resets it whenever a frame or batch scope changes.
        _descriptorAllocator.CreatePrimaryPool();

        // PSetLayouts points at the local layout, which holds the same handle as
        // _descriptorSetLayout.
        var plInfo = new PipelineLayoutCreateInfo
        {
            SType = StructureType.PipelineLayoutCreateInfo,
            SetLayoutCount = 1,
            PSetLayouts = &layout
        };

        result = api.CreatePipelineLayout(_ctx.Device, in plInfo, null, out var pipelineLayout);
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create effect pipeline layout: {result}");

        _pipelineLayout = pipelineLayout;

        // Shader stages
        var entryPoint = Marshal.StringToHGlobalAnsi("main");

        // The try/finally frees the ANSI entry-point string only after CreateGraphicsPipelines has
        // read it through PName, including when creation throws.
        try
        {
            // The modules are fetched again from the shader; Draw has already checked that both
            // handles are nonzero.
            var vertModule = shader.GetModule(ShaderStageType.VertexShader);
            var fragModule = shader.GetModule(ShaderStageType.FragmentShader);

            var shaderStages = stackalloc PipelineShaderStageCreateInfo[2];
            shaderStages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = vertModule,
                PName = (byte*)entryPoint
            };
            shaderStages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = fragModule,
                PName = (byte*)entryPoint
            };

            // Vertex input: quad with position (float3) + UV (float2)
            var bindingDesc = new VertexInputBindingDescription
            {
                Binding = 0,
                Stride = FloatsPerVertex * sizeof(float),
                InputRate = VertexInputRate.Vertex
            };

            // Location 0 reads the three position floats at byte 0, and location 1 reads the two
            // UV floats at byte 12, both from the same 20-byte vertex.
            var attributeDescs = stackalloc VertexInputAttributeDescription[2];
            attributeDescs[0] = new VertexInputAttributeDescription
            {
                Binding = 0, Location = 0, Format = Format.R32G32B32Sfloat, Offset = 0
            };
            attributeDescs[1] = new VertexInputAttributeDescription
            {
                Binding = 0, Location = 1, Format = Format.R32G32Sfloat, Offset = 3 * sizeof(float)
            };

            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo,
                VertexBindingDescriptionCount = 1,
                PVertexBindingDescriptions = &bindingDesc,
                VertexAttributeDescriptionCount = 2,
                PVertexAttributeDescriptions = attributeDescs
            };

            // A triangle list matches the six-index, two-triangle quad drawn in Draw.
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList
            };

            // Placeholder values only. Viewport and scissor are declared dynamic below, so these
            // 1x1 values are replaced by the CmdSetViewport and CmdSetScissor calls in each Draw.
            var defaultViewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
            var defaultScissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &defaultViewport,
                ScissorCount = 1,
                PScissors = &defaultScissor
            };

            // Culling is off, so the quad is drawn whatever the winding of the vertices a caller
            // supplies.
            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise
            };

            var multisampling = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = SampleCountFlags.Count1Bit
            };

            // Premultiplied-alpha blending over the loaded target: result = src + dst × (1 −
            // srcAlpha), for color and alpha alike. For example, src (0.5, 0, 0, 0.5) over dst (0,
            // 0, 1, 1) gives (0.5, 0, 0.5, 1).
            var colorAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = new Silk.NET.Core.Bool32(1),
                SrcColorBlendFactor = BlendFactor.One,
                DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.One,
                DstAlphaBlendFactor = BlendFactor.OneMinusSrcAlpha,
                AlphaBlendOp = BlendOp.Add
            };

            var colorBlending = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &colorAttachment
            };

            var dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates
            };

            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = shaderStages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizer,
                PMultisampleState = &multisampling,
                PColorBlendState = &colorBlending,
                PDynamicState = &dynamicState,
                Layout = pipelineLayout,
                RenderPass = _renderPass,
                Subpass = 0
            };

            // Goes through the context's pipeline cache. Layout and RenderPass tie the pipeline to
            // this descriptor layout and this pass, so Draw binds sets with _pipelineLayout and
            // records inside _renderPass.
            result = api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, in pipelineInfo, null, out var pipeline);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create effect graphics pipeline: {result}");

            _pipeline = pipeline;
        }
        finally
        {
            Marshal.FreeHGlobal(entryPoint);
        }
    }

    // ==============================================================================
    // TEXTURE LAYOUT TRANSITIONS
    // ==============================================================================

    /// <summary>
    /// Transitions all input textures to ShaderReadOnlyOptimal before the render pass.
    /// In-pass layout transitions are not supported — textures must be in correct
    /// layout before the render pass begins.
    /// </summary>
    private void TransitionInputTextures(CommandBuffer cmd, VkShaderProgram shader, IReadOnlyDictionary<int, int> textureBindings)
    {
        // A shader with no sampler bindings has no input textures to transition.
        if (shader.SamplerBindings == null)
            return;

        foreach (var sb in shader.SamplerBindings)
        {
            int descCount = sb.DescriptorCount > 0 ? sb.DescriptorCount : 1;

            // Array bindings are looked up by consecutive binding numbers. A single binding is
            // looked up by the int that the shader's UniformCache holds under the sampler's name.
            // These are the same keys UpdateDescriptorSet uses to bind textures.
            if (descCount > 1)
            {
                // Array descriptor: transition each element
                for (int i = 0; i < descCount; i++)
                {
                    int slotBinding = sb.Binding + i;
                    // A texture id of 0 is treated as unbound and skipped.
                    if (textureBindings.TryGetValue(slotBinding, out int arrId) && arrId != 0)
                    {
                        TransitionSingleTexture(cmd, arrId);
                    }
                }
            }
            else if (shader.UniformCache.TryGetValue(sb.Name, out var val) && val is int intVal)
            {
                int binding = intVal;
                if (textureBindings.TryGetValue(binding, out int texId) && texId != 0)
                {
                    TransitionSingleTexture(cmd, texId);
                }
            }
        }
    }

    /// <summary>
    /// Transitions a single texture to ShaderReadOnlyOptimal if not already in that layout.
    /// </summary>
    private void TransitionSingleTexture(CommandBuffer cmd, int texId)
    {
        // Skips ids that do not resolve and textures already in ShaderReadOnlyOptimal. An input
        // bound at several slots therefore gets at most one barrier per draw.
        var tex = _graphicsDevice.ResolveTexture(texId);
        if (tex == null || tex.CurrentLayout == ImageLayout.ShaderReadOnlyOptimal)
            return;

        // The barrier is only recorded into cmd, but CurrentLayout is updated immediately. The
        // tracked layout therefore runs ahead of the GPU until cmd executes.
        _ctx.TransitionImageLayoutInCmd(cmd, tex.VkImage, tex.CurrentLayout, ImageLayout.ShaderReadOnlyOptimal);
        tex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
    }

    // ==============================================================================
    // DESCRIPTOR SET MANAGEMENT
    // ==============================================================================

    private unsafe DescriptorSet UpdateDescriptorSet(
        VkShaderProgram shader,
        IReadOnlyDictionary<int, int> textureBindings,
        VkUniformBuffer uboBuffer)
    {
        // Allocates a fresh set for this draw and fills every sampler binding recorded in
        // CreatePipeline, plus the uniform buffer. A binding with no usable texture of its own
        // falls back to any bound texture.
        var api = _ctx.Api;

        // The default set, handle 0, tells Draw to skip the draw; it is returned whenever Allocate
        // reports anything other than Success.
        if (_descriptorAllocator.Allocate(_descriptorSetLayout, out var descSet) != Result.Success)
            return default;

        // Count total descriptors needed (sum across all bindings, arrays expand)
        int totalDescriptors = 0;
        // Sums one image info per descriptor, so array elements get contiguous entries. For
        // example, counts 1 and 4 give 5 image infos.
        for (int s = 0; s < _samplerBindingIndices.Count; s++)
        {
            totalDescriptors += _samplerDescriptorCounts[s];
        }
        totalDescriptors = Math.Max(totalDescriptors, 1);

        // For example, two sampler bindings give three writes, the last one for the uniform
        // buffer.
        int writeCount = _samplerBindingIndices.Count + 1; // samplers + UBO
        // Both arrays live on the stack until this method returns. That covers the
        // UpdateDescriptorSets call, which reads the pointers stored in writes.
        var writes = stackalloc WriteDescriptorSet[writeCount];
        var imageInfos = stackalloc DescriptorImageInfo[totalDescriptors];
        int imageInfoIdx = 0;
        int wIdx = 0;

        for (int s = 0; s < _samplerBindingIndices.Count; s++)
        {
            int binding = _samplerBindingIndices[s];
            int descCount = _samplerDescriptorCounts[s];

            if (descCount > 1)
            {
                // Array descriptor: fill per-element image infos
                int baseImageInfoIdx = imageInfoIdx;
                // Set when at least one element found a texture. An array binding where no element
                // did gets no write at all.
                bool anyFilled = false;
                for (int i = 0; i < descCount; i++)
                {
                    int slotBinding = binding + i;
                    // Each element tries its own slot first and then the fallback. For example, a
                    // 4-element array bound only at Binding+1 fills all four entries, three of
                    // them with whatever FindFallbackTexture returns.
                    VkTexture? tex = null;
                    if (textureBindings.TryGetValue(slotBinding, out int arrTexId) && arrTexId != 0)
                    {
                        tex = _graphicsDevice.ResolveTexture(arrTexId);
                    }
                    if (tex == null)
                    {
                        tex = FindFallbackTexture(textureBindings);
                    }

                    if (tex != null)
                    {
                        imageInfos[imageInfoIdx] = new DescriptorImageInfo
                        {
                            Sampler = tex.VkSampler,
                            ImageView = tex.VkImageView,
                            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
                        };
                        anyFilled = true;
                    }
                    // Advances even for an element left unfilled. The array's image infos thus
                    // stay at baseImageInfoIdx through baseImageInfoIdx + descCount − 1, which is
                    // the span DescriptorCount tells Vulkan to read.
                    imageInfoIdx++;
                }

                if (anyFilled)
                {
                    writes[wIdx++] = new WriteDescriptorSet
                    {
                        SType = StructureType.WriteDescriptorSet,
                        DstSet = descSet,
                        DstBinding = (uint)binding,
                        DstArrayElement = 0,
                        DescriptorType = DescriptorType.CombinedImageSampler,
                        DescriptorCount = (uint)descCount,
                        PImageInfo = &imageInfos[baseImageInfoIdx]
                    };
                }
            }
            else
            {
                // Single descriptor: standard path
                VkTexture? tex = null;
                // Uses position s in shader.SamplerBindings; it lines up with the recorded lists
                // because CreatePipeline filled them in SamplerBindings order.
                if (shader.SamplerBindings != null && s < shader.SamplerBindings.Count)
                {
                    var sb = shader.SamplerBindings[s];
                    // The cached value under the sampler's name is a binding slot, not a texture,
                    // and textureBindings maps that slot to a texture id. For example, a cached
                    // value of 2 with textureBindings[2] = 17 binds texture 17.
                    if (shader.UniformCache.TryGetValue(sb.Name, out var sbVal) && sbVal is int intVal)
                    {
                        int texId = intVal;
                        if (textureBindings.TryGetValue(texId, out int resolvedId) && resolvedId != 0)
                        {
                            tex = _graphicsDevice.ResolveTexture(resolvedId);
                        }
                    }
                }

                if (tex == null)
                {
                    tex = FindFallbackTexture(textureBindings);
                }

                if (tex != null)
                {
                    imageInfos[imageInfoIdx] = new DescriptorImageInfo
                    {
                        Sampler = tex.VkSampler,
                        ImageView = tex.VkImageView,
                        ImageLayout = ImageLayout.ShaderReadOnlyOptimal
                    };

                    writes[wIdx++] = new WriteDescriptorSet
                    {
                        SType = StructureType.WriteDescriptorSet,
                        DstSet = descSet,
                        DstBinding = (uint)binding,
                        DescriptorType = DescriptorType.CombinedImageSampler,
                        DescriptorCount = 1,
                        PImageInfo = &imageInfos[imageInfoIdx]
                    };
                }
                // Advances whether or not a texture was found, keeping one image info per single
                // binding, as counted in totalDescriptors.
                imageInfoIdx++;
            }
        }

        // UBO descriptor (last binding)
        var bufInfo = new DescriptorBufferInfo
        {
            Buffer = uboBuffer.VulkanBuffer,
            Offset = 0,
            Range = MaxUboSize
        };

        // The uniform buffer write is always last and always present. It exposes the whole
        // 4096-byte buffer, even when PackUboData filled fewer bytes.
        writes[wIdx++] = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = descSet,
            DstBinding = UboBinding,
            DescriptorType = DescriptorType.UniformBuffer,
            DescriptorCount = 1,
            PBufferInfo = &bufInfo
        };

        if (wIdx > 0)
        {
            // No descriptor copies are made. The writes update descSet at once, before Draw binds
            // it in its command buffer.
            api.UpdateDescriptorSets(_ctx.Device, (uint)wIdx, writes, 0, null);
        }

        return descSet;
    }

    /// <summary>
    /// Finds any valid texture from the texture bindings as a fallback.
    /// Returns null if no valid textures exist.
    /// </summary>
    private VkTexture? FindFallbackTexture(IReadOnlyDictionary<int, int> textureBindings)
    {
        // Returns the first entry, in the dictionary's enumeration order, whose nonzero id
        // resolves. Ids of 0 and ids that do not resolve are passed over.
        foreach (var kvp in textureBindings)
        {
            if (kvp.Value != 0)
            {
                var tex = _graphicsDevice.ResolveTexture(kvp.Value);
                if (tex != null)
                    return tex;
            }
        }
        return null;
    }

    // ==============================================================================
    // UBO PACKING (std140 layout)
    // ==============================================================================

    private int PackUboData(VkShaderProgram shader, out byte[] data)
    {
        // A new zeroed array is made per draw. Any member skipped or only partly written, for
        // example because its value has another type, reads as zero in the shader.
        data = new byte[MaxUboSize];

        // Returns 0 for a shader with no uniform block, and Draw then uploads nothing.
        if (shader.UboMembers == null || shader.UboMembers.Count == 0)
            return 0;

        int offset = 0;
        foreach (var member in shader.UboMembers)
        {
            // A member with ArraySize above zero is packed element by element at 16-byte strides.
            // Any other member goes through WriteStd140 with its own base alignment.
            if (member.ArraySize > 0)
            {
                // An array starts on a 16-byte boundary. For example, after one float at offset 0,
                // an array of three floats starts at 16 and ends at 64.
                Align(ref offset, 16);

                // A container value, such as a float[] stored under the member's plain name,
                // supplies elements by index when present.
                bool usedContainer = shader.UniformCache.TryGetValue(member.Name, out var containerValue) &&
                                      containerValue != null && IsArrayValue(containerValue);

                // Each element comes from the container, then from a cache entry named like
                // name[i], then from the type's default. For example, a float[] of length 2 for an
                // ArraySize of 4 supplies elements 0 and 1, while elements 2 and 3 come from
                // name[2] and name[3] or fall back to 0.
                for (int i = 0; i < member.ArraySize; i++)
                {
                    object? value = null;

                    if (usedContainer)
                    {
                        value = ExtractArrayElement(containerValue!, i);
                    }

                    if (value == null)
                    {
                        string perElementName = $"{member.Name}[{i}]";
                        shader.UniformCache.TryGetValue(perElementName, out value);
                    }

                    if (value == null)
                        value = GetDefaultValue(member.GlslType);

                    WriteStd140ArrayElement(data, ref offset, member.GlslType, value);
                }
            }
            else
            {
                // A missing key leaves value null, which falls through to the default below. mat3
                // and mat4 members default to identity rather than zero.
                shader.UniformCache.TryGetValue(member.Name, out var value);

                if (value == null)
                    value = GetDefaultValue(member.GlslType);

                WriteStd140(data, ref offset, member.GlslType, value);
            }
        }

        // The final offset is the packed size, for example float then vec3 gives 4, padded to 16,
        // plus 12, so 28.
        return offset;
    }

    /// <summary>
    /// Lists the array types that ExtractArrayElement understands. Any other type, such as a List,
    /// is not treated as a container, and its elements are looked up by indexed name instead.
    /// </summary>
    private static bool IsArrayValue(object value)
    {
        return value is float[] or int[] or OpenTK.Mathematics.Vector2[] or OpenTK.Mathematics.Vector3[]
            or OpenTK.Mathematics.Vector4[] or OpenTK.Mathematics.Matrix3[] or OpenTK.Mathematics.Matrix4[]
            or OpenTK.Mathematics.Color4[];
    }

    /// <summary>
    /// Returns the element boxed. It returns null when the index is past the end or the type is not
    /// listed, which sends PackUboData on to its next source.
    /// </summary>
    private static object? ExtractArrayElement(object array, int index)
    {
        return array switch
        {
            float[] arr => index < arr.Length ? arr[index] : null,
            int[] arr => index < arr.Length ? arr[index] : null,
            OpenTK.Mathematics.Vector2[] arr => index < arr.Length ? arr[index] : null,
            OpenTK.Mathematics.Vector3[] arr => index < arr.Length ? arr[index] : null,
            OpenTK.Mathematics.Vector4[] arr => index < arr.Length ? arr[index] : null,
            OpenTK.Mathematics.Matrix3[] arr => index < arr.Length ? arr[index] : null,
            OpenTK.Mathematics.Matrix4[] arr => index < arr.Length ? arr[index] : null,
            OpenTK.Mathematics.Color4[] arr => index < arr.Length ? arr[index] : null,
            _ => null
        };
    }

    /// <summary>
    /// Hands out the next uniform buffer slot, resetting the slot index and the descriptor
    /// allocator together whenever the frame or batch scope changes. For example, three draws in
    /// frame 7 get slots 0, 1 and 2, and the first draw in frame 8 resets and gets slot 0 again.
    /// </summary>
    private VkUniformBuffer NextUboBuffer()
    {
        if (_ctx.IsFrameActive)
        {
            long frameCounter = _ctx.FrameCounter;
            if (frameCounter != _lastFrameCounter)
            {
                _lastFrameCounter = frameCounter;
                _uboIndex = 0;
                // The allocator is reset at the same moment as the slot index, so descriptor sets
                // and uniform buffer slots are reclaimed together.
                _descriptorAllocator?.Reset();
            }
        }
        else if (_ctx.BatchedSingleTimeScopeId != 0L)
        {
            long scopeId = _ctx.BatchedSingleTimeScopeId;
            if (scopeId != _lastBatchScopeId)
            {
                _lastBatchScopeId = scopeId;
                _uboIndex = 0;
                _descriptorAllocator?.Reset();
            }
        }
        else
        {
            // Outside both an active frame and a batch scope, every draw resets to slot 0 and a
            // freshly reset allocator, so only the first pooled buffer is used.
            _uboIndex = 0;
            _descriptorAllocator?.Reset();
        }

        // The pool grows by one 4096-byte buffer when a frame or scope needs more slots than any
        // earlier one, and keeps it for later reuse.
        if (_uboIndex >= _uboPool.Count)
            _uboPool.Add(new VkUniformBuffer(_ctx, MaxUboSize));

        // Returns the slot and then increments, so _uboIndex − 1 is the slot just returned;
        // UploadVertexData relies on this.
        return _uboPool[_uboIndex++];
    }

    /// <summary>
    /// Aligns offset to the std140 base alignment of the GLSL type, writes the value at that
    /// offset, and advances offset by the bytes it takes. A value of another type writes zero, or
    /// for vec4 and the matrices leaves the bytes untouched.
    /// </summary>
    private static void WriteStd140(byte[] data, ref int offset, string glslType, object value)
    {
        switch (glslType)
        {
            case "float":
                Align(ref offset, 4);
                float f = value is float vf ? vf : 0f;
                BitConverter.TryWriteBytes(data.AsSpan(offset), f);
                offset += 4;
                break;

            case "int":
                Align(ref offset, 4);
                // Accepts an int, a bool written as 1 or 0, or a float truncated toward zero. For
                // example, 2.7f is written as 2 and -2.7f as -2.
                int i = value is int vi ? vi : value is bool vb ? (vb ? 1 : 0) : value is float vfl ? (int)vfl : 0;
                BitConverter.TryWriteBytes(data.AsSpan(offset), i);
                offset += 4;
                break;

            case "bool":
                Align(ref offset, 4);
                // Booleans take 32 bits, with true written as 1; an int value is written as given.
                int b = value is bool vb2 ? (vb2 ? 1 : 0) : value is int vi2 ? vi2 : 0;
                BitConverter.TryWriteBytes(data.AsSpan(offset), b);
                offset += 4;
                break;

            case "vec2":
                // vec2 aligns to 8. For example, after a float at offset 0 it starts at 8 and ends
                // at 16.
                Align(ref offset, 8);
                var v2 = value is OpenTK.Mathematics.Vector2 vv2 ? vv2 : OpenTK.Mathematics.Vector2.Zero;
                BitConverter.TryWriteBytes(data.AsSpan(offset), v2.X);
                BitConverter.TryWriteBytes(data.AsSpan(offset + 4), v2.Y);
                offset += 8;
                break;

            case "vec3":
                // A vec3 starts on a 16-byte boundary and advances 12 bytes, so a scalar after it
                // sits in its last 4 bytes, as std140 places it.
                Align(ref offset, 16);
                var v3 = value is OpenTK.Mathematics.Vector3 vv3 ? vv3 : OpenTK.Mathematics.Vector3.Zero;
                BitConverter.TryWriteBytes(data.AsSpan(offset), v3.X);
                BitConverter.TryWriteBytes(data.AsSpan(offset + 4), v3.Y);
                BitConverter.TryWriteBytes(data.AsSpan(offset + 8), v3.Z);
                offset += 12;
                break;

            // Accepts either a Vector4 or a Color4 written as R, G, B, A. The 16-byte advance
            // below happens either way.
            case "vec4":
                Align(ref offset, 16);
                if (value is OpenTK.Mathematics.Vector4 v4)
                {
                    BitConverter.TryWriteBytes(data.AsSpan(offset), v4.X);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 4), v4.Y);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 8), v4.Z);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 12), v4.W);
                }
                else if (value is OpenTK.Mathematics.Color4 c)
                {
                    BitConverter.TryWriteBytes(data.AsSpan(offset), c.R);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 4), c.G);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 8), c.B);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 12), c.A);
                }
                offset += 16;
                break;

            case "mat3":
                Align(ref offset, 16);
                // Each matrix row goes into its own 16-byte slot with the last 4 bytes left zero,
                // 48 bytes in all. m3[row, col] is indexed row first.
                if (value is OpenTK.Mathematics.Matrix3 m3)
                {
                    for (int row = 0; row < 3; row++)
                    {
                        BitConverter.TryWriteBytes(data.AsSpan(offset), m3[row, 0]);
                        BitConverter.TryWriteBytes(data.AsSpan(offset + 4), m3[row, 1]);
                        BitConverter.TryWriteBytes(data.AsSpan(offset + 8), m3[row, 2]);
                        offset += 16; // Each column/row padded to 16 bytes
                    }
                }
                else
                {
                    // A value that is not a Matrix3 still advances the full 48 bytes, so later
                    // members keep their offsets.
                    offset += 3 * 16;
                }
                break;

            case "mat4":
                Align(ref offset, 16);
                // Written as 16 consecutive floats in row order, m4[0,0] through m4[3,3], for 64
                // bytes.
                if (value is OpenTK.Mathematics.Matrix4 m4)
                {
                    for (int row = 0; row < 4; row++)
                    {
                        for (int col = 0; col < 4; col++)
                        {
                            BitConverter.TryWriteBytes(data.AsSpan(offset), m4[row, col]);
                            offset += 4;
                        }
                    }
                }
                else
                {
                    // A value that is not a Matrix4 still advances 64 bytes, so later members keep
                    // their offsets.
                    offset += 4 * 16;
                }
                break;

            // A type name not listed above is packed as one 4-byte float.
            default:
                Align(ref offset, 4);
                float fb = value is float fvb ? fvb : 0f;
                BitConverter.TryWriteBytes(data.AsSpan(offset), fb);
                offset += 4;
                break;
        }
    }

    /// <summary>
    /// Rounds offset up to the next multiple of alignment. For example, offset 20 with alignment 16
    /// has remainder 4 and becomes 32, while offset 32 stays 32.
    /// </summary>
    private static void Align(ref int offset, int alignment)
    {
        int remainder = offset % alignment;
        if (remainder != 0)
            offset += alignment - remainder;
    }

    /// <summary>
    /// Writes a UBO array element with std140 16-byte alignment.
    /// Each array element is aligned to 16 bytes (matrices occupy 2-4 vec4 slots).
    /// </summary>
    private static void WriteStd140ArrayElement(byte[] data, ref int offset, string glslType, object value)
    {
        Align(ref offset, 16);  // Each array element must be 16-byte aligned

        // Every case advances exactly 16 bytes, except mat3 at 48 and mat4 at 64. For example,
        // three vec3 elements span 48 bytes, each writing 12 bytes and then skipping 4.
        switch (glslType)
        {
            case "mat4":
            case "mat3":
                // offset is already 16-aligned here, so the Align inside WriteStd140 changes
                // nothing.
                WriteStd140(data, ref offset, glslType, value);
                break;

            case "vec4":
                WriteStd140(data, ref offset, glslType, value);
                break;

            case "vec3":
                // vec3 in array is padded to vec4
                WriteStd140(data, ref offset, glslType, value);
                offset += 4;
                break;

            // Only the first 8 bytes are written; the rest of the 16-byte slot keeps the array's
            // zeros.
            case "vec2":
                var v2 = value is OpenTK.Mathematics.Vector2 vv2 ? vv2 : OpenTK.Mathematics.Vector2.Zero;
                BitConverter.TryWriteBytes(data.AsSpan(offset), v2.X);
                BitConverter.TryWriteBytes(data.AsSpan(offset + 4), v2.Y);
                offset += 16;  // padded to 16 in array
                break;

            case "int":
                // Uses the same conversion as the scalar int case: bools become 1 or 0, and floats
                // are truncated.
                int i = value is int vi ? vi : value is bool vb ? (vb ? 1 : 0) : value is float vfl ? (int)vfl : 0;
                BitConverter.TryWriteBytes(data.AsSpan(offset), i);
                offset += 16;  // padded to 16 in array
                break;

            case "float":
                float f = value is float vff ? vff : 0f;
                BitConverter.TryWriteBytes(data.AsSpan(offset), f);
                offset += 16;  // padded to 16 in array
                break;

            case "bool":
                int b = value is bool vb2 ? (vb2 ? 1 : 0) : value is int vi2 ? vi2 : 0;
                BitConverter.TryWriteBytes(data.AsSpan(offset), b);
                offset += 16;  // padded to 16 in array
                break;

            default:
                float fd = value is float fvd ? fvd : 0f;
                BitConverter.TryWriteBytes(data.AsSpan(offset), fd);
                offset += 16;
                break;
        }
    }

    /// <summary>
    /// Supplies the value used when nothing is cached. Matrices default to identity, so an unset
    /// transform leaves coordinates unchanged. Unknown types default to 0f, matching WriteStd140's
    /// fallback case.
    /// </summary>
    private static object GetDefaultValue(string glslType)
    {
        return glslType switch
        {
            "float" => 0f,
            "int" => 0,
            "bool" => false,
            "vec2" => OpenTK.Mathematics.Vector2.Zero,
            "vec3" => OpenTK.Mathematics.Vector3.Zero,
            "vec4" => OpenTK.Mathematics.Vector4.Zero,
            "mat4" => OpenTK.Mathematics.Matrix4.Identity,
            "mat3" => OpenTK.Mathematics.Matrix3.Identity,
            _ => 0f
        };
    }

    // ==============================================================================
    // EVICTION CALLBACK
    // ============================================================================== 

    /// <summary>
    /// When a texture with a cached framebuffer is evicted, destroy the framebuffer
    /// and remove the cache entry so a new one is created on next access.
    /// </summary>
    private void OnTextureEvicted(int textureId)
    {
        // Matching keys are collected in a first pass and removed in a second, so the cache is not
        // changed while its Keys are being enumerated. The list is only allocated when a match
        // exists.
        List<(int, int, int)>? keysToRemove = null;
        foreach (var key in _framebufferCache.Keys)
        {
            // One texture can have several entries, one per size it was drawn at, and all of them
            // are dropped.
            if (key.texId == textureId)
            {
                keysToRemove ??= new List<(int, int, int)>();
                keysToRemove.Add(key);
            }
        }
        if (keysToRemove != null)
        {
            foreach (var key in keysToRemove)
            {
                if (_framebufferCache.Remove(key, out var fb) && fb.Handle != 0)
                {
                    // The framebuffer goes to the context's deferred destruction rather than being
                    // destroyed here. The next Draw into that texture creates a new one.
                    _ctx.DeferDestroyFramebuffer(fb);
                }
            }
        }
    }

    // ==============================================================================
    // DISPOSE
    // ==============================================================================

    public unsafe void Dispose()
    {
        // A second call returns at once, so each handle is released only once.
        if (_disposed)
            return;
        _disposed = true;

        // Unregister eviction callback
        _ctx.UnregisterTextureEviction(_evictionCallback);

        // Destroy cached framebuffers
        foreach (var fb in _framebufferCache.Values)
        {
            if (fb.Handle != 0)
            {
                _ctx.DeferDestroyFramebuffer(fb);
            }
        }
        _framebufferCache.Clear();

        // Each pooled uniform buffer is released through its own Dispose.
        foreach (var buf in _uboPool)
            buf.Dispose();
        _uboPool.Clear();

        // Descriptor sets come from the allocator, so they are released with it rather than one by
        // one.
        _descriptorAllocator?.DestroyAll();

        // The layout, pipeline and pipeline layout are destroyed directly, while buffers and
        // framebuffers go through deferred destruction.
        if (_descriptorSetLayout.Handle != 0)
        {
            _ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _descriptorSetLayout, null);
            _descriptorSetLayout = default;
        }

        if (_pipeline.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipeline, null);
            _pipeline = default;
        }

        if (_pipelineLayout.Handle != 0)
        {
            _ctx.Api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null);
            _pipelineLayout = default;
        }

        // The buffer and its memory are checked as a pair, and either handle being nonzero hands
        // both to DeferDestroyBuffer.
        if (_vertexBuffer.Handle != 0 || _vertexMemory.Handle != 0)
        {
            _ctx.DeferDestroyBuffer(_vertexBuffer, _vertexMemory);
            _vertexBuffer = default;
            _vertexMemory = default;
        }
        // Each per-slot quad buffer was created together with its memory in UploadVertexData, so
        // every pair is handed over without a handle check.
        foreach (var (buffer, memory) in _quadVertexPool)
            _ctx.DeferDestroyBuffer(buffer, memory);
        _quadVertexPool.Clear();
        if (_indexBuffer.Handle != 0 || _indexMemory.Handle != 0)
        {
            _ctx.DeferDestroyBuffer(_indexBuffer, _indexMemory);
            _indexBuffer = default;
            _indexMemory = default;
        }

        // The render pass goes last, after the pipeline that was created against it.
        if (_renderPass.Handle != 0)
        {
            _ctx.Api.DestroyRenderPass(_ctx.Device, _renderPass, null);
            _renderPass = default;
        }
    }
}
