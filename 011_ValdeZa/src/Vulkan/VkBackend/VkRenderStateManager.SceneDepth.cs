/*
 * Records three kinds of per-frame scene work on the Vulkan render state: a depth-of-field chain,
 * a G-buffer prepass with deferred lighting, and a request for a Hi-Z build. Depth of field first
 * checks its targets. It then takes pipelines from a cache keyed by mode and color format, packs
 * one 28-float push block and records seven fullscreen passes, or eight with flare, each sampling
 * earlier results behind barriers. The G-buffer path is a strict pair: BeginSceneGBufferPrepass
 * ends the inline offscreen target's render pass and opens the G-buffer pass, and an
 * EndSceneGBufferPrepass overload closes it, may record light and resumes the target. These paths
 * share the active command buffer, the viewport array, the inline offscreen target and the frame
 * counter.
 */
using System;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using TorveRia.Common.Interfaces.Graphics;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using ValdeZa.Vulkan;

namespace ValdeZa.Vulkan.VkBackend
{
    // Реализация IRenderStateManager для Vulkan.
    public sealed partial class VkRenderStateManager : IRenderStateManager
    {
		#region Scene depth-of-field

        /// <summary>
        /// Frees the cached depth-of-field pipelines and the nearest sampler. Cache entries may be
        /// null because failed creations are cached too. The sampler is checked by handle, so a
        /// second call leaves it alone.
        /// </summary>
        internal unsafe void DisposeSceneDof()
        {
			lock (_dofLock)
			{
				foreach (var p in _dofPipelines.Values) p?.Dispose();
				_dofPipelines.Clear();
			}
			if (_dofNearestSampler.Handle != 0)
			{
				_ctx.Api.DestroySampler(_ctx.Device, _dofNearestSampler, null);
				_dofNearestSampler = default;
			}
		}

