using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan ISF rendering pipeline: manages graphics pipelines per shader/render-target
/// combination, uniform buffer packing (std140), descriptor set management, and
/// command buffer drawing for ISF effects.
/// 
/// Thread safety: designed to be called only from the dedicated Vulkan render thread.
/// No internal locking on command buffers (matching VkComputeDispatcher pattern).
/// Pipeline cache is protected by ConcurrentDictionary.
/// </summary>
internal sealed class VkIsfPipeline : IDisposable
{
    /// <summary>
    /// Warnings are logged and the draw is skipped rather than thrown for per-draw failures, so one
    /// bad effect does not stop the frame.
    /// </summary>
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>Uniform buffer binding index — must match shader layout.</summary>
    private const int UboBinding = 15;

    /// <summary>Maximum number of sampler bindings supported by the pipeline layout.</summary>
    private const int MaxSamplerBindings = 15;

    /// <summary>Maximum number of descriptor sets in the pool.</summary>
    private const int MaxDescriptorSets = 64;

    /// <summary>
    /// Maximum uniform buffer size per ISF draw. The std140 layout of a shader's
    /// UBO members must fit in this many bytes.
    /// </summary>
    private const int MaxUboSize = 16384;

    private readonly VkContext _ctx;
    private readonly VkGraphicsDevice _graphicsDevice;

    /// <summary>Pipeline cache keyed by shader name, dual-color flag and shader instance id.</summary>
    private readonly ConcurrentDictionary<string, CachedPipeline> _pipelineCache = new();

    /// <summary>
    /// Pool of 64-byte position+UV vertex buffers used by <see cref="Draw"/>.
    /// The pool grows on demand and is reset at the start of each frame or
    /// batch, following the same rule as the per-pipeline UBO pool, so draws
    /// within a frame don't overwrite a buffer whose vertex fetch is still
    /// in flight.
    /// </summary>
    private readonly List<QuadBuf> _quadVertexPool = new();
    /// <summary>
    /// Snapshot of <see cref="VkContext.FrameCounter"/> at the first allocation
    /// of the current outer frame. -1 means "pool reset hasn't happened yet for
    /// any frame" (forces a reset on the very first allocation).
    /// </summary>
    private long _quadVertexPoolLastFrame = -1;
    /// <summary>
    /// Snapshot of <see cref="VkContext.BatchedSingleTimeScopeId"/> at the first
    /// allocation of the current active batch.  Used in the non-outer-frame path
    /// as the boundary signal — each new batch scope resets the pool once.
    /// </summary>
    private long _quadVertexPoolLastBatch;
    private int _quadVertexPoolIndex;
    /// <summary>
    /// One pooled vertex buffer and its host-visible memory.
    /// </summary>
    private readonly struct QuadBuf
    {
        public readonly Buffer Buffer;
        public readonly DeviceMemory Memory;

        public QuadBuf(Buffer b, DeviceMemory m)
        {
            Buffer = b;
            Memory = m;
        }
    }
    private Buffer _quadVertexBufferNdc;
    private DeviceMemory _quadVertexMemoryNdc;
    private bool _ndcQuadInitialized;

    /// <summary>ISF render pass (single color attachment, color-only, no depth).</summary>
    private RenderPass _isfRenderPass;
    private bool _isfRenderPassCreated;

    /// <summary>ISF dual-color render pass (two color attachments).</summary>
    private RenderPass _isfRenderPassDual;
    private bool _isfRenderPassDualCreated;

    private bool _disposed;

    /// <summary>
    /// Placeholder 1×1 texture used when a sampler slot has no resolved
    /// texture, so every descriptor points at a valid image. Created lazily
    /// on first use.
    /// </summary>
    private VkTexture _placeholderTexture;

    // ------------------------------------------------------------------
    // Constructor
    // ------------------------------------------------------------------

    // Pipelines unused for this many frames become candidates for the periodic sweep.
    private const long UnusedPipelineFrames = 600; // ~10s @ 60fps

    private long _lastSweepFrame;
    private readonly System.Action<int> _evictionCallback;

    /// <summary>
    /// Instances are meant to be used from a single render thread. Apart from the pipeline
    /// dictionary, the pools, framebuffer cache and render-pass flags are unsynchronised.
    /// </summary>
    internal VkIsfPipeline(VkContext ctx, VkGraphicsDevice graphicsDevice)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _graphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
        // Register for texture-eviction notifications (per-pipeline).
        // Cached framebuffers reference image views, so they are dropped
        // when one of their textures is evicted.
        _evictionCallback = OnTextureEvicted;
        // The same delegate instance is kept in a field so Dispose can unregister exactly what was
        // registered here.
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    // ------------------------------------------------------------------
    // Main Draw method
    // ------------------------------------------------------------------

