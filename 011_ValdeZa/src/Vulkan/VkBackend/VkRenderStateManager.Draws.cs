/*
 * Records immediate draws into the Vulkan command buffer of the frame currently being recorded,
 * for this part of a partial render-state manager. Most draw methods follow the same path: return
 * quietly unless a frame is active and the needed pipeline exists and reports valid, turn an
 * integer texture id into a Vulkan texture through the graphics device, then hand the command
 * buffer, matrices and image view/sampler to one pipeline object that records the draw. Line,
 * triangle and mesh draws share the line pipeline. Scene-frame and HDR composite draws share an
 * FXAA pipeline, picked by whether an inline offscreen target is active. The constructor wires
 * framebuffer eviction into the context and publishes this instance through Instance.
 */
using NorraNia.Extension;
using ValdeZa.Vulkan.VkBackend.Fsr3;
using NLog;
using OpenTK.Mathematics;
using Prism.Ioc;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using TorveRia.Common.Structs;
using TorveRia.Common.Utils;
using PrimitiveTopology = TorveRia.Common.Enums.Graphics.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend
{
	/// <summary>
	/// Vulkan implementation of IRenderStateManager:
	/// - Blend state (blend factors, depth mask)
	/// - DrawElements stub (not used in VK renderer)
	/// - Texture blit
	/// - Utility draws: fullscreen quad, color quad, gradient quad, mesh
	/// </summary>
	public sealed partial class VkRenderStateManager : IRenderStateManager
	{
		/// <summary>
		/// Cache of frame-accumulate pipelines, one per colour format and flag pair, so each
		/// combination is built once and reused.
		/// </summary>
		private readonly Dictionary<(TextureFormat, bool), VkFrameAccumulatePipeline> _captureAccumulatePipelines =
			new Dictionary<(TextureFormat, bool), VkFrameAccumulatePipeline>();
		/// <summary>
		/// Stack of saved frames; last pushed is first restored.
		/// </summary>
		private readonly Stack<SavedFrame> _savedFrames = new Stack<SavedFrame>();
		/// <summary>
		/// Source blend factors start at One for both colour and alpha.
		/// </summary>
		private BlendFactor _blendSrcRgb = BlendFactor.One;
		private BlendFactor _blendSrcAlpha = BlendFactor.One;
		private bool _depthMask = true;
		/// <summary>
		/// Four viewport integers, initialised to 0, 0, 1, 1.
		/// </summary>
		private int[] _viewport = new int[] { 0, 0, 1, 1 };
		private readonly Dictionary<int, object> _resources = new Dictionary<int, object>();
		/// <summary>
		/// Offscreen framebuffers cached per three-int key; EvictOffscreenFramebuffer, registered
		/// in the constructor, drops entries when textures are evicted.
		/// </summary>
		private readonly Dictionary<(int, int, int), Framebuffer> _offscreenFbCache =
			new Dictionary<(int, int, int), Framebuffer>();
		private readonly Dictionary<int, int> _textureBindings = new Dictionary<int, int>();
		private ColorGradingSettings _colorGrading = ColorGradingSettings.Neutral;
		/// <summary>
		/// FSR3 compose pipelines keyed by format, flag and an int, guarded by _fsr3Lock below.
		/// </summary>
		private readonly Dictionary<(TextureFormat, bool, int), VkFsr3ComposePipeline> _fsr3ComposePipelines =
			new Dictionary<(TextureFormat, bool, int), VkFsr3ComposePipeline>();
		private readonly object _fsr3Lock = new object();
		private readonly Dictionary<(TextureFormat, int, bool), HdrPipelineSet> _hdrPipelines =
			new Dictionary<(TextureFormat, int, bool), HdrPipelineSet>();
		/// <summary>
		/// Inline FXAA pipelines keyed by format, flag and an int; access goes through
		/// _inlineFxaaLock.
		/// </summary>
		private readonly Dictionary<(TextureFormat, bool, int), VkFxaaPipeline> _inlineFxaaPipelines =
			new Dictionary<(TextureFormat, bool, int), VkFxaaPipeline>();
		private readonly object _inlineFxaaLock = new object();
		private readonly ObjectMotionTracker _objectMotionTracker = new ObjectMotionTracker();
		private readonly List<ObjectMotionNote> _objectMotionNotes = new List<ObjectMotionNote>();
		private readonly List<ObjectMotionTracker.Moved> _objectMotionMoved = new List<ObjectMotionTracker.Moved>();
		private readonly List<ObjectMotionDraw> _objectMotionDraws = new List<ObjectMotionDraw>();
		/// <summary>
		/// Reusable 64 KiB byte buffer for object-motion data, held so it is not reallocated per
		/// frame.
		/// </summary>
		private byte[] _objectMotionStaging = new byte[65536];
		/// <summary>
		/// -1 is the initial frame stamp, below any frame number counted up from zero.
		/// </summary>
		private long _objectMotionArmedFrame = -1L;
		private readonly Dictionary<(int, int, int, int), Framebuffer> _offscreenFbCacheDual =
			new Dictionary<(int, int, int, int), Framebuffer>();
		private readonly Stopwatch _csAsyncDiagLogTimer = Stopwatch.StartNew();
		public float DistantPixelGrowthExponent { get; set; } = 1.0f;
		private readonly Dictionary<(int, TextureFormat), VkSceneDofPipeline> _dofPipelines =
			new Dictionary<(int, TextureFormat), VkSceneDofPipeline>();
		private readonly object _dofLock = new object();
		internal long DeferredLightFrame { get; private set; } = -1L;
		internal long DeferredHazeFrame { get; private set; } = -1L;
		private readonly Dictionary<string, HiZRingState> _hiZRings = new Dictionary<string, HiZRingState>();
		private readonly Dictionary<int, LuminanceMeter> _luminanceMeters = new Dictionary<int, LuminanceMeter>();
		/// <summary>
		/// Concurrent queue, so ints can be enqueued from other threads and drained later on the
		/// render thread.
		/// </summary>
		private readonly ConcurrentQueue<int> _luminanceReleases = new ConcurrentQueue<int>();
		private readonly Dictionary<(TextureFormat, bool), VkSceneTaaPipeline> _sceneTaaPipelines =
			new Dictionary<(TextureFormat, bool), VkSceneTaaPipeline>();
		private readonly object _sceneTaaLock = new object();
		/// <summary>
		/// Half of long.MinValue rather than MinValue, so subtracting a frame number from these
		/// stamps cannot wrap around.
		/// </summary>
		private long _screenAoOwnerFrame = long.MinValue / 2;
		private long _screenAoLastWantedFrame = long.MinValue / 2;
		private long _screenColorLastWantedFrame = long.MinValue / 2;
		private long _screenColorRetakeFrame = long.MinValue / 2;
		private long _screenAoDeferredFrame = long.MinValue / 2;
		/// <summary>
		/// Fixed array of eight texture slots.
		/// </summary>
		private readonly VkTexture[] _windowProjectorTextures = new VkTexture[8];

		public void DrawElements(PrimitiveTopology topology, int count)
		{
			// No-op: VK draws are recorded through pipeline-specific draw methods
		}
		/// <summary>
		/// Draws a 2D line list through the line pipeline; outside a frame or without a valid
		/// pipeline the call does nothing and reports nothing.
		/// </summary>
		internal void DrawLineList(Matrix4 mvp, float[] vertices, int vertexCount,
			Color color, float lineWidth = 1f)
		{
			var pipe = ResolveLinePipeline();
			if (!_hasActiveFrame || pipe == null || !pipe.IsValid)
			{
				return;
			}
			pipe.DrawLines(_activeCmd, mvp, color, vertices, vertexCount, lineWidth);
		}
		internal void DrawLineStrip(Matrix4 mvp, float[] vertices, int vertexCount,
			Color color, float lineWidth = 1f)
		{
			var pipe = ResolveLinePipeline();
			if (!_hasActiveFrame || pipe == null || !pipe.IsValid) { return; }
			pipe.DrawLineStrip(_activeCmd, mvp, color, vertices, vertexCount, lineWidth);
		}
		/// <summary>3D variant of <see cref="DrawLineStrip"/>.</summary>
		internal void DrawLineStrip3D(Matrix4 mvp, float[] vertices, int vertexCount,
			Color color, float lineWidth = 1f)
		{
			var pipe = ResolveLinePipeline();
			if (!_hasActiveFrame || pipe == null || !pipe.IsValid) { return; }
			pipe.DrawLineStrip3D(_activeCmd, mvp, color, vertices, vertexCount, lineWidth);
		}
		/// <summary>
		/// Short overload that defaults the style to LineDrawStyle.Overlay.
		/// </summary>
		internal void DrawLineList3D(Matrix4 mvp, float[] vertices, int vertexCount,
			Color color, float lineWidth = 1f) =>
			DrawLineList3D(mvp, vertices, vertexCount, color, lineWidth, LineDrawStyle.Overlay);
		internal void DrawLineList3D(Matrix4 mvp, float[] vertices, int vertexCount,
			Color color, float lineWidth, LineDrawStyle style)
		{
			var pipe = ResolveLinePipeline();
			if (!_hasActiveFrame || pipe == null || !pipe.IsValid) { return; }
			pipe.DrawLines3D(_activeCmd, mvp, color, vertices, vertexCount, lineWidth, style);
		}
		/// <summary>
		/// Triangles also go through the line pipeline; clearsBloomMask is passed through
		/// unchanged.
		/// </summary>
		internal void DrawTriangleList3D(Matrix4 mvp, float[] vertices, int vertexCount,
			Color color, bool clearsBloomMask = false)
		{
			var pipe = ResolveLinePipeline();
			if (!_hasActiveFrame || pipe == null || !pipe.IsValid) { return; }
			pipe.DrawTriangleList3D(_activeCmd, mvp, color, vertices, vertexCount, clearsBloomMask);
		}
		/// <summary>
		/// Debug logging on every branch shares _fsqDiagCount, so only the first five calls across
		/// all branches produce a message.
		/// </summary>
		public void DrawFullScreenQuad(int textureId, Matrix4 mvp)
		{
			if (!_hasActiveFrame || _texturedQuadPipeline == null || !_texturedQuadPipeline.IsValid)
			{
				if (_fsqDiagCount < 5)
				{
					_fsqDiagCount++;
					Logger.Debug("DrawFullScreenQuad: skip — hasFrame={F} pipeline={P} valid={V}",
						_hasActiveFrame, _texturedQuadPipeline != null,
						_texturedQuadPipeline?.IsValid);
				}
				return;
			}
			var tex = _graphicsDevice?.ResolveTexture(textureId);
			if (tex == null)
			{
				if (_fsqDiagCount < 5)
				{
					_fsqDiagCount++;
					Logger.Debug("DrawFullScreenQuad: ResolveTexture returned null for id={Id}",
						textureId);
				}
				return;
			}
			if (_fsqDiagCount < 5)
			{
				_fsqDiagCount++;
				Logger.Debug("DrawFullScreenQuad: OK textureId={Id} tex={W}x{H} layout={L} cmd={Cmd}",
					textureId, tex.Width, tex.Height, tex.CurrentLayout, _activeCmd.Handle);
			}

			// Unit quad: size = (2, 2) after Translate(-1,-1) covers the whole NDC range.
			var quadMvp = Matrix4.CreateTranslation(-1f, -1f, 0f) * mvp;
			// UV scale 1,1 and zero offsets sample the whole texture across a 2×2 quad.
			_texturedQuadPipeline.Draw(_activeCmd, quadMvp,
				new Vector2(2f, 2f), 1f, tex.DebugId, tex.VkImageView, tex.VkSampler,
				1f, 1f, 0f, 0f, false, "FullScreenQuad");
		}
		public void DrawFullScreenQuad(int textureId, Matrix4 mvp, Vector2[] uv)
		{
			if (!_hasActiveFrame || _texturedQuadPipeline == null || !_texturedQuadPipeline.IsValid) { return; }
			if (uv == null || uv.Length != 4) { return; }
			var tex = _graphicsDevice?.ResolveTexture(textureId);
			if (tex == null)
			{
				Logger.Warn("DrawFullScreenQuad(uv): ResolveTexture failed for textureId={Id}", textureId);
				return;
			}
			// uv[0]=(0,1) uv[1]=(u_max,1) uv[2]=(u_max,v_max) uv[3]=(0,v_max)
			// effectiveUVScale = (uv[1].X, uv[2].Y) = (u_max, v_max)
			float u_max = uv[1].X;
			// Only uv[1].X and uv[2].Y are read; uv[0] and uv[3] are ignored. Example:
			// uv[1]=(0.75,1), uv[2]=(0.75,0.5) gives a UV scale of 0.75 by 0.5, so the quad
			// samples only the lower-left 75 % by 50 % of the texture.
			float v_max = uv[2].Y;
			var quadMvp = Matrix4.CreateTranslation(-1f, -1f, 0f) * mvp;
			_texturedQuadPipeline.Draw(_activeCmd, quadMvp,
				new Vector2(2f, 2f), 1f, tex.DebugId, tex.VkImageView, tex.VkSampler,
				u_max, v_max, 0f, 0f, false, "FullScreenQuadUV");
		}
		public void DrawFullScreenQuad(ITexture texture, Matrix4 mvp, Vector2[] uv)
		{
			if (!_hasActiveFrame || _texturedQuadPipeline == null || !_texturedQuadPipeline.IsValid) { return; }
			if (texture == null || uv == null || uv.Length != 4) { return; }
			var tex = texture as VkTexture;
			// A texture that is not a VkTexture is redrawn through the integer-id overload, using
			// its NativeHandle cast to int as the id.
			if (tex == null) { DrawFullScreenQuad((int)texture.NativeHandle, mvp, uv); return; }
			float u_max = uv[1].X;
			float v_max = uv[2].Y;
			var quadMvp = Matrix4.CreateTranslation(-1f, -1f, 0f) * mvp;
			_texturedQuadPipeline.Draw(_activeCmd, quadMvp,
				new Vector2(2f, 2f), 1f, tex.DebugId,
				tex.VkImageView, tex.VkSampler, u_max, v_max, 0f, 0f, false, "FullScreenQuadITex");
		}
		/// <summary>
		/// Delegates to the device's BlitTextures with multiply as the scale factor; nothing is
		/// drawn into the active command buffer here.
		/// </summary>
		public void MultiplyTexture(int srcTexture, int dstTexture, int fbo, Size size, float multiply)
		{
			if (_graphicsDevice == null) { return; }
			_graphicsDevice.BlitTextures(srcTexture, dstTexture, multiply);
		}
		public void DrawTexturedQuadWithTransform(int textureId, Matrix4d modelTransform, Matrix4 viewProjection, float opacity = 1f)
		{
			if (!_hasActiveFrame || _texturedQuadPipeline == null || !_texturedQuadPipeline.IsValid) { return; }
			if (textureId == 0) { return; }
			var tex = _graphicsDevice?.ResolveTexture(textureId);
			if (tex == null) { return; }
			// Translating by -0.5 centres the 1×1 quad on the model origin (it spans -0.5..0.5)
			// before the double-precision model transform is converted to float and applied.
			var mvp = Matrix4.CreateTranslation(-0.5f, -0.5f, 0f)
					* modelTransform.ToFloat() * viewProjection;
			_texturedQuadPipeline.Draw(_activeCmd, mvp,
				new Vector2(1f, 1f), opacity, tex.DebugId, tex.VkImageView, tex.VkSampler,
				1f, 1f, 0f, 0f, false, "QuadTransform");
		}

		// ── Utility draws ──
		public void DrawColorQuad(Matrix4 mvp, Vector2 size, Color color)
		{
			// Each colour byte is divided by 255, so 128 becomes about 0.502 and 255 becomes 1.0.
			if (!_hasActiveFrame || _colorQuadPipeline == null || !_colorQuadPipeline.IsValid) { return; }
			_colorQuadPipeline.Draw(_activeCmd, mvp, size,
				color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
		}
		public void DrawGradientQuad(Matrix4 mvp, Vector2 size, Color colorLeft, Color colorRight)
		{
			if (!_hasActiveFrame || _colorQuadPipeline == null || !_colorQuadPipeline.IsValid) { return; }
			// Same colour-quad pipeline, but eight floats are passed: left colour then right
			// colour.
			_colorQuadPipeline.Draw(_activeCmd, mvp, size,
				colorLeft.R / 255f, colorLeft.G / 255f, colorLeft.B / 255f, colorLeft.A / 255f,
				colorRight.R / 255f, colorRight.G / 255f, colorRight.B / 255f, colorRight.A / 255f);
		}
		public void RenderFilledMesh(Matrix4 mvp, IMesh mesh, Color color, float lineWidth = 1f)
		{
			var pipe = ResolveLinePipeline();
			if (!_hasActiveFrame || pipe == null || !pipe.IsValid) { return; }
			var vkMesh = mesh as VkMesh;
			// Only VkMesh instances are drawable here; other IMesh types, or meshes with no
			// vertices, are ignored.
			if (vkMesh == null || vkMesh.Vertices == null || vkMesh.VertexCount <= 0) { return; }
			if (vkMesh.Components != 2) { return; } // only 2D meshes supported on VK yet
			// Each supported topology maps to the matching line-pipeline call; any other topology
			// falls to default and draws nothing.
			switch (vkMesh.Topology)
			{
				case PrimitiveTopology.TriangleStrip:
					pipe.DrawTriangleStrip(_activeCmd, mvp, color, vkMesh.Vertices, vkMesh.VertexCount);
					break;
				case PrimitiveTopology.Triangles:
					pipe.DrawTriangleList(_activeCmd, mvp, color, vkMesh.Vertices, vkMesh.VertexCount);
					break;
				case PrimitiveTopology.LineStrip:
					pipe.DrawLineStrip(_activeCmd, mvp, color, vkMesh.Vertices, vkMesh.VertexCount);
					break;
				case PrimitiveTopology.Lines:
					pipe.DrawLines(_activeCmd, mvp, color, vkMesh.Vertices, vkMesh.VertexCount);
					break;
				default:
					break;
			}
		}

		public void RenderAaTriangles(Matrix4 mvp, float[] vertices, int vertexCount, Color color,
			bool clearBloomMask = false)
		{
			var pipe = ResolveLinePipeline();
			if (!_hasActiveFrame || pipe == null || !pipe.IsValid) { return; }
			if (vertices == null || vertexCount <= 0) { return; }
			// With the AA shape pipeline the triangles are drawn with their coverage; without it
			// only fully covered triangles are drawn, through the fallback below.
			if (pipe.IsAaShapeValid)
			{
				pipe.DrawAaTriangleList(_activeCmd, mvp, color, vertices, vertexCount, clearBloomMask);
			}
			else
			{
				DrawOpaqueCoreFallback(mvp, vertices, vertexCount, color);
			}
		}
		/// <summary>
		/// Input is three floats per vertex (x, y, coverage); output keeps two floats per vertex,
		/// so vertexCount*2 is always enough room. Example: six vertices with coverages 1,1,1 then
		/// 1,0.5,1 keep only the first triangle, giving coreCount 3.
		/// </summary>
		private void DrawOpaqueCoreFallback(Matrix4 mvp, float[] vertices, int vertexCount, Color color)
		{
			// No AA shape pipeline: draw only the fully covered triangles as plain geometry.
			var core = new float[vertexCount * 2];
			int coreCount = 0;
			// i + 2 < vertexCount stops before a trailing partial triangle, so one or two leftover
			// vertices are dropped.
			for (int i = 0; i + 2 < vertexCount; i += 3)
			{
				// Triangles whose three coverage values exceed 0.99 are fully opaque; keep only those.
				bool opaque = vertices[i * 3 + 2] > 0.99f
							&& vertices[(i + 1) * 3 + 2] > 0.99f
							&& vertices[(i + 2) * 3 + 2] > 0.99f;
				if (!opaque) { continue; }
				for (int v = 0; v < 3; v++)
				{
					core[coreCount * 2] = vertices[(i + v) * 3];
					core[coreCount * 2 + 1] = vertices[(i + v) * 3 + 1];
					coreCount++;
				}
			}
			if (coreCount > 0)
			{
				var pipe = ResolveLinePipeline();
				// Pipeline is resolved again here; a null result skips the draw.
				pipe?.DrawTriangleList(_activeCmd, mvp, color, core, coreCount);
			}
		}
		/// <summary>
		/// preserveDestAlpha is only a request: it takes effect only when the keep-alpha pipeline
		/// is valid and no inline target, scene capture target or offscreen render pass is active.
		/// </summary>
		public void RenderTexturedQuad(Vector4[] vertices, Vector4[] uvs, int textureId, Matrix4 mvp, float opacity = 1f, bool preserveDestAlpha = false)
		{
			if (!_hasActiveFrame) { return; }
			// The keep-alpha variant is only used when no offscreen target or pass is active;
			// otherwise the alpha-blended pipeline is used.
			var pipe = preserveDestAlpha
						  && _texturedQuadPipelineKeepAlpha != null
						  && _texturedQuadPipelineKeepAlpha.IsValid
						  && _inlineOffscreenTarget == null
						  && _sceneCaptureRT == null
						  && !IsOffscreenRenderPassActive
					? _texturedQuadPipelineKeepAlpha
					: _texturedQuadPipeline;
			if (pipe == null || !pipe.IsValid) { return; }
			if (vertices == null || vertices.Length < 4 || textureId == 0) { return; }
			var tex = _graphicsDevice?.ResolveTexture(textureId);
			if (tex == null) { return; }

			// Only X and Y of the four vertices are read. Example: v0.Y=-0.5, v1=(-0.5,0.5),
			// v2.X=0.5 gives position (-0.5,-0.5) and size (1,1).
			float posX = vertices[1].X;   // TL corner of displayed region
			float posY = vertices[0].Y;   // top edge NDC Y
			float sizeX = vertices[2].X - vertices[1].X;
			float sizeY = vertices[1].Y - vertices[0].Y;

			// UV scale is the largest UV coordinate on each axis.
			float scaleX = 1f, scaleY = 1f;
			// Missing or short UV arrays keep scale 1,1. Example: UVs of 0, 0.5 and 1 on X give
			// scaleX 1.
			if (uvs != null && uvs.Length >= 4)
			{
				scaleX = Math.Max(Math.Max(uvs[0].X, uvs[1].X), Math.Max(uvs[2].X, uvs[3].X));
				scaleY = Math.Max(Math.Max(uvs[0].Y, uvs[1].Y), Math.Max(uvs[2].Y, uvs[3].Y));
			}
			var model = OpenTK.Mathematics.Matrix4.CreateTranslation(posX, posY, 0f);
			var adjustedMvp = model * mvp;
			pipe.Draw(_activeCmd, adjustedMvp,
				new Vector2(sizeX, sizeY), opacity,
				tex.DebugId, tex.VkImageView, tex.VkSampler,
				scaleX, scaleY, 0f, 0f, false, "RenderTexturedQuad");
		}
		/// <summary>
		/// Inline offscreen target takes priority over the scene capture target. With neither, the
		/// default pipeline is used. An offscreen target is accepted only if it is Rgba8,
		/// single-sample, has no depth and has one colour texture.
		/// </summary>
		private VkMappingChannelsPipeline ResolveMappingChannelsPipeline()
		{
			var offscreen = _inlineOffscreenTarget ?? _sceneCaptureRT;
			if (offscreen == null)
			{
				return _mappingChannelsPipeline;
			}
			if (offscreen.ColorFormat == TextureFormat.Rgba8
				&& !offscreen.HasDepthAttachment
				&& !offscreen.IsMultisampled
				&& offscreen.SecondColorTexture == null)
			{
				return EnsureOffscreenMappingChannelsPipeline();
			}
			// The flag is set on first failure and not cleared here, so the warning appears at
			// most once per instance while later draws are still skipped.
			if (!_mappingChannelsIncompatWarned)
			{
				_mappingChannelsIncompatWarned = true;
				Logger.Warn("BlendMappingChannels: active offscreen render target " +
					"({Fmt}, depth={D}, msaa={M}) has no compatible mapping-channels pipeline — " +
					"draw skipped",
					offscreen.ColorFormat, offscreen.HasDepthAttachment, offscreen.IsMultisampled);
			}
			return null;
		}
		/// <summary>
		/// When only one of the two textures resolves, it is bound in both the RGB and W slots, so
		/// the ?? chains below never dereference a null texture.
		/// </summary>
		public void BlendMappingChannels(
			int textureRgbId, int textureWId,
			Vector4 channelEnabled, Vector4 channelIntensity,
			Vector3 whiteColor, Vector3 white1Color, Vector3 white2Color)
		{
			var pipe = ResolveMappingChannelsPipeline();
			if (!_hasActiveFrame || pipe == null || !pipe.IsValid) { return; }
			var rgb = _graphicsDevice?.ResolveTexture(textureRgbId);
			var wTex = _graphicsDevice?.ResolveTexture(textureWId);
			if (rgb == null && wTex == null) { return; }

			// Fold channelEnabled × channelIntensity into one vec4.
			var combined = new Vector4(
				channelEnabled.X * channelIntensity.X,
				channelEnabled.Y * channelIntensity.Y,
				channelEnabled.Z * channelIntensity.Z,
				channelEnabled.W * channelIntensity.W);
			// Fullscreen quad in NDC.
			var mvp = Matrix4.CreateScale(2f, 2f, 1f)
					* Matrix4.CreateTranslation(-1f, -1f, 0f);
			pipe.Draw(_activeCmd, mvp, combined,
				whiteColor, white1Color, white2Color,
				rgb?.DebugId ?? wTex.DebugId,
				rgb?.VkImageView ?? wTex.VkImageView,
				rgb?.VkSampler ?? wTex.VkSampler,
				wTex?.DebugId ?? rgb.DebugId,
				wTex?.VkImageView ?? rgb.VkImageView,
				wTex?.VkSampler ?? rgb.VkSampler,
				0f, 0f,
				BlendColorSpace.IsLinear);
		}
		/// <summary>
		/// Same binding rules as BlendMappingChannels, but the caller supplies the MVP, intensity
		/// is used without an enable mask, and desaturate and dim are forwarded instead of zero.
		/// </summary>
		public void DrawMappingChannelsPositioned(
			int textureRgbId, int textureWId,
			Matrix4 mvp,
			Vector4 channelIntensity,
			Vector3 whiteColor, Vector3 white1Color, Vector3 white2Color,
			float desaturate = 0f, float dim = 0f)
		{
			var pipe = ResolveMappingChannelsPipeline();
			if (!_hasActiveFrame || pipe == null || !pipe.IsValid) { return; }
			var rgb = _graphicsDevice?.ResolveTexture(textureRgbId);
			var wTex = _graphicsDevice?.ResolveTexture(textureWId);
			if (rgb == null && wTex == null) { return; }
			pipe.Draw(_activeCmd, mvp, channelIntensity,
				whiteColor, white1Color, white2Color,
				rgb?.DebugId ?? wTex.DebugId,
				rgb?.VkImageView ?? wTex.VkImageView,
				rgb?.VkSampler ?? wTex.VkSampler,
				wTex?.DebugId ?? rgb.DebugId,
				wTex?.VkImageView ?? rgb.VkImageView,
				wTex?.VkSampler ?? rgb.VkSampler,
				desaturate, dim,
				BlendColorSpace.IsLinear);
		}
		// Sized variant: bindable by integer texture id, draws a quad of explicit
		// pixel size transformed by MVP.
		internal void DrawTexturedQuadSized(int textureId, Size size, Matrix4 mvp, float opacity)
		{
			if (!_hasActiveFrame || _texturedQuadPipeline == null || !_texturedQuadPipeline.IsValid) { return; }
			if (textureId == 0) { return; }
			var tex = _graphicsDevice?.ResolveTexture(textureId);
			if (tex == null) { return; }
			_texturedQuadPipeline.Draw(_activeCmd, mvp,
				new Vector2(size.Width, size.Height), opacity,
				tex.DebugId, tex.VkImageView, tex.VkSampler,
				1f, 1f, 0f, 0f, false, "TexturedQuadSized");
		}
		/// <summary>
		/// Identical to DrawTexturedQuadSized apart from a fixed opacity of 1 and passing true for
		/// the pipeline flag before the label.
		/// </summary>
		public void DrawQualityUpscaleQuad(int textureId, Size size, Matrix4 mvp)
		{
			if (!_hasActiveFrame || _texturedQuadPipeline == null || !_texturedQuadPipeline.IsValid) { return; }
			if (textureId == 0) { return; }
			var tex = _graphicsDevice?.ResolveTexture(textureId);
			if (tex == null) { return; }
			_texturedQuadPipeline.Draw(_activeCmd, mvp,
				new Vector2(size.Width, size.Height), 1f,
				tex.DebugId, tex.VkImageView, tex.VkSampler,
				1f, 1f, 0f, 0f, true, "QualityUpscale");
		}
		/// <summary>
		/// Both wrappers return true only when a draw was recorded, so callers can fall back to
		/// another path on false.
		/// </summary>
		public bool DrawSceneFxaa(int textureId, Size srcSize, float subpix = 0.75f) =>
			DrawSceneFrameThroughFxaa(textureId, srcSize, true, subpix);
		public bool DrawSceneFrame(int textureId, Size srcSize) =>
			DrawSceneFrameThroughFxaa(textureId, srcSize, false, 0f);
		/// <summary>
		/// Inside an inline offscreen target an FXAA pipeline for that target is used; otherwise
		/// the swapchain's FXAA pipeline. Texel size is the reciprocal of the source size, e.g.
		/// 1920 wide gives about 0.000521.
		/// </summary>
		private bool DrawSceneFrameThroughFxaa(int textureId, Size srcSize, bool smooth, float subpix)
		{
			if (!_hasActiveFrame) { return false; }
			if (textureId == 0 || srcSize.Width <= 0 || srcSize.Height <= 0) { return false; }
			var fxaa = _inlineOffscreenTarget != null
				? FxaaPipelineForInlineTarget()
				: _ctx.SwapchainManager?.FxaaPipeline;
			if (fxaa == null || !fxaa.IsValid) { return false; }
			var tex = _graphicsDevice?.ResolveTexture(textureId);
			if (tex == null) { return false; }
			// Unreachable edge thresholds turn the pass into a plain copy when smoothing is off.
			float edgeThreshold = smooth ? 0.166f : 1e9f;
			float edgeThresholdMin = smooth ? 0.0833f : 1e9f;
			// Plain-frame path passes tone mode 0, exposure 1, emissive gain 1 and no colour
			// grading; skip-pixels is only requested when smoothing is on and
			// PixelFixtureFxaa.SkipPixels is set.
			fxaa.Draw(_activeCmd, 1f / srcSize.Width, 1f / srcSize.Height, 1f, 1f,
				smooth ? subpix : 0f, edgeThreshold, edgeThresholdMin,
				tex.DebugId, tex.VkImageView, tex.VkSampler,
				0, 1f, 1f, 2f, 0f, null,
				smooth && PixelFixtureFxaa.SkipPixels);
			return true;
		}
		public bool DrawSceneHdrComposite(int textureId, Size srcSize, bool antialias, int toneMode,
			float exposure, float emissiveGain, float highlightThreshold = 0f)
		{
			if (!_hasActiveFrame) { return false; }
			if (textureId == 0 || srcSize.Width <= 0 || srcSize.Height <= 0) { return false; }
			// Only tone modes 1 and 2 are handled; any other value returns false before any
			// pipeline or texture is touched.
			if (toneMode != 1 && toneMode != 2) { return false; }
			var fxaa = _inlineOffscreenTarget != null
				? FxaaPipelineForInlineTarget()
				: _ctx.SwapchainManager?.FxaaPipeline;
			if (fxaa == null || !fxaa.IsValid) { return false; }
			var tex = _graphicsDevice?.ResolveTexture(textureId);
			if (tex == null) { return false; }
			float edgeThreshold = antialias ? 0.166f : 1e9f;
			float edgeThresholdMin = antialias ? 0.0833f : 1e9f;
			// Same FXAA pipeline as the plain frame, but the caller's tone mode, exposure,
			// emissive gain and highlight threshold are forwarded together with the current colour
			// grading settings.
			fxaa.Draw(_activeCmd, 1f / srcSize.Width, 1f / srcSize.Height, 1f, 1f,
				antialias ? 0.75f : 0f, edgeThreshold, edgeThresholdMin,
				tex.DebugId, tex.VkImageView, tex.VkSampler,
				toneMode, exposure, emissiveGain, 0.9f, highlightThreshold,
				(ColorGradingSettings?)_colorGrading,
				antialias && PixelFixtureFxaa.SkipPixels);
			return true;
		}
		/// <summary>
		/// Outline drawn from a mask texture; the mask's reciprocal size gives the texel step used
		/// with thicknessPx. mainColor defaults to all zeros.
		/// </summary>
		public void DrawSelectionOutline(int maskTextureId, Size maskSize, Vector4 color, float thicknessPx,
			Vector4 mainColor = default, float mainMaskId = 2f)
		{
			if (!_hasActiveFrame) { return; }
			if (maskTextureId == 0 || maskSize.Width <= 0 || maskSize.Height <= 0) { return; }
			var pipe = _ctx.SwapchainManager?.SelectionOutlinePipeline;
			if (pipe == null || !pipe.IsValid) { return; }
			var mask = _graphicsDevice?.ResolveTexture(maskTextureId);
			if (mask == null) { return; }
			pipe.Draw(_activeCmd, color.X, color.Y, color.Z, color.W, 1f, 1f,
				1f / maskSize.Width, 1f / maskSize.Height, thicknessPx, 0.002f,
				mainColor.X, mainColor.Y, mainColor.Z, mainColor.W, mainMaskId,
				mask.DebugId, mask.VkImageView, mask.VkSampler);
		}
		/// <summary>
		/// Atlas image view and sampler come from the caller rather than from ResolveTexture, so
		/// the glyph is drawn even if the atlas id is unknown to the device.
		/// </summary>
		internal void DrawTextGlyph(Matrix4 mvp, Vector2 offset, Vector2 scale, Vector2 uvOffset, Vector2 uvScale,
			Vector4 color, int atlasTextureId, ImageView atlasView, Sampler atlasSampler)
		{
			if (!_hasActiveFrame) { return; }
			var pipe = ResolveTextPipeline();
			if (pipe == null || !pipe.IsValid) { return; }
			pipe.DrawGlyph(_activeCmd, mvp, offset, scale, uvOffset, uvScale, color,
				atlasTextureId, atlasView, atlasSampler);
		}

		/// <summary>
		/// A device that is not a VkGraphicsDevice leaves _graphicsDevice null, after which
		/// texture-resolving draws return early and MultiplyTexture does nothing.
		/// </summary>
		public VkRenderStateManager(VkContext ctx, IGraphicsDevice graphicsDevice)
		{
			_ctx = ctx;
			_graphicsDevice = graphicsDevice as VkGraphicsDevice;
			// Register so evicted textures also drop their cached offscreen framebuffers.
			_fbEvictionCallback = EvictOffscreenFramebuffer;
			_ctx.RegisterTextureEviction(_fbEvictionCallback);
			// Each construction overwrites the static Instance, so it refers to the most recently
			// created manager.
			Instance = this;
		}
		/// <summary>
		/// Atomic increment, so concurrent callers each get a distinct id.
		/// </summary>
		private int NextId()
		{
			return Interlocked.Increment(ref _nextId);
		}
	}
}
