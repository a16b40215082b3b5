/*
 * Builds and owns one Vulkan pipeline that draws a textured quad with no vertex buffer. The vertex
 * shader makes six corners from gl_VertexIndex, scales them by a pushed size and moves them by a
 * pushed MVP, and the fragment shader samples one combined image sampler weighted by a pushed
 * opacity. Create compiles the embedded GLSL and builds the descriptor layout, a freeable
 * descriptor pool, the pipeline layout and the pipeline for one render pass. Draw binds these,
 * takes a per-texture descriptor set from a cache and pushes 96 bytes of constants. The context
 * drops cached sets through the registered EvictDescriptorSet callback.
 */
using NLog;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using OpenTK.Mathematics;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan textured quad pipeline with MVP + opacity push constants.
/// MVP matrix + size + opacity; sampler + imageView per draw via descriptor set.
/// </summary>
internal sealed class VkTexturedQuadPipeline : IDisposable
{
  private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
  private readonly VkContext _ctx;

  /// <summary>
  /// This size must match both shader blocks and the 96-byte buffer filled in Draw, and both stages
  /// read it from offset 0.
  /// </summary>
  private const uint PushConstantSize = 96; // 64 + 8 + 8 + 16 (2 vec2 uvScale/uvOffset)
  /// <summary>
  /// This caps both the pool's set count and its image-sampler descriptors. With 1024 textures
  /// cached, the next cache miss fails to allocate and that draw is skipped until evictions free
  /// sets.
  /// </summary>
  private const int MaxDescriptorSets = 1024;

  private PipelineLayout _pipelineLayout;
  private Pipeline _pipeline;
  private ShaderModule _vertModule;
  private ShaderModule _fragModule;
  private DescriptorSetLayout _descriptorSetLayout;
  private DescriptorPool _descriptorPool;

  // Per-texture descriptor set cache. Entries are freed when the texture is disposed/evicted.
  private readonly System.Collections.Concurrent.ConcurrentDictionary<int, DescriptorSet> _descriptorCache = new();
  public int DescriptorCacheCount => _descriptorCache.Count;
  /// <summary>
  /// One delegate instance is kept so that the object registered with the context is the same one
  /// later unregistered.
  /// </summary>
  private readonly Action<int> _evictionCallback;
  private bool _disposed;

  /// <summary>
  /// Positions and UVs share the same six corners, forming triangles (0,0)-(1,0)-(1,1) and
  /// (1,1)-(0,1)-(0,0). With size 200x100, vertex 2 lands at (200,100) before the MVP. With uvScale
  /// (0.5,0.5) and uvOffset (0.5,0), its UV becomes (1.0,0.5).
  /// </summary>
  private const string VertexShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 mvp;
    vec2 size;
    float opacity;
    float _pad;
    vec2 uvScale;
    vec2 uvOffset;
} pc;

layout(location = 0) out vec2 fragUV;

void main()
{
    vec2 positions[6] = vec2[](
        vec2(0.0, 0.0),
        vec2(1.0, 0.0),
        vec2(1.0, 1.0),
        vec2(1.0, 1.0),
        vec2(0.0, 1.0),
        vec2(0.0, 0.0)
    );
    vec2 uvs[6] = vec2[](
        vec2(0.0, 0.0),
        vec2(1.0, 0.0),
        vec2(1.0, 1.0),
        vec2(1.0, 1.0),
        vec2(0.0, 1.0),
        vec2(0.0, 0.0)
    );
    vec2 pos = positions[gl_VertexIndex] * pc.size;
    gl_Position = pc.mvp * vec4(pos, 0.0, 1.0);
    fragUV = uvs[gl_VertexIndex] * pc.uvScale + pc.uvOffset;
}
";

  /// <summary>
  /// The pipeline's blend uses the alpha written here. Opacity 0.5 over a texel with alpha 0.8
  /// gives 0.4, or 0.5 in opaque mode, where texel alpha is ignored.
  /// </summary>
  private const string FragmentShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 mvp;
    vec2 size;
    float opacity;
    float _pad;
    vec2 uvScale;
    vec2 uvOffset;
} pc;

layout(set = 0, binding = 0) uniform sampler2D texSampler;