    /// <summary>
    /// Draws a fullscreen quad using the ISF shader, writing to the specified render target.
    /// </summary>
    internal unsafe void Draw(
        VkShaderProgram shader,
        VkRenderTarget renderTarget,
        IReadOnlyDictionary<string, object> uniforms,
        IReadOnlyDictionary<int, int> textureBindings)
    {
        // A null shader or target, an uncompiled shader, or missing stages are logged and skipped
        // without touching the GPU or the caches.
        if (shader == null || renderTarget == null)
        {
            Logger.Warn("VkIsfPipeline.Draw: shader={Shader} renderTarget={RT} — skipping (null)",
                shader != null, renderTarget != null);
            return;
        }

        if (!shader.IsCompiled)
        {
            Logger.Warn("VkIsfPipeline.Draw: shader '{Name}' is not compiled — skipping", shader.Name);
            return;
        }

        // Get shader modules
        var vertModule = shader.GetModule(ShaderStageType.VertexShader);
        var fragModule = shader.GetModule(ShaderStageType.FragmentShader);
        if (vertModule.Handle == 0 || fragModule.Handle == 0)
        {
            Logger.Warn("VkIsfPipeline.Draw: shader '{Name}' missing stages vert={V} frag={F}",
                shader.Name,
                vertModule.Handle != 0,
                fragModule.Handle != 0);
            return;
        }

        // Get or create cached pipeline
        var cached = GetOrCreatePipeline(shader, renderTarget);
        if (cached == null || cached.Pipeline.Handle == 0)
        {
            Logger.Warn("VkIsfPipeline.Draw: pipeline creation failed for '{Name}'", shader.Name);
            return;
        }

        try
        {
            // Get a UBO buffer from the pool for this draw (avoids overwriting in-flight data)
            var uboBuffer = cached.NextUboBuffer(_ctx, MaxUboSize);

            // Pack UBO data before allocating the descriptor set.
            int dataSize = PackUboData(shader, uniforms, out byte[] uboData);
            if (dataSize > 0)
            {
                fixed (byte* ptr = uboData)
                {
                    uboBuffer.Upload((IntPtr)ptr, dataSize);
                }
            }

            // Update descriptor set with texture bindings + UBO buffer.
            var descriptorSet = UpdateDescriptorSet(cached, shader, textureBindings, uboBuffer);
            if (descriptorSet.Handle == 0)
            {
                Logger.Warn("VkIsfPipeline.Draw: descriptor set allocation failed for '{Name}'", shader.Name);
                return;
            }

            // Acquire vertex buffer (one pool slot per ISF draw).
            var quadVertexBuf = NextQuadVertexBuffer(renderTarget.Width, renderTarget.Height);

            // Create framebuffer for this render target.
            // If the render target has a second color texture, attach BOTH color textures
            // so the second fragment output can be written.
            bool hasDualColor = renderTarget.SecondColorTexture != null;
            VkTexture colorTex = renderTarget.GetColorTexture(0);
            // A missing color texture returns silently. Note that the UBO and descriptor set for
            // this draw are already consumed.
            if (colorTex == null) return;
            VkTexture colorTex2 = hasDualColor ? renderTarget.GetColorTexture(1) : null;
            if (hasDualColor && colorTex2 == null) return;

            // Record draw commands (use BeginSingleTimeCommands which registers with Device lifetime tracking)
            var cmd = _ctx.BeginSingleTimeCommands("Draw");

            // If BeginSingleTimeCommands returned null (batched scope), the draw is deferred.
            // Cannot record draw commands without a valid command buffer — skip.
            if (cmd.Handle == 0)
            {
                return;
            }

            // Transition input textures (sampler inputs) to shader-read-only layout
            // IN THE COMMAND BUFFER. Must happen before BeginRenderPass.
            TransitionInputTexturesInCmd(cmd, shader, textureBindings);

            // Transition render targets to ColorAttachmentOptimal
            if (colorTex.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
            {
                _ctx.TransitionImageLayoutInCmd(cmd, colorTex.VkImage,
                    colorTex.CurrentLayout, ImageLayout.ColorAttachmentOptimal);
                colorTex.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
            }
            if (hasDualColor && colorTex2.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
            {
                _ctx.TransitionImageLayoutInCmd(cmd, colorTex2.VkImage,
                    colorTex2.CurrentLayout, ImageLayout.ColorAttachmentOptimal);
                colorTex2.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
            }

            var colorView = colorTex.VkImageView;
            var colorView2 = hasDualColor ? colorTex2.VkImageView : default;

            // Pick render pass based on attachment count.
            // Dimensions are included in the key so a framebuffer is rebuilt
            // when the render target changes size.
            var ispfRenderPass = hasDualColor ? _isfRenderPassDual : _isfRenderPass;
            // DebugId and size pin the framebuffer to the exact views and extent it was built
            // with. An evicted texture's entries are dropped by OnTextureEvicted.
            var fbKey = (colorTex.DebugId, hasDualColor ? colorTex2.DebugId : 0, renderTarget.Width, renderTarget.Height);
            if (!_framebufferCache.TryGetValue(fbKey, out Framebuffer framebuffer))
            {
                // The attachment array is stack memory that CreateFramebuffer reads immediately.
                // Only the first AttachmentCount entries are used.
                ImageView* attachmentsPtr = stackalloc ImageView[2];
                attachmentsPtr[0] = colorView;
                if (hasDualColor) attachmentsPtr[1] = colorView2;

                FramebufferCreateInfo fbInfo = new()
                {
                    SType = StructureType.FramebufferCreateInfo,
                    RenderPass = ispfRenderPass,
                    AttachmentCount = (uint)(hasDualColor ? 2 : 1),
                    PAttachments = attachmentsPtr,
                    Width = (uint)renderTarget.Width,
                    Height = (uint)renderTarget.Height,
                    Layers = 1
                };

                var framebufferResult = _ctx.Api.CreateFramebuffer(_ctx.Device, &fbInfo, null, &framebuffer);
                if (framebufferResult != Result.Success)
                {
                    Logger.Warn("VkIsfPipeline.Draw: failed to create framebuffer: {Result}", framebufferResult);
                    // On framebuffer failure the command buffer is ended and submitted as recorded
                    // (with the frame or batch when it belongs to one): the layout transitions above
                    // run, so CurrentLayout holds, and nothing is drawn.
                    _ctx.EndSingleTimeCommands(cmd, "Draw", hasSelfBarrier: false);
                    return;
                }
                _framebufferCache[fbKey] = framebuffer;
            }

            // Begin render pass
            // Must have one ClearValue entry per attachment in the render pass (even
            // for attachments not explicitly cleared) — otherwise reading
            // pClearValues[1] is out-of-bounds and corrupts the command buffer.
            ClearValue* clearValues = stackalloc ClearValue[2];
            clearValues[0].Color = new ClearColorValue(0, 0, 0, 0);
            clearValues[1].Color = new ClearColorValue(0, 0, 0, 0);

            RenderPassBeginInfo renderPassInfo = new()
            {
                SType = StructureType.RenderPassBeginInfo,
                RenderPass = ispfRenderPass,
                Framebuffer = framebuffer,
                RenderArea = new Rect2D
                {
                    Offset = new Silk.NET.Vulkan.Offset2D(0, 0),
                    Extent = new Extent2D((uint)renderTarget.Width, (uint)renderTarget.Height)
                },
                ClearValueCount = (uint)(hasDualColor ? 2 : 1),
                PClearValues = clearValues
            };

            // Bind checkpoint info so any GPU fault during this draw is attributable
            // to this specific ISF shader + render target in the crash dump.
            _ctx.SetCheckpoint(cmd, $"ISF Draw BEGIN '{shader.Name}' rt={renderTarget.Width}x{renderTarget.Height}{(hasDualColor ? " dual" : "")}");
            // Refresh cmd-pool label so the maintenance1 heartbeat/fault-teardown
            // paths can attribute this buffer to its ISF draw site.
            _ctx.NotifyRenderPassBegin(cmd);
            _ctx.Api.CmdBeginRenderPass(cmd, &renderPassInfo, SubpassContents.Inline);

            // Set viewport and scissor
            var viewport = new Viewport
            {
                X = 0, Y = 0,
                Width = renderTarget.Width,
                Height = renderTarget.Height,
                MinDepth = 0, MaxDepth = 1
            };
            _ctx.Api.CmdSetViewport(cmd, 0, 1, &viewport);

            var scissor = new Rect2D
            {
                Offset = new Silk.NET.Vulkan.Offset2D(0, 0),
                Extent = new Extent2D((uint)renderTarget.Width, (uint)renderTarget.Height)
            };
            _ctx.Api.CmdSetScissor(cmd, 0, 1, &scissor);

            // Bind pipeline
            _ctx.Api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, cached.Pipeline);

            // Bind descriptor set
            _ctx.Api.CmdBindDescriptorSets(
                cmd,
                PipelineBindPoint.Graphics,
                cached.PipelineLayout,
                0, 1, &descriptorSet,
                0, null);

            // Bind vertex buffer.
            //
            // Shaders whose names start with "Shader" use a static NDC quad;
            // everything else uses the pooled pixel-space quad.
            bool useNdc = shader.Name != null &&
                          shader.Name.StartsWith("Shader", StringComparison.Ordinal);
            if (useNdc)
            {
                EnsureNdcQuadVertexBuffer();
            }
            var vbToUse = useNdc ? _quadVertexBufferNdc : quadVertexBuf;
            ulong offset = 0;
            _ctx.Api.CmdBindVertexBuffers(cmd, 0, 1, &vbToUse, &offset);

            // Draw the quad (4 vertices = 2 triangles)
            _ctx.Api.CmdDraw(cmd, 4, 1, 0, 0);
            // Track draw call statistics
            _ctx.TrackDrawCall(4, 1);

            // Insert checkpoint before ending render pass
            _ctx.SetCheckpoint(cmd, $"ISF Draw END '{shader.Name}'");

            // End render pass - this automatically transitions color attachments
            _ctx.Api.CmdEndRenderPass(cmd);
            _ctx.NotifyRenderPassEnd(cmd);

            // Per-pass barrier inside cmd -- debug-tier only. Light tier defers to
            // boundary flush to amortize the cost across thousands of ISF passes.
            _ctx.InsertDiagRenderPassBarrier(cmd, $"IsfPipeline '{shader.Name}'");

            // After the render pass ends, the images are in ShaderReadOnlyOptimal layout
            // Update CurrentLayout to reflect this
            colorTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            if (hasDualColor)
                colorTex2.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;

            // Submit the command buffer — BeginSingleTimeCommands registered it with Device
            // so the DeviceLifetimeScope can track and dispose it
            _ctx.EndSingleTimeCommands(cmd, "Draw", hasSelfBarrier: true);

            // Mark render target as having content
            renderTarget.HasContent = true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkIsfPipeline.Draw failed for shader '{Name}'", shader.Name);
        }
    }

    // ------------------------------------------------------------------
    // Layout transition helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Transitions sampler input textures referenced by <paramref name="shader"/>
    /// to ShaderReadOnlyOptimal. Emitted inside the ambient command buffer —
    /// the image barriers are recorded in-order with later work on the same
    /// queue, so the layout change is visible to the queue-consume stage that
    /// samples these textures. No submit, no wait.
    /// </summary>
    private void TransitionInputTexturesInCmd(
        CommandBuffer cmd,
        VkShaderProgram shader,
        IReadOnlyDictionary<int, int> textureBindings)
    {
        if (shader.SamplerBindings == null) return;

        foreach (SamplerBindingInfo sb in shader.SamplerBindings)
        {
            string name = sb.Name;
            // Only samplers whose uniform location maps to a nonzero texture id are transitioned.
            // Unbound samplers rely on the fallback path in UpdateDescriptorSet.
            if (!shader.UniformCache.TryGetValue(name, out object uniformInfoObj)) continue;
            if (uniformInfoObj is not int texLocation) continue;
            if (!textureBindings.TryGetValue(texLocation, out int texId)) continue;
            if (texId == 0) continue;

            VkTexture texture = _graphicsDevice.ResolveTexture(texId);
            if (texture == null)
            {
                Logger.Warn("TransitionInputTexturesInCmd: sampler '{Sampler}' texId={TexId} — ResolveTexture returned null", name, texId);
                continue;
            }
            // The check against the tracked layout avoids issuing a redundant barrier for textures
            // already sampled this frame.
            if (texture.CurrentLayout == ImageLayout.ShaderReadOnlyOptimal) continue;

            _ctx.TransitionImageLayoutInCmd(cmd, texture.VkImage,
                texture.CurrentLayout, ImageLayout.ShaderReadOnlyOptimal);
            texture.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        }
    }

    // ------------------------------------------------------------------
    // Pipeline management
    // ------------------------------------------------------------------

    private CachedPipeline GetOrCreatePipeline(VkShaderProgram shader, VkRenderTarget renderTarget)
    {
        bool useDualColor = renderTarget.SecondColorTexture != null;
        if (useDualColor)
            EnsureIsfRenderPassDual();
        else
            EnsureIsfRenderPass();

        // Cache key: shader name + dual-color flag + shader instance id.
        string baseKey = useDualColor ? shader.Name + "@dual" : shader.Name;
        // InstanceId is part of the key, so a recompiled program gets its own entry. Older entries
        // are cleaned up by ReleasePipelinesOfDisposedPrograms or the sweep, not by overwriting.
        string cacheKey = baseKey + "#" + shader.InstanceId;
        if (_pipelineCache.TryGetValue(cacheKey, out var cached) && cached.Pipeline.Handle != 0)
        {
            // Safety: verify cached pipeline corresponds to the SAME compiled shader modules.
            // The shader instance may have been recompiled (e.g. after a shader edit) and
            // got a fresh InstanceId... but if a caller ever recompiles IN PLACE, modules
            // would diverge. Detect that and rebuild.
            var currentVert = shader.GetModule(ShaderStageType.VertexShader);
            var currentFrag = shader.GetModule(ShaderStageType.FragmentShader);
            // The cached entry is reused only when the same program object still reports the same
            // module handles. Any difference causes a rebuild, even under an unchanged key.
            if (ReferenceEquals(cached.SourceShader, shader)
                && cached.VertModuleHandle == currentVert.Handle
                && cached.FragModuleHandle == currentFrag.Handle)
            {
                cached.LastUsedFrame = _ctx.FrameCounter;
                // The sweep runs only on cache hits. A frame made up entirely of new pipelines
                // never triggers it.
                SweepUnusedPipelines();
                return cached;
            }
            Logger.Info("GetOrCreatePipeline: shader '{Name}' was recompiled — invalidating stale pipeline", cacheKey);
            // Deferred dispose — pipeline may still be bound in an in-flight
            // command buffer.
            if (_pipelineCache.TryRemove(cacheKey, out var oldCached))
                DisposeDeferred(oldCached);
        }

        // Drop stale pipelines that reference a disposed VkShaderProgram under
        // this shader name. The cache key composes <name>#{InstanceId}, so a
        // recompile produces a new key and the old pipeline would otherwise linger.
        ReleasePipelinesOfDisposedPrograms(baseKey);

        Logger.Info("GetOrCreatePipeline: creating new pipeline for shader '{Name}' rt={W}x{H} dual={Dual}",
            cacheKey, renderTarget.Width, renderTarget.Height, useDualColor);
        try
        {
            var pipeline = CreatePipeline(shader, renderTarget, useDualColor);
            pipeline.LastUsedFrame = _ctx.FrameCounter;
            _pipelineCache[cacheKey] = pipeline;
            Logger.Info("GetOrCreatePipeline: pipeline created successfully for '{Name}' handle={Handle}", cacheKey, pipeline.Pipeline.Handle);
            return pipeline;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkIsfPipeline: failed to create pipeline for shader '{Name}'", shader.Name);
            return null;
        }
    }

    /// <summary>
    /// Schedules pipeline destruction through the context's deferred actions.
    /// Pipelines may still be bound in an in-flight command buffer when we
    /// replace them.
    /// </summary>
    private void DisposeDeferred(CachedPipeline cached)
    {
        if (cached == null) return;
        VkContext ctxLocal = _ctx;
        // ctxLocal captures the context so the deferred action does not depend on this instance
        // still being alive when it runs. Exceptions are logged rather than propagated into the
        // context's deferred-action loop.
        _ctx.DeferAction(() =>
        {
            try { cached.Dispose(ctxLocal); }
            catch (Exception ex) { Logger.Warn(ex, "VkIsfPipeline: deferred pipeline dispose failed"); }
        });
    }

    /// <summary>
    /// Periodically releases pipelines that haven't been used within
    /// <see cref="UnusedPipelineFrames"/> frames and have been superseded by
    /// a fresher pipeline with the same base key. Throttled to run at most
    /// once per <see cref="UnusedPipelineFrames"/> frames.
    /// </summary>
    private void SweepUnusedPipelines()
    {
        long now = _ctx.FrameCounter;
        // The sweep is throttled. With UnusedPipelineFrames = 600 and the last sweep at frame 600,
        // nothing runs until frame 1200.
        if (now - _lastSweepFrame < UnusedPipelineFrames) return;
        _lastSweepFrame = now;

        // Find the most recent use per base key, then release only stale
        // entries for which a fresher entry with the same base key exists,
        // so the newest pipeline of each shader stays cached.
        var freshestByBase = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var kv in _pipelineCache)
        {
            string bk = BaseKeyOf(kv.Key);
            if (!freshestByBase.TryGetValue(bk, out long f) || kv.Value.LastUsedFrame > f)
                freshestByBase[bk] = kv.Value.LastUsedFrame;
        }
        foreach (var kv in _pipelineCache)
        {
            long used = kv.Value.LastUsedFrame;
            if (now - used < UnusedPipelineFrames) continue;
            string bk = BaseKeyOf(kv.Key);
            // Equal timestamps count as not superseded. An entry is released only when some
            // sibling under the same base key was used strictly later.
            if (!freshestByBase.TryGetValue(bk, out long freshest) || freshest <= used)
                continue;
            // TryRemove tolerates another path having already removed the key while the dictionary
            // is being enumerated. ConcurrentDictionary enumeration allows removal during
            // iteration.
            if (_pipelineCache.TryRemove(kv.Key, out var old))
                DisposeDeferred(old);
        }
    }

