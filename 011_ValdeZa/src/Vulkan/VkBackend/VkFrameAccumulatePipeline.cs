/*
 * Records a full-screen pass that copies one sampled image pixel for pixel into the current colour
 * attachment, optionally converting between sRGB and linear encoding, with a clamped weight loaded
 * into all four blend constants. Draw sets viewport and scissor to the given size, can clear the
 * attachment first, binds a descriptor set cached per source id, pushes the mode and draws three
 * vertices with no vertex buffer. The set cache is guarded by a lock shared with the eviction
 * callback the context calls when a texture is removed, and is flushed whole once it holds eight
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NLog;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using VkBuffer = Silk.NET.Vulkan.Buffer;
using VkDevice = Silk.NET.Vulkan.Device;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Пайплайн накопления кадров: полноэкранный треугольник, читающий кадр из sampled-образа
/// и пишущий его с весом в текущий цветовой attachment.
/// </summary>
internal sealed partial class VkFrameAccumulatePipeline : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The mode goes in the x component of a vec4; the other three floats are zero padding.
    /// </summary>
    internal const uint PushConstantSize = 16u;       // vec4 { mode }

    private const int MaxSets = 8;

    public bool IsValid => _pipeline.Handle != 0;
    private readonly VkContext _ctx;
    private readonly Action<int> _evictionCallback;

    private DescriptorSetLayout _setLayout;
    private DescriptorPool _pool;
    private Pipeline _pipeline;
    private PipelineLayout _layout;
    private ShaderModule _vert, _frag;

    /// <summary>
    /// Guards _sets, since the plain Dictionary is touched by Draw, Evict and Destroy.
    /// </summary>
    private readonly object _setsLock = new();
    private readonly Dictionary<int, DescriptorSet> _sets = new();

    /// <summary>
    /// Vertex 0 gives (-1,1), vertex 1 (3,1), vertex 2 (-1,-3) after the y flip; this one triangle
    /// covers the whole clip square, so no vertex input is needed.
    /// </summary>
    internal const string VertexShaderSource = "#version 450\r\n" +
        "void main()\r\n" +
        "{\r\n" +
        "    vec2 g = vec2(gl_VertexIndex == 1 ? 3.0 : -1.0, gl_VertexIndex == 2 ? 3.0 : -1.0);\r\n" +
        "    gl_Position = vec4(g.x, -g.y, 0.0, 1.0);\r\n" +
        "}\r\n";
    /// <summary>
    /// Mode example: an sRGB value of 0.5 with mode 0 becomes ((0.5+0.055)/1.055)^2.4 ≈ 0.214;
    /// texelFetch uses the fragment's pixel coordinate, so the source must be at least as large as
    /// the target area.
    /// </summary>
    internal const string FragmentShaderSource = "#version 450\r\n" +
        "layout(set = 0, binding = 0) uniform sampler2D uSource;\r\n" +
        "layout(push_constant) uniform PushConstants\r\n" +
        "{\r\n" +
        "    vec4 mode; // x: 0 — кадр в кодировке sRGB -> линейный, 1 — линейный -> sRGB, 2 — как есть\r\n" +
        "} pc;\r\n" +
        "layout(location = 0) out vec4 FragColor;\r\n" +
        "\r\n" +
        "vec3 accSrgbToLinear(vec3 c)\r\n" +
        "{\r\n" +
        "    c = max(c, vec3(0.0));\r\n" +
        "    return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));\r\n" +
        "}\r\n" +
        "\r\n" +
        "vec3 accLinearToSrgb(vec3 c)\r\n" +
        "{\r\n" +
        "    c = max(c, vec3(0.0));\r\n" +
        "    return mix(c * 12.92, 1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), c));\r\n" +
        "}\r\n" +
        "\r\n" +
        "void main()\r\n" +
        "{\r\n" +
        "    vec4 c = texelFetch(uSource, ivec2(gl_FragCoord.xy), 0);\r\n" +
        "    vec3 rgb = c.rgb;\r\n" +
        "    // NaN и бесконечность одного кадра испортили бы всё среднее — такой тексель не копится.\r\n" +
        "    if (any(isnan(rgb)) || any(isinf(rgb))) rgb = vec3(0.0);\r\n" +
        "    if (pc.mode.x < 0.5) rgb = accSrgbToLinear(rgb);\r\n" +
        "    else if (pc.mode.x < 1.5) rgb = accLinearToSrgb(rgb);\r\n" +
        "    FragColor = vec4(rgb, c.a);\r\n" +
        "}\r\n";

    public VkFrameAccumulatePipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _evictionCallback = Evict;
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    public unsafe bool Draw(CommandBuffer cmd, int width, int height, int sourceId, ImageView view, Sampler sampler,
                            float weight, int mode, bool clearFirst)
    {
        if (!IsValid || view.Handle == 0 || sampler.Handle == 0)
            return false;

        DescriptorSet set;
        lock (_setsLock)
        {
            set = GetOrCreateSet(sourceId, view, sampler);
        }

        if (set.Handle == 0)
            return false;

        Vk api = _ctx.Api;

        // Viewport and scissor are set here from width and height, covering the area the triangle
        // fills.
        var viewport = new Viewport { X = 0f, Y = 0f, Width = width, Height = height, MinDepth = 0f, MaxDepth = 1f };
        api.CmdSetViewport(cmd, 0, 1, &viewport);

        var scissor = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)width, (uint)height));
        api.CmdSetScissor(cmd, 0, 1, &scissor);

        // Clears attachment 0 to transparent black inside the scissor rectangle; this requires an
        // active render pass.
        if (clearFirst)
        {
            var clearAttachment = new ClearAttachment
            {
                AspectMask = ImageAspectFlags.ColorBit,
                ColorAttachment = 0,
                ClearValue = new ClearValue { Color = new ClearColorValue(0f, 0f, 0f, 0f) }
            };
            var rect = new ClearRect { Rect = scissor, BaseArrayLayer = 0, LayerCount = 1 };
            api.CmdClearAttachments(cmd, 1, &clearAttachment, 1, &rect);
        }

        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _layout, 0, 1, &set, 0, null);

        // NaN or infinite weights become 1, others are clamped to [0,1], e.g. 1.7 gives 1 and -0.2
        // gives 0.
        float w = float.IsFinite(weight) ? Math.Clamp(weight, 0f, 1f) : 1f;
        float* constants = stackalloc float[4];
        constants[0] = w;
        constants[1] = w;
        constants[2] = w;
        constants[3] = w;
        api.CmdSetBlendConstants(cmd, constants);

        // mode is an int converted to float, matching the shader's thresholds at 0.5 and 1.5.
        float* pc = stackalloc float[4];
        pc[0] = mode;
        pc[1] = pc[2] = pc[3] = 0f;
        api.CmdPushConstants(cmd, _layout, ShaderStageFlags.FragmentBit, 0, sizeof(float) * 4u, pc);

        // Three vertices, one instance, generated entirely from gl_VertexIndex.
        api.CmdDraw(cmd, 3, 1, 0, 0);
        _ctx.TrackDrawCall(3, 1);
        return true;
    }

    private unsafe DescriptorSet GetOrCreateSet(int id, ImageView view, Sampler sampler)
    {
        if (_sets.TryGetValue(id, out var s))
            return s;

        // At the cap, all cached sets are handed to deferred freeing and the cache emptied; e.g. a
        // ninth distinct id leaves one entry afterwards.
        if (_sets.Count >= MaxSets)
        {
            foreach (var kv in _sets)
                _ctx.DeferFreeDescriptorSet(_pool, kv.Value);
            _sets.Clear();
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
        // Allocation failure returns a default set, which makes Draw return false.
        if (_ctx.Api.AllocateDescriptorSets(_ctx.Device, &alloc, &set) != Result.Success)
            return default;

        var info = new DescriptorImageInfo
        {
            Sampler = sampler,
            ImageView = view,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };

        var write = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = set,
            DstBinding = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            PImageInfo = &info
        };

        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 1, &write, 0, null);
        _sets[id] = set;
        return set;
    }

    /// <summary>
    /// Инвалидирует закешированный набор дескрипторов для удаляемой текстуры.
    /// </summary>
    private void Evict(int textureId)
    {
        lock (_setsLock)
        {
            if (_pool.Handle == 0)
                return;

            // Only an existing, non-zero set is removed and passed with its pool to
            // DeferFreeDescriptorSet.
            if (_sets.Remove(textureId, out var set) && set.Handle != 0)
                _ctx.DeferFreeDescriptorSet(_pool, set);
        }
    }

    private unsafe void Destroy()
    {
        _ctx.UnregisterTextureEviction(_evictionCallback);
        var api = _ctx.Api;
        var dev = _ctx.Device;

        lock (_setsLock)
        {
            _sets.Clear();
        }

        // Each handle is reset to default after destruction, so Destroy can run again through
        // repeated Dispose calls.
        if (_pipeline.Handle != 0) { api.DestroyPipeline(dev, _pipeline, null); _pipeline = default; }
        if (_layout.Handle != 0) { api.DestroyPipelineLayout(dev, _layout, null); _layout = default; }
        if (_pool.Handle != 0) { _ctx.DestroyDescriptorPoolNow(_pool); _pool = default; }
        if (_setLayout.Handle != 0) { api.DestroyDescriptorSetLayout(dev, _setLayout, null); _setLayout = default; }
        if (_vert.Handle != 0) { api.DestroyShaderModule(dev, _vert, null); _vert = default; }
        if (_frag.Handle != 0) { api.DestroyShaderModule(dev, _frag, null); _frag = default; }
    }

    public void Dispose() => Destroy();
}