		/// <summary>
		/// Проход глубины резкости сцены: плитки CoC, атласы половинного, четвертного и
		/// грубого разрешения, анализ CoC, размытие, источник вспышек и склейка.
		/// Внутри активного прохода свапчейна прерывает его и затем возобновляет; вне
		/// прохода записывает в отдельный буфер команд. Отказ — false, не падение.
		/// </summary>
		public unsafe bool ApplySceneDepthOfField(int sourceTextureId, IRenderTarget depthSource,
			SceneDofTargets targets, in SceneDofPass pass, bool dedicated = false)
		{
			// Each check from here down returns false before any command is recorded, so a
			// rejected call leaves the command buffer untouched.
			if (!pass.HasBlur || targets == null || !targets.Complete) return false;
			if (depthSource is not VkRenderTarget depth) return false;
			if (targets.Tiles is not VkRenderTarget tiles
				|| targets.PreHalf is not VkRenderTarget preHalf
				|| targets.PreQuarter is not VkRenderTarget preQuarter
				|| targets.Gather is not VkRenderTarget gather
				|| targets.CocHalf is not VkRenderTarget cocHalf
				|| targets.Output is not VkRenderTarget output
				|| targets.PreCoarse is not VkRenderTarget preCoarse
				|| targets.FlareSource is not VkRenderTarget flareSrc) return false;
			// Depth must be single-sampled, have a sampleable depth view and be exactly the pass
			// size. The output only has to be at least as large.
			if (!depth.HasDepthAttachment || depth.IsMultisampled || depth.DepthSampleView.Handle == 0) return false;
			if (depth.Width != pass.Width || depth.Height != pass.Height) return false;
			if (output.Width < pass.Width || output.Height < pass.Height) return false;

			var src = _graphicsDevice?.ResolveTexture(sourceTextureId);
			if (src == null || src.VkImageView.Handle == 0) return false;
			if (depth.ColorTexture is not VkTexture depthOwner) return false;
			if (preHalf.ColorTexture is not VkTexture || preQuarter.ColorTexture is not VkTexture
				|| tiles.ColorTexture is not VkTexture || gather.ColorTexture is not VkTexture
				|| cocHalf.ColorTexture is not VkTexture || preCoarse.ColorTexture is not VkTexture
				|| flareSrc.ColorTexture is not VkTexture) return false;

			// Sizes are ceiling divisions so edge pixels are covered. For 1920×1080, 16-pixel
			// tiles give 120×68, half size is 960×540 and quarter size is 480×270. An odd width of
			// 1921 gives a half width of 961.
			var rec = new DofRecord
			{
				Src = src, DepthRt = depth, DepthOwner = depthOwner,
				Tiles = tiles, PreHalf = preHalf, PreQuarter = preQuarter,
				Gather = gather, CocHalf = cocHalf, Dst = output,
				PreCoarse = preCoarse, FlareSrc = flareSrc,
				TileW = (pass.Width + 16 - 1) / 16,
				TileH = (pass.Height + 16 - 1) / 16,
				HalfW = (pass.Width + 1) / 2, HalfH = (pass.Height + 1) / 2,
				QuarterW = (pass.Width + 3) / 4, QuarterH = (pass.Height + 3) / 4,
				Width = pass.Width, Height = pass.Height
			};
			(rec.CoarseW, rec.CoarseH) = SceneDofTargets.CoarseAtlasSize(pass.Width, pass.Height);
			(rec.FlareW, rec.FlareH) = SceneDofTargets.FlareSourceSize(pass.Width, pass.Height);
			bool wantFlare = pass.Flare > 0f;
			// Intermediate targets may be larger than their computed grid, but never smaller.
			if (tiles.Width < rec.TileW || tiles.Height < rec.TileH
				|| preHalf.Width < rec.HalfW || preHalf.Height < rec.HalfH
				|| gather.Width < rec.HalfW || gather.Height < rec.HalfH
				|| cocHalf.Width < rec.HalfW || cocHalf.Height < rec.HalfH
				|| preQuarter.Width < rec.QuarterW || preQuarter.Height < rec.QuarterH
				|| preCoarse.Width < rec.CoarseW || preCoarse.Height < rec.CoarseH
				|| flareSrc.Width < rec.FlareW || flareSrc.Height < rec.FlareH) return false;

			// Modes map to targets as follows: 0 tiles, 3 half prefilter, 4 quarter prefilter, 1
			// gather, 5 CoC, 2 combine, 6 coarse, 7 flare source. The flare pipeline is only
			// looked up when pass.Flare is positive.
			rec.PTiles = EnsureDofPipeline(0, tiles);
			rec.PPreHalf = EnsureDofPipeline(3, preHalf);
			rec.PPreQuarter = EnsureDofPipeline(4, preQuarter);
			rec.PGather = EnsureDofPipeline(1, gather);
			rec.PCoc = EnsureDofPipeline(5, cocHalf);
			rec.PCombine = EnsureDofPipeline(2, output);
			rec.PCoarse = EnsureDofPipeline(6, preCoarse);
			rec.PFlare = wantFlare ? EnsureDofPipeline(7, flareSrc) : null;
			if (rec.PCoarse == null || (wantFlare && rec.PFlare == null)) return false;
			if (rec.PTiles == null || rec.PPreHalf == null || rec.PPreQuarter == null
				|| rec.PGather == null || rec.PCombine == null || rec.PCoc == null) return false;

			// The nearest-filter, clamp-to-edge sampler is created on first use. It is kept until
			// DisposeSceneDof and is used for the depth, tile, gather and CoC reads.
			if (_dofNearestSampler.Handle == 0)
				_dofNearestSampler = _ctx.CreateSampler(Filter.Nearest, Filter.Nearest,
					SamplerAddressMode.ClampToEdge, SamplerAddressMode.ClampToEdge, 1);

			// Every pass receives this same 28-float (112-byte) block. Slot 7 falls back to 1 when
			// SqueezeX is not positive, and slot 11 is the same 16-pixel tile size used for TileW
			// and TileH. Slot 23 is 1 for an sRGB output and 0.8 otherwise. BokehGain and
			// BoostShare are clamped to zero from below, and the last two floats are zero.
			float* push = stackalloc float[28];
			push[0] = pass.DepthCoeffs.X; push[1] = pass.DepthCoeffs.Y;
			push[2] = pass.DepthCoeffs.Z; push[3] = pass.DepthCoeffs.W;
			push[4] = pass.CocScalePx; push[5] = pass.FocusDistanceUnits;
			push[6] = pass.MaxCocPx; push[7] = pass.SqueezeX > 0f ? pass.SqueezeX : 1f;
			push[8] = pass.Blades; push[9] = pass.BladeRotation;
			push[10] = pass.Samples; push[11] = 16f;
			push[12] = pass.Width; push[13] = pass.Height;
			push[14] = rec.HalfW; push[15] = rec.HalfH;
			push[16] = pass.CatEye; push[17] = pass.Fringe;
			push[18] = pass.Flare; push[19] = pass.AutoFocus ? 1f : 0f;
			push[20] = pass.AutoCocK; push[21] = pass.UnitsToMm;
			push[22] = pass.FocalMm;
			push[23] = output.ColorFormat == TextureFormat.RGBA8_UNorm_SRGB ? 1f : 0.8f;
			push[24] = pass.BokehGain > 0f ? pass.BokehGain : 0f;
			push[25] = pass.BoostShare > 0f ? pass.BoostShare : 0f;
			push[26] = 0f; push[27] = 0f;

			// To record into the live frame, the swapchain render pass and framebuffer must be
			// known so the pass can be resumed afterwards. While an inline offscreen target is
			// active the call is refused instead of interrupting that target.
			bool inPass = !dedicated && _hasActiveFrame && _activeCmd.Handle > 0;
			if (inPass && (_inlineOffscreenTarget != null
				|| _activeLoadRenderPass.Handle == 0 || _activeFramebuffer.Handle == 0)) return false;

			try
			{
				if (inPass)
				{
					// Extent and viewport are copied before the pass ends. The finally block
					// resumes the swapchain pass with them even if recording throws, so the
					// caller's frame is left inside a render pass.
					var extent = _activeExtent;
					var viewport = _viewport;
					_ctx.Api.CmdEndRenderPass(_activeCmd);
					_ctx.NotifyRenderPassEnd(_activeCmd);
					_ctx.InsertDiagRenderPassBarrier(_activeCmd, "Scene.DepthOfField");
					try { return RecordDof(_activeCmd, rec, push); }
					finally { ResumeSwapchainRenderPass(extent, viewport); }
				}
				// Outside a frame, or when dedicated is set, the work goes into its own command
				// buffer. A zero handle means none could be started.
				var cmd = _ctx.BeginDedicatedCommands("ApplySceneDepthOfField");
				if (cmd.Handle == 0) return false;
				bool ok = RecordDof(cmd, rec, push);
				_ctx.EndDedicatedCommands(cmd, "ApplySceneDepthOfField");
				return ok;
			}
			catch (Exception ex)
			{
				// Only the first exception is logged. Later failures return false without logging.
				if (!_dofFailedLogged)
				{
					_dofFailedLogged = true;
					Logger.Error(ex, "VkRenderStateManager: проход глубины резкости не записан");
				}
				return false;
			}
		}