    /// <summary>Strips the per-instance suffix ("{Name}#NNN") so all
    /// pipelines built for the same shader program can be grouped.</summary>
    private static string BaseKeyOf(string key)
    {
        // LastIndexOf is used because the base may itself contain '@'. Example: "Blur@dual#12"
        // gives "Blur@dual", and "Blur#12" gives "Blur". A key without '#' is returned unchanged.
        int hashIdx = key.LastIndexOf('#');
        return hashIdx < 0 ? key : key.Substring(0, hashIdx);
    }

    /// <summary>
    /// Removes every cached pipeline under <paramref name="baseKey"/> whose
    /// source shader program is missing or has been disposed.
    /// </summary>
    private void ReleasePipelinesOfDisposedPrograms(string baseKey)
    {
        // The '#' in the prefix keeps "Blur" from matching "BlurFast#…". "Blur@dual" entries are
        // not matched either, since the dual base key is passed separately.
        string prefix = baseKey + "#";
        foreach (var kv in _pipelineCache)
        {
            if (!kv.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var prog = kv.Value.SourceShader;
            // A pipeline whose source program was disposed can never be hit again, because its
            // InstanceId key is gone. Without this cleanup it would stay until the sweep or
            // Dispose.
            if (prog == null || prog.IsDisposed)
            {
                if (_pipelineCache.TryRemove(kv.Key, out var removed))
                    DisposeDeferred(removed);
            }
        }
    }

    private unsafe void EnsureIsfRenderPass()
    {
        // The flag is set before creation. If CreateRenderPass throws, later calls will not retry
        // and the handle stays default.
        if (_isfRenderPassCreated) return;
        _isfRenderPassCreated = true;

        // Create render pass for ISF rendering: single COLOR attachment, no depth
        AttachmentDescription colorAttachment = new()
        {
            Format = Format.R8G8B8A8Unorm,
            Samples = SampleCountFlags.Count1Bit,
            LoadOp = AttachmentLoadOp.Clear,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = ImageLayout.ColorAttachmentOptimal,
            FinalLayout = ImageLayout.ShaderReadOnlyOptimal
        };

        AttachmentReference colorRef = new()
        {
            Attachment = 0,
            Layout = ImageLayout.ColorAttachmentOptimal
        };

        SubpassDescription subpass = new()
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 1,
            PColorAttachments = &colorRef
        };

        // The first dependency orders earlier transfer writes and color output before this pass
        // writes the attachment. The second makes the pass's color writes visible to later
        // fragment-shader sampling, matching the ShaderReadOnlyOptimal final layout.
        SubpassDependency* readWriteDependencies = stackalloc SubpassDependency[2];
        readWriteDependencies[0] = new SubpassDependency
        {
            SrcSubpass = ~0U,
            DstSubpass = 0,
            SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.TransferBit,
            DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
            SrcAccessMask = AccessFlags.TransferWriteBit,
            DstAccessMask = AccessFlags.ColorAttachmentWriteBit
        };
        readWriteDependencies[1] = new SubpassDependency
        {
            SrcSubpass = 0,
            DstSubpass = ~0U,
            SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
            DstStageMask = PipelineStageFlags.FragmentShaderBit,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit
        };

        RenderPassCreateInfo info = new()
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 1,
            PAttachments = &colorAttachment,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 2,
            PDependencies = readWriteDependencies
        };

