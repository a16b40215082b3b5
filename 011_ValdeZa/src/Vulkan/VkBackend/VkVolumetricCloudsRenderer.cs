/*
 * Renders volumetric clouds for a given viewport by lazily uploading a 64³ noise volume, caching
 * pipelines per render pass, and recording one three-vertex draw. Draw checks the viewport and the
 * current fixture-light set, then calls EnsureNoise, which builds the noise set layout, texture,
 * pool and descriptor set once. It then fetches or creates a pipeline, sets the dynamic viewport
 * and scissor, binds both descriptor sets and pushes the constants. Pack turns scene cloud
 * settings into the push-constant block: it clamps ranges and packs several small integers into
 * single floats. Dispose releases the pipelines first and the noise objects after them.
 */
using System;
using System.Collections.Generic;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using TorveRia.Common.Graphics;
using NLog;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Процедурные объёмные облака на Vulkan. Владеет set layout'ом, пулом и descriptor set'ом
/// для 3D-шума, самой текстурой шума и кэшем пайплайнов по render pass'у. Любой отказ
/// отдаёт false наверх; после ошибки загрузки шума повторных попыток нет.
/// </summary>
internal sealed class VkVolumetricCloudsRenderer : IDisposable
{
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// This is a soft cap. The cache evicts only an idle entry, so it can hold more than four
    /// pipelines when every entry was used recently.
    /// </summary>
    private const int MaxPipelines = 4;
    /// <summary>
    /// Example: at frame 100, an oldest entry last used at frame 95 fails 95 &lt;= 92 and is kept.
    /// An entry last used at frame 92 is evicted.
    /// </summary>
    private const long IdleFramesBeforeEvict = 8;

    private readonly VkContext _ctx;
    private DescriptorSetLayout _noiseSetLayout;
    private DescriptorPool _noisePool;
    private DescriptorSet _noiseSet;
    private VkTexture3D _noise;
    /// <summary>
    /// This is set only when noise setup throws. After that EnsureNoise always returns false. A
    /// noise volume that is not ready yet does not set it.
    /// </summary>
    private bool _setupFailed;
    /// <summary>
    /// The key is the second item of RenderPassKey, the render pass handle and its sample count. A
    /// different sample count for the same pass gets its own pipeline.
    /// </summary>
    private readonly Dictionary<(long Generation, ulong Handle, SampleCountFlags Samples), PipelineEntry> _pipelines = new();

    private sealed class PipelineEntry
    {
        public VkVolumetricCloudsPipeline Pipeline;
        /// <summary>
        /// This holds the context frame counter at the last lookup, and it drives eviction.
        /// </summary>
        public long LastUse;
    }

