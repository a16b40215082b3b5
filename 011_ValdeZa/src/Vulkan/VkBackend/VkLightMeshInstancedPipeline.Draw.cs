/*
 * Tears down every Vulkan object this pipeline owns, lazily builds a point-list pipeline plus an
 * optional background-darkening pipeline, records point draws, and defines cube geometry and the
 * GPU-side layouts of instances and push constants. EnsurePointPipeline must return true before
 * DrawPoints is recorded, since DrawPoints binds _pointPipeline without checking it. Within
 * DrawPoints, the erase pipeline is drawn first and the light pipeline second, and both use the
 * same push-constant block. Destroy releases the point objects first, then the shared layout,
 * pool, shader modules, cube buffers and every instance slot. Each handle is reset to default
 * after release, so a second Destroy skips it.
 */
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using ValdeZa.Vulkan;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using System.Runtime.InteropServices;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed unsafe partial class VkLightMeshInstancedPipeline : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// These switches are read once when the type initializes and only the exact value "1" turns a
    /// feature off, so changing the environment while the process runs has no effect.
    /// </summary>
    private static readonly bool _fogDisabledByEnv = Environment.GetEnvironmentVariable("LS_DISABLE_FIXTURE_FOG") == "1";
    private static readonly bool _bodyLightDisabledByEnv = Environment.GetEnvironmentVariable("LS_DISABLE_FIXTURE_BODY_LIGHT") == "1";
    /// <summary>
    /// Takes the switch already computed by PixelStripMerge so both classes agree on one value.
    /// </summary>
    private static readonly bool _stripsDisabledByEnv = PixelStripMerge.DisabledByEnv;
    private static readonly bool _minFootprintDisabledByEnv = PixelMinFootprint.DisabledByEnv;

    /// <summary>
    /// Like the others, this flag is captured once at type initialization; only "1" disables.
    /// </summary>
    private static readonly bool _instanceCacheDisabled = Environment.GetEnvironmentVariable("LS_DISABLE_LIGHTINSTANCE_CACHE") == "1";

    /// <summary>
    /// Read by PointEraseWanted, which DrawPoints consults before recording the erase pass.
    /// </summary>
    private static readonly bool _pointEraseDisabledByEnv =
        Environment.GetEnvironmentVariable("LS_DISABLE_PIXEL_POINT_ERASE") == "1";

    /// <summary>
    /// Per-slot GPU instance storage kept in _slots; a nonzero Mapped means Memory is currently
    /// mapped, and Destroy unmaps it before freeing.
    /// </summary>
    private sealed class InstanceSlot
    {
        public Silk.NET.Vulkan.Buffer Buffer;
        public DeviceMemory Memory;
        public ulong Capacity;
        public nint Mapped;
        public int Count;
        /// <summary>
        /// Destroy resets this to 0 together with Count and Capacity.
        /// </summary>
        public long LastContentHash;

        public Silk.NET.Vulkan.Buffer BoundBuffer;
        /// <summary>
        /// Keyed by binding and lookup hash; the concurrent dictionary allows lookups and inserts
        /// from more than one thread, and Destroy clears it.
        /// </summary>
        public readonly System.Collections.Concurrent.ConcurrentDictionary<(int Binding, ulong LookupHash), DescriptorSet>
            DescriptorCache = new();

        public object? BoundOwner;
    }

    /// <summary>
    /// The eviction callback is unregistered before anything is freed, so no eviction notification
    /// reaches this object mid-teardown.
    /// </summary>
    public void Destroy()
    {
        _ctx.UnregisterTextureEviction(_evictionCallback);
        DestroyPoints();
        var api = _ctx.Api;
        var device = _ctx.Device;

        if (_pipeline.Handle != 0) { api.DestroyPipeline(device, _pipeline, default); _pipeline = default; }
        if (_opaquePipeline.Handle != 0) { api.DestroyPipeline(device, _opaquePipeline, default); _opaquePipeline = default; }
        if (_pipelineLayout.Handle != 0) { api.DestroyPipelineLayout(device, _pipelineLayout, default); _pipelineLayout = default; }
        // The descriptor pool goes through the context's DestroyDescriptorPoolNow rather than a
        // direct api call.
        if (_descriptorPool.Handle != 0) { _ctx.DestroyDescriptorPoolNow(_descriptorPool); _descriptorPool = default; }
        if (_descriptorSetLayout.Handle != 0) { api.DestroyDescriptorSetLayout(device, _descriptorSetLayout, default); _descriptorSetLayout = default; }
        if (_vertModule.Handle != 0) { api.DestroyShaderModule(device, _vertModule, default); _vertModule = default; }
        if (_fragModule.Handle != 0) { api.DestroyShaderModule(device, _fragModule, default); _fragModule = default; }

        if (_vertexBuffer.Handle != 0)
        {
            api.DestroyBuffer(device, _vertexBuffer, default);
            api.FreeMemory(device, _vertexMemory, default);
            _vertexBuffer = default;
            _vertexMemory = default;
            // Clearing this flag records that the cube geometry is no longer in a GPU buffer.
            _cubeUploaded = false;
        }

        if (_indexBuffer.Handle != 0)
        {
            api.DestroyBuffer(device, _indexBuffer, default);
            api.FreeMemory(device, _indexMemory, default);
            _indexBuffer = default;
            _indexMemory = default;
        }

        foreach (var slot in _slots.Values)
        {
            if (slot.Buffer.Handle != 0)
            {
                // Unmapping is done only for mapped memory and before FreeMemory.
                if (slot.Mapped != 0) api.UnmapMemory(device, slot.Memory);
                api.DestroyBuffer(device, slot.Buffer, default);
                api.FreeMemory(device, slot.Memory, default);
            }
            // Fields are reset even for slots that never had a buffer, so every slot object left
            // behind is blank.
            slot.Buffer = default;
            slot.Memory = default;
            slot.Mapped = 0;
            slot.Capacity = 0;
            slot.Count = 0;
            slot.LastContentHash = 0;
            slot.BoundBuffer = default;
            slot.BoundOwner = null;
            slot.DescriptorCache.Clear();
        }
        _slots.Clear();
    }

    /// <summary>
    /// The _disposed flag makes repeated Dispose calls run Destroy only once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Destroy();
    }

    /// <summary>
    /// Доля прозрачного потока (0..1) по яркости самого яркого слоя.
    /// </summary>
    internal static float TransparentShare(float brightest)
    {
        // Smoothstep over a window of width 0.5 starting at TransparentShareFrom; brightest =
        // TransparentShareFrom + 0.25 gives t = 0.5 and a share of 0.5·0.5·(3−1) = 0.5, while
        // +0.125 gives t = 0.25 and 0.0625·2.5 = 0.15625.
        float t = Math.Clamp((brightest - TransparentShareFrom) / 0.5f, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    // ───────── точечный конвейер ─────────

    /// <summary>Собран ли конвейер «Пиксели точками».</summary>
    internal bool PointPipelineReady => _pointPipeline.Handle != 0;

    /// <summary>Поддерживает ли устройство точки: без largePoints (&gt;1 px) рисуем кубиками.</summary>
    internal bool PointsSupported => _ctx.LargePointsSupported;

    /// <summary>
    /// Returns true once built; shader or creation failures set _pointPipelineFailed so later calls
    /// return false without retrying, while a missing layout or render pass returns false without
    /// setting it, leaving a later retry possible.
    /// </summary>
    private unsafe bool EnsurePointPipeline()
    {
        if (_pointPipeline.Handle != 0) return true;
        if (_pointPipelineFailed || _pipelineLayout.Handle == 0 || _pointRenderPass.Handle == 0) return false;
        if (!_ctx.LargePointsSupported)
        {
            // Без largePoints точки >1 px недопустимы — уйдём сразу на кубики.
            _pointPipelineFailed = true;
            Logger.Warn("VkLightMeshInstancedPipeline: устройство без largePoints — «Пиксели точками» рисуются кубиками");
            return false;
        }

        // The fragment shader is compiled only after the vertex shader succeeds, and the logged
        // error is taken from whichever stage failed.
        var compiler = _ctx.ShaderCompiler;
        var vertResult = compiler.Compile(PointVertexShaderSource, ShaderStageType.VertexShader, Array.Empty<string>(), "vulkan1.3", "light_mesh_points_vert");
        var fragResult = vertResult.Success
            ? compiler.Compile(PointFragmentShaderSource, ShaderStageType.FragmentShader, Array.Empty<string>(), "vulkan1.3", "light_mesh_points_frag")
            : default;
        if (!vertResult.Success || !fragResult.Success)
        {
            _pointPipelineFailed = true;
            Logger.Error("VkLightMeshInstancedPipeline: шейдер точек не собрался: {Error}", vertResult.Success ? fragResult.Error : vertResult.Error);
            return false;
        }

        // If creation fails further on, these modules stay assigned and DestroyPoints releases
        // them.
        _pointVertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _pointFragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // The entry-point name is copied to unmanaged ANSI memory for PName and freed in finally
        // only after both pipeline creations have read it.
        var entryPtr = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _pointVertModule,
                PName = (byte*)entryPtr
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _pointFragModule,
                PName = (byte*)entryPtr
            };

            // Вершинных буферов нет: точку рождает сам шейдер из gl_VertexIndex.
            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo
            };
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.PointList
            };
            // Placeholder 1×1 values satisfy the count of one viewport and one scissor; the real
            // values come from the dynamic state set at record time.
            var viewport = new Viewport { Width = 1f, Height = 1f, MaxDepth = 1f };
            var scissor = new Rect2D { Extent = new Extent2D(1u, 1u) };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };
            var raster = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise
            };
            // The sample count is taken from the point render pass, which the pipeline must match.
            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(_pointRenderPass)
            };
            // Смешение по максимуму.
            var blendAtt = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = 1,
                SrcColorBlendFactor = BlendFactor.One,
                DstColorBlendFactor = BlendFactor.One,
                ColorBlendOp = BlendOp.Max,
                SrcAlphaBlendFactor = BlendFactor.One,
                DstAlphaBlendFactor = BlendFactor.One,
                AlphaBlendOp = BlendOp.Max
            };
            // With One/One factors and Max, overlapping points keep the brighter value per channel
            // instead of adding up.
            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &blendAtt
            };
            // Points are depth-tested against existing geometry but write no depth, so they do not
            // hide one another.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = 1,
                DepthWriteEnable = 0,
                DepthCompareOp = CompareOp.LessOrEqual
            };

            // Viewport and scissor are dynamic, so one pipeline serves any target size.
            var dynamicStates = stackalloc DynamicState[2];
            dynamicStates[0] = DynamicState.Viewport;
            dynamicStates[1] = DynamicState.Scissor;
            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates
            };

            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &raster,
                PMultisampleState = &multisample,
                PColorBlendState = &colorBlend,
                PDepthStencilState = &depthStencil,
                PDynamicState = &dynamicState,
                Layout = _pipelineLayout,
                RenderPass = _pointRenderPass
            };

            // The field is pinned so Vulkan can write the new handle straight into it.
            fixed (Pipeline* pPipeline = &_pointPipeline)
            {
                var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, default, pPipeline);
                if (result != Result.Success)
                {
                    // On failure the handle is cleared and the failure latched, and the erase
                    // pipeline is not attempted.
                    _pointPipeline = default;
                    _pointPipelineFailed = true;
                    Logger.Error($"VkLightMeshInstancedPipeline: конвейер точек не создан: {result}");
                    return false;
                }
            }

            // Конвейер гашения фона: цвет под точкой умножается на (1 − alpha) точки,
            // альфа цели не меняется.
            var eraseAtt = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit,
                BlendEnable = 1,
                SrcColorBlendFactor = BlendFactor.Zero,
                DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.Zero,
                DstAlphaBlendFactor = BlendFactor.One,
                AlphaBlendOp = BlendOp.Add
            };
            // colorBlend is reached through its address in pipelineInfo, so swapping only
            // PAttachments makes the second create use the erase blend with every other state
            // unchanged; for example, a point alpha of 0.75 leaves 25% of the background colour.
            colorBlend.PAttachments = &eraseAtt;
            fixed (Pipeline* pErase = &_pointErasePipeline)
            {
                var eraseResult = _ctx.Api.CreateGraphicsPipelines(
                    _ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, default, pErase);
                // An erase failure is only a warning: the method still reports success and
                // DrawPoints skips the erase pass while the handle is zero.
                if (eraseResult != Result.Success)
                {
                    _pointErasePipeline = default;
                    Logger.Warn($"VkLightMeshInstancedPipeline: проход гашения фона точек не создан: {eraseResult}");
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(entryPtr);
        }

        Logger.Info("VkLightMeshInstancedPipeline: конвейер «Пиксели точками» собран");
        return true;
    }

    /// <summary>
    /// Draws count points with no vertex buffer and one instance, and the shader derives each point
    /// from its vertex index. Screen stays zero when either viewport side is not positive. A
    /// negative growth exponent becomes 0 and a non-finite one becomes 1. PointSizeCap keeps the
    /// size cap at least 1 and at most MaxPointSizePx, and uses 1 when the device maximum is not
    /// finite. Energy carries the merge flag, the snapped strip factor (0 when merging is off) and
    /// the focal-length flag.
    /// </summary>
    private unsafe void DrawPoints(CommandBuffer cmd, int count,
        ref Matrix4 mvp, Vector2 viewportSize, float minPixelSize, float distantGrowthExponent, bool mergeChains,
        float stripMergeFactor, bool ignoreFocalLength, bool transparent = false)
    {
        var api = _ctx.Api;

        bool hasViewport = viewportSize.X > 0f && viewportSize.Y > 0f;
        var push = new PointPushConstants
        {
            MVP = mvp,
            Params = new Vector4(3f, PointSizeCap(_ctx.MaxPointSize),
                transparent ? 1f : 0f, PointLitThreshold),
            Screen = hasViewport
                ? new Vector4(viewportSize.X, viewportSize.Y,
                    minPixelSize * GlowScale.FixtureMinScale(viewportSize.Y),
                    float.IsFinite(distantGrowthExponent) ? Math.Max(distantGrowthExponent, 0f) : 1f)
                : Vector4.Zero,
            Energy = new Vector4(1f, mergeChains ? 1f : 0f,
                mergeChains ? StripFactorForPoints(stripMergeFactor) : 0f, ignoreFocalLength ? 1f : 0f)
        };

        // Сначала гашение фона, затем свет.
        if (PointEraseWanted && _pointErasePipeline.Handle != 0)
        {
            // The erase pass goes first, so the max-blended light pass lands on an already
            // darkened background; both passes push the same constants and each draw is counted.
            api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pointErasePipeline);
            api.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                0, PushConstantSize, &push);
            api.CmdDraw(cmd, (uint)count, 1, 0, 0);
            _ctx.TrackDrawCall(count, 1);
        }

        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pointPipeline);
        api.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
            0, PushConstantSize, &push);
        api.CmdDraw(cmd, (uint)count, 1, 0, 0);
        _ctx.TrackDrawCall(count, 1);
    }

    /// <summary>Гасить ли фон под точками. Выключается переменной окружения LS_DISABLE_PIXEL_POINT_ERASE.</summary>
    internal static bool PointEraseWanted => !_pointEraseDisabledByEnv;

    /// <summary>
    /// Returns 0 for zero, negative, NaN or infinite input. Otherwise it clamps to 5000 and rounds
    /// to the nearest 10 with banker's rounding: 123 becomes 120, 25 becomes 20, and 7000 becomes
    /// 5000. A factor that rounds to 0, such as 4, is returned unchanged as 4.
    /// </summary>
    internal static float StripFactorForPoints(float factor)
    {
        if (!(factor > 0f) || !float.IsFinite(factor)) return 0f;
        const double step = 10.0;
        double snapped = Math.Round(Math.Min((double)factor, 5000.0) / step) * step;
        return snapped > 0 ? (float)snapped : factor;
    }

    /// <summary>
    /// Верхняя граница поперечника точки с учётом устройства.
    /// </summary>
    internal static float PointSizeCap(float deviceMax)
        => Math.Max(1f, Math.Min(MaxPointSizePx, float.IsFinite(deviceMax) ? deviceMax : 1f));

    /// <summary>
    /// Called from Destroy; each handle is reset, but _pointPipelineFailed is left as it was.
    /// </summary>
    private void DestroyPoints()
    {
        var api = _ctx.Api;
        var device = _ctx.Device;
        if (_pointPipeline.Handle != 0) { api.DestroyPipeline(device, _pointPipeline, default); _pointPipeline = default; }
        if (_pointErasePipeline.Handle != 0) { api.DestroyPipeline(device, _pointErasePipeline, default); _pointErasePipeline = default; }
        if (_pointVertModule.Handle != 0) { api.DestroyShaderModule(device, _pointVertModule, default); _pointVertModule = default; }
        if (_pointFragModule.Handle != 0) { api.DestroyShaderModule(device, _pointFragModule, default); _pointFragModule = default; }
    }

    // ───────── меш куба ─────────

    public static readonly Vector3[] CubeCorners =
    {
        new(-0.5f, -0.5f, -0.5f), new( 0.5f, -0.5f, -0.5f), new(-0.5f,  0.5f, -0.5f), new( 0.5f,  0.5f, -0.5f),
        new(-0.5f, -0.5f,  0.5f), new( 0.5f, -0.5f,  0.5f), new(-0.5f,  0.5f,  0.5f), new( 0.5f,  0.5f,  0.5f)
    };

    /// <summary>
    /// Six triangles, two for each of the faces at +Z (corners 4–7), +Y (2, 3, 6, 7) and +X (1, 3,
    /// 5, 7) of CubeCorners.
    /// </summary>
    public static readonly uint[] CubeIndices =
    {
        4, 5, 6, 5, 7, 6,
        2, 6, 3, 3, 6, 7,
        1, 3, 5, 3, 7, 5
    };

    /// <summary>
    /// Both prism arrays are built once, during type initialization, by their static builders.
    /// </summary>
    public static readonly Vector3[] PrismTemplate = BuildPrismTemplate();
    public static readonly uint[] PrismIndices = BuildPrismIndices();

// ───────── типы ─────────

    public struct LightInstance
    {
        /// <summary>
        /// Six Vector4 fields make 96 bytes per instance, with rotation stored as three column
        /// vectors.
        /// </summary>
        public Vector4 Position;
        public Vector4 Size;
        public Vector4 UV;
        public Vector4 RotationCol0;
        public Vector4 RotationCol1;
        public Vector4 RotationCol2;
    }

    /// <summary>
    /// A 64-byte matrix plus four Vector4 fields gives 128 bytes; DrawPoints never sets Reserved1,
    /// so it is pushed as zeros.
    /// </summary>
    private struct PointPushConstants
    {
        public Matrix4 MVP;
        public Vector4 Params;
        public Vector4 Screen;
        public Vector4 Energy;
        public Vector4 Reserved1;
    }

    /// <summary>
    /// Also a 64-byte matrix followed by four Vector4 fields, 128 bytes in declaration order.
    /// </summary>
    private struct PushConstants
    {
        public Matrix4 MVP;
        public Vector4 AddColor;
        public Vector4 Params;

        public Vector4 Screen;
        public Vector4 BaseColor;
    }
}