		/// <summary>
		/// Records the whole chain into cmd in three steps. The source and depth are made readable,
		/// each pass runs in dependency order, and depth is then returned to attachment layout so
		/// later scene drawing can keep using it.
		/// </summary>
		private unsafe bool RecordDof(CommandBuffer cmd, DofRecord d, float* push)
		{
			var vk = _ctx.Api;
			var src = d.Src;

			// Источник должен быть в макете для выборки шейдером.
			if (src.CurrentLayout != ImageLayout.ShaderReadOnlyOptimal)
			{
				// The tracked layout is updated so later users of this texture start from the
				// correct state.
				_ctx.TransitionImageLayoutInCmd(cmd, src.VkImage, src.CurrentLayout, ImageLayout.ShaderReadOnlyOptimal);
				src.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
			}

			// Depth moves from attachment layout to read-only layout for sampling. The memory
			// barrier makes earlier color attachment writes visible to fragment-shader reads. Both
			// wait on color output and on early and late fragment tests.
			var depthBarrier = DepthBarrier(d.DepthRt.DepthImage, _ctx.DepthAspectFlags,
				ImageLayout.DepthStencilAttachmentOptimal, ImageLayout.DepthStencilReadOnlyOptimal,
				AccessFlags.DepthStencilAttachmentReadBit | AccessFlags.DepthStencilAttachmentWriteBit,
				AccessFlags.ShaderReadBit);
			var preBarrier = new MemoryBarrier
			{
				SType = StructureType.MemoryBarrier,
				SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
				DstAccessMask = AccessFlags.ShaderReadBit
			};
			vk.CmdPipelineBarrier(cmd,
				PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.LateFragmentTestsBit
					| PipelineStageFlags.EarlyFragmentTestsBit,
				PipelineStageFlags.FragmentShaderBit, 0, 1, &preBarrier, 0, null, 1, &depthBarrier);

			var preHalf = (VkTexture)d.PreHalf.ColorTexture;
			var preQuarter = (VkTexture)d.PreQuarter.ColorTexture;
			var tiles = (VkTexture)d.Tiles.ColorTexture;
			var gather = (VkTexture)d.Gather.ColorTexture;
			var cocHalf = (VkTexture)d.CocHalf.ColorTexture;
			var nearest = _dofNearestSampler;

			// Each slot pairs a texture view with a sampler. Depth, tiles, gather and CoC are read
			// with the nearest sampler. The source has a nearest slot and a second slot with its
			// own sampler for the final combine. slotFlareSoft reads the quarter prefilter with
			// nearest filtering as the coarse pass input.
			var slotDepth = new VkSceneDofPipeline.Slot(d.DepthOwner.DebugId, d.DepthRt.DepthSampleView, nearest);
			var slotFull = new VkSceneDofPipeline.Slot(src.DebugId, src.VkImageView, nearest);
			var slotFullLin = new VkSceneDofPipeline.Slot(src.DebugId, src.VkImageView, src.VkSampler);
			var slotHalf = new VkSceneDofPipeline.Slot(preHalf.DebugId, preHalf.VkImageView, preHalf.VkSampler);
			var slotQuarter = new VkSceneDofPipeline.Slot(preQuarter.DebugId, preQuarter.VkImageView, preQuarter.VkSampler);
			var slotTiles = new VkSceneDofPipeline.Slot(tiles.DebugId, tiles.VkImageView, nearest);
			var slotGather = new VkSceneDofPipeline.Slot(gather.DebugId, gather.VkImageView, nearest);
			var slotCoc = new VkSceneDofPipeline.Slot(cocHalf.DebugId, cocHalf.VkImageView, nearest);
			var preCoarse = (VkTexture)d.PreCoarse.ColorTexture;
			var slotCoarse = new VkSceneDofPipeline.Slot(preCoarse.DebugId, preCoarse.VkImageView, preCoarse.VkSampler);
			var flareSrc = (VkTexture)d.FlareSrc.ColorTexture;
			var slotFlare = new VkSceneDofPipeline.Slot(flareSrc.DebugId, flareSrc.VkImageView, flareSrc.VkSampler);
			var slotFlareSoft = new VkSceneDofPipeline.Slot(preQuarter.DebugId, preQuarter.VkImageView, nearest);

			// Passes run in data order. The half prefilter reads the source, the quarter reads the
			// half, the coarse reads the quarter, and CoC is built at half size, then tiles from
			// CoC. Gather reads half, tiles, quarter, CoC and coarse. The optional flare source
			// reads half, gather and CoC, and the combine writes the output. Every input list has
			// six entries, and unused positions hold the full-resolution source. Once ok is false,
			// later passes still open and close their targets but skip drawing.
			bool ok = true;
			ok &= DofPass(cmd, d.PreHalf, d.PPreHalf, d.HalfW, d.HalfH, push, true,
				new[] { slotFull, slotDepth, slotFull, slotFull, slotFull, slotFull });
			ok &= DofPass(cmd, d.PreQuarter, d.PPreQuarter, d.QuarterW, d.QuarterH, push, ok,
				new[] { slotHalf, slotDepth, slotFull, slotFull, slotFull, slotFull });
			ok &= DofPass(cmd, d.PreCoarse, d.PCoarse, d.CoarseW, d.CoarseH, push, ok,
				new[] { slotFlareSoft, slotDepth, slotFull, slotFull, slotFull, slotFull });
			ok &= DofPass(cmd, d.CocHalf, d.PCoc, d.HalfW, d.HalfH, push, ok,
				new[] { slotFull, slotDepth, slotFull, slotFull, slotFull, slotFull });
			ok &= DofPass(cmd, d.Tiles, d.PTiles, d.TileW, d.TileH, push, ok,
				new[] { slotFull, slotDepth, slotFull, slotFull, slotCoc, slotFull });
			ok &= DofPass(cmd, d.Gather, d.PGather, d.HalfW, d.HalfH, push, ok,
				new[] { slotHalf, slotDepth, slotTiles, slotQuarter, slotCoc, slotCoarse });
			if (d.PFlare != null)
				ok &= DofPass(cmd, d.FlareSrc, d.PFlare, d.FlareW, d.FlareH, push, ok,
					new[] { slotHalf, slotDepth, slotFull, slotGather, slotCoc, slotFull });
			// Without a flare pipeline, the combine reads the source in the flare position instead
			// of a flare target that was never written.
			var slotFlareSrc = d.PFlare != null ? slotFlare : slotFull;
			ok &= DofPass(cmd, d.Dst, d.PCombine, d.Width, d.Height, push, ok,
				new[] { slotFullLin, slotDepth, slotGather, slotFlareSrc, slotCoc, slotFull });

			// Reverses the earlier depth transition. The memory barrier also covers transfer
			// reads, so after this call the output can be copied as well as sampled.
			var depthBarrierBack = DepthBarrier(d.DepthRt.DepthImage, _ctx.DepthAspectFlags,
				ImageLayout.DepthStencilReadOnlyOptimal, ImageLayout.DepthStencilAttachmentOptimal,
				AccessFlags.ShaderReadBit,
				AccessFlags.DepthStencilAttachmentReadBit | AccessFlags.DepthStencilAttachmentWriteBit);
			var postBarrier = new MemoryBarrier
			{
				SType = StructureType.MemoryBarrier,
				SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
				DstAccessMask = AccessFlags.ShaderReadBit | AccessFlags.TransferReadBit
			};
			vk.CmdPipelineBarrier(cmd,
				PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit,
				PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.EarlyFragmentTestsBit
					| PipelineStageFlags.LateFragmentTestsBit | PipelineStageFlags.TransferBit,
				0, 1, &postBarrier, 0, null, 1, &depthBarrierBack);
			return ok;
		}