    public VkVolumetricCloudsRenderer(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>
    /// The count grows only for draws that were actually recorded. Early-return paths do not change
    /// it.
    /// </summary>
    public long DrawCount { get; private set; }

    /// <summary>Рисует процедурные облака полноэкранным треугольником в заданном viewport.</summary>
    public unsafe bool Draw(CommandBuffer cmd, RenderPass renderPass, int[] viewport,
        in VkVolumetricCloudsPipeline.PushConstants pc, bool waitForNoise)
    {
        // The viewport array is read as x, y, width, height. A zero or negative width or height
        // draws nothing.
        if (viewport == null || viewport.Length < 4 || viewport[2] <= 0 || viewport[3] <= 0)
            return false;

        // Без набора светильников текущего тайла облака не рисуются.
        var lightSet = _ctx.FixtureLights.CurrentSet;
        if (lightSet.Handle == 0)
            return false;
        // The noise must come before the pipeline, because EnsureNoise creates _noiseSetLayout,
        // which new pipelines use as set 0.
        if (!EnsureNoise(waitForNoise))
            return false;

        var pipe = GetPipeline(renderPass);
        if (pipe == null || !pipe.IsValid)
            return false;

        var api = _ctx.Api;
        // The scissor below uses the same rectangle, so the full-screen triangle is clipped to
        // this viewport.
        var vp = new Viewport { X = viewport[0], Y = viewport[1], Width = viewport[2], Height = viewport[3], MinDepth = 0, MaxDepth = 1 };
        api.CmdSetViewport(cmd, 0, 1, &vp);
        var sc = new Rect2D
        {
            Offset = new Offset2D(viewport[0], viewport[1]),
            Extent = new Extent2D((uint)viewport[2], (uint)viewport[3]),
        };
        api.CmdSetScissor(cmd, 0, 1, &sc);

        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, pipe.Handle);
        var noiseSet = _noiseSet;
        // The noise set goes to index 0 and the fixture-light set to index 1, matching the
        // pipeline layout order.
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, pipe.Layout, 0, 1, &noiseSet, 0, null);
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, pipe.Layout, 1, 1, &lightSet, 0, null);

        // The value is copied because pc is read-only. The slot base replaces DirCenterSlot.W,
        // which Pack leaves at 0.
        var pushed = pc;
        pushed.DirCenterSlot.W = _ctx.FixtureLights.CurrentSlotBase;
        api.CmdPushConstants(cmd, pipe.Layout, ShaderStageFlags.FragmentBit | ShaderStageFlags.VertexBit, 0,
            VkVolumetricCloudsPipeline.PushConstantSize, &pushed);
        // Three vertices with no bound buffers form the full-screen triangle.
        api.CmdDraw(cmd, 3, 1, 0, 0);
        _ctx.TrackDrawCall(3, 1);
        DrawCount++;
        return true;
    }

    private unsafe bool EnsureNoise(bool wait)
    {
        // A non-zero set means the noise, pool and set are all ready, because _noiseSet is
        // assigned only as the last step.
        if (_noiseSet.Handle != 0)
            return true;
        if (_setupFailed)
            return false;

        // With wait set, this blocks until the volume exists. Otherwise a null result returns
        // false without marking a failure, so the next Draw tries again.
        var noise = wait ? CloudNoiseVolume.GetBlocking() : CloudNoiseVolume.GetOrStart();
        if (noise == null)
            return false;

        try
        {
            EnsureSetLayout();

            // The edge length of 64 must match the logged size and the sampled volume.
            _noise = new VkTexture3D(_ctx, 64, noise);

            var poolSize = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 1 };
            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                MaxSets = 1,
                PoolSizeCount = 1,
                PPoolSizes = &poolSize,
            };
            // The pool is sized for exactly one set holding one combined image sampler.
            fixed (DescriptorPool* poolPtr = &_noisePool)
            {
                var r = _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, poolPtr);
                if (r != Result.Success)
                    throw new InvalidOperationException($"clouds descriptor pool: {r}");
            }
            var layout = _noiseSetLayout;
            var allocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _noisePool,
                DescriptorSetCount = 1,
                PSetLayouts = &layout,
            };
            // The set is allocated into a local and published only after the descriptor write. If
            // any step throws, _noiseSet stays zero.
            var set = _noiseSet;
            {
                var r = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &set);
                if (r != Result.Success)
                    throw new InvalidOperationException($"clouds descriptor set: {r}");
            }

            // The texture is sampled as ShaderReadOnlyOptimal, so it has to be in that layout when
            // the fragment shader reads it.
            var imgInfo = new DescriptorImageInfo
            {
                Sampler = _noise.VkSampler,
                ImageView = _noise.VkImageView,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            };
            var write = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = 0,
                DescriptorCount = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                PImageInfo = &imgInfo,
            };
            _ctx.Api.UpdateDescriptorSets(_ctx.Device, 1, &write, 0, null);
            _noiseSet = set;
            Logger.Info("VkVolumetricCloudsRenderer: шум облаков {Size}³ загружен", 64);
            return true;
        }
        catch (Exception ex)
        {
            // Objects already created before the exception stay in their fields and are released
            // by Dispose.
            _setupFailed = true;
            Logger.Error(ex, "VkVolumetricCloudsRenderer: шум облаков не загрузился — облака выключены до конца сеанса");
            return false;
        }
    }

    private unsafe void EnsureSetLayout()
    {
        // The layout is created once and shared by the descriptor set and by every cached
        // pipeline.
        if (_noiseSetLayout.Handle != 0)
            return;
        var b = new DescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit,
        };
        var info = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 1,
            PBindings = &b,
        };
        fixed (DescriptorSetLayout* p = &_noiseSetLayout)
        {
            var r = _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &info, null, p);
            if (r != Result.Success)
                throw new InvalidOperationException($"clouds set layout: {r}");
        }
    }

    private VkVolumetricCloudsPipeline GetPipeline(RenderPass renderPass)
    {
        var frame = _ctx.FrameCounter;
        var key = (_ctx.RenderPassKey(renderPass).Item2, renderPass.Handle, _ctx.RenderPassSamples(renderPass));
        // A hit refreshes LastUse so that a pass used every frame never becomes the eviction
        // candidate.
        if (_pipelines.TryGetValue(key, out var entry))
        {
            entry.LastUse = frame;
            return entry.Pipeline;
        }
        if (_pipelines.Count >= MaxPipelines)
        {
            (long Generation, ulong Handle, SampleCountFlags Samples) oldestKey = default;
            PipelineEntry oldest = null;
            // This scan finds the smallest LastUse. On a tie, the first entry enumerated is kept.
            foreach (var kv in _pipelines)
            {
                if (oldest == null || kv.Value.LastUse < oldest.LastUse)
                {
                    oldest = kv.Value;
                    oldestKey = kv.Key;
                }
            }
            if (oldest != null && oldest.LastUse <= frame - IdleFramesBeforeEvict)
            {
                oldest.Pipeline.Dispose();
                _pipelines.Remove(oldestKey);
            }
        }
        try
        {
            // Create can return without throwing while leaving an invalid pipeline after a compile
            // failure. That entry is cached anyway, so this key keeps returning it and Draw
            // returns false. If Create throws, nothing is cached and the next call retries.
            var p = new VkVolumetricCloudsPipeline(_ctx, _noiseSetLayout);
            p.Create(renderPass);
            _pipelines[key] = new PipelineEntry { Pipeline = p, LastUse = frame };
            return p;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkVolumetricCloudsRenderer: pipeline creation failed");
            return null;
        }
    }

    public unsafe void Dispose()
    {
        // Pipelines are destroyed before the set layout they reference. Destroying the pool also
        // frees the set allocated from it.
        foreach (var entry in _pipelines.Values)
            entry.Pipeline.Dispose();
        _pipelines.Clear();
        if (_noisePool.Handle != 0)
        {
            _ctx.DestroyDescriptorPoolNow(_noisePool);
            _noisePool = default;
            _noiseSet = default;
        }
        _noise?.Dispose();
        _noise = null;
        if (_noiseSetLayout.Handle != 0)
        {
            _ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _noiseSetLayout, null);
            _noiseSetLayout = default;
        }
    }

    /// <summary>Упаковка настроек облаков сцены в push-константы.</summary>
    internal static VkVolumetricCloudsPipeline.PushConstants Pack(in TorveRia.Common.Interfaces.Graphics.SceneCloudSettings c,
        Vector3 dirCenter, Vector3 perX, Vector3 perY, Vector3d eyeMeters,
        float depthA, float depthB, float unitsPerMeter, float noiseFrame)
    {
        // Each colour channel becomes 0–255 and the three are packed as r + 256·g + 65536·b.
        // Example: (1, 0.2, 0) gives 255 + 256·51 = 13311. The maximum, 16777215, still fits
        // exactly in a float.
        var u = c.UnderLightColor;
        int cr = Math.Clamp((int)Math.Round(u.X * 255f), 0, 255);
        int cg = Math.Clamp((int)Math.Round(u.Y * 255f), 0, 255);
        int cb = Math.Clamp((int)Math.Round(u.Z * 255f), 0, 255);
        // Steps and light steps are packed as steps + 256·lightSteps. Example: 64 and 4 give 1088,
        // and lightSteps stays below 256 because of its clamp.
        int steps = Math.Clamp(c.Steps, 8, 128);
        int lightSteps = Math.Clamp(c.LightSteps, 2, 8);
        // Non-finite strengths become 0 before clamping to 0–3.
        float underLight = Math.Clamp(float.IsFinite(c.UnderLightStrength) ? c.UnderLightStrength : 0f, 0f, 3f);
        // DirPerY.W is the puffy flag (0 or 1) plus twice the rounded strength × 1000, so odd
        // values mean puffy. Example: strength 1.5 with the puffy look gives 1 + 3000 = 3001.
        return new VkVolumetricCloudsPipeline.PushConstants
        {
            DirCenterSlot = new Vector4(
                dirCenter.X, dirCenter.Y, dirCenter.Z, 0f),
            DirPerX = new Vector4(
                perX.X, perX.Y, perX.Z, noiseFrame),
            DirPerY = new Vector4(
                perY.X, perY.Y, perY.Z,
                (c.Look == TorveRia.Common.Interfaces.Graphics.SceneCloudLook.Puffy ? 1f : 0f)
                + 2f * MathF.Round(underLight * 1000f)),
            EyeMeters = new Vector4(
                (float)eyeMeters.X, (float)eyeMeters.Y, (float)eyeMeters.Z, unitsPerMeter),
            Projection = new Vector4(depthA, depthB,
                steps + 256f * lightSteps,
                cr + 256f * cg + 65536f * cb),
            Shape = new Vector4(
                Math.Clamp(c.Coverage, 0f, 1f),
                Math.Clamp(c.Density, 0f, 3f),
                Math.Clamp(c.Sparseness, 0f, 1f),
                Math.Clamp(c.CloudType, 0f, 1f)),
            Layer = new Vector4(
                c.BaseMeters, Math.Max(c.ThicknessMeters, 1f),
                Math.Clamp(c.ShapeScale, 0.05f, 8f), Math.Clamp(c.Spread, 0f, 1f)),
            Offset = new Vector4(
                c.OffsetMeters.X, c.OffsetMeters.Y,
                c.Seed,
                Math.Clamp(c.CityGlowStrength, 0f, 3f)),
        };
    }
}
