// Lost pieces of the instanced mesh, instanced light-mesh, volumetric-cloud and sky-fog pipelines: their
// fields and their GLSL. The shader sources are gone, so they are empty here: the compile fails, Create
// leaves the pipelines null and each reports itself unavailable (IsValid false), which the scene renderer
// treats as the feature off. The tuning constants only serve those shaders.
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed unsafe partial class VkSceneMeshInstancedPipeline
{
    private const string VertexShaderSource = "";
    private const string FragmentShaderSource = "";
    internal const uint PushConstantSize = 64;   // sizeof(PushConstants)
    private const int InstanceStride = 128;      // mvp + model

    private readonly VkContext _ctx;
    private bool _shaderCompileFailed;
    private bool _allocFailureLogged;
    private bool _disposed;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;
    private DescriptorSetLayout _descriptorSetLayout;
    private DescriptorPool _descriptorPool;
    private PipelineLayout _pipelineLayout;
    private Pipeline _pipeline;
    private DescriptorSet _dummyDescriptorSet;
    private VkTexture? _dummyTexture;
    private Buffer _vertexBuffer;
    private DeviceMemory _vertexMemory;
    private ulong _vertexCapacity;
    private nint _vertexMapped;
    private ulong _vertexFrameOffset;
    private Buffer _indexBuffer;
    private DeviceMemory _indexMemory;
    private ulong _indexCapacity;
    private nint _indexMapped;
    private ulong _indexFrameOffset;
    private Buffer _instanceBuffer;
    private DeviceMemory _instanceMemory;
    private ulong _instanceCapacity;
    private nint _instanceMapped;
    private ulong _instanceFrameOffset;
    private bool _captureOpen;
    private ulong _captureVertexBase;
    private ulong _captureIndexBase;
    private ulong _captureInstanceBase;
}

internal sealed partial class VkLightMeshInstancedPipeline
{
    private const string VertexShaderSource = "";
    private const string FragmentShaderSource = "";
    private const string PointVertexShaderSource = "";
    private const string PointFragmentShaderSource = "";
    private const uint PushConstantSize = 128;   // sizeof(PushConstants) == sizeof(PointPushConstants)
    private const float TransparentShareFrom = 0.5f;
    private const float PointLitThreshold = 0.004f;
    private const float MaxPointSizePx = 64f;

    private readonly VkContext _ctx;
    private readonly Action<int> _evictionCallback = _ => { };
    private bool _disposed;
    private bool _shaderCompileFailed;
    private bool _allocFailureLogged;
    private bool _pointPipelineFailed;
    private bool _cubeUploaded;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;
    private ShaderModule _pointVertModule;
    private ShaderModule _pointFragModule;
    private DescriptorSetLayout _descriptorSetLayout;
    private DescriptorPool _descriptorPool;
    private PipelineLayout _pipelineLayout;
    private Pipeline _pipeline;
    private Pipeline _opaquePipeline;
    private Pipeline _pointPipeline;
    private Pipeline _pointErasePipeline;
    private RenderPass _pointRenderPass;
    private Buffer _vertexBuffer;
    private DeviceMemory _vertexMemory;
    private Buffer _indexBuffer;
    private DeviceMemory _indexMemory;

    /// <summary>Pixel-strip merging of light points. LS_DISABLE_PIXEL_STRIP_MERGE=1 switches it off.</summary>
    private static class PixelStripMerge
    {
        public static readonly bool DisabledByEnv = Environment.GetEnvironmentVariable("LS_DISABLE_PIXEL_STRIP_MERGE") == "1";

        /// <summary>The viewport width, as the lost point shader's screen record read it (the merge factor went with that shader).</summary>
        public static float PackScreenX(float viewportWidth, double mergeFactor) => viewportWidth;
    }

    /// <summary>The minimum on-screen footprint of light points. LS_DISABLE_PIXEL_MIN_FOOTPRINT=1 switches it off.</summary>
    private static class PixelMinFootprint
    {
        public static readonly bool DisabledByEnv = Environment.GetEnvironmentVariable("LS_DISABLE_PIXEL_MIN_FOOTPRINT") == "1";
    }

    private static class DistantPixelGrowth
    {
        /// <summary>The minimum brightness, as the lost point shader's screen record read it (the growth exponent went with that shader).</summary>
        public static float PackScreenW(float minPixelBrightness, float exponent) => minPixelBrightness;
    }
}

internal sealed partial class VkVolumetricCloudsPipeline
{
    private const string VertexShaderSource = "";
    private const string FragmentShaderSource = "";
    internal const uint PushConstantSize = 128;  // sizeof(PushConstants)

    private readonly VkContext _ctx;
    private readonly DescriptorSetLayout _noiseSetLayout;
    private bool _compileFailed;
    private ShaderModule _vert;
    private ShaderModule _frag;
    private PipelineLayout _layout;
    private Pipeline _pipeline;
}

internal sealed partial class VkSkyFogPipeline
{
    private const string VertexShaderSource = "";
    private const string FragmentShaderSource = "";
    private const uint PushConstantSize = 64;    // sizeof(PushConstants)

    private readonly VkContext _ctx;
    private bool _compileFailed;
    private ShaderModule _vert;
    private ShaderModule _frag;
    private DescriptorSetLayout _emptySetLayout;
    private PipelineLayout _layout;
    private Pipeline _pipeline;
}

internal sealed partial class VkBloomPipeline
{
    private const string PrefilterFragmentSource = "";
    private const string StreakPrefilterFragmentSource = "";
    private const string DownsampleFragmentSource = "";
    private const string UpsampleFragmentSource = "";
    private const string StreakFragmentSource = "";
    private const string StreakAccumFragmentSource = "";
    private const string CompositeFragmentSource = "";
    private const string StreakStatsFragmentSource = "";
    private const string StatsReduceFragmentSource = "";
    private const string StatsSmoothFragmentSource = "";
    private const string ScatterCollectComputeSource = "";

    private static readonly bool NearHaloDisabled = Environment.GetEnvironmentVariable("LS_DISABLE_BLOOM_NEAR_HALO") == "1";
    private static readonly bool LinearGlowDisabled = Environment.GetEnvironmentVariable("LS_DISABLE_LINEAR_GLOW") == "1";

    /// <summary>Stand-in: the streak passes are lost with their shaders; no streaks are recorded.</summary>
    private bool RecordStreaks(CommandBuffer cmd, in TorveRia.Common.Interfaces.Graphics.BloomSettings settings) => false;
}