		/// <summary>
		/// Runs one fullscreen pass. The target is prepared and its render pass opened and closed
		/// even when stillOk is false, so layout handling stays the same while drawing is skipped.
		/// Returns false when the draw was skipped or Draw failed.
		/// </summary>
		private unsafe bool DofPass(CommandBuffer cmd, VkRenderTarget target, VkSceneDofPipeline p,
			int w, int h, float* push, bool stillOk, ReadOnlySpan<VkSceneDofPipeline.Slot> slots)
		{
			target.PrepareForRenderingInCmd(cmd);
			target.BeginRenderPass(cmd);
			bool drawn = stillOk && p.Draw(cmd, w, h, slots, push);
			target.EndRenderPass(cmd);

			// Барьер видимости записанного цвета для выборки следующим проходом.
			var m = new MemoryBarrier
			{
				SType = StructureType.MemoryBarrier,
				SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
				DstAccessMask = AccessFlags.ShaderReadBit
			};
			// Placed after EndRenderPass so the next pass, which samples this target, sees the
			// finished color.
			_ctx.Api.CmdPipelineBarrier(cmd, PipelineStageFlags.ColorAttachmentOutputBit,
				PipelineStageFlags.FragmentShaderBit,
				0, 1, &m, 0, null, 0, null);
			return drawn;
		}

