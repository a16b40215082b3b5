/*
 * Keeps reflection state for each render target key: a uniform block written into a ring of eight
 * slots, a downsampled mip chain built from the environment texture, and a descriptor set that
 * gets rewritten when marked dirty. Update is the per-frame entry point. It picks or creates the
 * target for a key, makes it active, refreshes its mip chain and writes its block. CurrentSet,
 * CurrentDynamicOffset and FillDynamicOffsets then report state for whichever target was made
 * active last. Baked probes come in through SetProbes, which uploads them to a layered image and a
 * storage buffer and bumps a generation counter so every target rewrites its set. A
 * texture-eviction callback registered in the constructor drops chains built from evicted
 * textures.
 */
using System;
using System.Collections.Generic;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using System.Runtime.CompilerServices;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend
{
  internal sealed unsafe partial class VkSceneReflection : IDisposable
  {
    /// <summary>
    /// Update advances _slot modulo this count, so consecutive updates write into different blocks.
    /// For example, slot 7 wraps to 0, and slot 3 sits at offset 3 * _blockStride.
    /// </summary>
    public const int Slots = 8;
    private const uint UboBinding = 0;
    private const uint EnvMapBinding = 1u;
    private const uint EnvChainBinding = 2u;
    /// <summary>
    /// Used when the settings carry a non-positive pixel angle.
    /// </summary>
    public const float DefaultPixelAngle = 0.00115f;
    /// <summary>
    /// MipLevelsFor caps at the same value of 13, written there as a literal.
    /// </summary>
    private const uint MaxMipLevels = 13;
    /// <summary>
    /// The chain width is clamped to this value and the height is scaled to keep the aspect ratio.
    /// For example, a 4096x2048 source gives a 1024x512 chain.
    /// </summary>
    private const uint ChainMaxWidth = 1024;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly VkContext _ctx;
    /// <summary>
    /// Kept in a field so that Dispose unregisters the same delegate instance that the constructor
    /// registered.
    /// </summary>
    private readonly Action<int> _evictionCallback;
    private DescriptorSetLayout _layout;
    private DescriptorPool _pool;
    private Buffer _ubo;
    private DeviceMemory _uboMemory;
    /// <summary>
    /// Update returns without writing anything while this is zero.
    /// </summary>
    private nint _uboMapped;
    private uint _blockStride;
    /// <summary>
    /// One ring index shared by all targets, so updates for different keys also land in different
    /// slots.
    /// </summary>
    private int _slot;
    private VkTexture _dummy;
    private Sampler _chainSampler;
    /// <summary>
    /// The target from the last Update. CurrentSet falls back to the empty-key target and stores it
    /// here.
    /// </summary>
    private Target _active;
    private bool _created;
    private bool _disposed;
    internal const uint ProbeFacesBinding = 3u;
    internal const uint ProbeRecordsBinding = 4u;
    private const uint ProbeBindingCount = 2u;
    private const Format ProbeFormat = Format.R16G16B16A16Sfloat;
    private ProbeStore _probes;
    private ProbeStore _probeDummy;
    private Sampler _probeSampler;
    private BakedReflectionProbes _probeSource;
    /// <summary>
    /// Incremented on each effective SetProbes call. Targets whose ProbeGeneration differs are
    /// marked dirty in Update.
    /// </summary>
    private int _probeGeneration;
    /// <summary>
    /// Together with _probeFailedSource, this stops SetProbes from retrying an upload for the same
    /// data object that already failed.
    /// </summary>
    private bool _probeUploadFailed;
    private BakedReflectionProbes _probeFailedSource;
    
    /// <summary>
    /// Base bindings plus the two probe bindings: 9 with ray query support, 5 without.
    /// </summary>
    private uint TotalBindings => (uint)((_ctx.RayQuerySupported ? 7 : 3) + ProbeBindingCount);
    
    private uint BaseBindings => _ctx.RayQuerySupported ? 7u : 3u;
    
    /// <summary>
    /// A null key in Update maps to the empty string, so it shares a target with CurrentSet's
    /// fallback.
    /// </summary>
    private readonly Dictionary<string, Target> _targets = new Dictionary<string, Target>(StringComparer.Ordinal);
    /// <summary>
    /// The last environment texture passed to each target. OnTextureEvicted scans this to find the
    /// targets affected by an eviction.
    /// </summary>
    private readonly Dictionary<Target, VkTexture> _environments = new Dictionary<Target, VkTexture>();

    public VkSceneReflection(VkContext ctx)
    {
      _ctx = ctx ?? throw new ArgumentNullException(nameof (ctx));
      _evictionCallback = OnTextureEvicted;
      _ctx.RegisterTextureEviction(_evictionCallback);
    }

    public DescriptorSetLayout Layout
    {
      get
      {
        EnsureCreated();
        return _layout;
      }
    }

    /// <summary>
    /// If no Update has run yet, the empty-key target becomes active. The set is rewritten when it
    /// was never allocated or is marked dirty.
    /// </summary>
    public DescriptorSet CurrentSet
    {
      get
      {
        EnsureCreated();
        var active = _active = _active ?? EnsureTarget(string.Empty);
        if (active.Set.Handle == 0UL || active.SetDirty)
          RewriteSet(active);
        return active.Set;
      }
    }

    /// <summary>
    /// Zero when no target has been made active.
    /// </summary>
    public uint CurrentDynamicOffset => _active?.DynamicOffset ?? 0U;

    /// <summary>
    /// The caller's array must hold two entries when ray queries are supported. The return value is
    /// the number of offsets written: the reflection block offset, then the ray tracing records
    /// offset if present.
    /// </summary>
    public uint FillDynamicOffsets(uint* offsets)
    {
      *offsets = CurrentDynamicOffset;
      if (!_ctx.RayQuerySupported)
        return 1;
      offsets[1] = _ctx.SceneRayTracing?.RecordsDynamicOffset ?? 0U;
      return 2;
    }

    /// <summary>
    /// Builds a 36-float (144-byte) block at the next ring slot, then rewrites the target's set if
    /// a dependency changed. The float layout is: 0-15 inverse environment rotation, 16 environment
    /// present, 17 intensity, 18 quad denoise, 20-23 fallback colour, 24-26 camera position, 27
    /// blur, 28-30 chain width, top mip index and readiness, 31 cone mode, 32 trace flag, 33 pixel
    /// angle, 34 roughness samples, 35 glow.
    /// </summary>
    public void Update(string? key, VkTexture environment, in SceneReflectionSettings settings)
    {
      EnsureCreated();
      if (_uboMapped == IntPtr.Zero)
        return;
      var active = EnsureTarget(key ?? string.Empty);
      _active = active;
      _slot = (_slot + 1) % Slots;
      active.DynamicOffset = (uint) _slot * _blockStride;
      float* dst = (float*) (_uboMapped + (nint) active.DynamicOffset);
      // Zeroing the whole block leaves float 19, which is never written, at zero.
      Unsafe.InitBlock(dst, 0, 144U);
      Matrix4 rotationInverse = settings.EnvironmentRotationInverse;
      Store(dst + 0, in rotationInverse);
      // 1 when an environment texture is given, 0 when it is null.
      dst[16] = environment != null ? 1f : 0.0f;
      // Negative intensities are clamped to zero.
      dst[17] = MathF.Max(0.0f, settings.EnvironmentIntensity);
      // Must run before reading active.Chain, because it may rebuild or destroy the chain and mark
      // the target dirty.
      EnsureEnvChain(active, environment);
      EnvChain chain = active.Chain;
      dst[18] = settings.QuadDenoise ? 1f : 0.0f;
      dst[20] = settings.FallbackColor.X;
      dst[21] = settings.FallbackColor.Y;
      dst[22] = settings.FallbackColor.Z;
      // The alpha of the fallback colour is always written as 1.
      dst[23] = 1f;
      dst[24] = settings.CameraPosition.X;
      dst[25] = settings.CameraPosition.Y;
      dst[26] = settings.CameraPosition.Z;
      // Blur only applies to ray-traced reflections; otherwise it is forced to zero.
      float effectiveBlur = settings.RayTraced ? settings.FixtureBlurRadius : 0.0f;
      dst[27] = effectiveBlur;
      dst[28] = chain.Ready ? chain.Width : 0.0f;
      // Stores the highest mip index, not the level count. For example, an 11-level chain writes
      // 10.
      dst[29] = chain.Ready ? chain.Levels - 1u : 0.0f;
      dst[30] = chain.Ready ? 1f : 0.0f;
      // Accumulation takes precedence: ConeAccumulates gives 1, otherwise ConeLive gives 2,
      // otherwise 0.
      dst[31] = settings.ConeAccumulates ? 1f : (settings.ConeLive ? 2f : 0.0f);
      VkSceneRayTracing sceneRayTracing = _ctx.SceneRayTracing;
      if (sceneRayTracing != null)
        sceneRayTracing.FixtureBlurMargin = effectiveBlur;
      bool traceReflections = MeshCostProbe.Drop(MeshCostPart.RayReflections, settings.RayTraced && sceneRayTracing != null && sceneRayTracing.TlasReady);
      if (sceneRayTracing != null)
        dst[27] = Math.Min(effectiveBlur, sceneRayTracing.BuiltFixtureBlurMargin);
      dst[32] = traceReflections ? 1f : 0.0f;
      dst[33] = (double) settings.PixelAngle > 0.0 ? settings.PixelAngle : DefaultPixelAngle;
      // Positive sample counts are capped at 64 and non-positive counts become 0. For example, 100
      // is stored as 64.
      dst[34] = settings.RoughnessSamples > 0 ? Math.Min(settings.RoughnessSamples, 64) : 0.0f;
      dst[35] = settings.ReflectGlow ? 1f : 0.0f;
      // A ray tracing generation change means the resources bound in the set may have changed, so
      // the set is rewritten.
      if (sceneRayTracing != null && active.RtGeneration != sceneRayTracing.Generation)
        active.SetDirty = true;
      if (active.ProbeGeneration != _probeGeneration)
        active.SetDirty = true;
      // -1 stands for no environment, matching Target's initial EnvTextureId, so a first null
      // environment does not dirty the set.
      int envTextureId = environment?.DebugId ?? -1;
      if (active.EnvTextureId != envTextureId)
      {
        active.EnvTextureId = envTextureId;
        active.SetDirty = true;
      }
      _environments[active] = environment;
      // The non-short-circuit | evaluates both sides. The set is rewritten when it was never
      // allocated or when any check above marked it dirty.
      if (!(active.Set.Handle == 0UL | active.SetDirty))
        return;
      RewriteSet(active);
    }

    /// <summary>
    /// Creates targets lazily. A new target starts with a zero set handle and SetDirty true, so its
    /// first use forces a rewrite.
    /// </summary>
    private Target EnsureTarget(string key)
    {
      Target target;
      if (_targets.TryGetValue(key, out target))
        return target;
      target = new Target();
      _targets[key] = target;
      return target;
    }

    /// <summary>
    /// One combined image sampler, visible to the fragment stage only.
    /// </summary>
    private static DescriptorSetLayoutBinding SamplerBinding(uint binding)
    {
      return new DescriptorSetLayoutBinding {
        Binding = binding,
        DescriptorType = DescriptorType.CombinedImageSampler,
        DescriptorCount = 1U,
        StageFlags = ShaderStageFlags.FragmentBit
      };
    }

    /// <summary>
    /// A 1x1 opaque black texture, recreated if an earlier instance was disposed.
    /// </summary>
    private VkTexture EnsureDummy()
    {
      if (_dummy != null && !_dummy.IsDisposed)
        return _dummy;
      _dummy = new VkTexture(_ctx, new TextureDesc(1, 1, TextureFormat.Bgra8, TextureFilter.Linear, TextureFilter.Linear, TextureWrap.ClampToEdge, TextureWrap.ClampToEdge, 1), "VkSceneReflection.dummy");
      _dummy.Upload([0, 0, 0, byte.MaxValue]);
      return _dummy;
    }

    /// <summary>
    /// Counts halvings of the larger side until it reaches 1, then caps the result at 13. For
    /// example, 1024x512 gives 11 levels, 1x1 gives 1, and 8192 gives 14, which is capped to 13.
    /// </summary>
    private static uint MipLevelsFor(uint width, uint height)
    {
      uint size = Math.Max(1U, Math.Max(width, height));
      uint levels = 1;
      while (size > 1U)
      {
        size >>= 1;
        ++levels;
      }
      return Math.Min(levels, 13U);
    }

    /// <summary>
    /// Gives the access mask that matches each layout in a barrier. Any other layout, including
    /// Undefined, maps to None.
    /// </summary>
    private static AccessFlags AccessMaskFor(ImageLayout layout)
    {
      switch (layout)
      {
        case ImageLayout.ShaderReadOnlyOptimal:
          return AccessFlags.ShaderReadBit;
        case ImageLayout.TransferSrcOptimal:
          return AccessFlags.TransferReadBit;
        case ImageLayout.TransferDstOptimal:
          return AccessFlags.TransferWriteBit;
        case ImageLayout.DepthStencilAttachmentOptimal:
          return AccessFlags.DepthStencilAttachmentReadBit | AccessFlags.DepthStencilAttachmentWriteBit;
        default:
          return AccessFlags.None;
      }
    }

    /// <summary>
    /// No usable source means the chain is destroyed if it holds anything. A source whose chain is
    /// already Ready or Failed for its DebugId is left alone, so failures are not retried. A source
    /// still in Undefined layout is skipped and tried again on a later Update.
    /// </summary>
    private void EnsureEnvChain(Target target, VkTexture source)
    {
      EnvChain chain = target.Chain;
      if (source == null || source.IsDisposed)
      {
        if (chain.SourceTextureId == -1 && chain.View.Handle == 0UL)
          return;
        DestroyChain(chain);
        target.SetDirty = true;
      }
      else if (!(chain.SourceTextureId == source.DebugId && (chain.Ready || chain.Failed)) && source.CurrentLayout != ImageLayout.Undefined)
      {
        DestroyChain(chain);
        chain.SourceTextureId = source.DebugId;
        // Zero or negative source sizes are treated as 1, which keeps the division below from
        // dividing by zero.
        uint sourceWidth = (uint) Math.Max(1, source.Width);
        uint sourceHeight = (uint) Math.Max(1, source.Height);
        uint width = Math.Min(sourceWidth, ChainMaxWidth);
        // The product is computed in ulong so that large heights times the width cannot overflow.
        uint height = Math.Max(1U, (uint) (sourceHeight * (ulong) width / sourceWidth));
        uint levels = MipLevelsFor(width, height);
        // Only a 1x1 chain yields one level. It is marked Failed because Ready requires more than
        // one level.
        if (levels <= 1U)
        {
          chain.Failed = true;
        }
        else
        {
          Format vkFormat = VkEnumMapping.ToVkFormat(source.Format);
          try
          {
            // The chain is both a transfer source and a transfer destination, because mipmap
            // generation blits each level from the level above.
            var created = _ctx.CreateImage(width, height, vkFormat, ImageTiling.Optimal, ImageUsageFlags.SampledBit | ImageUsageFlags.TransferDstBit | ImageUsageFlags.TransferSrcBit, MemoryPropertyFlags.DeviceLocalBit, levels);
            chain.Image = created.Item1;
            chain.Memory = created.Item2;
            chain.View = _ctx.CreateImageView(chain.Image, vkFormat, ImageAspectFlags.ColorBit, levels);
            BlitIntoChainLevel0(source, chain.Image, width, height);
            _ctx.GenerateMipmaps2D(chain.Image, (int) width, (int) height, levels, ImageLayout.ShaderReadOnlyOptimal);
          }
          catch (Exception ex)
          {
            Logger.Warn("VkSceneReflection: мип-цепочка окружения {W}x{H} не собралась ({Msg}) — матовость окружения останется без размытия", width, height, ex.Message);
            // DestroyChain resets SourceTextureId and Failed, so both are set again afterwards to
            // stop a rebuild for this source.
            DestroyChain(chain);
            chain.SourceTextureId = source.DebugId;
            chain.Failed = true;
            target.SetDirty = true;
            return;
          }
          // The size and level fields are assigned only after success, so a failed build leaves
          // Ready false.
          chain.ImageFormat = vkFormat;
          chain.Width = width;
          chain.Height = height;
          chain.Levels = levels;
          chain.Failed = false;
          target.SetDirty = true;
        }
      }
    }

    /// <summary>
    /// Records one single-time command buffer. First a barrier moves every source mip to
    /// transfer-source layout and every chain mip from Undefined to transfer-destination layout.
    /// Then a linear blit scales the whole source into chain level 0. Finally level 0 goes to
    /// shader-read layout and the source returns to the layout it had before.
    /// </summary>
    private void BlitIntoChainLevel0(VkTexture source, Image chain, uint width, uint height)
    {
      Vk api = _ctx.Api;
      CommandBuffer commandBuffer = _ctx.BeginSingleTimeCommands(nameof (BlitIntoChainLevel0));
      if (commandBuffer.Handle == 0)
        throw new InvalidOperationException("BeginSingleTimeCommands failed");
      ImageLayout currentLayout = source.CurrentLayout;
      uint levels = (uint) Math.Max(1, source.MipLevels);
      ImageMemoryBarrier* pImageMemoryBarriers = stackalloc ImageMemoryBarrier[2];
      ImageMemoryBarrier sourceBarrier = LevelsBarrier(source.VkImage, currentLayout, ImageLayout.TransferSrcOptimal, levels);
      *pImageMemoryBarriers = sourceBarrier;
      // uint.MaxValue as the level count is Vulkan's remaining-mip-levels value, which covers the
      // whole chain.
      pImageMemoryBarriers[1] = LevelsBarrier(chain, ImageLayout.Undefined, ImageLayout.TransferDstOptimal, uint.MaxValue);
      api.CmdPipelineBarrier(commandBuffer, PipelineStageFlags.AllCommandsBit, PipelineStageFlags.TransferBit, DependencyFlags.None, 0U, null, 0U, null, 2U, pImageMemoryBarriers);
      ImageBlit pRegions = new ImageBlit {
        SrcOffsets = {
          Element0 = new Offset3D(0, 0, 0),
          Element1 = new Offset3D(Math.Max(1, source.Width), Math.Max(1, source.Height), 1)
        },
        DstOffsets = {
          Element0 = new Offset3D(0, 0, 0),
          Element1 = new Offset3D((int) width, (int) height, 1)
        },
        SrcSubresource = {
          AspectMask = ImageAspectFlags.ColorBit,
          MipLevel = 0,
          BaseArrayLayer = 0,
          LayerCount = 1
        },
        DstSubresource = {
          AspectMask = ImageAspectFlags.ColorBit,
          MipLevel = 0,
          BaseArrayLayer = 0,
          LayerCount = 1
        }
      };
      api.CmdBlitImage(commandBuffer, source.VkImage, ImageLayout.TransferSrcOptimal, chain, ImageLayout.TransferDstOptimal, 1U, &pRegions, Filter.Linear);
      ImageMemoryBarrier* pImageMemoryBarriers1 = stackalloc ImageMemoryBarrier[2];
      ImageMemoryBarrier imageMemoryBarrier = LevelsBarrier(chain, ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal, 1U);
      *pImageMemoryBarriers1 = imageMemoryBarrier;
      // Restores the source's recorded layout so its CurrentLayout still matches the image.
      pImageMemoryBarriers1[1] = LevelsBarrier(source.VkImage, ImageLayout.TransferSrcOptimal, currentLayout, levels);
      api.CmdPipelineBarrier(commandBuffer, PipelineStageFlags.TransferBit, PipelineStageFlags.AllCommandsBit, DependencyFlags.None, 0U, null, 0U, null, 2U, pImageMemoryBarriers1);
      _ctx.EndSingleTimeCommands(commandBuffer, nameof (BlitIntoChainLevel0));
    }

    /// <summary>
    /// Covers mips starting at 0 on array layer 0 only, and ignores queue family ownership
    /// transfer. Access masks are derived from the two layouts.
    /// </summary>
    private static ImageMemoryBarrier LevelsBarrier(Image image, ImageLayout oldLayout, ImageLayout newLayout, uint levels)
    {
      return new ImageMemoryBarrier {
        SType = StructureType.ImageMemoryBarrier,
        OldLayout = oldLayout,
        NewLayout = newLayout,
        SrcQueueFamilyIndex = uint.MaxValue,
        DstQueueFamilyIndex = uint.MaxValue,
        Image = image,
        SubresourceRange = {
          AspectMask = ImageAspectFlags.ColorBit,
          BaseMipLevel = 0,
          LevelCount = levels,
          BaseArrayLayer = 0,
          LayerCount = 1
        },
        SrcAccessMask = VkSceneReflection.AccessMaskFor(oldLayout),
        DstAccessMask = VkSceneReflection.AccessMaskFor(newLayout)
      };
    }

    /// <summary>
    /// Hands the handles to the context's deferred destroy calls, then resets every field to the
    /// empty state. That includes SourceTextureId -1 and Failed false.
    /// </summary>
    private void DestroyChain(EnvChain chain)
    {
      if (chain.View.Handle != 0UL)
        _ctx.DeferDestroyImageView(chain.View);
      if (chain.Image.Handle != 0UL)
        _ctx.DeferDestroyImage(chain.Image);
      if (chain.Memory.Handle != 0UL)
        _ctx.DeferFreeMemory(chain.Memory);
      chain.View = new ImageView();
      chain.Image = new Image();
      chain.Memory = new DeviceMemory();
      chain.ImageFormat = Format.Undefined;
      chain.Width = 0U;
      chain.Height = 0U;
      chain.Levels = 0U;
      chain.SourceTextureId = -1;
      chain.Failed = false;
    }

    /// <summary>
    /// info must stay valid until the descriptor update that consumes this write.
    /// </summary>
    private static WriteDescriptorSet ImageWrite(DescriptorSet set, uint binding, DescriptorImageInfo* info)
    {
      return new WriteDescriptorSet
      {
        SType = StructureType.WriteDescriptorSet,
        DstSet = set,
        DstBinding = binding,
        DescriptorCount = 1U,
        DescriptorType = DescriptorType.CombinedImageSampler,
        PImageInfo = info
      };
    }

    private static DescriptorImageInfo ImageInfo(ImageView view, Sampler sampler)
    {
      return new DescriptorImageInfo()
      {
        Sampler = sampler,
        ImageView = view,
        ImageLayout = ImageLayout.ShaderReadOnlyOptimal
      };
    }

    /// <summary>
    /// For each target whose last environment has this id, the set is marked dirty. The chain is
    /// dropped only if it was built from that same texture.
    /// </summary>
    private void OnTextureEvicted(int textureId)
    {
      foreach (KeyValuePair<Target, VkTexture> environment in _environments)
      {
        if (environment.Value != null && environment.Value.DebugId == textureId)
        {
          if (environment.Key.Chain.SourceTextureId == textureId)
            DestroyChain(environment.Key.Chain);
          environment.Key.SetDirty = true;
        }
      }
    }

    /// <summary>
    /// Copies the matrix's 16 floats exactly as they are laid out in memory.
    /// </summary>
    private static void Store(float* dst, in Matrix4 m)
    {
      fixed (Matrix4* src = &m)
        Unsafe.CopyBlock(dst, src, 64U);
    }

    /// <summary>
    /// Runs only once. The eviction callback is unregistered first so it cannot touch chains while
    /// they are being torn down. The mapping is released before the buffer and memory are freed,
    /// and the layout is destroyed last.
    /// </summary>
    public void Dispose()
    {
      if (_disposed)
        return;
      _disposed = true;
      _ctx.UnregisterTextureEviction(_evictionCallback);
      Vk api = _ctx.Api;
      Device device = _ctx.Device;
      foreach (Target target in _targets.Values)
      {
        DestroyChain(target.Chain);
        // Handles are cleared here because the pool destroyed below owns the sets.
        target.Set = new DescriptorSet();
      }
      _targets.Clear();
      _environments.Clear();
      _active = null;
      if (_chainSampler.Handle != 0UL)
      {
        api.DestroySampler(device, _chainSampler, null);
        _chainSampler = new Sampler();
      }
      _dummy?.Dispose();
      _dummy = null;
      DisposeProbes();
      if (_uboMapped != IntPtr.Zero)
      {
        api.UnmapMemory(device, _uboMemory);
        _uboMapped = IntPtr.Zero;
      }
      if (_ubo.Handle != 0UL)
      {
        api.DestroyBuffer(device, _ubo, null);
        _ubo = new Buffer();
      }
      if (_uboMemory.Handle != 0UL)
      {
        api.FreeMemory(device, _uboMemory, null);
        _uboMemory = new DeviceMemory();
      }
      if (_pool.Handle != 0UL)
      {
        _ctx.DestroyDescriptorPoolNow(_pool);
        _pool = new DescriptorPool();
      }
      if (_layout.Handle == 0UL)
        return;
      api.DestroyDescriptorSetLayout(device, _layout, null);
      _layout = new DescriptorSetLayout();
    }

    /// <summary>
    /// 0 when no probes are uploaded, including after a failed upload.
    /// </summary>
    public int ProbeCount => _probes?.Count ?? 0;

    /// <summary>
    /// Writes entries at at and at + 1, so the caller's array must hold at least at + 2 elements.
    /// </summary>
    private static void AddProbeBindings(DescriptorSetLayoutBinding* bindings, uint at)
    {
      bindings[at] = new DescriptorSetLayoutBinding {
        Binding = ProbeFacesBinding,
        DescriptorType = DescriptorType.CombinedImageSampler,
        DescriptorCount = 1U,
        StageFlags = ShaderStageFlags.FragmentBit
      };
      bindings[at + 1U] = new DescriptorSetLayoutBinding {
        Binding = ProbeRecordsBinding,
        DescriptorType = DescriptorType.StorageBuffer,
        DescriptorCount = 1U,
        StageFlags = ShaderStageFlags.FragmentBit
      };
    }

    /// <summary>
    /// Compares by reference, so the same object is a no-op. Null or empty data leaves _probes
    /// null, and the dummy store is then bound. The previous store goes to deferred destruction
    /// whether or not the new upload succeeds. The generation is bumped on every call that gets
    /// past the two early returns.
    /// </summary>
    public void SetProbes(BakedReflectionProbes data)
    {
      if (data == _probeSource)
        return;
      if (data != null && _probeUploadFailed && data == _probeFailedSource)
        return;
      _probeSource = data;
      ProbeStore probes = _probes;
      _probes = null;
      if (data != null && data.Probes.Length != 0 && data.Levels.Length != 0)
      {
        try
        {
          _probes = Upload(data);
          _probeUploadFailed = false;
          // GpuBytes is divided by 1048576 to log megabytes.
          Logger.Info("Пробы отражений: в видеопамяти {Count} проб, {Mb:F1} МБ", _probes.Count, data.GpuBytes / 1048576.0);
        }
        catch (Exception ex)
        {
          _probeUploadFailed = true;
          _probeFailedSource = data;
          Logger.Error(ex, "Пробы отражений: заливка в видеопамять не удалась");
        }
      }
      if (probes != null)
        DeferDestroy(probes);
      ++_probeGeneration;
    }

    /// <summary>
    /// Creates a 128x128 image with one mip per entry in data.Levels and data.Layers array layers.
    /// It also creates a host-visible records buffer, then copies every level through one staging
    /// buffer in a single command buffer.
    /// </summary>
    private ProbeStore Upload(BakedReflectionProbes data)
    {
      EnsureCreated();
      Vk api = _ctx.Api;
      Device device = _ctx.Device;
      int length = data.Levels.Length;
      uint layers = (uint) data.Layers;
      const uint face = 128;
      ProbeStore store = new ProbeStore
      {
        Count = data.Probes.Length
      };
      var image = _ctx.CreateImage(face, face, ProbeFormat, ImageTiling.Optimal, ImageUsageFlags.SampledBit | ImageUsageFlags.TransferDstBit, MemoryPropertyFlags.DeviceLocalBit, (uint) length, SampleCountFlags.Count1Bit, layers);
      store.Image = image.Item1;
      store.Memory = image.Item2;
      store.View = _ctx.CreateImageView(store.Image, ProbeFormat, ImageAspectFlags.ColorBit, (uint) length, ImageViewType.Type2DArray, layers);
      float[] records = data.Records;
      // The buffer is at least 16 bytes, so an empty records array still gets a non-zero-sized
      // storage buffer.
      ulong byteCount = (ulong) Math.Max(records.Length * 4, 16);
      var recordsBuffer = _ctx.CreateBuffer(byteCount, BufferUsageFlags.StorageBufferBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
      store.Records = recordsBuffer.Item1;
      store.RecordsMemory = recordsBuffer.Item2;
      void* pData;
      api.MapMemory(device, store.RecordsMemory, 0UL, byteCount, 0U, &pData);
      fixed (float* src = records)
        System.Buffer.MemoryCopy(src, pData, (long) byteCount, records.Length * 4L);
      api.UnmapMemory(device, store.RecordsMemory);
      long stagingSize = 0;
      // The staging size is the sum of all level arrays at 2 bytes per half-float element.
      foreach (ushort[] level in data.Levels)
        stagingSize += level.Length * 2L;
      var staging = _ctx.CreateBuffer((ulong) stagingSize, BufferUsageFlags.TransferSrcBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
      Buffer stagingBuffer = staging.Item1;
      DeviceMemory stagingMemory = staging.Item2;
      try
      {
        void* mapped;
        api.MapMemory(device, stagingMemory, 0UL, (ulong) stagingSize, 0U, &mapped);
        long offset = 0;
        BufferImageCopy* regions = stackalloc BufferImageCopy[length];
        for (int index = 0; index < length; ++index)
        {
          ushort[] levelData = data.Levels[index];
          fixed (ushort* src = levelData)
            Unsafe.CopyBlock((void*) ((nint) mapped + offset), src, (uint) levelData.Length * 2U);
          // Mip index i has an extent of 128 >> i, floored at 1; for example, level 3 is 16x16.
          // Each level array is read as that extent times the layer count in 8-byte texels.
          uint size = Math.Max(1U, face >> index);
          regions[index] = new BufferImageCopy {
            BufferOffset = (ulong) offset,
            ImageSubresource = new ImageSubresourceLayers(ImageAspectFlags.ColorBit, (uint) index, layerCount: layers),
            ImageExtent = new Extent3D(size, size, 1U)
          };
          // Levels are packed back to back, so each region's BufferOffset is the running total of
          // the previous levels' byte sizes.
          offset += levelData.Length * 2L;
        }
        api.UnmapMemory(device, stagingMemory);
        CommandBuffer commandBuffer = _ctx.BeginDedicatedCommands(nameof (Upload));
        // The barrier spans every level and layer, because the copies cover all of them.
        ImageSubresourceRange imageSubresourceRange = new ImageSubresourceRange(ImageAspectFlags.ColorBit, 0U, (uint) length, 0U, layers);
        ImageMemoryBarrier barrier = new ImageMemoryBarrier {
          SType = StructureType.ImageMemoryBarrier,
          OldLayout = ImageLayout.Undefined,
          NewLayout = ImageLayout.TransferDstOptimal,
          SrcQueueFamilyIndex = uint.MaxValue,
          DstQueueFamilyIndex = uint.MaxValue,
          Image = store.Image,
          SubresourceRange = imageSubresourceRange,
          DstAccessMask = AccessFlags.TransferWriteBit
        };
        api.CmdPipelineBarrier(commandBuffer, PipelineStageFlags.TopOfPipeBit, PipelineStageFlags.TransferBit, DependencyFlags.None, 0U, null, 0U, null, 1U, &barrier);
        api.CmdCopyBufferToImage(commandBuffer, stagingBuffer, store.Image, ImageLayout.TransferDstOptimal, (uint) length, regions);
        // The same barrier struct is reused to move the image to shader-read layout for fragment
        // sampling.
        barrier.OldLayout = ImageLayout.TransferDstOptimal;
        barrier.NewLayout = ImageLayout.ShaderReadOnlyOptimal;
        barrier.SrcAccessMask = AccessFlags.TransferWriteBit;
        barrier.DstAccessMask = AccessFlags.ShaderReadBit;
        api.CmdPipelineBarrier(commandBuffer, PipelineStageFlags.TransferBit, PipelineStageFlags.FragmentShaderBit, DependencyFlags.None, 0U, null, 0U, null, 1U, &barrier);
        _ctx.EndDedicatedCommands(commandBuffer, nameof (Upload));
      }
      finally
      {
        api.DestroyBuffer(device, stagingBuffer, null);
        api.FreeMemory(device, stagingMemory, null);
      }
      return store;
    }

    /// <summary>
    /// Falls back to the dummy store when no probes are uploaded, so both probe bindings always
    /// point at something valid. Two writes are appended and writeCount advances by 2. image and
    /// buffer must outlive the descriptor update.
    /// </summary>
    private void WriteProbeDescriptors(DescriptorSet set, WriteDescriptorSet* writes, ref uint writeCount, DescriptorImageInfo* image, DescriptorBufferInfo* buffer)
    {
      ProbeStore probes = _probes ?? EnsureProbeDummy();
      if (_probeSampler.Handle == 0UL)
        _probeSampler = _ctx.CreateSampler(Filter.Linear, Filter.Linear, SamplerAddressMode.ClampToEdge, SamplerAddressMode.ClampToEdge, (uint) ReflectionProbeRules.MipLevels);
      *image = ImageInfo(probes.View, _probeSampler);
      *buffer = new DescriptorBufferInfo {
        Buffer = probes.Records,
        Offset = 0UL,
        Range = ulong.MaxValue
      };
      writes[writeCount++] = ImageWrite(set, ProbeFacesBinding, image);
      writes[writeCount++] = new WriteDescriptorSet {
        SType = StructureType.WriteDescriptorSet,
        DstSet = set,
        DstBinding = ProbeRecordsBinding,
        DescriptorCount = 1U,
        DescriptorType = DescriptorType.StorageBuffer,
        PBufferInfo = buffer
      };
    }

    /// <summary>
    /// Used when a live store is replaced. Destruction goes through the context's deferred calls
    /// instead of happening immediately.
    /// </summary>
    private void DeferDestroy(ProbeStore store)
    {
      if (store.View.Handle != 0UL)
        _ctx.DeferDestroyImageView(store.View);
      if (store.Image.Handle != 0UL)
        _ctx.DeferDestroyImage(store.Image);
      if (store.Memory.Handle != 0UL)
        _ctx.DeferFreeMemory(store.Memory);
      if (store.Records.Handle == 0UL)
        return;
      _ctx.DeferDestroyBuffer(store.Records, store.RecordsMemory);
    }

    /// <summary>
    /// Destroys the handles right away. DisposeProbes calls it during Dispose.
    /// </summary>
    private void DestroyNow(ProbeStore store)
    {
      Vk api = _ctx.Api;
      Device device = _ctx.Device;
      if (store.View.Handle != 0UL)
        api.DestroyImageView(device, store.View, null);
      if (store.Image.Handle != 0UL)
        api.DestroyImage(device, store.Image, null);
      if (store.Memory.Handle != 0UL)
        api.FreeMemory(device, store.Memory, null);
      if (store.Records.Handle != 0UL)
        api.DestroyBuffer(device, store.Records, null);
      if (store.RecordsMemory.Handle == 0UL)
        return;
      api.FreeMemory(device, store.RecordsMemory, null);
    }

    private void DisposeProbes()
    {
      if (_probes != null)
        DestroyNow(_probes);
      if (_probeDummy != null)
        DestroyNow(_probeDummy);
      _probes = _probeDummy = null;
      if (_probeSampler.Handle != 0UL)
        _ctx.Api.DestroySampler(_ctx.Device, _probeSampler, null);
      _probeSampler = new Sampler();
      // Clearing the source lets a later SetProbes with the same object upload it again.
      _probeSource = null;
    }

    /// <summary>
    /// Failed blocks rebuilding for the current SourceTextureId until a different source arrives or
    /// DestroyChain resets it.
    /// </summary>
    private sealed class EnvChain
    {
      public Image Image;
      public DeviceMemory Memory;
      public ImageView View;
      public Format ImageFormat;
      public uint Width;
      public uint Height;
      public uint Levels;
      public int SourceTextureId = -1;
      public bool Failed;
      
      public bool Ready => View.Handle != 0UL && Levels > 1U;
    }

    private sealed class Target
    {
      public DescriptorSet Set;
      public uint DynamicOffset;
      /// <summary>
      /// The -1 defaults here and on the generations make the first Update's comparisons mark the
      /// set dirty.
      /// </summary>
      public int EnvTextureId = -1;
      public readonly EnvChain Chain = new EnvChain();
      public int RtGeneration = -1;
      public int ProbeGeneration = -1;
      public bool SetDirty = true;
    }

    private sealed class ProbeStore
    {
      public Image Image;
      public DeviceMemory Memory;
      public ImageView View;
      public Buffer Records;
      public DeviceMemory RecordsMemory;
      /// <summary>
      /// The number of probes, taken from data.Probes.Length.
      /// </summary>
      public int Count;
    }
  }
}
