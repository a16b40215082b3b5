/*
 * Renders and caches a depth-only shadow map seen from the sun, using its own render pass, a
 * vertex-only pipeline and a compare sampler, all built lazily on first use. Request picks a
 * resolution through the video-memory budget check, then tries a cheap shortcut keyed by
 * castersVersion, then a full hash of casters and view, and re-records the map into the caller's
 * command buffer only when that hash differs from the one stored with the current map. Between
 * renders the map, its view and its hash stay in fields, and a 1×1 dummy image cleared to far
 * depth stands in while no map exists. Release and resolution changes hand old objects to the
 * context's deferred-destruction calls, while Dispose destroys everything at once.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Карта теней Солнца для путей без трассировки лучей: ортогональный вид вдоль
/// направления на Солнце, в карту пишется только глубина отбрасывателей.
///
/// Карта рисуется не каждый кадр: перезапись идёт, когда сменился вид,
/// разрешение или хэш состава отбрасывателей.
/// </summary>
internal sealed partial class VkSunShadowMap : IDisposable
{
    /// <summary>Нижняя граница разрешения карты при урезании по бюджету
    /// видеопамяти.</summary>
    internal const int MinBudgetResolution = 1024;

    /// <summary>Кадров между проверками бюджета карт: приём новой сборки и
    /// пересчёт бюджета — события, не кадровый ритм, а резерв позволяет не
    /// просыпаться каждый кадр.</summary>
    private const int BudgetCheckFrames = 120;

    /// <summary>Разрешение карты под бюджет видеопамяти: прирост памяти
    /// считается как байт/texel × разрешение². 16-битный формат глубины —
    /// 2 B/texel, 32-битный — 4 B/texel.</summary>
    internal static int BudgetedResolution(
        int wanted,
        int current,
        long used,
        long budget,
        int bytesPerTexel)
    {
        // Cost of an r×r map in bytes, for example 2048² at 4 B/texel is 16 MiB.
        long Bytes(int r) => (long)r * r * bytesPerTexel;
        // Requests at or below the floor are granted unchanged, even under memory pressure, so a
        // wanted 512 returns 512.
        if (wanted <= MinBudgetResolution)
        {
            return wanted;
        }

        // Под давлением цель — вдвое меньше текущей (обратно растёт, как только
        // FitsGrowth снова пройдёт).
        if (VideoMemoryBudgetRule.IsUnderPressure(used, budget))
        {
            // With a live map the smaller of current and wanted is halved, for example current
            // 2048 and wanted 4096 give 1024; with no map (current 0) wanted itself is halved, but
            // never below the floor.
            var basis = current > 0 ? Math.Min(current, wanted) : wanted;
            return Math.Max(MinBudgetResolution, basis / 2);
        }

        // Карта падает по одной ступени, пока прирост не уложится в резерв.
        int granted = wanted;
        // Only growth above the current map is charged, so the loop stops at the floor, once the
        // request is no longer larger than the current map, or once the growth fits. Example at 4
        // B/texel: wanted 4096, current 2048 gives growth 64 − 16 = 48 MiB; if that does not fit,
        // granted becomes 2048, equal to current, and the loop ends.
        while (granted > MinBudgetResolution && granted > current &&
               !VideoMemoryBudgetRule.FitsGrowth(used, budget, Bytes(granted) - (current > 0 ? Bytes(current) : 0)))
        {
            granted /= 2;
        }

        return granted;
    }

    /// <summary>Сколько кадров пропуск по <c>castersVersion</c> допустим без
    /// полного учёта хэша.</summary>
    internal const int FullHashFrames = 15;

    /// <summary>
    /// Bytes per vertex in the bound buffer; the position attribute reads 12 bytes at offset 20,
    /// which end exactly at this stride.
    /// </summary>
    private const int VertexStride = 32;

    /// <summary>
    /// w is fixed at 1, so there is no perspective divide and the projection is orthographic: the
    /// three rows give map x, y and depth directly. The shader writes no colour, so the pipeline
    /// needs no fragment stage.
    /// </summary>
    private const string VertexShaderSource = @"#version 450
// Карта теней Солнца: мировая точка в координаты карты теми же
// строками, что читает lsSunShadowMap. Цвета нет — только глубина.
layout(location = 0) in vec3 inPosition;
layout(push_constant) uniform Push
{
    mat4 world;
    vec4 row0;
    vec4 row1;
    vec4 row2;
} pc;

void main()
{
    vec4 wp = pc.world * vec4(inPosition, 1.0);
    gl_Position = vec4(dot(pc.row0, wp), dot(pc.row1, wp), dot(pc.row2, wp), 1.0);
}
";

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>Шаг FNV-1a для 64-битного хэша.</summary>
    internal static void Mix(ref ulong hh, ulong v) { hh ^= v; hh *= 0x100000001B3ul; }

    private readonly VkContext _ctx;
    /// <summary>
    /// Set on the first EnsureCreated call even if creation then throws, so a failed creation is
    /// not retried; _failed then stays true.
    /// </summary>
    private bool _created;
    private bool _failed;
    private bool _disposed;

    private Format _format;
    /// <summary>
    /// Chosen together with the format; decides whether the sampler filters linearly.
    /// </summary>
    private bool _linear;
    private RenderPass _renderPass;
    private PipelineLayout _layout;
    private Pipeline _pipeline;
    private ShaderModule _vert;
    private Sampler _sampler;

    /// <summary>Карта глубины Солнца и её framebuffer.</summary>
    private Silk.NET.Vulkan.Image _image;
    private DeviceMemory _memory;
    private ImageView _view;
    private Framebuffer _framebuffer;
    /// <summary>
    /// Edge length of the live map image; reset to 0 whenever the image is destroyed.
    /// </summary>
    private int _resolution;

    /// <summary>Заглушка 1×1, очищенная до дальней глубины: пока карты нет,
    /// семплер кадра всё равно получает корректный view.</summary>
    private Silk.NET.Vulkan.Image _dummyImage;
    private DeviceMemory _dummyMemory;
    private ImageView _dummyView;
    /// <summary>
    /// Becomes true only after the clear commands were recorded, so a call that found no command
    /// buffer tries again later.
    /// </summary>
    private bool _dummyReady;

    /// <summary>Начинается пустой — тени Солнца нет, что и есть штатное поведение
    /// без этой карты.</summary>
    private bool _hasMap;
    private SunShadowMapView _mapView;
    /// <summary>
    /// Hash the current map was rendered from; a new full hash equal to it means no re-render.
    /// </summary>
    private ulong _mapHash;

    /// <summary>Буфер мелкой геометрии в памяти хоста.</summary>
    private Silk.NET.Vulkan.Buffer _small;
    private DeviceMemory _smallMemory;
    private IntPtr _smallMapped;
    /// <summary>
    /// Capacity in bytes of the mapped buffer; 0 after a failed allocation so the next request
    /// reallocates.
    /// </summary>
    private ulong _smallCapacity;

    /// <summary>Кадр, в котором текущая карта использована последний раз:
    /// повторный <c>Request</c> того же кадра видит ту же карту.</summary>
    private long _usedFrame = -1;

    /// <summary>
    /// Counts successful renders only, not skipped or failed requests.
    /// </summary>
    internal int Renders { get; private set; }

    /// <summary>Состояние последнего полного учёта хэша <c>Request</c>: по нему
    /// возможен пропуск по <c>castersVersion</c>.</summary>
    private long _hashedVersion;
    private SunShadowMapView _hashedView;
    /// <summary>
    /// Starts at -1 so the castersVersion shortcut cannot match before the first full hash.
    /// </summary>
    private int _hashedCount = -1;
    private long _hashedFrame = long.MinValue;
    /// <summary>
    /// Counts Request calls answered through the castersVersion shortcut without hashing.
    /// </summary>
    internal int QuickSkips { get; private set; }
    internal int LastCasterCount { get; private set; }
    internal int LastLodCasterCount { get; private set; }
    public bool HasMap => _hasMap;
    /// <summary>
    /// Without a map this returns the default view rather than a stale one.
    /// </summary>
    public SunShadowMapView MapView => _hasMap ? _mapView : default;
    /// <summary>
    /// Reading the sampler triggers lazy creation; its handle stays default if creation failed
    /// before CreateSampler ran.
    /// </summary>
    public Silk.NET.Vulkan.Sampler Sampler { get { EnsureCreated(); return _sampler; } }

    /// <summary>Карта Солнца или её заглушка: во всех случаях возвращаемый view
    /// корректен.</summary>
    public ImageView CurrentImageView
    {
        get
        {
            EnsureCreated();
            // The handle is checked too, because _hasMap and the image can be reset separately.
            if (_hasMap && _view.Handle != 0)
            {
                return _view;
            }
            // If no format was picked, EnsureDummy returns early and the default view handle is
            // returned.
            EnsureDummy();
            return _dummyView;
        }
    }

    public bool IsAvailable
    {
        get
        {
            EnsureCreated();
            // A failure anywhere in EnsureCreated leaves the pipeline handle at 0 or _failed set,
            // so both are checked.
            return !_failed && _pipeline.Handle != 0;
        }
    }

    /// <summary>Удержание последнего пересчёта карты по выделенным бюджетам.</summary>
    private int _budgetResolution;
    private int _budgetWanted;
    private long _budgetCheckedFrame = long.MinValue;

    /// <summary>Разрешение карты под выделенные бюджеты: проверка по
    /// <see cref="VideoMemoryBudgetRule"/> — каждые
    /// <see cref="BudgetCheckFrames"/> кадров или при смене желаемого.</summary>
    private int BudgetResolution(int wanted, long frame)
    {
        // Reuses the last answer while wanted is unchanged and fewer than BudgetCheckFrames frames
        // have passed since the last check.
        if (_budgetResolution != 0 && wanted == _budgetWanted &&
            frame - _budgetCheckedFrame < BudgetCheckFrames)
        {
            return _budgetResolution;
        }

        _budgetCheckedFrame = frame;
        _budgetWanted = wanted;
        var granted = wanted;
        // If the context cannot report device-local usage, the wanted resolution is granted
        // unchanged.
        if (_ctx.TryGetDeviceLocalMemory(out var used, out var budget))
        {
            // Current is passed as 0 when no image exists, so the whole map is charged as growth.
            granted = BudgetedResolution(
                wanted,
                _image.Handle != 0 ? _resolution : 0,
                used, budget, BytesPerTexel);
        }

        // Only changes after the first decision are logged, so startup is quiet.
        if (granted != _budgetResolution && _budgetResolution != 0)
        {
            Logger.Info(
                "VkSunShadowMap: бюджет видеопамяти — карта {Old}² → {New}² (желаемая {Wanted}²)",
                _budgetResolution,
                granted,
                wanted);
        }

        _budgetResolution = granted;
        return granted;
    }

    /// <summary>Байт на texel под текущий формат — оценка прибавки для бюджета.</summary>
    private int BytesPerTexel => _format == Format.D16Unorm ? 2 : 4;

    public VkSunShadowMap(VkContext ctx)
    {
        // No Vulkan objects are made here; everything is created lazily on first use.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>
    /// Рендерит карту на виде Солнца <paramref name="view"/> с разрешением,
    /// урезанным по бюджету видеопамяти.
    /// </summary>
    public SunShadowMapView Request(
        CommandBuffer cmd,
        ReadOnlySpan<RayTracedInstance> casters,
        in SunShadowMapView view,
        long castersVersion = 0)
    {
        // A disposed instance or invalid view leaves the current map untouched and returns it as
        // is.
        if (_disposed || !view.IsValid)
        {
            return MapView;
        }

        EnsureCreated();
        if (_failed || _pipeline.Handle == 0)
        {
            return MapView;
        }

        var frame = _ctx.FrameCounter;
        var cache = _ctx.SceneMeshCache;
        // The view carries the budgeted resolution, so the shortcut, the hash and the render all
        // see the size actually drawn.
        var incoming = view.WithResolution(BudgetResolution(view.Resolution, frame));

        // Пропуск дорогого хэша: входной счётчик устойчивости состава совпал с
        // полнокадровым учётом этой же карты — и совпали разрешение с видом, и
        // состав трансформов по числу.
        if (castersVersion != 0 && _hasMap &&
            castersVersion == _hashedVersion && incoming.Equals(_hashedView) &&
            casters.Length == _hashedCount &&
            frame - _hashedFrame < FullHashFrames)
        {
            // Shortcut needs a non-zero castersVersion, an existing map, the same view and caster
            // count as the last full hash, and fewer than FullHashFrames frames since it; a
            // version of 0 therefore always forces a full hash.
            QuickSkips++;
            _usedFrame = frame;
            return MapView;
        }

        // The shortcut baseline is updated after every full hash, whether or not a render follows.
        var hash = Hash(casters, incoming, cache, frame);
        _hashedVersion = castersVersion;
        _hashedView = incoming;
        _hashedCount = casters.Length;
        _hashedFrame = frame;
        // Rendering is needed only when no map exists or the content hash changed.
        var unchanged = _hasMap && hash == _mapHash;
        // Карта, уже отрисованная в этом кадре, отдаётся без перерисовки.
        var usedThisFrame = _usedFrame == frame && _hasMap;

        // A command buffer with handle 0 means nothing can be recorded; the bookkeeping is still
        // updated and the existing map returned.
        if (!unchanged && !usedThisFrame && cmd.Handle != 0)
        {
            try
            {
                // If Render returns false or throws, the previous map, view and hash stay, so the
                // next Request hashes again, sees a mismatch and retries.
                if (Render(cmd, casters, incoming, cache))
                {
                    _mapView = incoming;
                    _mapHash = hash;
                    _hasMap = true;
                    Renders++;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "VkSunShadowMap: render failed");
            }
        }

        // Marks the map as used in this frame so a second Request in the same frame returns it
        // without re-rendering.
        if (_hasMap)
        {
            _usedFrame = frame;
        }

        return MapView;
    }

    /// <summary>Освобождает карту — следующий Request создаст её заново.</summary>
    public void Release()
    {
        // Nothing to release when there is neither a map nor an image.
        if (!_hasMap && _image.Handle == 0)
        {
            return;
        }

        _hasMap = false;
        _mapHash = 0;
        // Clearing the version and hash means the next Request cannot match the shortcut or the
        // old hash and will render afresh.
        _hashedVersion = 0;
        DestroyMap(deferred: true);
    }

    /// <summary>Отбрасывает ли инстанс тень в карту Солнца: нужен ненулевой
    /// ContentStamp и ни один из исключающих флагов.</summary>
    internal static bool CastsShadow(in RayTracedInstance c)
        => c.ContentStamp != 0 && ((InstanceFlags)c.Flags & (InstanceFlags.NotImplemented | InstanceFlags.MediaDynamic)) == 0;

    private void EnsureCreated()
    {
        if (_created || _disposed)
        {
            return;
        }
        // Flagged before the try so that exceptions do not cause repeated creation attempts every
        // frame.
        _created = true;

        try
        {
            PickFormat();
            // PickFormat signals failure through _failed instead of throwing, so it is checked
            // here.
            if (_failed)
            {
                return;
            }

            CreateRenderPass();
            CreateSampler();
            CreatePipeline();
        }
        catch (Exception e)
        {
            _failed = true;
            Logger.Error(e, "VkSunShadowMap: create failed — тени Солнца без RTX недоступны");
        }
    }

    /// <summary>Формат глубины с выборкой в семплере: 32-битный предпочтительнее,
    /// 16-битный — запасной. Линейная PCF-выборка берётся, когда формат её
    /// умеет.</summary>
    private unsafe void PickFormat()
    {
        var api = _ctx.Api;
        // 32-bit float depth is tried first; 16-bit unorm is the fallback.
        foreach (var candidate in new[] { Format.D32Sfloat, Format.D16Unorm })
        {
            FormatProperties props;
            api.GetPhysicalDeviceFormatProperties(_ctx.PhysicalDevice, candidate, &props);
            var features = props.OptimalTilingFeatures;
            if ((features & FormatFeatureFlags.DepthStencilAttachmentBit) != 0 &&
                (features & FormatFeatureFlags.SampledImageBit) != 0)
            {
                _format = candidate;
                // Linear filtering on a compare sampler gives hardware-filtered comparison
                // results, used only when the format supports it.
                _linear = (features & FormatFeatureFlags.SampledImageFilterLinearBit) != 0;
                Logger.Info("VkSunShadowMap: format {Format}, linear PCF {Linear}", candidate, _linear);
                return;
            }
        }

        // Neither candidate is both a depth attachment and sampleable, so the feature is disabled
        // for good.
        _failed = true;
        Logger.Warn("VkSunShadowMap: нет формата глубины с выборкой — тени Солнца без RTX недоступны");
    }

    private unsafe void CreateRenderPass()
    {
        // Undefined initial layout discards old contents, which LoadOp Clear overwrites anyway;
        // the final layout ShaderReadOnlyOptimal lets shaders sample the map after the pass
        // without a separate barrier.
        var attachment = new AttachmentDescription
        {
            Format = _format,
            Samples = SampleCountFlags.Count1Bit,
            LoadOp = AttachmentLoadOp.Clear,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = ImageLayout.Undefined,
            FinalLayout = ImageLayout.ShaderReadOnlyOptimal
        };

        var depthRef = new AttachmentReference
        {
            Attachment = 0,
            Layout = ImageLayout.DepthStencilAttachmentOptimal
        };

        var subpass = new SubpassDescription
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            PDepthStencilAttachment = &depthRef
        };

        var dependencies = stackalloc[]
        {
            new SubpassDependency
            {
                // Earlier fragment-shader reads of the map must finish before this pass's depth
                // tests overwrite it.
                SrcSubpass = Vk.SubpassExternal,
                DstSubpass = 0,
                SrcStageMask = PipelineStageFlags.FragmentShaderBit,
                DstStageMask = PipelineStageFlags.EarlyFragmentTestsBit |
                               PipelineStageFlags.LateFragmentTestsBit,
                SrcAccessMask = AccessFlags.ShaderReadBit,
                DstAccessMask = AccessFlags.DepthStencilAttachmentReadBit |
                                AccessFlags.DepthStencilAttachmentWriteBit
            },
            new SubpassDependency
            {
                SrcSubpass = 0,
                DstSubpass = Vk.SubpassExternal,
                SrcStageMask = PipelineStageFlags.LateFragmentTestsBit,
                DstStageMask = PipelineStageFlags.FragmentShaderBit,
                SrcAccessMask = AccessFlags.DepthStencilAttachmentWriteBit,
                DstAccessMask = AccessFlags.ShaderReadBit
            }
        };

        // One depth attachment, one subpass and the two external dependencies above form the whole
        // pass.
        var info = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 1,
            PAttachments = &attachment,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 2,
            PDependencies = dependencies
        };

        fixed (RenderPass* rp = &_renderPass)
        {
            Check(_ctx.Api.CreateRenderPass(_ctx.Device, &info, null, rp), "render pass");
        }
    }

    private unsafe void CreateSampler()
    {
        var filter = _linear ? Filter.Linear : Filter.Nearest;
        // With compare enabled, sampling returns the result of LessOrEqual between the reference
        // and the stored depth. The opaque-white border gives depth 1.0 outside the map, so points
        // beyond its edges compare as unshadowed for references up to 1. MaxLod 0 keeps it to the
        // single mip level.
        var info = new SamplerCreateInfo
        {
            SType = StructureType.SamplerCreateInfo,
            MinFilter = filter,
            MagFilter = filter,
            MipmapMode = SamplerMipmapMode.Nearest,
            AddressModeU = SamplerAddressMode.ClampToBorder,
            AddressModeV = SamplerAddressMode.ClampToBorder,
            AddressModeW = SamplerAddressMode.ClampToBorder,
            BorderColor = BorderColor.FloatOpaqueWhite,
            CompareEnable = true,
            CompareOp = CompareOp.LessOrEqual,
            MinLod = 0f,
            MaxLod = 0f
        };

        fixed (Sampler* s = &_sampler)
        {
            Check(_ctx.Api.CreateSampler(_ctx.Device, &info, null, s), "sampler");
        }
    }

    private unsafe void CreatePipeline()
    {
        // Compiled from source at runtime; a failed compile sets _failed and leaves the pipeline
        // handle 0, which IsAvailable reports.
        var vert = _ctx.ShaderCompiler.Compile(
            VertexShaderSource,
            ShaderStageType.Vertex,
            Array.Empty<string>(),
            "vulkan1.3",
            "sun_shadow_map_vert");
        if (!vert.Success)
        {
            _failed = true;
            Logger.Error("VkSunShadowMap: vertex shader compile failed: {Error}", vert.Error);
            return;
        }
        _vert = _ctx.ShaderModuleFactory.CreateShaderModule(vert.Spirv);

        // Push holds one 64-byte matrix and three 16-byte rows, 112 bytes, inside the 128 bytes of
        // push constants every Vulkan device must provide.
        var push = new PushConstantRange
        {
            StageFlags = ShaderStageFlags.VertexBit,
            Offset = 0,
            Size = (uint)sizeof(Push)
        };
        var layoutInfo = new PipelineLayoutCreateInfo
        {
            SType = StructureType.PipelineLayoutCreateInfo,
            PushConstantRangeCount = 1,
            PPushConstantRanges = &push
        };
        fixed (PipelineLayout* l = &_layout)
        {
            Check(_ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, l), "pipeline layout");
        }

        // The entry-point name lives in unmanaged memory only for the pipeline creation call and
        // is freed in finally even if creation throws.
        var entry = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stage = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vert,
                PName = (byte*)entry
            };

            var binding = new VertexInputBindingDescription
            {
                Binding = 0,
                Stride = VertexStride,
                InputRate = VertexInputRate.Vertex
            };
            var attribute = new VertexInputAttributeDescription
            {
                Binding = 0,
                Location = 0,
                Format = Format.R32G32B32Sfloat,
                Offset = 20 // поле Position
            };
            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo,
                VertexBindingDescriptionCount = 1,
                PVertexBindingDescriptions = &binding,
                VertexAttributeDescriptionCount = 1,
                PVertexAttributeDescriptions = &attribute
            };

            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList
            };

            // Counts are set but viewport and scissor are dynamic, so one pipeline serves every
            // map resolution.
            var viewport = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                ScissorCount = 1
            };

            // Depth bias pushes stored depth slightly away from the sun, scaled by slope, to keep
            // surfaces from shadowing themselves.
            var rasterizer = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1f,
                CullMode = CullModeFlags.None, // тень отбрасывают обе стороны граней
                FrontFace = FrontFace.CounterClockwise,
                DepthBiasEnable = true,
                DepthBiasConstantFactor = 1f,
                DepthBiasSlopeFactor = 1.5f
            };

            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = SampleCountFlags.Count1Bit
            };

            // With the map cleared to 1.0, Less keeps the nearest caster's depth per texel.
            var depthStencil = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = true,
                DepthWriteEnable = true,
                DepthCompareOp = CompareOp.Less
            };

            // The subpass has no colour attachment, so blending has nothing to describe.
            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 0
            };

            var dynamics = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamics
            };

            // A single vertex stage: depth is produced by rasterization alone, without a fragment
            // shader.
            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 1,
                PStages = &stage,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewport,
                PRasterizationState = &rasterizer,
                PMultisampleState = &multisample,
                PDepthStencilState = &depthStencil,
                PColorBlendState = &colorBlend,
                PDynamicState = &dynamicState,
                Layout = _layout,
                RenderPass = _renderPass,
                Subpass = 0
            };

            fixed (Pipeline* p = &_pipeline)
            {
                Check(_ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, p), "pipeline");
            }

            Logger.Info("VkSunShadowMap: created");
        }
        finally
        {
            Marshal.FreeHGlobal(entry);
        }
    }

    private unsafe bool EnsureMap(int resolution)
    {
        // An existing image of the same size is reused; any size change rebuilds image, view and
        // framebuffer together.
        if (_image.Handle != 0 && _resolution == resolution)
        {
            return true;
        }

        // Old objects go to deferred destruction; _hasMap is cleared because the new image holds
        // no rendered content yet.
        DestroyMap(deferred: true);
        _hasMap = false;

        try
        {
            var extent = (uint)resolution;
            (_image, _memory) = _ctx.CreateImage(
                extent, extent, _format, ImageTiling.Optimal,
                ImageUsageFlags.DepthStencilAttachmentBit | ImageUsageFlags.SampledBit,
                MemoryPropertyFlags.DeviceLocalBit);
            _view = _ctx.CreateImageView(_image, _format, ImageAspectFlags.DepthBit);

            var attachments = _view;
            var fbInfo = new FramebufferCreateInfo
            {
                SType = StructureType.FramebufferCreateInfo,
                RenderPass = _renderPass,
                AttachmentCount = 1,
                PAttachments = &attachments,
                Width = extent,
                Height = extent,
                Layers = 1
            };
            fixed (Framebuffer* fb = &_framebuffer)
            {
                Check(_ctx.Api.CreateFramebuffer(_ctx.Device, &fbInfo, null, fb), "framebuffer");
            }

            _resolution = resolution;
            Logger.Info("VkSunShadowMap: map {Res}² ({MB} МБ)", resolution,
                (long)resolution * resolution * (_format == Format.D16Unorm ? 2 : 4) / (1024 * 1024));
            return true;
        }
        catch (Exception e)
        {
            Logger.Error(e, "VkSunShadowMap: map {Res}² allocation failed", resolution);
            // Objects made during this failed attempt are destroyed at once and false tells the
            // caller no target exists.
            DestroyMap(deferred: false);
            return false;
        }
    }

    private unsafe bool EnsureSmall(ulong bytes)
    {
        // The buffer is only replaced when it is too small; it never shrinks.
        if (_small.Handle != 0 && _smallCapacity >= bytes)
        {
            return true;
        }

        if (_small.Handle != 0)
        {
            _ctx.Api.UnmapMemory(_ctx.Device, _smallMemory);
            _ctx.DeferDestroyBuffer(_small, _smallMemory);
            _small = default;
            _smallMemory = default;
            _smallMapped = IntPtr.Zero;
        }

        // New capacity is 1.5× the request with a 64 KiB floor, for example 100 000 bytes gives
        // 150 000 and 10 000 gives 65 536.
        var capacity = Math.Max(64UL * 1024, bytes + bytes / 2);
        try
        {
            (_small, _smallMemory) = _ctx.CreateBuffer(capacity,
                BufferUsageFlags.VertexBufferBit | BufferUsageFlags.IndexBufferBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            void* ptr;
            // The whole buffer stays mapped; host-coherent memory means writes through the pointer
            // need no explicit flush.
            Check(_ctx.Api.MapMemory(_ctx.Device, _smallMemory, 0, capacity, 0, &ptr), "map small");
            _smallMapped = (IntPtr)ptr;
            _smallCapacity = capacity;
            return true;
        }
        catch (Exception e)
        {
            Logger.Error(e, "VkSunShadowMap: small geometry buffer failed");
            // Capacity 0 makes the next request try again.
            _smallCapacity = 0;
            return false;
        }
    }

    /// <summary>Заглушка карты Солнца без тени, очищенная до дальней глубины:
    /// семплер читает реальное изображение, а не неинициализированную память.</summary>
    private unsafe void EnsureDummy()
    {
        // Format is Undefined until PickFormat succeeds, and the dummy must share the map's
        // format.
        if (_dummyReady || _disposed || _format == Format.Undefined)
        {
            return;
        }

        var vk = _ctx.Api;
        // The image is created once; a retry after a missing command buffer reuses it and only
        // records the clear.
        if (_dummyImage.Handle == 0)
        {
            (_dummyImage, _dummyMemory) = _ctx.CreateImage(1, 1, _format, ImageTiling.Optimal,
                ImageUsageFlags.TransferDstBit | ImageUsageFlags.SampledBit,
                MemoryPropertyFlags.DeviceLocalBit);
            _dummyView = _ctx.CreateImageView(_dummyImage, _format, ImageAspectFlags.DepthBit);
        }

        // Очистка пишется в пред-команды кадра, а если их нет — в разовый
        // буфер команд.
        var cmd = _ctx.BeginFramePreCommands();
        // Without frame pre-commands a one-off command buffer is begun here and must be ended
        // here.
        var ownedCmd = cmd.Handle == 0;
        if (ownedCmd)
        {
            cmd = _ctx.BeginSingleTimeCommands("EnsureDummy");
            if (cmd.Handle == 0)
            {
                // Without any command buffer the clear cannot be recorded, so _dummyReady stays
                // false and a later call retries.
                return;
            }
        }

        var range = new ImageSubresourceRange(ImageAspectFlags.DepthBit, 0, 1, 0, 1);
        // Undefined to TransferDst discards old contents, which the clear replaces.
        var barrier = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = ImageLayout.Undefined,
            NewLayout = ImageLayout.TransferDstOptimal,
            SrcAccessMask = AccessFlags.None,
            DstAccessMask = AccessFlags.TransferWriteBit,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = _dummyImage,
            SubresourceRange = range
        };
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.TopOfPipeBit, PipelineStageFlags.TransferBit,
            0, 0, null, 0, null, 1, &barrier);
        // Depth 1.0 is the far plane, so every LessOrEqual comparison against the dummy passes and
        // nothing is shadowed.
        var clear = new ClearDepthStencilValue { Depth = 1f, Stencil = 0 };
        vk.CmdClearDepthStencilImage(cmd, _dummyImage, ImageLayout.TransferDstOptimal, &clear, 1, &range);
        // The same barrier is copied and edited to move the image into the read-only layout for
        // fragment-shader sampling.
        var toReadOnly = barrier;
        toReadOnly.OldLayout = ImageLayout.TransferDstOptimal;
        toReadOnly.NewLayout = ImageLayout.ShaderReadOnlyOptimal;
        toReadOnly.SrcAccessMask = AccessFlags.TransferWriteBit;
        toReadOnly.DstAccessMask = AccessFlags.ShaderReadBit;
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.TransferBit, PipelineStageFlags.FragmentShaderBit,
            0, 0, null, 0, null, 1, &toReadOnly);

        if (ownedCmd)
        {
            // Only the buffer begun in this method is ended here; frame pre-commands are left to
            // their owner.
            _ctx.EndSingleTimeCommands(cmd, "EnsureDummy");
        }

        _dummyReady = true;
    }

    /// <summary>
    /// Objects are released framebuffer first, then view, image and memory, each only if its handle
    /// is set; deferred picks the context's delayed destruction over immediate calls.
    /// </summary>
    private unsafe void DestroyMap(bool deferred)
    {
        if (_framebuffer.Handle != 0)
        {
            if (deferred) _ctx.DeferDestroyFramebuffer(_framebuffer);
            else _ctx.Api.DestroyFramebuffer(_ctx.Device, _framebuffer, null);
        }
        if (_view.Handle != 0)
        {
            if (deferred) _ctx.DeferDestroyImageView(_view);
            else _ctx.Api.DestroyImageView(_ctx.Device, _view, null);
        }
        if (_image.Handle != 0)
        {
            if (deferred) _ctx.DeferDestroyImage(_image);
            else _ctx.Api.DestroyImage(_ctx.Device, _image, null);
        }
        if (_memory.Handle != 0)
        {
            if (deferred) _ctx.DeferFreeMemory(_memory);
            else
            {
                _ctx.Api.FreeMemory(_ctx.Device, _memory, null);
                // Immediate frees are reported to the context, which keeps the memory record in
                // step with what was freed.
                _ctx.RecordMemoryFreed(_memory.Handle);
            }
        }
        _framebuffer = default;
        _view = default;
        _image = default;
        _memory = default;
        // Resolution 0 marks that no image exists, which EnsureMap and BudgetResolution test.
        _resolution = 0;
    }

    /// <summary>
    /// Turns any non-success Vulkan result into an exception that the creation paths catch and log.
    /// </summary>
    private static void Check(Result r, string what)
    {
        if (r != Result.Success)
        {
            throw new InvalidOperationException($"VkSunShadowMap: {what} failed: {r}");
        }
    }

    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first so repeated Dispose calls do nothing and later Request calls return early.
        _disposed = true;

        var vk = _ctx.Api;
        var device = _ctx.Device;
        // Everything is destroyed immediately here, not deferred, unlike Release.
        DestroyMap(deferred: false);
        if (_dummyView.Handle != 0)
        {
            vk.DestroyImageView(device, _dummyView, null);
        }
        if (_dummyImage.Handle != 0)
        {
            vk.DestroyImage(device, _dummyImage, null);
        }
        if (_dummyMemory.Handle != 0)
        {
            vk.FreeMemory(device, _dummyMemory, null);
            _ctx.RecordMemoryFreed(_dummyMemory.Handle);
        }
        if (_small.Handle != 0)
        {
            vk.UnmapMemory(device, _smallMemory);
            vk.DestroyBuffer(device, _small, null);
            vk.FreeMemory(device, _smallMemory, null);
            _ctx.RecordMemoryFreed(_smallMemory.Handle);
        }
        if (_pipeline.Handle != 0)
        {
            vk.DestroyPipeline(device, _pipeline, null);
        }
        if (_layout.Handle != 0)
        {
            vk.DestroyPipelineLayout(device, _layout, null);
        }
        if (_vert.Handle != 0)
        {
            vk.DestroyShaderModule(device, _vert, null);
        }
        if (_sampler.Handle != 0)
        {
            vk.DestroySampler(device, _sampler, null);
        }
        if (_renderPass.Handle != 0)
        {
            vk.DestroyRenderPass(device, _renderPass, null);
        }
    }

    /// <summary>
    /// Sequential layout keeps the field order of the shader's push block: matrix first, then the
    /// three rows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Push
    {
        public Matrix4 World;
        public Vector4 Row0;
        public Vector4 Row1;
        public Vector4 Row2;
    }
}