		/// <summary>
		/// Returns the cached pipeline for (mode, color format) and creates it under _dofLock on
		/// the first request. If the target has no render pass, the pipeline is invalid or creation
		/// throws, null is stored. That key then returns null with no retry until DisposeSceneDof
		/// clears the cache.
		/// </summary>
		private VkSceneDofPipeline EnsureDofPipeline(int mode, VkRenderTarget target)
		{
			var key = (mode, target.ColorFormat);
			lock (_dofLock)
			{
				if (_dofPipelines.TryGetValue(key, out var p)) return p;
				VkSceneDofPipeline created = null;
				try
				{
					if (target.VkRenderPass.Handle != 0)
					{
						created = new VkSceneDofPipeline(_ctx, mode);
						created.Create(target.VkRenderPass);
						if (!created.IsValid) { created.Dispose(); created = null; }
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "VkRenderStateManager: конвейер глубины резкости ({Mode}) не создан", mode);
					created?.Dispose();
					created = null;
				}
				_dofPipelines[key] = created;
				return created;
			}
		}

		#endregion

		#region Scene frame G-buffer (deferred geometry/light separation)

		// Живой G-буфер текущего кадра 3D — null вне 3D кадра или если он устарел.
		internal VkSceneGBuffer CurrentSceneGBuffer
		{
			// Returns the buffer only when WrittenFrame equals the current frame counter, so a
			// buffer from an earlier frame reads as null.
			get => _sceneGBuffer != null && _sceneGBuffer.WrittenFrame == _ctx.FrameCounter
				? _sceneGBuffer : null;
		}