        var result = _ctx.Api.CreateRenderPass(_ctx.Device, &info, null, out _isfRenderPass);
        if (result != Result.Success)
        {
            throw new InvalidOperationException($"Failed to create ISF render pass: {result}");
        }
    }

    /// <summary>
    /// This is identical to the single pass except that there are two attachments and two
    /// references. The pipelines built for it must declare two blend states.
    /// </summary>
    private unsafe void EnsureIsfRenderPassDual()
    {
        if (_isfRenderPassDualCreated) return;
        _isfRenderPassDualCreated = true;

        AttachmentDescription* colorAttachments = stackalloc AttachmentDescription[2];
        for (int i = 0; i < 2; i++)
        {
            colorAttachments[i] = new AttachmentDescription
            {
                Format = Format.R8G8B8A8Unorm,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Clear,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.ColorAttachmentOptimal,
                FinalLayout = ImageLayout.ShaderReadOnlyOptimal
            };
        }

        // Two color attachment refs: attachment 0 (gl_FragData[0]) and attachment 1 (gl_FragData[1]).
        // Layout into the stack-allocated block so `colorRef` below points to a valid array.
        AttachmentReference* colorRefs = stackalloc AttachmentReference[2];
        colorRefs[0] = new AttachmentReference { Attachment = 0, Layout = ImageLayout.ColorAttachmentOptimal };
        colorRefs[1] = new AttachmentReference { Attachment = 1, Layout = ImageLayout.ColorAttachmentOptimal };

        SubpassDescription subpass = new()
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 2,
            PColorAttachments = colorRefs
        };

        SubpassDependency* dualWriteDependencies = stackalloc SubpassDependency[2];
        dualWriteDependencies[0] = new SubpassDependency
        {
            SrcSubpass = ~0U,
            DstSubpass = 0,
            SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.TransferBit,
            DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
            SrcAccessMask = AccessFlags.TransferWriteBit,
            DstAccessMask = AccessFlags.ColorAttachmentWriteBit
        };
        dualWriteDependencies[1] = new SubpassDependency
        {
            SrcSubpass = 0,
            DstSubpass = ~0U,
            SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
            DstStageMask = PipelineStageFlags.FragmentShaderBit,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit
        };

        RenderPassCreateInfo info = new()
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 2,
            PAttachments = colorAttachments,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 2,
            PDependencies = dualWriteDependencies
        };

        var result = _ctx.Api.CreateRenderPass(_ctx.Device, &info, null, out _isfRenderPassDual);
        if (result != Result.Success)
        {
            throw new InvalidOperationException($"Failed to create ISF dual-color render pass: {result}");
        }
    }

    private unsafe CachedPipeline CreatePipeline(VkShaderProgram shader, VkRenderTarget renderTarget, bool dualColor)
    {
        var api = _ctx.Api;
        var cached = new CachedPipeline();

        // --- Descriptor Set Layout ---
        int samplerCount = shader.SamplerBindings?.Count ?? 0;
        // The one extra binding is the UBO at UboBinding. A shader with no samplers still gets a
        // one-binding layout.
        int totalBindings = samplerCount + 1; // samplers + UBO

        DescriptorSetLayoutBinding* bindings = stackalloc DescriptorSetLayoutBinding[totalBindings];
        int bindingIdx = 0;

        // Sampler bindings — honor DescriptorCount for texture arrays.
        if (shader.SamplerBindings != null)
        {
            foreach (var sb in shader.SamplerBindings)
            {
                // A DescriptorCount of 0 or less is treated as a single descriptor. The same rule
                // is used when sizing the pool below, so both counts agree.
                int descCount = sb.DescriptorCount > 0 ? sb.DescriptorCount : 1;
                bindings[bindingIdx++] = new DescriptorSetLayoutBinding
                {
                    Binding = (uint)sb.Binding,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = (uint)descCount,
                    StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit
                };
                // SamplerBindingIndices keeps SamplerBindings order. UpdateDescriptorSet relies on
                // index i here matching SamplerBindings[i].
                cached.SamplerBindingIndices.Add(sb.Binding);
                cached.SamplerDescriptorCounts.Add(descCount);
            }
        }

        // UBO binding
        bindings[bindingIdx++] = new DescriptorSetLayoutBinding
        {
            Binding = UboBinding,
            DescriptorType = DescriptorType.UniformBuffer,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit
        };

        DescriptorSetLayoutCreateInfo dslInfo = new()
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = (uint)bindingIdx,
            PBindings = bindings
        };

        var result = api.CreateDescriptorSetLayout(_ctx.Device, &dslInfo, null, out cached.DescriptorSetLayout);
        if (result != Result.Success)
        {
            cached.Dispose(_ctx);
            throw new InvalidOperationException($"Failed to create ISF descriptor set layout: {result}");
        }

        // --- Descriptor Pool Allocator ---
        // Account for the full DescriptorCount of every sampler binding (not just
        // the binding count) so texture arrays don't exhaust the pool.
        int maxSamplerArraySize = 0;
        if (shader.SamplerBindings != null)
        {
            foreach (var sb in shader.SamplerBindings)
                maxSamplerArraySize += sb.DescriptorCount > 0 ? sb.DescriptorCount : 1;
        }
        // The minimum of 1 keeps the CombinedImageSampler pool size above zero when the shader has
        // no samplers.
        maxSamplerArraySize = Math.Max(maxSamplerArraySize, 1);

        cached.DescriptorAllocator = new VkDescriptorAllocator(_ctx, maxSetsPerPool: MaxDescriptorSets, new[]
        {
            new DescriptorPoolSize
            {
                Type = DescriptorType.CombinedImageSampler,
                DescriptorCount = (uint)(MaxDescriptorSets * maxSamplerArraySize)
            },
            new DescriptorPoolSize
            {
                Type = DescriptorType.UniformBuffer,
                DescriptorCount = MaxDescriptorSets
            }
        });
        cached.DescriptorAllocator.CreatePrimaryPool();

        // --- Pipeline Layout ---
        var dslLocal = cached.DescriptorSetLayout;
        PipelineLayoutCreateInfo plInfo = new()
        {
            SType = StructureType.PipelineLayoutCreateInfo,
            SetLayoutCount = 1,
            PSetLayouts = &dslLocal
        };

        result = api.CreatePipelineLayout(_ctx.Device, &plInfo, null, out cached.PipelineLayout);
        if (result != Result.Success)
        {
            cached.Dispose(_ctx);
            throw new InvalidOperationException($"Failed to create ISF pipeline layout: {result}");
        }

        // --- Graphics Pipeline ---
        IntPtr entryName = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var vertModule = shader.GetModule(ShaderStageType.VertexShader);
            var fragModule = shader.GetModule(ShaderStageType.FragmentShader);

            // Remember which shader build this pipeline was made for, so the
            // lookup path can detect recompiles under a stable InstanceId.
            cached.SourceShader = shader;
            cached.VertModuleHandle = vertModule.Handle;
            cached.FragModuleHandle = fragModule.Handle;

            PipelineShaderStageCreateInfo* shaderStages = stackalloc PipelineShaderStageCreateInfo[2];
            shaderStages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = vertModule,
                PName = (byte*)entryName
            };
            shaderStages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = fragModule,
                PName = (byte*)entryName
            };

            // Vertex input: position (vec2) at offset 0, UV (vec2) at offset 8
            var vertexBindingDesc = new VertexInputBindingDescription
            {
                Binding = 0,
                Stride = 16, // 2 floats pos + 2 floats UV = 16 bytes
                InputRate = VertexInputRate.Vertex
            };

            VertexInputAttributeDescription* vertexAttributes = stackalloc VertexInputAttributeDescription[2];
            vertexAttributes[0] = new VertexInputAttributeDescription
            {
                Binding = 0,
                Location = 0,
                Format = Format.R32G32Sfloat,
                Offset = 0
            };
            vertexAttributes[1] = new VertexInputAttributeDescription
            {
                Binding = 0,
                Location = 1,
                Format = Format.R32G32Sfloat,
                Offset = 8
            };

            PipelineVertexInputStateCreateInfo vertexInput = new()
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo,
                VertexBindingDescriptionCount = 1,
                PVertexBindingDescriptions = &vertexBindingDesc,
                VertexAttributeDescriptionCount = 2,
                PVertexAttributeDescriptions = vertexAttributes
            };

            PipelineInputAssemblyStateCreateInfo inputAssembly = new()
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleStrip,
                PrimitiveRestartEnable = false
            };

            // Viewport and scissor are dynamic states, set at runtime via CmdSetViewport/CmdSetScissor
            Viewport viewport = new() { Width = 1f, Height = 1f, MaxDepth = 1f };
            Rect2D scissor = new() { Extent = new Extent2D(1, 1) };

            PipelineViewportStateCreateInfo viewportState = new()
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };

            // No culling: the NDC quad and the pixel-space quad are drawn with
            // different windings, so both must pass the rasterizer.
            PipelineRasterizationStateCreateInfo rasterizer = new()
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise
            };

            PipelineMultisampleStateCreateInfo multisampling = new()
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = SampleCountFlags.Count1Bit
            };

            // Blending per attachment (required when the render pass has multiple color
            // attachments — every attachment needs a matching blend state entry).
            // No blending (replace)
            var blendAttachments = stackalloc PipelineColorBlendAttachmentState[2];
            for (int i = 0; i < 2; i++)
            {
                blendAttachments[i] = new PipelineColorBlendAttachmentState
                {
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                     ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                    BlendEnable = false
                };
            }

            PipelineColorBlendStateCreateInfo colorBlending = new()
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = (uint)(dualColor ? 2 : 1),
                PAttachments = blendAttachments
            };

            // Dynamic states — viewport and scissor set via CmdSetViewport/CmdSetScissor at draw time
            var dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
            PipelineDynamicStateCreateInfo dynamicState = new()
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates
            };

            var gpInfo = new GraphicsPipelineCreateInfo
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
                Layout = cached.PipelineLayout,
                // dualColor is pre-determined by caller (renderTarget.SecondColorTexture != null)
                // so the same value is used for both render-pass selection and cache key.
                RenderPass = dualColor ? _isfRenderPassDual : _isfRenderPass,
                Subpass = 0
            };

            result = api.CreateGraphicsPipelines(
                _ctx.Device, _ctx.PipelineCache, 1, &gpInfo, null, out cached.Pipeline);

            if (result != Result.Success)
            {
                cached.Dispose(_ctx);
                throw new InvalidOperationException($"Failed to create ISF graphics pipeline: {result}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(entryName);
        }

        return cached;
    }

    // ------------------------------------------------------------------
    // UBO data packing (std140 layout)
    // ------------------------------------------------------------------

    private int PackUboData(VkShaderProgram shader, IReadOnlyDictionary<string, object> uniforms, out byte[] data)
    {
        // Allocate a large buffer — caller only uploads [0..dataSize).
        // Reused pooled VkUniformBuffer may be larger than the packed content.
        data = new byte[MaxUboSize];

        if (shader.UboMembers == null || shader.UboMembers.Count == 0)
        {
            // With no UBO members, 0 is returned and Draw skips the upload. The pooled UBO keeps
            // whatever an earlier draw wrote.
            return 0;
        }

        int offset = 0;
        foreach (var member in shader.UboMembers)
        {
            // Look for value in the passed uniform map (per-item override).
            bool hasUniformOverride = uniforms.TryGetValue(member.Name, out object value);

            if (member.ArraySize > 0)
            {
                // Pack array
                // std140 array alignment: each element occupies 16-byte stride
                Align(ref offset, 16);
                int elemStride = 16; // std140 rule for scalars and vectors in arrays
                int totalNeeded = member.ArraySize * elemStride;
                // On overflow, packing stops and the offset reached so far is returned. Only the
                // members packed before the overflow are uploaded, and the rest read as zero.
                if (offset + totalNeeded > data.Length)
                {
                    Logger.Error(
                        "VkIsfPipeline.PackUboData: shader '{Name}' UBO overflow at member '{Member}' ({Type}[{Size}]). " +
                        "offset={Offset} need={Need} max={Max}. Increase MaxUboSize or reduce array.",
                        shader.Name, member.Name, member.GlslType, member.ArraySize,
                        offset, totalNeeded, data.Length);
                    return offset;
                }
                // When no value is supplied the reserved slots stay zero. The offset still
                // advances, so later members keep their std140 positions.
                if (hasUniformOverride)
                    WriteArrayStd140(data, offset, member.GlslType, member.ArraySize, value);
                // If the array wasn't supplied, leave it zero-filled (reserved space).
                offset += totalNeeded;
                continue;
            }

            // When the caller didn't supply a value, write the zero value
            // of the member's GLSL type.
            if (!hasUniformOverride)
                value = GetDefaultValue(member.GlslType);

            // std140 alignment for scalar/vector/matrix members.
            WriteStd140(data, ref offset, member.GlslType, value);
        }

        return offset;
    }

    /// <summary>
    /// Writes an array of values into the UBO at the given offset (std140 array packing).
    /// Each element occupies a 16-byte stride slot regardless of its actual size.
    /// </summary>
    private static void WriteArrayStd140(byte[] data, int offsetStart, string glslType, int count, object value)
    {
        // An unrecognised element type, or a value that is not an array of the expected type,
        // writes nothing. The reserved zeroed stride slots stay as they are.
        switch (glslType)
        {
            case "float":
                if (value is float[] floatArr)
                {
                    // Supplying fewer elements than ArraySize fills only the leading slots. Extra
                    // elements beyond ArraySize are ignored, so the write never leaves the
                    // reserved range.
                    int n = Math.Min(count, floatArr.Length);
                    for (int i = 0; i < n; i++)
                        BitConverter.TryWriteBytes(data.AsSpan(offsetStart + i * 16), floatArr[i]);
                }
                break;
            case "int":
                if (value is int[] intArr)
                {
                    int n = Math.Min(count, intArr.Length);
                    for (int i = 0; i < n; i++)
                        BitConverter.TryWriteBytes(data.AsSpan(offsetStart + i * 16), intArr[i]);
                }
                break;
            case "vec2":
                if (value is Vector2[] v2Arr)
                {
                    int n = Math.Min(count, v2Arr.Length);
                    for (int i = 0; i < n; i++)
                    {
                        int o = offsetStart + i * 16;
                        BitConverter.TryWriteBytes(data.AsSpan(o), v2Arr[i].X);
                        BitConverter.TryWriteBytes(data.AsSpan(o + 4), v2Arr[i].Y);
                        // Elements 8-15 already zero from array reservation
                    }
                }
                break;
            case "vec3":
                if (value is Vector3[] v3Arr)
                {
                    int n = Math.Min(count, v3Arr.Length);
                    for (int i = 0; i < n; i++)
                    {
                        int o = offsetStart + i * 16;
                        BitConverter.TryWriteBytes(data.AsSpan(o), v3Arr[i].X);
                        BitConverter.TryWriteBytes(data.AsSpan(o + 4), v3Arr[i].Y);
                        BitConverter.TryWriteBytes(data.AsSpan(o + 8), v3Arr[i].Z);
                        // Element slot 12-15 zero
                    }
                }
                break;
            case "vec4":
                if (value is Vector4[] v4Arr)
                {
                    int n = Math.Min(count, v4Arr.Length);
                    for (int i = 0; i < n; i++)
                    {
                        int o = offsetStart + i * 16;
                        BitConverter.TryWriteBytes(data.AsSpan(o), v4Arr[i].X);
                        BitConverter.TryWriteBytes(data.AsSpan(o + 4), v4Arr[i].Y);
                        BitConverter.TryWriteBytes(data.AsSpan(o + 8), v4Arr[i].Z);
                        BitConverter.TryWriteBytes(data.AsSpan(o + 12), v4Arr[i].W);
                    }
                }
                else if (value is Color4[] c4Arr)
                {
                    int n = Math.Min(count, c4Arr.Length);
                    for (int i = 0; i < n; i++)
                    {
                        int o = offsetStart + i * 16;
                        BitConverter.TryWriteBytes(data.AsSpan(o), c4Arr[i].R);
                        BitConverter.TryWriteBytes(data.AsSpan(o + 4), c4Arr[i].G);
                        BitConverter.TryWriteBytes(data.AsSpan(o + 8), c4Arr[i].B);
                        BitConverter.TryWriteBytes(data.AsSpan(o + 12), c4Arr[i].A);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Allocates a set and writes every combined image sampler of each recorded binding, plus the UBO.
    /// Every slot is guaranteed a valid image through the fallback chain.
    /// </summary>
    private unsafe DescriptorSet UpdateDescriptorSet(
        CachedPipeline cached,
        VkShaderProgram shader,
        IReadOnlyDictionary<int, int> textureBindings,
        VkUniformBuffer uboBuffer)
    {
        var api = _ctx.Api;

        // Allocate a new descriptor set from the pool
        var result = cached.DescriptorAllocator.Allocate(
            cached.DescriptorSetLayout, out var descriptorSet);
        if (result != Result.Success)
        {
            Logger.Warn("VkIsfPipeline: failed to allocate descriptor set: {Result}", result);
            return default;
        }

        int writeCount = 0;
        int nActualBindings = cached.SamplerBindingIndices.Count;
        int totalWrites = nActualBindings + 1; // samplers + UBO
        // Stack-allocated scratch for the descriptor writes.
        WriteDescriptorSet* writes = stackalloc WriteDescriptorSet[totalWrites];
        // imageInfos is sized to at least 1 so a zero-sampler shader does not stackalloc a
        // zero-length block. Entries must outlive UpdateDescriptorSets because the writes point
        // into it.
        int totalImageInfos = 0;
        foreach (int c in cached.SamplerDescriptorCounts) totalImageInfos += c;
        DescriptorImageInfo* imageInfos = stackalloc DescriptorImageInfo[Math.Max(totalImageInfos, 1)];
        int imageInfoIdx = 0;

        for (int i = 0; i < nActualBindings; i++)
        {
            int bindingSlot = cached.SamplerBindingIndices[i];

            // Resolve texture handle from this slot's sampler binding.
            VkTexture vkTex = null;
            // Binding i is resolved through SamplerBindings[i]. This assumes the program's sampler
            // list has the same order it had when the pipeline was built.
            if (shader.SamplerBindings != null && i < shader.SamplerBindings.Count)
            {
                var sbInfo = shader.SamplerBindings[i];
                string uniformName = sbInfo.Name;
                if (shader.UniformCache.TryGetValue(uniformName, out object uniformInfoObj)
                    && uniformInfoObj is int texLocation
                    && textureBindings.TryGetValue(texLocation, out int texId)
                    && texId != 0)
                {
                    vkTex = _graphicsDevice.ResolveTexture(texId);
                }
            }

            // Fallback for slots without a resolved texture: use any bound
            // texture, then a 1x1 placeholder so every descriptor points at
            // a valid image.
            if (vkTex == null)
            {
                // The first texture in textureBindings that resolves stands in for any unresolved
                // slot. Which one that is depends on the dictionary's enumeration order.
                foreach (var kv in textureBindings)
                {
                    if (kv.Value == 0) continue;
                    vkTex = _graphicsDevice.ResolveTexture(kv.Value);
                    if (vkTex != null) break;
                }
            }
            if (vkTex == null)
            {
                // The placeholder is created on first need and reused for every later unresolved
                // slot. It is disposed in Dispose.
                if (_placeholderTexture == null)
                {
                    var phDesc = new TextureDesc(1, 1, TextureFormat.R8, TextureFilter.Linear,
                        TextureFilter.Linear, TextureWrap.ClampToEdge, TextureWrap.ClampToEdge, 1);
                    _placeholderTexture = new VkTexture(_ctx, phDesc,
                        "VkIsfPipeline._placeholderTexture");
                }
                Logger.Warn("UpdateDescriptorSet: binding {Binding} — no texture resolved, using placeholder",
                    bindingSlot);
                vkTex = _placeholderTexture;
            }

            int descCount = cached.SamplerDescriptorCounts[i];
            for (int e = 0; e < descCount; e++)
            {
                imageInfos[imageInfoIdx + e] = new DescriptorImageInfo
                {
                    Sampler = vkTex.VkSampler,
                    ImageView = vkTex.VkImageView,
                    ImageLayout = ImageLayout.ShaderReadOnlyOptimal
                };
            }

            writes[writeCount] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = descriptorSet,
                DstBinding = (uint)bindingSlot,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = (uint)descCount,
                PImageInfo = &imageInfos[imageInfoIdx]
            };
            imageInfoIdx += descCount;
            writeCount++;
        }

        // UBO descriptor — reused stack location for `bufInfo`.
        DescriptorBufferInfo bufInfo = new()
        {
            Buffer = uboBuffer.VulkanBuffer,
            Offset = 0,
            Range = MaxUboSize
        };

        writes[writeCount] = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = descriptorSet,
            DstBinding = UboBinding,
            DescriptorType = DescriptorType.UniformBuffer,
            DescriptorCount = 1,
            PBufferInfo = &bufInfo
        };
        writeCount++;

        if (writeCount > 0)
        {
            api.UpdateDescriptorSets(_ctx.Device, (uint)writeCount, writes, 0, null);
        }

        return descriptorSet;
    }

    // ------------------------------------------------------------------
    // std140 packing helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Writes a single value into the UBO buffer at the current offset, advancing offset.
    /// Handles float, int, bool, vec2, vec3, vec4, mat3, mat4.
    /// </summary>
    private static void WriteStd140(byte[] data, ref int offset, string glslType, object value)
    {
        switch (glslType)
        {
            case "float":
            {
                Align(ref offset, 4);
                float fv = value is float f ? f : 0f;
                BitConverter.TryWriteBytes(data.AsSpan(offset), fv);
                offset += 4;
                break;
            }
            case "int":
            {
                Align(ref offset, 4);
                // int members accept bool as 1/0 and truncate float toward zero. Example: 2.9f
                // becomes 2, and any other type becomes 0.
                int iv = value switch { int i => i, bool b => b ? 1 : 0, float f => (int)f, _ => 0 };
                BitConverter.TryWriteBytes(data.AsSpan(offset), iv);
                offset += 4;
                break;
            }
            case "bool":
            {
                Align(ref offset, 4);
                // bool members are stored as 4-byte ints, as std140 requires. An int value is
                // passed through unchanged rather than clamped to 0/1.
                int bv = value is bool b ? (b ? 1 : 0) : (value is int i ? i : 0);
                BitConverter.TryWriteBytes(data.AsSpan(offset), bv);
                offset += 4;
                break;
            }
            case "vec2":
            {
                Align(ref offset, 8);
                if (value is Vector2 v2)
                {
                    BitConverter.TryWriteBytes(data.AsSpan(offset), v2.X);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 4), v2.Y);
                }
                else
                {
                    var v2z = value is Vector2 ? (Vector2)value : Vector2.Zero;
                    BitConverter.TryWriteBytes(data.AsSpan(offset), v2z.X);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 4), v2z.Y);
                }
                offset += 8;
                break;
            }
            case "vec3":
            {
                Align(ref offset, 16);
                if (value is Vector3 v3)
                {
                    BitConverter.TryWriteBytes(data.AsSpan(offset), v3.X);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 4), v3.Y);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 8), v3.Z);
                    // padding 4 bytes already zero
                }
                else
                {
                    var v3z = value is Vector3 ? (Vector3)value : Vector3.Zero;
                    BitConverter.TryWriteBytes(data.AsSpan(offset), v3z.X);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 4), v3z.Y);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 8), v3z.Z);
                }
                // vec3 advances 12 bytes, not 16, so a following scalar may sit in its last 4
                // bytes. Example: a vec3 at 0 then a float places the float at 12.
                offset += 12;
                break;
            }
            case "vec4":
            {
                Align(ref offset, 16);
                if (value is Vector4 v4)
                {
                    BitConverter.TryWriteBytes(data.AsSpan(offset), v4.X);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 4), v4.Y);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 8), v4.Z);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 12), v4.W);
                }
                else if (value is Color4 c4)
                {
                    BitConverter.TryWriteBytes(data.AsSpan(offset), c4.R);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 4), c4.G);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 8), c4.B);
                    BitConverter.TryWriteBytes(data.AsSpan(offset + 12), c4.A);
                }
                offset += 16;
                break;
            }
            case "mat3":
            {
                Align(ref offset, 16);
                if (value is Matrix3 m3)
                {
                    // Each mat3 column is padded to 16 bytes, for 48 bytes in total. The element
                    // at [row, col] goes to offset col × 16 + row × 4.
                    for (int col = 0; col < 3; col++)
                    {
                        BitConverter.TryWriteBytes(data.AsSpan(offset), m3[0, col]);
                        BitConverter.TryWriteBytes(data.AsSpan(offset + 4), m3[1, col]);
                        BitConverter.TryWriteBytes(data.AsSpan(offset + 8), m3[2, col]);
                        offset += 16; // padding
                    }
                }
                else
                {
                    // mat3 = 48 bytes total in std140 (3 columns × 16)
                    offset += 48;
                }
                break;
            }
            case "mat4":
            {
                Align(ref offset, 16);
                if (value is Matrix4 m4)
                {
                    // Columns are written in order, each taking 16 bytes. Element [row, col] lands
                    // at col × 16 + row × 4, which is the column-major order GLSL reads.
                    for (int col = 0; col < 4; col++)
                    {
                        BitConverter.TryWriteBytes(data.AsSpan(offset), m4[0, col]);
                        BitConverter.TryWriteBytes(data.AsSpan(offset + 4), m4[1, col]);
                        BitConverter.TryWriteBytes(data.AsSpan(offset + 8), m4[2, col]);
                        BitConverter.TryWriteBytes(data.AsSpan(offset + 12), m4[3, col]);
                        offset += 16;
                    }
                }
                else
                {
                    offset += 64;
                }
                break;
            }
            default:
            {
                // Unknown type — write as float (4 bytes)
                Align(ref offset, 4);
                float fv = value is float f ? f : 0f;
                BitConverter.TryWriteBytes(data.AsSpan(offset), fv);
                offset += 4;
                break;
            }
        }
    }

    /// <summary>
    /// Aligns an offset up to the given alignment boundary.
    /// </summary>
    private static void Align(ref int offset, int alignment)
    {
        // Example: offset 20 aligned to 16 gives a remainder of 4, so it becomes 32. Offset 32
        // stays 32. The alignment must be positive.
        int misalign = offset % alignment;
        if (misalign != 0)
        {
            offset += alignment - misalign;
        }
    }

    /// <summary>
    /// Returns a default zero value for the given GLSL type.
    /// </summary>
    private static object GetDefaultValue(string glslType) => glslType switch
    {
        "float" => 0f,
        "int" => 0,
        "bool" => false,
        "vec2" => Vector2.Zero,
        "vec3" => Vector3.Zero,
        "vec4" => Vector4.Zero,
        _ => 0f
    };

    // ------------------------------------------------------------------
    // Vertex buffer creation
    // ------------------------------------------------------------------

    private unsafe Buffer NextQuadVertexBuffer(int width, int height)
    {
        // Vertex buffers are pooled: multiple ISF draws within a frame would
        // otherwise write the same buffer before the GPU had consumed the
        // previous draw. The pool resets on a new outer frame or a new
        // active batch scope.
        if (_ctx.IsFrameActive)
        {
            // While an outer frame is active, the pool rewinds only when the frame counter
            // changes. Every draw in the same frame gets a fresh slot, so a buffer the GPU may
            // still be reading is never rewritten.
            long curFrame = _ctx.FrameCounter;
            if (curFrame != _quadVertexPoolLastFrame)
            {
                _quadVertexPoolLastFrame = curFrame;
                _quadVertexPoolIndex = 0;
            }
        }
        else if (_ctx.BatchedSingleTimeScopeId != 0)
        {
            // Outside a frame, the batch scope id is the boundary instead. Each new nonzero scope
            // id rewinds the pool once, and draws within one batch keep advancing through slots.
            long curScope = _ctx.BatchedSingleTimeScopeId;
            if (curScope != _quadVertexPoolLastBatch)
            {
                _quadVertexPoolLastBatch = curScope;
                _quadVertexPoolIndex = 0;
            }
        }
        else
        {
            // With neither a frame nor a batch active, slot 0 is reused on every call. Each such
            // draw is expected to be submitted on its own before the next one writes.
            _quadVertexPoolIndex = 0;
        }

        // Grow the pool on demand.
        if (_quadVertexPoolIndex >= _quadVertexPool.Count)
        {
            // Host-visible so the quad content can be written via map/copy.
            var (b, m) = _ctx.CreateBuffer(
                64,
                BufferUsageFlags.VertexBufferBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            // The pool only grows and is never shrunk here. Its size settles at the largest number
            // of ISF draws seen in one frame or batch, and the buffers are released in Dispose.
            _quadVertexPool.Add(new QuadBuf(b, m));
        }
        var used = _quadVertexPool[_quadVertexPoolIndex++];
        var vb = used.Buffer;

        // Vertex data (16 floats): pos=(x,y) in pixels, uv=(u,v).
        float* src = stackalloc float[16] {
            0f,     0f,     0f, 0f,
            width,  0f,     1f, 0f,
            0f,     height, 0f, 1f,
            width,  height, 1f, 1f
        };
        // For a 1920x1080 target the four corners are (0,0), (1920,0), (0,1080) and (1920,1080),
        // with UVs 0..1. In TriangleStrip topology, vertices 0,1,2 and 1,2,3 form the two
        // triangles covering the target.
        void* mapped;
        // The buffer is host-coherent, so no flush is needed after the copy. If mapping fails, the
        // buffer keeps whatever it held from its previous use.
        if (_ctx.Api.MapMemory(_ctx.Device, used.Memory, 0, 64, 0, &mapped) == Result.Success)
        {
            System.Buffer.MemoryCopy(src, mapped, 64, 64);
            _ctx.Api.UnmapMemory(_ctx.Device, used.Memory);
        }

        return vb;
    }

    private unsafe void EnsureNdcQuadVertexBuffer()
    {
        if (_ndcQuadInitialized) return;

        // Unlike the pixel quad, this buffer is filled once and never rewritten. That makes
        // sharing it across all in-flight draws valid.
        var (b, m) = _ctx.CreateBuffer(
            64,
            BufferUsageFlags.VertexBufferBit,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        _quadVertexBufferNdc = b;
        _quadVertexMemoryNdc = m;

        // pos (NDC -1..1)   uv (0..1)   — same corner ordering as the
        // pixel-space quad, just at NDC instead of pixel coords.
        float* src = stackalloc float[16] {
            -1f, -1f,   0f, 0f,
             1f, -1f,   1f, 0f,
            -1f,  1f,   0f, 1f,
             1f,  1f,   1f, 1f
        };
        void* mapped;
        if (_ctx.Api.MapMemory(_ctx.Device, _quadVertexMemoryNdc, 0, 64, 0, &mapped) == Result.Success)
        {
            System.Buffer.MemoryCopy(src, mapped, 64, 64);
            _ctx.Api.UnmapMemory(_ctx.Device, _quadVertexMemoryNdc);
        }

        _ndcQuadInitialized = true;
    }

    // ------------------------------------------------------------------
    // Texture eviction handling
    // ------------------------------------------------------------------

    /// <summary>
    /// Framebuffer cache: key is (colorTex.DebugId, colorTex2.DebugId, RT.Width, RT.Height).
    /// DebugId identifies the texture instance, so each framebuffer is pinned
    /// to the exact textures it was built for.
    /// </summary>
    private readonly Dictionary<(int, int, int, int), Framebuffer> _framebufferCache = new();

    /// <summary>
    /// Called by VkContext when a texture is being destroyed by eviction. Drops cached
    /// framebuffers whose color attachments include the evicted texture; the FB handle is
    /// destroyed after the GPU queue drains.
    /// </summary>
    private void OnTextureEvicted(int textureId)
    {
        // Snapshot keys to remove (avoid mutating while enumerating).
        List<(int, int, int, int)> toRemove = null;
        foreach (var kv in _framebufferCache)
        {
            // Item2 is 0 for single-attachment keys. An eviction id of 0 would also match every
            // such key.
            if (kv.Key.Item1 == textureId || kv.Key.Item2 == textureId)
            {
                (toRemove ??= new List<(int, int, int, int)>()).Add(kv.Key);
            }
        }
        if (toRemove == null) return;

        foreach (var key in toRemove)
        {
            // Framebuffers are destroyed through the context's deferral, not immediately, because
            // a pending command buffer may still reference them.
            if (_framebufferCache.Remove(key, out var fb) && fb.Handle != 0)
                _ctx.DeferDestroyFramebuffer(fb);
        }
    }

    /// <summary>
    /// Drops all cached pipelines for a shader name (called when shader source changes).
    /// </summary>
    internal void InvalidatePipeline(string shaderName)
    {
        if (string.IsNullOrEmpty(shaderName)) return;
        // Cache keys are "{name}#{instanceId}" and "{name}@dual#{instanceId}".
        // Compare the base key exactly so "{name}Filter#…" is not evicted.
        string dualKey = shaderName + "@dual";
        foreach (var kv in _pipelineCache)
        {
            string k = kv.Key;
            string bk = BaseKeyOf(k);
            // Exact base-key comparison matches both "{name}" and "{name}@dual" entries for every
            // instance id, without catching names that merely share a prefix.
            if (bk != shaderName && bk != dualKey)
                continue;
            if (_pipelineCache.TryRemove(k, out var cached))
                DisposeDeferred(cached);
        }
    }

    // ------------------------------------------------------------------
    // Disposal
    // ------------------------------------------------------------------

    public unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Every destroy call is guarded by a Handle != 0 check so that a late
        // Dispose doesn't touch handles that were never created.

        _ctx.UnregisterTextureEviction(_evictionCallback);

        foreach (var fb in _framebufferCache.Values)
        {
            if (fb.Handle != 0)
                _ctx.DeferDestroyFramebuffer(fb);
        }
        _framebufferCache.Clear();

        foreach (var kv in _pipelineCache)
        {
            // Pipelines are disposed immediately here rather than deferred, unlike replacement
            // during rendering. Dispose is expected once no recorded work still uses them.
            kv.Value.Dispose(_ctx);
        }
        _pipelineCache.Clear();

        // Release the pooled quad vertex buffers.
        foreach (var b in _quadVertexPool)
        {
            if (b.Buffer.Handle != 0 || b.Memory.Handle != 0)
                _ctx.DeferDestroyBuffer(b.Buffer, b.Memory);
        }
        _quadVertexPool.Clear();
        _quadVertexPoolIndex = 0;
        _quadVertexPoolLastFrame = -1;
        _quadVertexPoolLastBatch = 0;

        if (_ndcQuadInitialized && (_quadVertexBufferNdc.Handle != 0 || _quadVertexMemoryNdc.Handle != 0))
        {
            _ctx.DeferDestroyBuffer(_quadVertexBufferNdc, _quadVertexMemoryNdc);
            _quadVertexBufferNdc = default;
            _quadVertexMemoryNdc = default;
            _ndcQuadInitialized = false;
        }

        _placeholderTexture?.Dispose();
        _placeholderTexture = null;

        // _isfRenderPass / _isfRenderPassDual are singletons we own — guard against
        // double-destroy (uninitialised handle) and explicitly null-out.
        if (_isfRenderPass.Handle != 0)
        {
            // The render passes are destroyed last, after the pipelines and framebuffers created
            // against them have been released or queued for release.
            _ctx.Api.DestroyRenderPass(_ctx.Device, _isfRenderPass, null);
            _isfRenderPass = default;
        }
        if (_isfRenderPassDual.Handle != 0)
        {
            _ctx.Api.DestroyRenderPass(_ctx.Device, _isfRenderPassDual, null);
            _isfRenderPassDual = default;
        }
    }

    // ------------------------------------------------------------------
    // Cached pipeline — per-shader resources
    // ------------------------------------------------------------------

    /// <summary>
    /// All Vulkan resources needed for a single ISF shader draw.
    /// Created once per shader instance and dual-color flag and reused.
    /// UBOs are pooled per-draw because multiple draws share the same pipeline
    /// and we must not overwrite in-flight UBO data.
    /// </summary>
    private sealed class CachedPipeline
    {
        public Silk.NET.Vulkan.Pipeline Pipeline;
        public PipelineLayout PipelineLayout;
        public DescriptorSetLayout DescriptorSetLayout;
        public VkDescriptorAllocator DescriptorAllocator;
        /// <summary>
        /// Binding numbers in SamplerBindings order, filled once in CreatePipeline.
        /// UpdateDescriptorSet writes one sampler write for each entry.
        /// </summary>
        public List<int> SamplerBindingIndices = new();
        /// <summary>Descriptor count per entry of SamplerBindingIndices, in the same order.</summary>
        public List<int> SamplerDescriptorCounts = new();
        /// <summary>
        /// The shader program this pipeline was built from. Compared against the
        /// current shader on every GetOrCreatePipeline hit so a recompile under a
        /// stable InstanceId forces a rebuild instead of reusing stale modules.
        /// </summary>
        public VkShaderProgram SourceShader;

        /// <summary>
        /// Snapshot of <see cref="VkContext.FrameCounter"/> at the most recent
        /// <see cref="GetOrCreatePipeline"/> hit. Used by the periodic sweep.
        /// </summary>
        public long LastUsedFrame;
        public ulong VertModuleHandle;
        public ulong FragModuleHandle;

        // UBO pool — reset at the start of each frame so multiple draws
        // of this pipeline each get their own UBO
        private readonly List<VkUniformBuffer> _uboPool = new();
        private int _uboIndex;
        private long _lastFrameCounter = -1;
        private long _lastBatchScopeId;

        /// <summary>
        /// Handing out UBOs uses the same frame/batch/standalone rewind rule as the quad vertex
        /// pool. It also resets the descriptor allocator at the same boundary, since sets allocated
        /// earlier in the frame are bound alongside these UBOs.
        /// </summary>
        public VkUniformBuffer NextUboBuffer(VkContext ctx, int sizeBytes)
        {
            if (ctx.IsFrameActive)
            {
                long curFrame = ctx.FrameCounter;
                if (curFrame != _lastFrameCounter)
                {
                    _lastFrameCounter = curFrame;
                    _uboIndex = 0;
                    // Resetting the allocator invalidates every set allocated from it. That is
                    // only sound because the rewind happens at a frame or batch boundary, never
                    // between two draws of the same frame.
                    DescriptorAllocator?.Reset();
                }
            }
            else if (ctx.BatchedSingleTimeScopeId != 0)
            {
                long curScope = ctx.BatchedSingleTimeScopeId;
                if (curScope != _lastBatchScopeId)
                {
                    _lastBatchScopeId = curScope;
                    _uboIndex = 0;
                    DescriptorAllocator?.Reset();
                }
            }
            else
            {
                // The standalone path resets on every call. A second draw of this pipeline reuses
                // UBO 0 and recycles the descriptor pool.
                _uboIndex = 0;
                DescriptorAllocator?.Reset();
            }

            if (_uboIndex >= _uboPool.Count)
            {
                // Each new UBO is sized to the size requested by the caller. Draw always passes
                // MaxUboSize, which matches the descriptor range written in UpdateDescriptorSet.
                _uboPool.Add(new VkUniformBuffer(ctx, sizeBytes));
            }
            return _uboPool[_uboIndex++];
        }

        public unsafe void Dispose(VkContext ctx)
        {
            // Each DestroyX call is guarded by Handle != 0, and handles are
            // set to default after destruction so a second Dispose is harmless.

            foreach (var ubo in _uboPool)
                ubo.Dispose();
            _uboPool.Clear();

            DescriptorAllocator?.DestroyAll();
            // The allocator's pools are destroyed before the layout its sets were allocated with.
            // Handles are reset to default so a repeated call does nothing.
            if (DescriptorSetLayout.Handle != 0)
            {
                ctx.Api.DestroyDescriptorSetLayout(ctx.Device, DescriptorSetLayout, null);
                DescriptorSetLayout = default;
            }
            if (Pipeline.Handle != 0)
            {
                ctx.Api.DestroyPipeline(ctx.Device, Pipeline, null);
                Pipeline = default;
            }
            if (PipelineLayout.Handle != 0)
            {
                ctx.Api.DestroyPipelineLayout(ctx.Device, PipelineLayout, null);
                PipelineLayout = default;
            }
        }
    }
}
