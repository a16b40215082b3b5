using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TorveRia.Common;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.Vulkan.VkBackend.Pipelines;
using Silk.NET.Vulkan;
using SpaceWizards.SharpFont;
using NLog;
using Format = Silk.NET.Vulkan.Format;
using AccessFlags = Silk.NET.Vulkan.AccessFlags;
using BufferUsageFlags = Silk.NET.Vulkan.BufferUsageFlags;
using DependencyFlags = Silk.NET.Vulkan.DependencyFlags;
using ImageLayout = Silk.NET.Vulkan.ImageLayout;
using ImageUsageFlags = Silk.NET.Vulkan.ImageUsageFlags;
using MemoryPropertyFlags = Silk.NET.Vulkan.MemoryPropertyFlags;
using PipelineStageFlags = Silk.NET.Vulkan.PipelineStageFlags;
using Filter = Silk.NET.Vulkan.Filter;
using Offset3D = Silk.NET.Vulkan.Offset3D;
using Result = Silk.NET.Vulkan.Result;
using TorveRia.Common.Enums;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Vulkan implementation of <see cref="IGraphicsDevice"/>. 
    /// Acts as the main factory for all GPU resources (textures, buffers, pipelines, render passes).
    /// </summary>
    public sealed class VkGraphicsDevice : IGraphicsDevice, ISpoutInterop
    {
        private readonly VkContext _ctx;
        private readonly IVkShaderCompiler _shaderCompiler;
        private Result _lastResult;
        private bool _disposed;

        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        // Resource Dispose() callers enqueue; the queue is drained via
        // DrainDisposables().
        private readonly System.Collections.Concurrent.ConcurrentQueue<IDisposable> _disposableQueue = new();

        // Native handle → managed-object registries. Populated eagerly at
        // creation so code paths that only have an int id can resolve back
        // to the Vk* implementation. Entries may outlive a dispose, so each
        // entry's validity is re-checked on resolve.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<int, VkTexture> _textureRegistry = new();
        private readonly System.Collections.Concurrent.ConcurrentDictionary<int, VkRenderTarget> _renderTargetRegistry = new();

        // Origin capture walks the managed stack per create, so it's gated
        // behind an env var.
        internal static readonly bool TrackResourceOrigins =
            Environment.GetEnvironmentVariable("LS_TRACK_RESOURCE_ORIGINS") == "1";
        /// <summary>
        /// Used as the grouping key in the origin reports whenever a resource's Origin is null,
        /// which is always the case while tracking is off.
        /// </summary>
        private const string UntrackedOrigin = "(untracked — set LS_TRACK_RESOURCE_ORIGINS=1)";

        public VkGraphicsDevice(VkContext ctx)
        {
            _ctx = ctx;
            _shaderCompiler = _ctx.ShaderCompiler;
        }

        /// <summary>
        /// Resolve a texture id (native VkImage handle as int) to the VkTexture.
        /// Returns null when the id isn't registered or has been disposed.
        /// </summary>
        internal VkTexture? ResolveTexture(int textureId)
        {
            // The key is the native handle truncated to int, so two live images whose handles
            // share the low 32 bits overwrite each other's entry; the last registration wins.
            if (!_textureRegistry.TryGetValue(textureId, out var tex))
                return null;

            if (!tex.IsDisposed)
                return tex;

            // Drop stale entries.
            _textureRegistry.TryRemove(textureId, out _);
            return null;
        }

        // ---- Origin attribution ----

        /// <summary>
        /// Capture the managed call stack at a Create* boundary and collapse it to a
        /// short caller path (≤4 frames, innermost first) so resources can be
        /// grouped by where they came from. Returns null when tracking is disabled.
        /// </summary>
        internal static string? CaptureOrigin()
        {
            if (!TrackResourceOrigins)
                return null;

            // skipFrames: 2 drops this method and its direct caller, so the first examined frame
            // is whoever called the Create* path.
            var stack = new System.Diagnostics.StackTrace(skipFrames: 2, fNeedFileInfo: false);
            var parts = new List<string>(4);
            // Stops after four kept frames, so deep call chains cost no more than four string
            // builds; frames without a method or declaring type are skipped and don't count.
            for (var i = 0; i < stack.FrameCount && parts.Count < 4; i++)
            {
                var m = stack.GetFrame(i)?.GetMethod();
                if (m is null) continue;
                var typeName = m.DeclaringType?.Name;
                if (string.IsNullOrEmpty(typeName)) continue;
                // Until the first kept frame, skip the Vk* constructors and the
                // Texture/RenderTarget public wrappers.
                if (parts.Count == 0
                    && (typeName.StartsWith("Vk", StringComparison.Ordinal)
                        || typeName == "Texture"
                        || typeName == "RenderTarget"))
                    continue;
                parts.Add($"{typeName}.{m.Name}");
            }
            // A non-null placeholder is returned when every frame was filtered, so grouping in the
            // origin reports never mixes "tracking off" (null, shown as UntrackedOrigin) with
            // "tracking on but nothing found".
            return parts.Count == 0 ? "(no managed caller)" : string.Join(" <- ", parts);
        }

        /// <summary>
        /// Resolve a render-target native handle to the VkRenderTarget.
        /// Returns null when the id isn't registered or has been disposed.
        /// </summary>
        internal VkRenderTarget? ResolveRenderTarget(int nativeHandle)
        {
            if (!_renderTargetRegistry.TryGetValue(nativeHandle, out var rt))
                return null;

            if (!rt.IsDisposed)
                return rt;

            _renderTargetRegistry.TryRemove(nativeHandle, out _);
            return null;
        }

        /// <summary>
        /// Register the color textures underlying a newly-created VkRenderTarget
        /// so they can be resolved by texture id.
        /// </summary>
        private void RegisterRenderTargetTextures(VkRenderTarget rt)
        {
            // Only VkTexture instances are registered; any other ITexture behind these properties
            // stays unresolvable by id.
            if (rt.ColorTexture is VkTexture ct)
                _textureRegistry[(int)ct.NativeHandle] = ct;
            if (rt.SecondColorTexture is VkTexture ct2)
                _textureRegistry[(int)ct2.NativeHandle] = ct2;
            // PreviousTexture can be the same object as ColorTexture; the reference check avoids a
            // redundant write of the same entry.
            if (rt.PreviousTexture is VkTexture pt && !ReferenceEquals(pt, rt.ColorTexture))
                _textureRegistry[(int)pt.NativeHandle] = pt;
        }

        /// <inheritdoc />
        public IntPtr CurrentContextHandle => _ctx.Device.Handle;

        /// <inheritdoc />
        public void CleanupContextResources(IntPtr contextHandle)
        {
            // The handle argument is ignored: there is one queue per device, so every pending
            // disposable is released regardless of which context is named.
            DrainDisposables();
        }

        // ---- Texture / buffer / pipeline creation ----

        /// <inheritdoc />
        public ITexture CreateTexture(TextureDesc desc)
        {
            var texture = new VkTexture(_ctx, desc, "IGraphicsDevice.CreateTexture");
            _textureRegistry[(int)texture.NativeHandle] = texture;
            return texture;
        }

        /// <inheritdoc />
        public bool ExternalTextureImportSupported => _ctx.ExternalMemoryWin32Supported;

        // Plumbing for the VulkanVideo decode-path decode module — see the
        // matching properties on IGraphicsDevice for the full rationale.
        public bool IsIntegratedGpu => _ctx.IsIntegratedGpu;

        public string DeviceDriverKey => _ctx.RayQueryGuardKey;

        public bool HoldBackgroundPipelineBuilds(int timeoutMs)
            => _ctx.PipelineWarmup.Hold(timeoutMs);

        public void ResumeBackgroundPipelineBuilds()
            => _ctx.PipelineWarmup.Release();

        public bool TryGetAdapterLuid(out long luid) => _ctx.TryGetAdapterLuid(out luid);

        /// <inheritdoc />
        public ITexture? ImportSpoutSharedTexture(IntPtr kmtShareHandle, int width, int height, TextureFormat format)
        {
            // Returning null instead of throwing lets callers fall back when the driver lacks
            // Win32 external memory or the sender reports an empty handle or zero size.
            if (!_ctx.ExternalMemoryWin32Supported
                || kmtShareHandle == IntPtr.Zero
                || width <= 0 || height <= 0)
                return null;

            // Caller passes a KMT handle from whatever Spout sender produced the
            // texture — not necessarily DirectX 11. Vulkan doesn't discriminate
            // at the import-operation level; it takes the kmt handle type opaquely.
            // Keep the D3D11 name for now since `LoadSpout` (which passes KMT
            // handles) is DX11-specific.
            Format vkFormat = VkEnumMapping.ToVkFormat(format);
            // The width and height casts to uint are safe only because non-positive sizes were
            // rejected above.
            var (image, memory) = _ctx.ImportD3D11KmtImage(kmtShareHandle, (uint)width, (uint)height, vkFormat);
            // A zero image handle is the import's failure signal; nothing is registered in that
            // case.
            if (image.Handle == 0)
                return null;

            // The imported image is tracked as SHADER_READ_ONLY_OPTIMAL.
            var texture = new VkTexture(_ctx, image, memory, width, height,
                format, ImageLayout.ShaderReadOnlyOptimal, "Spout import");
            _textureRegistry[(int)texture.NativeHandle] = texture;
            return texture;
        }

        /// <inheritdoc />
        public IRenderTarget CreateRenderTarget(RenderTargetDesc desc)
        {
            var target = new VkRenderTarget(_ctx, desc);
            // The render target is registered before its textures so lookups by either handle see
            // the same object graph.
            _renderTargetRegistry[(int)target.NativeHandle] = target;
            RegisterRenderTargetTextures(target);
            return target;
        }

        /// <inheritdoc />
        public IMsaaTarget CreateMsaaTarget(int width, int height, int samples)
        {
            return new VkMsaaTarget(_ctx, width, height, samples);
        }

        /// <inheritdoc />
        public IVertexBuffer<T> CreateVertexBuffer<T>(VertexLayout layout, BufferUsage usage) where T : unmanaged
        {
            return new VkVertexBuffer<T>(_ctx, layout, usage);
        }

        /// <inheritdoc />
        public IIndexBuffer CreateIndexBuffer(BufferUsage usage)
        {
            return new VkIndexBuffer(_ctx, usage);
        }

        /// <inheritdoc />
        public IStorageBuffer<T> CreateStorageBuffer<T>(int capacity, int bindingIndex) where T : unmanaged
        {
            return new VkStorageBuffer<T>(_ctx, capacity, bindingIndex);
        }

        /// <inheritdoc />
        public IUniformBuffer CreateUniformBuffer(int sizeBytes)
        {
            return new VkUniformBuffer(_ctx, sizeBytes);
        }

        /// <inheritdoc />
        public IMappedBuffer CreateMappedBuffer(int sizeBytes)
        {
            return new VkMappedBuffer(_ctx, sizeBytes);
        }

        /// <inheritdoc />
        public IPixelReader CreatePixelReader(int width, int height, PixelReadFormat format)
        {
            return new VkPixelReader(_ctx, width, height, format);
        }

        /// <inheritdoc />
        public IDoubleBufferedTexture CreateDoubleBufferedTexture(Size size, ResampleMode resampleMode)
        {
            // Only the textures current at creation are registered; textures the double buffer
            // swaps in later are not added here.
            var db = new VkDoubleBufferedTexture(_ctx, size, resampleMode);
            _textureRegistry[(int)db.CurrentInTexture.NativeHandle] = db.CurrentInTexture;
            _textureRegistry[(int)db.CurrentOutTexture.NativeHandle] = db.CurrentOutTexture;
            return db;
        }

        /// <inheritdoc />
        public ITextureRectangles CreateTextureRectangles(
            BlendModes mode, int textureHandle,
            RectangleF normalizedRectangle, Size textureSize)
        {
            // ownsTexture: false means the rectangles do not release the texture handle;
            // CreateOwnedTextureRectangles passes true for the opposite.
            return new VkTextureRectangles(mode, textureHandle, normalizedRectangle, textureSize, ownsTexture: false);
        }

        public ITextureRectangles CreateOwnedTextureRectangles(
            BlendModes mode, int textureHandle,
            RectangleF normalizedRectangle, Size textureSize)
        {
            return new VkTextureRectangles(mode, textureHandle, normalizedRectangle, textureSize, ownsTexture: true, this);
        }

        /// <inheritdoc />
        public IShaderProgram LoadShaderProgram(string shaderName)
        {
            return new VkShaderProgram(_ctx, _shaderCompiler, shaderName);
        }

        /// <inheritdoc />
        public IComputePipeline LoadComputePipeline(string shaderName)
        {
            return new VkComputePipeline(_ctx, shaderName);
        }

        /// <inheritdoc />
        public IShaderProgram CompileShaderProgram(string vertexSource, string fragmentSource, string? name = null)
        {
            return new VkShaderProgram(_ctx, _shaderCompiler, vertexSource, fragmentSource, name);
        }

        /// <inheritdoc />
        public IComputePipeline CompileComputePipeline(string computeSource)
        {
            return new VkComputePipeline(_ctx, computeSource);
        }

        /// <inheritdoc />
        public ITexture3D CreateNoiseTexture3D(int width, int height, int depth)
        {
            return new VkTexture3D(_ctx, width, height, depth);
        }

        /// <inheritdoc />
        public ITexture3D CreateTexture3D(int width, int height, int depth, float[] data)
        {
            // Clamp-to-edge 3D texture filled from `data`.
            return new VkTexture3D(_ctx, width, height, depth, data, SamplerAddressMode.ClampToEdge);
        }

        /// <inheritdoc />
        public ITextPrinter CreateTextPrinter(System.Drawing.Font font, int pixelSize)
        {
            return new VkTextPrinter(_ctx, font, pixelSize);
        }

        /// <inheritdoc />
        public ICompilableShader CreateCompilableShader()
        {
            return new VkCompilableShader(_ctx, _shaderCompiler);
        }

        // ---- Render pass ----

        /// <inheritdoc />
        public IRenderPass BeginRenderPass(IRenderTarget target)
        {
            // Throws InvalidCastException for any render target not created by this backend.
            var vkTarget = (VkRenderTarget)target;
            return new VkRenderPass(_ctx, vkTarget, this);
        }

        // ---- Blit operations ----

        /// <inheritdoc />
        public unsafe void BlitToTarget(IRenderTarget source, IRenderTarget dest, BlitFilter filter)
        {
            // Skip sources that have never received content.
            if (source is VkRenderTarget { HasContent: false })
                return;

            // Both casts assume the color textures are VkTexture; targets from another backend
            // throw here.
            var srcTex = (VkTexture)source.ColorTexture;
            var dstTex = (VkTexture)dest.ColorTexture;
            var vkFilter = filter == BlitFilter.Linear ? Filter.Linear : Filter.Nearest;

            _ctx.RecordGpuOp($"BlitToTarget {source.Width}x{source.Height} -> {dest.Width}x{dest.Height} filter={filter}");
            var cmd = _ctx.BeginSingleTimeCommands("BlitToTarget");
            // A zero command-buffer handle means recording could not start; returning early leaves
            // both tracked layouts untouched, which stays consistent because no barrier was
            // recorded.
            if (cmd.Handle == 0) return;
            _ctx.SetCheckpoint(cmd, $"BlitToTarget BEGIN {source.Width}x{source.Height}->{dest.Width}x{dest.Height}");

            // Transition source to TRANSFER_SRC_OPTIMAL
            var srcBarrier = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = srcTex.CurrentLayout,
                NewLayout = ImageLayout.TransferSrcOptimal,
                Image = srcTex.VkImage,
                SubresourceRange = new ImageSubresourceRange
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    BaseMipLevel = 0, LevelCount = 1,
                    BaseArrayLayer = 0, LayerCount = 1
                },
                SrcAccessMask = AccessFlags.ShaderReadBit | AccessFlags.ColorAttachmentWriteBit | AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.TransferReadBit,
            };
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.TransferBit,
                PipelineStageFlags.TransferBit,
                DependencyFlags.None, 0, null, 0, null, 1, &srcBarrier);

            // Transition dest to TRANSFER_DST_OPTIMAL
            var dstBarrier = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = dstTex.CurrentLayout,
                NewLayout = ImageLayout.TransferDstOptimal,
                Image = dstTex.VkImage,
                SubresourceRange = new ImageSubresourceRange
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    BaseMipLevel = 0, LevelCount = 1,
                    BaseArrayLayer = 0, LayerCount = 1
                },
                SrcAccessMask = AccessFlags.ShaderReadBit | AccessFlags.ColorAttachmentWriteBit | AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.TransferWriteBit,
            };
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.TransferBit,
                PipelineStageFlags.TransferBit,
                DependencyFlags.None, 0, null, 0, null, 1, &dstBarrier);

            // vkCmdBlitImage does mip-level SRC -> scaled DST copy with optional filter
            var blitRegion = new ImageBlit
            {
                SrcSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1,
                },
                DstSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1,
                }
            };
            blitRegion.SrcOffsets[0] = new Offset3D(0, 0, 0);
            // The blit spans each image's full extent; differing sizes make vkCmdBlitImage scale
            // with the chosen filter.
            blitRegion.SrcOffsets[1] = new Offset3D(source.Width, source.Height, 1);
            blitRegion.DstOffsets[0] = new Offset3D(0, 0, 0);
            blitRegion.DstOffsets[1] = new Offset3D(dest.Width, dest.Height, 1);

            _ctx.Api.CmdBlitImage(
                cmd,
                srcTex.VkImage, ImageLayout.TransferSrcOptimal,
                dstTex.VkImage, ImageLayout.TransferDstOptimal,
                1, &blitRegion, vkFilter);

            // Transition source to SHADER_READ_ONLY_OPTIMAL
            srcBarrier.OldLayout = ImageLayout.TransferSrcOptimal;
            srcBarrier.NewLayout = ImageLayout.ShaderReadOnlyOptimal;
            srcBarrier.SrcAccessMask = AccessFlags.TransferReadBit;
            srcBarrier.DstAccessMask = AccessFlags.ShaderReadBit;
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.TransferBit,
                PipelineStageFlags.FragmentShaderBit,
                DependencyFlags.None, 0, null, 0, null, 1, &srcBarrier);

            // Transition dest to SHADER_READ_ONLY_OPTIMAL
            dstBarrier.OldLayout = ImageLayout.TransferDstOptimal;
            dstBarrier.NewLayout = ImageLayout.ShaderReadOnlyOptimal;
            dstBarrier.SrcAccessMask = AccessFlags.TransferWriteBit;
            dstBarrier.DstAccessMask = AccessFlags.ShaderReadBit;
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.TransferBit,
                PipelineStageFlags.FragmentShaderBit,
                DependencyFlags.None, 0, null, 0, null, 1, &dstBarrier);

            _ctx.SetCheckpoint(cmd, "BlitToTarget END-before-submit");
            // Blit operations modify layout state, so track them through
            // CacheTracker — a texture that's both TextureStorage AND
            // RenderTarget ColorTexture (which happens — Render_RootEffect
            // output texture is in both pools) needs the per-texture
            // layout state coherent across the two pools.
            _ctx.EndSingleTimeCommands(cmd, "BlitToTarget", hasSelfBarrier: true);

            // Update tracked layouts
            srcTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            dstTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;

            // The blit wrote the destination, so it now counts as having content.
            if (dest is VkRenderTarget vkDest)
                vkDest.HasContent = true;
        }

        /// <inheritdoc />
        public unsafe bool TryBlitTextureToTarget(int textureId, IRenderTarget dest, BlitFilter filter)
        {
            var srcTex = ResolveTexture(textureId);
            if (srcTex == null)
            {
                // The registry count is logged to tell an empty registry apart from a missing or
                // disposed id.
                Logger.Warn("TryBlitTextureToTarget: resolve failed id={Id} registry={Count}",
                    textureId, _textureRegistry.Count);
                return false;
            }

            // The source comes from the registry but dest must still be a VkTexture-backed target,
            // otherwise the cast throws.
            var dstTex = (VkTexture)dest.ColorTexture;
            var vkFilter = filter == BlitFilter.Linear ? Filter.Linear : Filter.Nearest;

            var cmd = _ctx.BeginSingleTimeCommands("TryBlitTextureToTarget");
            if (cmd.Handle == 0) return false;

            var srcBarrier = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = srcTex.CurrentLayout,
                NewLayout = ImageLayout.TransferSrcOptimal,
                Image = srcTex.VkImage,
                SubresourceRange = new ImageSubresourceRange
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    BaseMipLevel = 0, LevelCount = 1,
                    BaseArrayLayer = 0, LayerCount = 1
                },
                SrcAccessMask = AccessFlags.ShaderReadBit | AccessFlags.ColorAttachmentWriteBit | AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.TransferReadBit,
            };
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.TransferBit,
                PipelineStageFlags.TransferBit,
                DependencyFlags.None, 0, null, 0, null, 1, &srcBarrier);

            var dstBarrier = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = dstTex.CurrentLayout,
                NewLayout = ImageLayout.TransferDstOptimal,
                Image = dstTex.VkImage,
                SubresourceRange = new ImageSubresourceRange
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    BaseMipLevel = 0, LevelCount = 1,
                    BaseArrayLayer = 0, LayerCount = 1
                },
                SrcAccessMask = AccessFlags.ShaderReadBit | AccessFlags.ColorAttachmentWriteBit | AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.TransferWriteBit,
            };
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.TransferBit,
                PipelineStageFlags.TransferBit,
                DependencyFlags.None, 0, null, 0, null, 1, &dstBarrier);

            var blitRegion = new ImageBlit
            {
                SrcSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1,
                },
                DstSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1,
                }
            };
            blitRegion.SrcOffsets[0] = new Offset3D(0, 0, 0);
            // The source size comes from the texture itself, not from a render target, since the
            // id may name a plain texture.
            blitRegion.SrcOffsets[1] = new Offset3D(srcTex.Width, srcTex.Height, 1);
            blitRegion.DstOffsets[0] = new Offset3D(0, 0, 0);
            blitRegion.DstOffsets[1] = new Offset3D(dest.Width, dest.Height, 1);

            _ctx.Api.CmdBlitImage(
                cmd,
                srcTex.VkImage, ImageLayout.TransferSrcOptimal,
                dstTex.VkImage, ImageLayout.TransferDstOptimal,
                1, &blitRegion, vkFilter);

            srcBarrier.OldLayout = ImageLayout.TransferSrcOptimal;
            srcBarrier.NewLayout = ImageLayout.ShaderReadOnlyOptimal;
            srcBarrier.SrcAccessMask = AccessFlags.TransferReadBit;
            srcBarrier.DstAccessMask = AccessFlags.ShaderReadBit;
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.TransferBit,
                PipelineStageFlags.FragmentShaderBit,
                DependencyFlags.None, 0, null, 0, null, 1, &srcBarrier);

            dstBarrier.OldLayout = ImageLayout.TransferDstOptimal;
            dstBarrier.NewLayout = ImageLayout.ShaderReadOnlyOptimal;
            dstBarrier.SrcAccessMask = AccessFlags.TransferWriteBit;
            dstBarrier.DstAccessMask = AccessFlags.ShaderReadBit;
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.TransferBit,
                PipelineStageFlags.FragmentShaderBit,
                DependencyFlags.None, 0, null, 0, null, 1, &dstBarrier);

            // See above — track so cross-pool cache slots don't
            // re-insert a TextureStorage entry with a stale layout guess.
            _ctx.EndSingleTimeCommands(cmd, "TryBlitTextureToTarget", hasSelfBarrier: true);

            srcTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            dstTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            if (dest is VkRenderTarget vkDest)
                vkDest.HasContent = true;

            return true;
        }

        /// <summary>
        /// Nearest-filter GPU blit between two registered textures.
        /// <paramref name="multiply"/> is not applied by this backend.
        /// </summary>
        internal unsafe void BlitTextures(int srcTextureId, int dstTextureId, float multiply)
        {
            var srcTex = ResolveTexture(srcTextureId);
            var dstTex = ResolveTexture(dstTextureId);
            if (srcTex == null || dstTex == null)
            {
                Logger.Warn("BlitTextures: resolve failed src={SrcId}({SrcOk}) dst={DstId}({DstOk}) registry={Count}",
                    srcTextureId, srcTex != null, dstTextureId, dstTex != null, _textureRegistry.Count);
                return;
            }

            var cmd = _ctx.BeginSingleTimeCommands("BlitTextures");
            if (cmd.Handle == 0) return;

            var srcBarrier = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = srcTex.CurrentLayout,
                NewLayout = ImageLayout.TransferSrcOptimal,
                Image = srcTex.VkImage,
                SubresourceRange = new ImageSubresourceRange
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    BaseMipLevel = 0, LevelCount = 1,
                    BaseArrayLayer = 0, LayerCount = 1
                },
                SrcAccessMask = AccessFlags.MemoryReadBit,
                DstAccessMask = AccessFlags.TransferReadBit,
            };
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.AllCommandsBit,
                PipelineStageFlags.TransferBit,
                DependencyFlags.None, 0, null, 0, null, 1, &srcBarrier);

            var dstBarrier = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = dstTex.CurrentLayout,
                NewLayout = ImageLayout.TransferDstOptimal,
                Image = dstTex.VkImage,
                SubresourceRange = new ImageSubresourceRange
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    BaseMipLevel = 0, LevelCount = 1,
                    BaseArrayLayer = 0, LayerCount = 1
                },
                SrcAccessMask = AccessFlags.MemoryWriteBit,
                DstAccessMask = AccessFlags.TransferWriteBit,
            };
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.AllCommandsBit,
                PipelineStageFlags.TransferBit,
                DependencyFlags.None, 0, null, 0, null, 1, &dstBarrier);

            var blitRegion = new ImageBlit
            {
                SrcSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1,
                },
                DstSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1,
                }
            };
            blitRegion.SrcOffsets[0] = new Offset3D(0, 0, 0);
            blitRegion.SrcOffsets[1] = new Offset3D(srcTex.Width, srcTex.Height, 1);
            blitRegion.DstOffsets[0] = new Offset3D(0, 0, 0);
            blitRegion.DstOffsets[1] = new Offset3D(dstTex.Width, dstTex.Height, 1);

            _ctx.Api.CmdBlitImage(
                cmd,
                srcTex.VkImage, ImageLayout.TransferSrcOptimal,
                dstTex.VkImage, ImageLayout.TransferDstOptimal,
                1, &blitRegion, Filter.Nearest);

            srcBarrier.OldLayout = ImageLayout.TransferSrcOptimal;
            srcBarrier.NewLayout = ImageLayout.ShaderReadOnlyOptimal;
            srcBarrier.SrcAccessMask = AccessFlags.TransferReadBit;
            srcBarrier.DstAccessMask = AccessFlags.ShaderReadBit;
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.TransferBit,
                PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit,
                DependencyFlags.None, 0, null, 0, null, 1, &srcBarrier);

            dstBarrier.OldLayout = ImageLayout.TransferDstOptimal;
            dstBarrier.NewLayout = ImageLayout.ShaderReadOnlyOptimal;
            dstBarrier.SrcAccessMask = AccessFlags.TransferWriteBit;
            dstBarrier.DstAccessMask = AccessFlags.ShaderReadBit;
            _ctx.Api.CmdPipelineBarrier(
                cmd,
                PipelineStageFlags.TransferBit,
                PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit,
                DependencyFlags.None, 0, null, 0, null, 1, &dstBarrier);

            _ctx.EndSingleTimeCommands(cmd, "BlitTextures", hasSelfBarrier: true);

            srcTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            dstTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            MarkOwningRenderTargetHasContent(dstTex);
        }

        /// <inheritdoc />
        public unsafe void CopyTextureRegion(ITexture src, int srcX, int srcY, ITexture dst, int dstX, int dstY, int width, int height)
        {
            var srcTex = (VkTexture)src;
            var dstTex = (VkTexture)dst;

            // vkCmdCopyImage with OOB srcOffset + extent is undefined behavior on
            // Vulkan (the UAF crash in Karaoke_ImageShift and the KaraokeMaterial
            // playback crash share this cause: consumer asked for a region bigger
            // than the source — or sometimes the destination — could supply).
            //
            // Clamp BOTH src and dst to their full bounds — log a warning if the
            // request had to be trimmed, so callers that quietly pass wrong sizes
            // get caught during development. Clamping is NOT a fix for callers
            // whose intent was "copy the whole src into the whole dst with
            // mismatched sizes" — those need to match their sizes or use BlitImage
            // (linear filter) instead. But CUSTOM callers (Karaoke_ImageShift,
            // the KaraokeMaterial compositing path) want exact bounds behavior,
            // so the clamp prevents crashes while surfacing the geometry bug.
            var safeWidth = Math.Min(width, Math.Min(srcTex.Width - srcX, dstTex.Width - dstX));
            var safeHeight = Math.Min(height, Math.Min(srcTex.Height - srcY, dstTex.Height - dstY));
            // Offsets at or past either edge make the extent zero or negative, and casting that to
            // uint below would produce a huge extent, so the copy is skipped.
            if (safeWidth <= 0 || safeHeight <= 0)
            {
                Logger.Warn(
                    "CopyTextureRegion: clamped extent <= 0 (req {W}x{H} at src({Sx},{Sy})/{SrcW}x{SrcH} → dst({Dx},{Dy})/{DstW}x{DstH}); skipping copy.",
                    width, height, srcX, srcY, srcTex.Width, srcTex.Height, dstX, dstY, dstTex.Width, dstTex.Height);
                return;
            }

            if (safeWidth != width || safeHeight != height)
            {
                Logger.Warn(
                    "CopyTextureRegion: requested {W}x{H} exceeds src/dst bounds (src {SrcW}x{SrcH}, dst {DstW}x{DstH}); clamped to {SafeW}x{SafeH}.",
                    width, height, srcTex.Width, srcTex.Height, dstTex.Width, dstTex.Height, safeWidth, safeHeight);
                width = safeWidth;
                height = safeHeight;
            }

            var cmd = _ctx.BeginSingleTimeCommands("CopyTextureRegion");
            if (cmd.Handle == 0) return;

            // These transitions go through the context helper rather than into cmd, so their
            // ordering relative to the copy depends on how that helper submits.
            _ctx.TransitionImageLayout(srcTex.VkImage, VkEnumMapping.ToVkFormat(srcTex.Format),
                srcTex.CurrentLayout, ImageLayout.TransferSrcOptimal);
            _ctx.TransitionImageLayout(dstTex.VkImage, VkEnumMapping.ToVkFormat(dstTex.Format),
                dstTex.CurrentLayout, ImageLayout.TransferDstOptimal);

            var copyRegion = new ImageCopy
            {
                SrcSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                SrcOffset = new Offset3D(srcX, srcY, 0),
                DstSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                DstOffset = new Offset3D(dstX, dstY, 0),
                Extent = new Extent3D((uint)width, (uint)height, 1)
            };

            _ctx.Api.CmdCopyImage(cmd,
                srcTex.VkImage, ImageLayout.TransferSrcOptimal,
                dstTex.VkImage, ImageLayout.TransferDstOptimal,
                1, &copyRegion);

            // CopyTextureRegion leaves both textures in TRANSFER layouts. If BOTH
            // src and dst are tracked (graph edges between cache pool slots —
            // common for vfxgraph / cable ping-pong chains), they MUST sit in the
            // same cache-tracker pool. Otherwise the texture re-appears in multiple
            // slots, the LRU eviction can pick a slot still bound as a sampler,
            // the underlying VkImage enters PendingDestroy, and the next tracker
            // CacheEntry.Dispose races with vkDestroyImage → device-lost.
            // trackCacheUsage: true routes the single-op submit through the same
            // cache writer and triggers handoff if a sampler currently queues it.
            _ctx.EndSingleTimeCommands(cmd, "CopyTextureRegion", hasSelfBarrier: true);

            // Transition both to SHADER_READ_ONLY_OPTIMAL
            _ctx.TransitionImageLayout(srcTex.VkImage, VkEnumMapping.ToVkFormat(srcTex.Format),
                ImageLayout.TransferSrcOptimal, ImageLayout.ShaderReadOnlyOptimal);
            _ctx.TransitionImageLayout(dstTex.VkImage, VkEnumMapping.ToVkFormat(dstTex.Format),
                ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal);

            srcTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            dstTex.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;

            // Latch the destination's owning render target's HasContent flag —
            // any CopyTextureRegion targeting a render-target-owned image
            // counts as content.
            MarkOwningRenderTargetHasContent(dstTex);
        }

        /// <summary>
        /// Walk the registered render targets and latch HasContent on any
        /// whose ColorTexture or SecondColorTexture wraps `tex`. No-op if
        /// `tex` doesn't belong to a known render target.
        /// </summary>
        private void MarkOwningRenderTargetHasContent(VkTexture? tex)
        {
            if (tex == null) return;
            var handle = tex.NativeHandle;
            // The scan is linear in the number of registered render targets, including disposed
            // ones not yet purged.
            foreach (var rt in _renderTargetRegistry.Values)
            {
                if (rt.IsDisposed) continue;
                if (rt.ColorTexture is VkTexture c && c.NativeHandle == handle)
                {
                    rt.HasContent = true;
                    // Returns on the first match; a texture shared by two targets marks only the
                    // first one found.
                    return;
                }
                if (rt.SecondColorTexture is VkTexture c2 && c2.NativeHandle == handle)
                {
                    rt.HasContent = true;
                    return;
                }
            }
        }

        // ---- Synchronization ----

        /// <inheritdoc />
        public void Flush()
        {
            // No-op: the active render pass (managed in VkRenderPass) handles
            // its own submission lifetime.
        }

        /// <inheritdoc />
        public void WaitIdle()
        {
            // Take the queue lock before issuing a device-wide stall so it
            // doesn't race other queue operations on this device.
            lock (_ctx.QueueLock)
            {
                _ctx.Api.DeviceWaitIdle(_ctx.Device);
            }
        }

        // ---- Capabilities / diagnostics ----

        /// <inheritdoc />
        public int MaxTextureSize => _ctx.MaxTextureSize;

        /// <inheritdoc />
        public Version GetGraphicsApiVersion()
        {
            // The version is fixed and not read from the driver.
            return new Version(1, 3, 0);
        }

        /// <inheritdoc />
        public string GetBackendVersionString()
        {
            return "Vulkan 1.3 (Silk.NET)";
        }

        /// <inheritdoc />
        public float? GetAvailableVideoMemoryMb()
        {
            // Free device-local memory in MB (budget - used).
            if (!TryGetVideoMemory(out var used, out var budget))
                return null;
            // A budget below usage returns 0 rather than a negative amount. For example, budget
            // 8,589,934,592 and used 2,147,483,648 bytes give 6144 MB.
            var freeBytes = budget - used;
            return freeBytes > 0 ? (float)(freeBytes / 1_048_576.0) : 0f;
        }

        /// <summary>
        /// Raw used/budget pair for device-local memory, as reported by
        /// <see cref="VkContext.TryGetDeviceLocalMemory"/>.
        /// </summary>
        public bool TryGetVideoMemory(out long usedBytes, out long budgetBytes)
            => _ctx.TryGetDeviceLocalMemory(out usedBytes, out budgetBytes);

        // ---- Error polling ----

        /// <inheritdoc />
        public int GetLastError()
        {
            var err = _lastResult;
            // Reading the error clears it, so a second call returns Success unless a new error was
            // stored.
            _lastResult = Result.Success;
            return (int)err;
        }

        /// <inheritdoc />
        public bool HasError(out string errorName)
        {
            if (_lastResult != Result.Success)
            {
                errorName = _lastResult.ToString();
                return true;
            }
            // errorName is null on the false path despite the non-nullable type, so callers must
            // read it only when true is returned.
            errorName = null!;
            return false;
        }

        // ---- Debug output ----

        /// <summary>
        /// Debug output is not hooked up on this backend; the handler is ignored.
        /// </summary>
        public void EnableDebugOutput(GraphicsDebugHandler handler)
        {
        }

        // ---- Dump (IGraphicsDevice additive additions) ----

        /// <inheritdoc />
        public int AllocatedTextureCount => _textureRegistry.Count;

        /// <inheritdoc />
        public int AllocatedRenderTargetCount => _renderTargetRegistry.Count;

        /// <inheritdoc />
        public int PendingDisposableCount => _disposableQueue.Count;

        /// <inheritdoc />
        public IReadOnlyList<ResourceOriginStat> GetTextureOriginStats()
        {
            // Resources are grouped by origin, size and format, with the largest groups first.
            return _textureRegistry.Values
                .Where(t => !t.IsDisposed)
                .GroupBy(t => (t.Origin ?? UntrackedOrigin, t.Width, t.Height, t.Format.ToString()))
                .Select(g => new ResourceOriginStat(g.Key.Item1, g.Key.Item2, g.Key.Item3, g.Key.Item4, g.Count()))
                .OrderByDescending(s => s.Count)
                .ToList();
        }

        /// <inheritdoc />
        public IReadOnlyList<ResourceOriginStat> GetRenderTargetOriginStats()
        {
            return _renderTargetRegistry.Values
                .Where(rt => !rt.IsDisposed)
                .GroupBy(rt => (rt.Origin ?? UntrackedOrigin, rt.Width, rt.Height, rt.ColorFormat.ToString()))
                .Select(g => new ResourceOriginStat(g.Key.Item1, g.Key.Item2, g.Key.Item3, g.Key.Item4, g.Count()))
                .OrderByDescending(s => s.Count)
                .ToList();
        }

        /// <inheritdoc />
        public IReadOnlyList<DeviceMemoryOriginStat> GetDeviceMemoryOriginStats()
        {
            return _ctx.GetLiveMemoryByOrigin()
                .Select(t => new DeviceMemoryOriginStat(t.origin, t.count, t.bytes))
                .ToList();
        }

        /// <inheritdoc />
        public int LiveDeviceMemoryCount => _ctx.LiveDeviceMemoryCount;

        /// <inheritdoc />
        public void PurgeDisposedEntries()
        {
            // Disposed textures and render targets still sit in the registry
            // until something looks them up (ResolveTexture /
            // ResolveRenderTarget drop stale entries on access). At session
            // teardown there are no more lookups, so sweep the maps here.
            foreach (var entry in _textureRegistry)
            {
                if (entry.Value.IsDisposed)
                    _textureRegistry.TryRemove(entry.Key, out _);
            }
            foreach (var entry in _renderTargetRegistry)
            {
                if (entry.Value.IsDisposed)
                    _renderTargetRegistry.TryRemove(entry.Key, out _);
            }
        }

        /// <inheritdoc />
        public void DrainDisposables()
        {
            // Items enqueued during the drain are also disposed; an exception from one Dispose
            // stops the loop and leaves the rest queued.
            while (_disposableQueue.TryDequeue(out var d))
            {
                d.Dispose();
            }
        }

        internal void EnqueueDisposable(IDisposable disposable)
        {
            _disposableQueue.Enqueue(disposable);
        }

        // ---- IDisposable ----

        /// <summary>
        /// Tears down the device. Resource disposal callers are expected to drain
        /// <see cref="DrainDisposables"/> first; this implementation drains again
        /// defensively in case someone forgot.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose is a no-op; disposables enqueued after the first call are never
            // drained here.
            if (_disposed) return;
            _disposed = true;
            DrainDisposables();
        }
    }
}