		/// <summary>Открывает проход записи G-буфера при входе 3D куска кадра. Для
		/// поддерживаемой цели выделяет буферы по её размеру — при неподдержке
		/// возвращает false, и этот кадр идёт прямым путём.</summary>
		public bool BeginSceneGBufferPrepass()
		{
			// A second Begin while a prepass is open is refused, which keeps Begin and End paired.
			if (_gbufferPassOpen) return false;
			if (!_hasActiveFrame || _activeCmd.Handle == 0) return false;
			// Каркас — отладочный режим; его освещение не разделяется.
			if (_wireframe) return false;
			var target = _inlineOffscreenTarget;
			if (!VkSceneGBuffer.Supports(target)) return false;
			// Другая цель забирает G-буфер только у цели, не использовавшей его 30 кадров.
			if (_sceneGBuffer != null && _sceneGBuffer.TargetId != target.DebugId
				&& _sceneGBuffer.LastUsedFrame >= _ctx.FrameCounter - 30) return false;
			// The 30-frame rule worked through: at frame 100, a buffer owned by another target and
			// last used at frame 75 is kept (75 ≥ 70) and this call returns false. If it was last
			// used at frame 65, it is rebuilt for this target.
			bool lightHalf = DeferredLightHalfResWanted;
			try
			{
				// The buffer is rebuilt when the target, its size, the half-resolution light
				// setting or the haze setting changes. The light list drops its reference before
				// Dispose, so it never points at a destroyed buffer.
				if (_sceneGBuffer == null || _sceneGBuffer.TargetId != target.DebugId
					|| _sceneGBuffer.Width != target.Width || _sceneGBuffer.Height != target.Height
					|| _sceneGBuffer.LightHalfRes != lightHalf
					|| _sceneGBuffer.HazeRegion != DeferredHazeWanted)
				{
					_ctx.FixtureLights.LiveDeferredSource = null;
					_sceneGBuffer?.Dispose();
					_sceneGBuffer = null;
					_sceneGBuffer = VkSceneGBuffer.Create(_ctx, target, EnsureDeferredLightPass(),
						lightHalf, DeferredHazeWanted);
					if (_sceneGBuffer == null) return false;
					// Новый G-буфер сразу публикуется списку светильников.
					_ctx.FixtureLights.LiveDeferredSource = _sceneGBuffer;
					// 24 bytes per pixel is three RGBA16F targets at 8 bytes each. At 1920×1080
					// this logs about 47.5 MB.
					Logger.Info("G-буфер кадра 3D: {W}x{H} (3 × RGBA16F, {Mb:0.0} МБ), цель света {LW}x{LH}",
						target.Width, target.Height,
						(double)target.Width * target.Height * 24 / 1048576.0,
						_sceneGBuffer.LightWidth, _sceneGBuffer.LightHeight);
				}
			}
			catch (Exception ex)
			{
				if (!_gbufferFailedLogged)
				{
					_gbufferFailedLogged = true;
					Logger.Warn(ex, "G-буфер кадра 3D не завёлся — проход глубины идёт без него");
				}
				// On failure the field is cleared, so the next call starts again from creation.
				_sceneGBuffer = null;
				return false;
			}
			// LastUsedFrame feeds the 30-frame ownership test. The target's render pass is ended
			// before the G-buffer pass begins because a command buffer can have only one render
			// pass open at a time.
			_sceneGBuffer.LastUsedFrame = _ctx.FrameCounter;
			target.EndRenderPass(_activeCmd);
			_sceneGBuffer.Begin(_activeCmd);
			_gbufferPassOpen = true;
			return true;
		}

		/// <summary>Close the pass without recording light.</summary>
		public void EndSceneGBufferPrepass()
			=> EndSceneGBufferPrepassCore(null, default);

		/// <summary>
		/// Закрывает проход записи G-буфера и записывает по нему отложенный свет кадра.
		/// </summary>
		public bool EndSceneGBufferPrepass(Vector3 lightPos, Vector3 lightMultiply)
			=> EndSceneGBufferPrepassCore(lightPos, lightMultiply);