layout(location = 0) in vec2 fragUV;
layout(location = 0) out vec4 outColor;

void main()
{
    vec4 texColor = texture(texSampler, fragUV);
    // _pad > 0: opaque mode — ignore source alpha (used for quality upscale)
    float alpha = (pc._pad > 0.0) ? pc.opacity : texColor.a * pc.opacity;
    outColor = vec4(texColor.rgb, alpha);
}
";

  /// <summary>
  /// Eviction is registered at construction, so the context can call EvictDescriptorSet before
  /// Create; with no pool yet, that call returns at once.
  /// </summary>
  public VkTexturedQuadPipeline(VkContext ctx)
  {
    _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    _evictionCallback = EvictDescriptorSet;
    _ctx.RegisterTextureEviction(_evictionCallback);
  }

  /// <summary>
  /// Every call starts from Destroy, so calling again for another render pass or flag set drops all
  /// cached descriptor sets and rebuilds from scratch. A shader compile failure logs and returns
  /// with no pipeline, leaving IsValid false and Draw a no-op; Vulkan object failures throw
  /// instead.
  /// </summary>
  public unsafe void Create(RenderPass renderPass, bool disableBlending = false, bool enableDepthTest = false, bool preserveDestAlpha = false)
  {
    Destroy();

    // Re-register after Destroy() which unregisters — must happen before any draw.
    _ctx.RegisterTextureEviction(_evictionCallback);

    var api = _ctx.Api;
    var compiler = _ctx.ShaderCompiler;

    var vertResult = compiler.Compile(VertexShaderSource, TorveRia.Common.Enums.Graphics.ShaderStageType.VertexShader,
      Array.Empty<string>(), "vulkan1.3", "textured_quad_vert");
    if (!vertResult.Success)
    {
      Logger.Error("VkTexturedQuadPipeline: vertex shader compile failed: {Error}", vertResult.Error);
      return;
    }

    var fragResult = compiler.Compile(FragmentShaderSource, TorveRia.Common.Enums.Graphics.ShaderStageType.FragmentShader,
      Array.Empty<string>(), "vulkan1.3", "textured_quad_frag");
    if (!fragResult.Success)
    {
      Logger.Error("VkTexturedQuadPipeline: fragment shader compile failed: {Error}", fragResult.Error);
      return;
    }

    // Modules are created only after both stages compile, so a fragment failure never leaves a
    // vertex module behind.
    _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv!);
    _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv!);

    // One combined image sampler sits at binding 0, visible to the fragment stage only, matching
    // texSampler in the fragment shader.
    var samplerBinding = new DescriptorSetLayoutBinding
    {
      Binding = 0,
      DescriptorType = DescriptorType.CombinedImageSampler,
      DescriptorCount = 1,
      StageFlags = ShaderStageFlags.FragmentBit
    };
    var layoutInfo = new DescriptorSetLayoutCreateInfo
    {
      SType = StructureType.DescriptorSetLayoutCreateInfo,
      BindingCount = 1,
      PBindings = &samplerBinding
    };
    var dslResult = api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, out _descriptorSetLayout);
    if (dslResult != Result.Success)
      throw new InvalidOperationException($"Failed to create descriptor set layout: {dslResult}");

    // FreeDescriptorSetBit is what lets single sets be freed back to this pool on eviction;
    // without it Vulkan allows only resetting or destroying the whole pool.
    var poolSize = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = MaxDescriptorSets };
    var poolInfo = new DescriptorPoolCreateInfo
    {
      SType = StructureType.DescriptorPoolCreateInfo,
      Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
      MaxSets = MaxDescriptorSets,
      PoolSizeCount = 1,
      PPoolSizes = &poolSize
    };
    var dpResult = api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, out _descriptorPool);
    if (dpResult != Result.Success)
      throw new InvalidOperationException($"Failed to create descriptor pool: {dpResult}");

    // One ANSI copy of the entry name serves both stages. Vulkan reads it only during pipeline
    // creation, so the finally block frees it after CreateGraphicsPipelines returns or throws.
    var entryPointPtr = Marshal.StringToHGlobalAnsi("main");

    try
    {
      var stages = stackalloc PipelineShaderStageCreateInfo[2];
      stages[0] = new PipelineShaderStageCreateInfo
      {
        SType = StructureType.PipelineShaderStageCreateInfo,
        Stage = ShaderStageFlags.VertexBit,
        Module = _vertModule,
        PName = (byte*)entryPointPtr
      };
      stages[1] = new PipelineShaderStageCreateInfo
      {
        SType = StructureType.PipelineShaderStageCreateInfo,
        Stage = ShaderStageFlags.FragmentBit,
        Module = _fragModule,
        PName = (byte*)entryPointPtr
      };

      // There are no bindings or attributes, since geometry comes from gl_VertexIndex.
      var vertexInput = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo };
      var inputAssembly = new PipelineInputAssemblyStateCreateInfo
      {
        SType = StructureType.PipelineInputAssemblyStateCreateInfo,
        Topology = PrimitiveTopology.TriangleList,
        PrimitiveRestartEnable = false
      };
      // These are placeholder 1x1 values. Viewport and scissor are dynamic below, so the command
      // buffer must set both before Draw, which does not set them.
      var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1.0f };
      var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
      var viewportState = new PipelineViewportStateCreateInfo
      {
        SType = StructureType.PipelineViewportStateCreateInfo,
        ViewportCount = 1,
        PViewports = &viewport,
        ScissorCount = 1,
        PScissors = &scissor
      };
      // Culling is off, so the quad shows whichever way the MVP flips its winding.
      var rasterizer = new PipelineRasterizationStateCreateInfo
      {
        SType = StructureType.PipelineRasterizationStateCreateInfo,
        PolygonMode = PolygonMode.Fill,
        LineWidth = 1.0f,
        CullMode = CullModeFlags.None,
        FrontFace = FrontFace.CounterClockwise
      };
      // Sample count must match the render pass.
      var rasterSamples = _ctx.RenderPassSamples(renderPass);
      var multisampling = new PipelineMultisampleStateCreateInfo
      {
        SType = StructureType.PipelineMultisampleStateCreateInfo,
        RasterizationSamples = rasterSamples
      };
      // preserveDestAlpha: blend RGB but keep destination alpha.
      var colorWriteMask = preserveDestAlpha
          ? ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit
          : ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit;
      // This is a standard alpha blend: a fragment alpha of 0.25 gives 0.25 times source plus 0.75
      // times destination. Alpha itself blends the same way unless its write is masked out; with
      // disableBlending, the written channels are simply overwritten.
      var colorBlendAttachment = new PipelineColorBlendAttachmentState
      {
        ColorWriteMask = colorWriteMask,
        BlendEnable = disableBlending ? false : true,
        SrcColorBlendFactor = BlendFactor.SrcAlpha,
        DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
        ColorBlendOp = BlendOp.Add,
        SrcAlphaBlendFactor = BlendFactor.SrcAlpha,
        DstAlphaBlendFactor = BlendFactor.OneMinusSrcAlpha,
        AlphaBlendOp = BlendOp.Add
      };
      var colorBlending = new PipelineColorBlendStateCreateInfo
      {
        SType = StructureType.PipelineColorBlendStateCreateInfo,
        AttachmentCount = 1,
        PAttachments = &colorBlendAttachment
      };

      var dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
      var dynamicState = new PipelineDynamicStateCreateInfo
      {
        SType = StructureType.PipelineDynamicStateCreateInfo,
        DynamicStateCount = 2,
        PDynamicStates = dynamicStates
      };

      // Both stages read the block: the vertex stage uses mvp, size and the UV terms, and the
      // fragment stage uses opacity and the _pad flag, so one range covers all 96 bytes for both.
      var pushRange = new PushConstantRange
      {
        StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
        Offset = 0,
        Size = PushConstantSize
      };
      // _descriptorSetLayout is a field of a heap object, so it is pinned to take its address.
      fixed (DescriptorSetLayout* layouts = &_descriptorSetLayout)
      {
        var pipelineLayoutInfo = new PipelineLayoutCreateInfo
        {
          SType = StructureType.PipelineLayoutCreateInfo,
          SetLayoutCount = 1,
          PSetLayouts = layouts,
          PushConstantRangeCount = 1,
          PPushConstantRanges = &pushRange
        };
        var result = api.CreatePipelineLayout(_ctx.Device, &pipelineLayoutInfo, null, out _pipelineLayout);
        if (result != Result.Success)
          throw new InvalidOperationException($"Failed to create textured quad pipeline layout: {result}");
      }

      // Depth is tested only on request and never written, so these quads never hide later draws
      // through depth.
      var depthStencil = new PipelineDepthStencilStateCreateInfo
      {
        SType = StructureType.PipelineDepthStencilStateCreateInfo,
        DepthTestEnable = enableDepthTest,
        DepthWriteEnable = false,
        DepthCompareOp = CompareOp.LessOrEqual
      };

      var pipelineInfo = new GraphicsPipelineCreateInfo
      {
        SType = StructureType.GraphicsPipelineCreateInfo,
        StageCount = 2,
        PStages = stages,
        PVertexInputState = &vertexInput,
        PInputAssemblyState = &inputAssembly,
        PViewportState = &viewportState,
        PRasterizationState = &rasterizer,
        PMultisampleState = &multisampling,
        PColorBlendState = &colorBlending,
        PDepthStencilState = &depthStencil,
        PDynamicState = &dynamicState,
        Layout = _pipelineLayout,
        RenderPass = renderPass,
        Subpass = 0
      };

      var createResult = api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, out _pipeline);
      if (createResult != Result.Success)
        throw new InvalidOperationException($"Failed to create textured quad pipeline: {createResult}");
    }
    finally
    {
      Marshal.FreeHGlobal(entryPointPtr);
    }
  }

  /// <summary>
  /// Records one quad into cmd, which must be inside a compatible render pass with viewport and
  /// scissor set. Nothing is recorded when the pipeline was not built, imageView or sampler is
  /// null, or no descriptor set can be had. imageView and sampler matter only on the first draw of
  /// a textureId; later draws reuse the cached set until that id is evicted.
  /// </summary>
  public unsafe void Draw(CommandBuffer cmd, Matrix4 mvp, Vector2 size, float opacity, int textureId, ImageView imageView, Sampler sampler, float uvScaleX = 1f, float uvScaleY = 1f, float uvOffsetX = 0f, float uvOffsetY = 0f, bool opaqueAlpha = false, string? tag = null)
  {
    if (_pipeline.Handle == 0 || imageView.Handle == 0 || sampler.Handle == 0)
      return;

    var api = _ctx.Api;
    var descriptorSet = GetOrCreateDescriptorSet(textureId, imageView, sampler);
    if (descriptorSet.Handle == 0)
      return;

    api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
    api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &descriptorSet, 0, null);

    byte* pc = stackalloc byte[96]; // 64 (mvp) + 8 (size) + 4 (opacity) + 4 (pad) + 16 (uvScale+uvOffset)
    Unsafe.InitBlock(pc, 0, PushConstantSize);
    // The matrix bytes go in memory order with no transpose. GLSL reads each run of four floats as
    // a mat4 column, so M41 and M42, logged below as translation, land in the fourth column.
    var mvpPtr = (float*)(&mvp);
    Unsafe.CopyBlock(pc, mvpPtr, 64);
    var floatPtr = (float*)(pc + 64);
    *floatPtr = size.X;
    floatPtr[1] = size.Y;
    floatPtr[2] = opacity;
    floatPtr[3] = opaqueAlpha ? 1f : 0f; // _pad: 1 = opaque mode
    floatPtr[4] = uvScaleX; floatPtr[5] = uvScaleY;
    floatPtr[6] = uvOffsetX; floatPtr[7] = uvOffsetY;

    api.CmdPushConstants(cmd, _pipelineLayout,
      ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, pc);

    // Labels the command buffer through the context before the draw; tag falls back to "?".
    _ctx.SetCheckpoint(cmd, $"TexturedQuad[{tag ?? "?"}] size={size.X:F1}x{size.Y:F1} mvpScale=[{mvp.M11:F1},{mvp.M22:F1}] mvpT=[{mvp.M41:F0},{mvp.M42:F0}] view=0x{imageView.Handle:X}");
    api.CmdDraw(cmd, 6, 1, 0, 0);
  }

  /// <summary>
  /// Cached sets are keyed by textureId alone, so a hit returns at once without checking imageView
  /// or sampler.
  /// </summary>
  private unsafe DescriptorSet GetOrCreateDescriptorSet(int textureId, ImageView imageView, Sampler sampler)
  {
    if (_descriptorCache.TryGetValue(textureId, out var cached))
      return cached;

    DescriptorSet descriptorSet;
    fixed (DescriptorSetLayout* layoutPtr = &_descriptorSetLayout)
    {
      var allocInfo = new DescriptorSetAllocateInfo
      {
        SType = StructureType.DescriptorSetAllocateInfo,
        DescriptorPool = _descriptorPool,
        DescriptorSetCount = 1,
        PSetLayouts = layoutPtr
      };
      // Allocation can transiently fail under memory pressure (pool backpressure).
      // Skip this draw rather than bringing down the app — the caller treats an
      // invalid handle as "nothing to draw".
      var allocRes = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &descriptorSet);
      if (allocRes != Result.Success)
      {
        Logger.Warn("VkTexturedQuadPipeline: failed to allocate descriptor set: {Result}", allocRes);
        return default;
      }
    }

    // The image must be in ShaderReadOnlyOptimal layout whenever the recorded draw runs, since
    // that layout is written into the set.
    var imageInfo = new DescriptorImageInfo
    {
      Sampler = sampler,
      ImageView = imageView,
      ImageLayout = ImageLayout.ShaderReadOnlyOptimal
    };
    var write = new WriteDescriptorSet
    {
      SType = StructureType.WriteDescriptorSet,
      DstSet = descriptorSet,
      DstBinding = 0,
      DstArrayElement = 0,
      DescriptorType = DescriptorType.CombinedImageSampler,
      DescriptorCount = 1,
      PImageInfo = &imageInfo
    };
    // These log and record lines run only on cache misses, once per textureId until it is evicted
    // or the cache is cleared.
    Logger.Info(
      "[DS_UPDATE] pipeline=TexturedQuad set=0x{Set:X} view=0x{V:X} thread={Tid}",
      descriptorSet.Handle, imageView.Handle, Environment.CurrentManagedThreadId);
    _ctx.RecordGpuOp($"DS_UPDATE TexturedQuad set=0x{descriptorSet.Handle:X} view=0x{imageView.Handle:X}");
    _ctx.Api.UpdateDescriptorSets(_ctx.Device, 1, &write, 0, null);
    // The set is cached only after the write, so a failed allocation leaves no entry and the next
    // draw tries again.
    _descriptorCache[textureId] = descriptorSet;
    _ctx.ReportDescriptorCacheSize("TexturedQuad", _descriptorCache.Count);
    return descriptorSet;
  }

  /// <summary>
  /// Once the pool is gone this returns at once, because Destroy already cleared the cache and the
  /// pool took every set with it. A known id is removed and handed to the context for a deferred
  /// free into this pool; an unknown id does nothing.
  /// </summary>
  public void EvictDescriptorSet(int textureId)
  {
    if (_descriptorPool.Handle == 0)
      return;
    if (_descriptorCache.TryRemove(textureId, out var ds) && ds.Handle != 0)
      _ctx.DeferFreeDescriptorSet(_descriptorPool, ds);
  }

  /// <summary>
  /// Eviction is unregistered first, then the cache is cleared before the pool is destroyed. Each
  /// handle is reset to default after destruction, so a second call skips it and IsValid reads
  /// false.
  /// </summary>
  public unsafe void Destroy()
  {
    _ctx.UnregisterTextureEviction(_evictionCallback);
    _descriptorCache.Clear();

    // Pool destruction implicitly frees all descriptor sets.
    if (_descriptorPool.Handle != 0)
    {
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

  /// <summary>
  /// Destroy runs only once, and it also leaves the context without the eviction callback.
  /// </summary>
  public void Dispose()
  {
    if (_disposed)
      return;
    _disposed = true;
    Destroy();
  }

  /// <summary>
  /// This is true only after a Create in which every step succeeded, since the pipeline is the last
  /// object built.
  /// </summary>
  public bool IsValid => _pipeline.Handle != 0;
}
