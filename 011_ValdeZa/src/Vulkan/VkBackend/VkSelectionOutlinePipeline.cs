/*
 * Builds and records a fullscreen pass that blends selection outlines over the current colour
 * target by reading an ID mask texture. Create compiles both GLSL stages, then creates the shader
 * modules, a one-sampler descriptor layout and pool, the pipeline layout and the pipeline. Draw
 * binds them, pushes 15 floats of parameters and records a three-vertex draw. Descriptor sets are
 * cached per texture id and dropped through the eviction callback registered with the context in
 * the constructor. Destroy releases everything Create made, and Dispose unregisters that callback
 * first.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using NLog;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using ShaderStage = TorveRia.Common.Enums.Graphics.ShaderStageType;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Fullscreen-triangle pass that draws outlines around the objects of a selection
/// ID mask.
///
/// The single-channel mask image is sampled at taps around each pixel, and a stroke
/// is drawn wherever a neighbouring tap holds a HIGHER id than the centre
/// (Blender-style). The stroke is drawn on the LOWER-id side of every boundary —
/// object/background AND object/object. Boundaries against the main selected
/// object use their own colour.
/// </summary>
internal sealed class VkSelectionOutlinePipeline : IDisposable
{
    /// <summary>
    /// Fifteen 4-byte floats. The offsets follow the shader block: outlineColor at 0, mainColor at
    /// 16, maskUvScale at 32, texelSize at 40, then thicknessPx, threshold and mainMaskId at 48, 52
    /// and 56, giving 60. The order of the pc array in Draw must match this layout.
    /// </summary>
    private const uint PushConstantSize = 60; // outline 16 + main 16 + scale 8 + texel 8 + thickness 4 + threshold 4 + mainMaskId 4
    /// <summary>
    /// Caps both the pool's set count and its combined-image-sampler count. Each set uses one
    /// descriptor, so at most 64 mask textures can be cached at once. After that, allocation fails
    /// and Draw records nothing for a new texture id.
    /// </summary>
    private const int MaxDescriptorSets = 64;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly VkContext _ctx;

    private PipelineLayout _pipelineLayout;
    private Pipeline _pipeline;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;

    // Per-texture descriptor sets (fragment samples the mask image).
    private DescriptorSetLayout _descriptorSetLayout;
    private DescriptorPool _descriptorPool;
    /// <summary>
    /// Keyed only by texture id. The view and sampler given on the first call for an id stay
    /// written in the set until that id is evicted or Destroy clears the cache.
    /// </summary>
    private readonly ConcurrentDictionary<int, DescriptorSet> _descriptorCache = new();
    private bool _disposed;
    /// <summary>
    /// Kept in a field so that Dispose passes the same delegate instance to
    /// UnregisterTextureEviction that the constructor registered.
    /// </summary>
    private readonly Action<int> _evictionCallback;

    /// <summary>
    /// True only after Create has built the pipeline. It is false after a failed shader compile or
    /// after Destroy.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;

    public VkSelectionOutlinePipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _evictionCallback = EvictDescriptorSet;
        // Registered before Create runs. An eviction that arrives while no pool exists returns
        // early in EvictDescriptorSet.
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    /// <summary>
    /// Compiles the shaders and builds the pipeline for <paramref name="renderPass"/>.
    /// The pipeline draws a fullscreen triangle that is alpha-blended into the single
    /// colour attachment. Depth test and depth write are both off.
    /// </summary>
    public unsafe void Create(RenderPass renderPass)
    {
        // Creating again, for example for another render pass, first frees every old object and
        // empties the descriptor cache. Sets from the old pool would be invalid once that pool is
        // destroyed.
        Destroy();

        var compiler = _ctx.ShaderCompiler;
        // A compile failure is only logged. Nothing has been created yet, so the pipeline handle
        // stays 0 and Draw does nothing.
        var vertResult = compiler.Compile(VertexShaderSource, ShaderStage.VertexShader, Array.Empty<string>(), VkShaderPrecompiler.TargetProfile, "selection_outline_vert");
        if (!vertResult.Success)
        {
            Logger.Error("VkSelectionOutlinePipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }
        var fragResult = compiler.Compile(FragmentShaderSource, ShaderStage.PixelShader, Array.Empty<string>(), VkShaderPrecompiler.TargetProfile, "selection_outline_frag");
        if (!fragResult.Success)
        {
            Logger.Error("VkSelectionOutlinePipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }
        // Modules are created only after both stages have compiled, so a failed fragment compile
        // leaves no vertex module behind.
        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // --- Descriptor set layout: binding 0 = sampler2D (mask image) ---
        var binding = new DescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit,
        };
        var dslCreateInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 1,
            PBindings = &binding,
        };
        // Pinning the field lets Vulkan write the new handle straight into it.
        fixed (DescriptorSetLayout* layoutPtr = &_descriptorSetLayout)
        {
            var result = _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &dslCreateInfo, null, layoutPtr);
            if (result != Result.Success)
            {
                throw new InvalidOperationException($"Failed to create descriptor set layout: {result}");
            }
        }

        // Descriptor pool for this pipeline.
        var poolSize = new DescriptorPoolSize
        {
            Type = DescriptorType.CombinedImageSampler,
            DescriptorCount = MaxDescriptorSets,
        };
        // FreeDescriptorSetBit is required so that single sets can be returned on eviction.
        // Without it, sets could only be released by resetting or destroying the whole pool.
        var poolInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
            MaxSets = MaxDescriptorSets,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize,
        };
        fixed (DescriptorPool* poolPtr = &_descriptorPool)
        {
            var result = _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, poolPtr);
            if (result != Result.Success)
            {
                throw new InvalidOperationException($"Failed to create descriptor pool: {result}");
            }
        }

        // Both stages use the same unmanaged, null-terminated "main" string. It must stay valid
        // until CreateGraphicsPipelines returns, which is why it is freed in finally after that
        // call.
        IntPtr mainPtr = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vertModule,
                PName = (byte*)mainPtr,
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _fragModule,
                PName = (byte*)mainPtr,
            };

            // No vertex bindings or attributes. The vertex shader derives all three positions from
            // gl_VertexIndex.
            var vertexInputInfo = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo,
            };
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList,
                PrimitiveRestartEnable = new Bool32(0),
            };

            // Viewport and scissor are dynamic states, so only the count of one each matters here.
            // The caller sets the real rectangles on the command buffer before Draw.
            var viewport = new Viewport { Width = 1f, Height = 1f, MaxDepth = 1f };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor,
            };

            // With culling off, the winding of the generated triangle does not matter.
            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise,
            };

            // The sample count is taken from the render pass, because the pipeline's count must
            // match its attachment.
            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass),
            };

            // Single colour attachment, alpha-blended over the scene.
            var colorBlendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = new Bool32(1),
                SrcColorBlendFactor = BlendFactor.SrcAlpha,
                DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.Zero,
                DstAlphaBlendFactor = BlendFactor.OneMinusSrcAlpha,
                AlphaBlendOp = BlendOp.Add,
            };
            // Colour becomes src·a + dst·(1−a), and alpha becomes dst.a·(1−a). For example, a red
            // stroke at alpha 0.5 over opaque white gives rgb (1, 0.5, 0.5) with alpha 0.5.
            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &colorBlendAttachment,
            };

            // Only viewport and scissor are dynamic. The pipeline therefore serves any target size
            // without being rebuilt.
            var dynamicStates = stackalloc DynamicState[]
            {
                DynamicState.Viewport,
                DynamicState.Scissor,
            };
            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates,
            };

            // One fragment-only range starting at offset 0. Draw fills all of it with a single
            // push.
            var pushRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = PushConstantSize,
            };
            // Set 0 holds only the mask sampler, which matches layout(set = 0, binding = 0) in the
            // fragment shader.
            fixed (DescriptorSetLayout* dslPtr = &_descriptorSetLayout)
            {
                var layoutInfo = new PipelineLayoutCreateInfo
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = dslPtr,
                    PushConstantRangeCount = 1,
                    PPushConstantRanges = &pushRange,
                };
                fixed (PipelineLayout* layoutPtr = &_pipelineLayout)
                {
                    var result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, layoutPtr);
                    if (result != Result.Success)
                    {
                        throw new InvalidOperationException($"Failed to create selection outline pipeline layout: {result}");
                    }
                }
            }

            // No depth test and no depth write: the outline is a screen-space overlay.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = new Bool32(0),
                DepthWriteEnable = new Bool32(0),
                DepthCompareOp = CompareOp.Always,
            };

            // Built for subpass 0 of the given render pass. It must be drawn inside a compatible
            // render pass.
            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInputInfo,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizer,
                PMultisampleState = &multisample,
                PColorBlendState = &colorBlend,
                PDepthStencilState = &depthStencil,
                PDynamicState = &dynamicState,
                Layout = _pipelineLayout,
                RenderPass = renderPass,
                Subpass = 0,
            };

            // Created through the context's pipeline cache.
            fixed (Pipeline* pipePtr = &_pipeline)
            {
                var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pipePtr);
                if (result != Result.Success)
                {
                    throw new InvalidOperationException($"Failed to create selection outline pipeline: {result}");
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(mainPtr);
        }
    }

    /// <summary>
    /// Draws the outline composite into the current render pass.
    /// </summary>
    public unsafe void Draw(CommandBuffer cmd,
        float colorR, float colorG, float colorB, float opacity,
        float maskUvScaleX, float maskUvScaleY,
        float texelW, float texelH,
        float thicknessPx, float threshold,
        float mainColorR, float mainColorG, float mainColorB, float mainOpacity, float mainMaskId,
        int maskTextureId, ImageView maskView, Sampler maskSampler)
    {
        // If Create was never run or failed, or the caller passes a null view or sampler, nothing
        // is recorded and the overlay is simply absent.
        if (_pipeline.Handle == 0 || maskView.Handle == 0 || maskSampler.Handle == 0)
        {
            return;
        }

        var api = _ctx.Api;
        // Returns a handle of 0 when the pool has no room left. The draw is then skipped rather
        // than bound with an empty set.
        var descriptorSet = GetOrCreateDescriptorSet(maskTextureId, maskView, maskSampler);
        if (descriptorSet.Handle == 0)
        {
            return;
        }

        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &descriptorSet, 0, null);

        // Viewport and scissor are dynamic state set by the caller.
        float* pc = stackalloc float[15];
        // The fragment shader counts 24 taps: 16 on a ring at thicknessPx texels and 8 at half
        // that radius. A tap is a hit when its id is at least idC + threshold. Stroke alpha is
        // stroke.a · clamp(hits/4, 0, 1). For example, 2 hits at opacity 0.8 give 0.4, 4 or more
        // hits give the full 0.8, and 0 hits discard the pixel.
        pc[0] = colorR;
        pc[1] = colorG;
        pc[2] = colorB;
        pc[3] = opacity;
        // The main colour replaces the outline colour when any hit tap has an id of at least
        // mainMaskId − threshold. A mainMaskId above every mask value therefore leaves all strokes
        // in the outline colour.
        pc[4] = mainColorR;
        pc[5] = mainColorG;
        pc[6] = mainColorB;
        pc[7] = mainOpacity;
        // fragUV is multiplied by this scale to find the mask coordinate. Taps are clamped to
        // [texel/2, scale − texel/2], so a target larger than the viewport is read only within its
        // used region.
        pc[8] = maskUvScaleX;
        pc[9] = maskUvScaleY;
        pc[10] = texelW;
        pc[11] = texelH;
        // The ring radius is texelSize · thicknessPx. With texelW = 1/1920 and thickness 3, the
        // outer ring samples 3 texels away and the inner ring 1.5 texels away.
        pc[12] = thicknessPx;
        // Sets how far apart two ids must be to form a boundary. For example, with background 0,
        // an object at 0.2 and threshold 0.01, only the background texels see a higher neighbour.
        // The stroke therefore lies outside the object.
        pc[13] = threshold;
        pc[14] = mainMaskId;
        // Pushes all 60 bytes from the stack array in one call, to the fragment stage that the
        // range was declared for.
        api.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.FragmentBit, 0, PushConstantSize, pc);

        _ctx.SetCheckpoint(cmd, $"SelectionOutline thick={thicknessPx:F1} view=0x{maskView.Handle:X}");
        // Three vertices, one instance. Indices 0, 1 and 2 give uv (0,0), (2,0) and (0,2), placed
        // at clip (−1,−1), (3,−1) and (−1,3). This single triangle covers the whole viewport, and
        // its excess is clipped away.
        api.CmdDraw(cmd, 3, 1, 0, 0);
    }

    private unsafe DescriptorSet GetOrCreateDescriptorSet(int textureId, ImageView imageView, Sampler sampler)
    {
        // A cache hit returns the existing set without writing it again.
        if (_descriptorCache.TryGetValue(textureId, out var existing))
        {
            return existing;
        }

        fixed (DescriptorSetLayout* dslPtr = &_descriptorSetLayout)
        {
            var allocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _descriptorPool,
                DescriptorSetCount = 1,
                PSetLayouts = dslPtr,
            };
            // On failure, for example when all 64 sets are in use, the warning is logged and
            // default (handle 0) is returned. Draw checks for that value.
            var result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out var descriptorSet);
            if (result != Result.Success)
            {
                Logger.Warn("VkSelectionOutlinePipeline: failed to allocate descriptor set: {Result}", result);
                return default;
            }

            // The mask image must be in ShaderReadOnlyOptimal layout when the recorded draw
            // executes.
            var imageInfo = new DescriptorImageInfo
            {
                Sampler = sampler,
                ImageView = imageView,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            };
            var descriptorWrite = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = descriptorSet,
                DstBinding = 0,
                DstArrayElement = 0,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                PImageInfo = &imageInfo,
            };
            // The update is recorded with the context before it is issued to the device.
            _ctx.RecordGpuOp($"DS_UPDATE SelectionOutline set=0x{descriptorSet.Handle:X} view=0x{imageView.Handle:X}");
            _ctx.Api.UpdateDescriptorSets(_ctx.Device, 1, &descriptorWrite, 0, null);

            // The set is cached only after its descriptor has been written, so a cached set always
            // points at an image.
            _descriptorCache[textureId] = descriptorSet;
            _ctx.ReportDescriptorCacheSize("SelectionOutline", _descriptorCache.Count);
            return descriptorSet;
        }
    }

    /// <summary>
    /// Returns a texture's cached descriptor set to the pool
    /// (<see cref="VkContext.RegisterTextureEviction"/>). The free is deferred.
    /// </summary>
    public void EvictDescriptorSet(int textureId)
    {
        // A pool handle of 0 means Create has not run or Destroy has cleared everything, so there
        // is nothing to free.
        if (_descriptorPool.Handle == 0)
        {
            return;
        }
        // TryRemove makes a repeated or unknown id a no-op. Only a set that was actually cached
        // goes back to this pool through the context.
        if (_descriptorCache.TryRemove(textureId, out var descriptorSet) && descriptorSet.Handle != 0)
        {
            _ctx.DeferFreeDescriptorSet(_descriptorPool, descriptorSet);
        }
    }

    public unsafe void Destroy()
    {
        // The cache is emptied before the pool goes. Destroying a pool frees all of its sets, so
        // keeping their handles would leave stale entries.
        _descriptorCache.Clear();

        if (_descriptorPool.Handle != 0)
        {
            // Each handle is reset to default after it is released. This makes Destroy safe to
            // call repeatedly, including at the start of Create.
            _ctx.DestroyDescriptorPoolNow(_descriptorPool);
            _descriptorPool = default;
        }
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
        if (_vertModule.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _vertModule, null);
            _vertModule = default;
        }
        if (_fragModule.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _fragModule, null);
            _fragModule = default;
        }
    }

    public void Dispose()
    {
        // A second Dispose returns early, so the callback is unregistered and resources are
        // destroyed only once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Unregistering before Destroy means no eviction callback reaches this instance after
        // teardown begins.
        _ctx.UnregisterTextureEviction(_evictionCallback);
        Destroy();
    }

    // Fullscreen triangle generated from gl_VertexIndex.
    internal const string VertexShaderSource = @"#version 450

layout(location = 0) out vec2 fragUV;

void main()
{
    // Fullscreen triangle from gl_VertexIndex (same trick as the bloom passes).
    vec2 uv = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
    gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
    fragUV = uv;
}
";

    // ID-mask outline (Blender-style edge detection). 16 taps on the
    // full radius and 8 taps on the half radius count how many neighbours hold a
    // higher id than the centre. The stroke sits on the LOWER-id side of each
    // boundary, and the count doubles as cheap anti-aliasing of the outer edge.
    // Boundaries where the main selected object is seen use the main colour.
    internal const string FragmentShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    vec4  outlineColor;   // rgb + a = opacity
    vec4  mainColor;      // контур главного выделенного объекта
    vec2  maskUvScale;    // viewport/RT ratio (1,1 for exact-size RT)
    vec2  texelSize;      // 1/RT size
    float thicknessPx;    // outline radius in mask texels
    float threshold;      // min ID difference that separates two objects
    float mainMaskId;     // уровень маски главного; > 1 — главного нет
} pc;

layout(set = 0, binding = 0) uniform sampler2D maskSampler;

layout(location = 0) in vec2 fragUV;
layout(location = 0) out vec4 outColor;

// ID mask (Blender-style outlines): background = 0, each selected mesh writes a
// stable per-object grey, instanced masses (splines/GDTF/beams) write per-category
// levels above the mesh range. A contour appears wherever a neighbouring texel
// holds a HIGHER id than the centre — so object/background AND object/object
// boundaries each get their own contour, drawn on the lower-id side.
// The stroke is a flat single colour: no rims, no shading, no falloff — the
// only alpha variation is its own anti-aliased outer edge.
// The mask RT must use NEAREST filtering: interpolated IDs are meaningless.
float idAt(vec2 uv)
{
    // Clamp taps to the mask region, inset by half a texel, so screen-border
    // taps never wrap to the far edge of the RT.
    vec2 halfTexel = pc.texelSize * 0.5;
    vec2 clamped = clamp(uv, halfTexel, pc.maskUvScale - halfTexel);
    return texture(maskSampler, clamped).r;
}

void main()
{
    vec2 muv = fragUV * pc.maskUvScale;
    float idC = idAt(muv);

    // 16 taps on the full radius + 8 taps on the half radius so thin strokes
    // (1px splines) still produce a solid contour.
    const vec2 dirs16[16] = vec2[](
        vec2( 1.0000,  0.0000), vec2( 0.9239,  0.3827), vec2( 0.7071,  0.7071), vec2( 0.3827,  0.9239),
        vec2( 0.0000,  1.0000), vec2(-0.3827,  0.9239), vec2(-0.7071,  0.7071), vec2(-0.9239,  0.3827),
        vec2(-1.0000,  0.0000), vec2(-0.9239, -0.3827), vec2(-0.7071, -0.7071), vec2(-0.3827, -0.9239),
        vec2( 0.0000, -1.0000), vec2( 0.3827, -0.9239), vec2( 0.7071, -0.7071), vec2( 0.9239, -0.3827));
    const vec2 dirs8[8] = vec2[](
        vec2( 1.0000,  0.0000), vec2( 0.7071,  0.7071), vec2( 0.0000,  1.0000), vec2(-0.7071,  0.7071),
        vec2(-1.0000,  0.0000), vec2(-0.7071, -0.7071), vec2( 0.0000, -1.0000), vec2( 0.7071, -0.7071));

    vec2 step1 = pc.texelSize * pc.thicknessPx;
    vec2 step2 = step1 * 0.5;

    // Count taps that see a higher id — the fraction doubles as cheap
    // anti-aliasing of the stroke's outer edge (grows smoothly as the boundary
    // approaches). A quarter of the taps already saturates it, so the body of
    // the stroke is one flat colour and never a gradient.
    // mainOver — из скольких из них виден ГЛАВНЫЙ объект: его уровень
    // маски выше всех прочих, и граница, за которой стоит он, красится ярким цветом,
    // а все остальные — приглушённым. Главного нет — mainMaskId больше единицы, и
    // ни одна выборка сюда не попадает: контур выходит одноцветным, как и раньше.
    float over = 0.0;
    float mainOver = 0.0;
    for (int i = 0; i < 16; i++)
    {
        float idN = idAt(muv + dirs16[i] * step1);
        float hit = step(idC + pc.threshold, idN);
        over += hit;
        mainOver += hit * step(pc.mainMaskId - pc.threshold, idN);
    }
    for (int i = 0; i < 8; i++)
    {
        float idN = idAt(muv + dirs8[i] * step2);
        float hit = step(idC + pc.threshold, idN);
        over += hit;
        mainOver += hit * step(pc.mainMaskId - pc.threshold, idN);
    }

    if (over <= 0.0)
        discard;

    vec4 stroke = mainOver > 0.0 ? pc.mainColor : pc.outlineColor;
    float alpha = stroke.a * clamp(over / 4.0, 0.0, 1.0);
    outColor = vec4(stroke.rgb, alpha);
}
";
}