		private bool EndSceneGBufferPrepassCore(Vector3? lightPos, Vector3 lightMultiply)
		{
			// With no prepass open, returns false without touching the command buffer. The flag is
			// cleared first, so a repeated End is also a no-op.
			if (!_gbufferPassOpen) return false;
			_gbufferPassOpen = false;
			var target = _inlineOffscreenTarget;
			_sceneGBuffer.End(_activeCmd);
			// Кадр записан независимо от исхода света.
			_sceneGBuffer.WrittenFrame = _ctx.FrameCounter;
			// Light is recorded only by the overload that passes a position. The parameterless End
			// closes the pass with lit false.
			bool lit = lightPos != null && RecordDeferredLight((Vector3)lightPos, lightMultiply);
			// Без inline-цели возобновлять нечего.
			if (target == null) return lit;
			target.PrepareForRenderingInCmd(_activeCmd);
			// Tries to continue the target's earlier render pass and begins a fresh one if that is
			// refused.
			if (!target.BeginRenderPassContinue(_activeCmd))
				target.BeginRenderPass(_activeCmd);
			// Applies the stored viewport again as the dynamic viewport and scissor of the resumed
			// pass.
			RestoreViewportScissor();
			return lit;
		}

		/// <summary>
		/// Записывает отложенный свет по G-буферу в цель света; при дымке в кадре —
		/// второй проход во вторую половину цели света.
		/// </summary>
		private bool RecordDeferredLight(Vector3 lightPos, Vector3 lightMultiply)
		{
			var gb = _sceneGBuffer;
			// Requires the buffer to have a light target and the light render pass created by
			// EnsureDeferredLightPass to exist.
			if (gb == null || !gb.HasLightTarget || _deferredLightPass.Handle == 0) return false;
			bool lightOk = false;
			bool skyOk = false;
			try
			{
				// The deferred light renderer is created lazily and kept until
				// DisposeSceneGBuffer.
				_liveDeferredLight ??= new VkDeferredLightRenderer(_ctx);
				gb.BeginLight(_activeCmd);
				try
				{
					// The light target is split horizontally. The main pass writes x in [0,
					// LightWidth). The haze pass writes a rectangle of the same size starting at x
					// = LightWidth, and it runs only when the main pass succeeded, the buffer has
					// a haze region and the frame has haze.
					var lightRect = new int[] { 0, 0, gb.LightWidth, gb.LightHeight };
					lightOk = _liveDeferredLight.Draw(_activeCmd, _deferredLightPass, lightRect,
						gb.Source(0),
						gb.Source(1),
						gb.Source(2),
						VkDeferredLightPipeline.Output.Packed, lightPos, lightMultiply,
						lightPos, false, 1000f, _ctx.RayQuerySupported,
						true, true,
						gb.LightHalfRes, -1);
					if (lightOk && gb.HazeRegion && FrameHasHaze)
					{
						var frameSwitches = _ctx.SwapchainManager;
						frameSwitches?.MarkActiveFrame(_activeCmd, "глубина + свет (отложенный)");
						skyOk = _liveDeferredLight.Draw(_activeCmd, _deferredLightPass,
							new[] { gb.LightWidth, 0, gb.LightWidth, gb.LightHeight },
							gb.Source(0),
							gb.Source(1),
							gb.Source(2),
							VkDeferredLightPipeline.Output.Packed, lightPos, lightMultiply,
							lightPos, false, 1000f, _ctx.RayQuerySupported,
							true, true, gb.LightHalfRes, gb.LightWidth);
						frameSwitches?.MarkActiveFrame(_activeCmd, "свет в дымке ½");
					}
				}
				finally { gb.EndLight(_activeCmd, lightOk); }
			}
			catch (Exception ex)
			{
				if (!_deferredLightFailedLogged)
				{
					_deferredLightFailedLogged = true;
					Logger.Warn(ex, "Отложенный свет кадра 3D не записался — меши считают свет сами");
				}
				return false;
			}
			// Success also requires the fixture light list to still hold this G-buffer and to
			// accept the mark for the current slot. Only then is DeferredLightFrame stamped, and
			// DeferredHazeFrame only when the haze pass also succeeded.
			if (!lightOk || !_ctx.FixtureLights.HoldsDeferredLight(gb)) return false;
			if (!_ctx.FixtureLights.MarkDeferredLightInCurrentSlot(
					gb.LightHalfRes, skyOk)) return false;
			DeferredLightFrame = _ctx.FrameCounter;
			if (skyOk) DeferredHazeFrame = _ctx.FrameCounter;
			return true;
		}

		// Есть ли в кадре дымка: светильники с дымкой или зарево города.
		private bool FrameHasHaze => _ctx.FixtureLights.HazeLightCount > 0
			|| _ctx.FixtureLights.CityGlowWritten;

		private static bool DeferredLightHalfResWanted =>
			SceneFrameSwitches.IsOn(SceneFramePass.DeferredLightHalfRes);

		private Silk.NET.Vulkan.RenderPass EnsureDeferredLightPass()
		{
			// Created once and reused. The handle returns to default only in DisposeSceneGBuffer.
			if (_deferredLightPass.Handle == 0)
				_deferredLightPass = VkSceneGBuffer.CreateLightRenderPass(_ctx);
			return _deferredLightPass;
		}

		private void RestoreViewportScissor()
		{
			var vp = _viewport;
			// _viewport holds X, Y, width and height, and with fewer than four values nothing is
			// set. Negative sizes become zero in the scissor, whose extent is unsigned.
			if (vp == null || vp.Length < 4) return;
			var v = new Viewport { X = vp[0], Y = vp[1], Width = vp[2], Height = vp[3], MinDepth = 0f, MaxDepth = 1f };
			unsafe { _ctx.Api.CmdSetViewport(_activeCmd, 0, 1, &v); }
			var s = new Rect2D
			{
				Offset = new Offset2D(vp[0], vp[1]),
				Extent = new Extent2D((uint)Math.Max(0, vp[2]), (uint)Math.Max(0, vp[3]))
			};
			unsafe { _ctx.Api.CmdSetScissor(_activeCmd, 0, 1, &s); }
		}

		/// <summary>Draws a mesh into the open G-buffer pass through the scene renderer.</summary>
		private bool DrawDepthOnlyIntoGBuffer(nint vertices, int vertexCount, nint indices,
			int indexCount, ref Matrix4 mvp, ref Matrix4 model, long contentStamp,
			float packedSpecular, MeshIndexRange range)
		{
			// The scene renderer is created on first use. The mesh is drawn with _activeRenderPass
			// and the current viewport array.
			_sceneRenderer ??= new VkSceneRenderer(_ctx);
			return _sceneRenderer.RenderMeshGBuffer(_activeCmd, _activeRenderPass, _viewport,
				vertices, vertexCount, indices, indexCount, ref mvp, ref model, contentStamp,
				packedSpecular, range);
		}

		/// <summary>Drops G-buffer and lighting pipeline — device teardown.</summary>
		internal void DisposeSceneGBuffer()
		{
			// Светильники не должны ссылаться на уничтожаемый G-буфер.
			_ctx.FixtureLights.LiveDeferredSource = null;
			_sceneGBuffer?.Dispose();
			_sceneGBuffer = null;
			_liveDeferredLight?.Dispose();
			_liveDeferredLight = null;
			// The light render pass is unregistered and queued for deferred destruction rather
			// than destroyed at once.
			if (_deferredLightPass.Handle != 0)
			{
				_ctx.UnregisterRenderPassRecipe(_deferredLightPass);
				_ctx.DeferDestroyRenderPass(_deferredLightPass);
				_deferredLightPass = default;
			}
		}

		#endregion

		#region Scene frame depth + Hi-Z

		internal long SceneHiZRecords { get; private set; }

		/// <inheritdoc />
		public void RequestSceneHiZ(in Matrix4d viewProjection, in Vector3d eye)
		{
			// Просьба сбрасывается при каждом вызове: прошлая просьба не наследуется.
			_hiZPending = false;
			_hiZPendingTarget = null;
			// After a previous Hi-Z failure, or with no active frame, the call returns here and
			// leaves no request pending.
			if (_hiZFailed || !_hasActiveFrame) return;
			var target = _inlineOffscreenTarget;
			// Only inline offscreen targets with a depth attachment and a readable depth view.
			if (target is not { HasDepthAttachment: true }) return;
			if (target.DepthSampleView.Handle == 0) return;
			if (!InLiveFrameBuffer()) return;
			// The request only stores the target, key, matrix and eye position; nothing is
			// recorded into the command buffer here.
			_hiZPending = true;
			_hiZPendingTarget = target;
			// The key names the active swapchain frame, or "offscreen" when there is no swapchain
			// manager or it has no key.
			_hiZPendingKey = _ctx.SwapchainManager?.ActiveFrameKey ?? "offscreen";
			_hiZPendingVp = viewProjection;
			_hiZPendingEye = eye;
		}
		#endregion
    }
}
