/*
 * Keeps a single square depth-only shadow atlas for fixtures, where each fixture's shadow map is
 * one tile of a Grid×Grid layout. The render passes, sampler and pipeline are created lazily and
 * only once, when Sampler or IsAvailable is first read. The atlas image is then sized by the video
 * memory budget, made in EnsureAtlas, and drawn by passes that only the first time clear the whole
 * image and afterwards load it. Per-slot arrays and the placed-tile list record which tiles still
 * hold valid content. A persistently mapped host buffer holds small geometry, and Release,
 * DestroyAtlas and Dispose tear objects down with deferred or immediate destruction.
 */
#nullable enable

using System;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using Logger = NLog.Logger;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Атлас шадоумапов приборов для теней без RTX: каждый прибор — своим тайлом атласа.
/// </summary>
internal sealed class VkFixtureShadowAtlas : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly VkContext _ctx;

    // Атлас.
    private bool _created, _failed, _disposed;
    /// <summary>
    /// Depth format chosen by PickFormat; besides the image and render passes it decides the bytes
    /// per texel (2 for D16Unorm, 4 otherwise) used in memory estimates.
    /// </summary>
    private Format _format;
    /// <summary>
    /// True when the chosen format supports linear filtering with optimal tiling; the sampler then
    /// filters compare results and LinearPcf reports it.
    /// </summary>
    private bool _linear;
    private RenderPass _passClear;     // первый подкадр кадра: LoadOp.Clear, конец — ShaderRO
    private RenderPass _passLoad;      // последующие: LoadOp.Load, атлас уже ShaderRO
    private PipelineLayout _layout;
    private Pipeline _pipeline;
    private ShaderModule _vert;
    private Sampler _sampler;
    private Image _image;
    private DeviceMemory _memory;
    private ImageView _view;
    private Framebuffer _framebuffer;
    /// <summary>
    /// Side of the atlas image in texels; DestroyAtlas resets it to zero together with the handles.
    /// </summary>
    private int _resolution;
    /// <summary>
    /// Selects the render pass in BeginPass: false forces the clear pass from Undefined layout,
    /// true loads the existing contents; EnsureAtlas and DestroyAtlas set it back to false for
    /// every new or missing image.
    /// </summary>
    private bool _initialized;

    // Малый буфер геометрии (хост-видимый).
    private Silk.NET.Vulkan.Buffer _small;
    private DeviceMemory _smallMemory;
    /// <summary>
    /// Host pointer of the mapped small buffer; the memory is host-coherent, so writes through it
    /// need no explicit flush.
    /// </summary>
    private nint _smallMapped;
    /// <summary>
    /// Byte capacity of _small; set to zero when allocation fails, so the next nonzero request
    /// tries again.
    /// </summary>
    private ulong _smallCapacity;

    /// <summary>
    /// Adjusts the grid to the caster count with hysteresis: it grows at once, but shrinks only
    /// after GridShrinkFrames consecutive calls that want a smaller grid. Any call wanting the
    /// current size or larger resets the counter. Example: with Grid 6 and calls that want 4, the
    /// grid stays 6 for 299 calls and becomes 4 on the 300th. Both kinds of change clear slot
    /// validity, hashes and frames, because each slot index then maps to a different rectangle.
    /// </summary>
    private void UpdateGrid(int count)
    {
        int wantedGrid = FixtureShadowMapRules.GridFor(count);
        if (wantedGrid > Grid)
        {
            Logger.Info("VkFixtureShadowAtlas: сетка {Old}×{Old} → {New}×{New} ({Count} тайлов)",
                Grid, Grid, wantedGrid, wantedGrid, count);
            Grid = wantedGrid;
            _gridSmallerFrames = 0;
            Array.Clear(_slotValid);
            Array.Clear(_slotHash);
            Array.Clear(_slotFrame);
        }
        else if (wantedGrid < Grid && ++_gridSmallerFrames >= GridShrinkFrames)
        {
            Logger.Info("VkFixtureShadowAtlas: сетка {Old}×{Old} → {New}×{New} ({Count} тайлов)",
                Grid, Grid, wantedGrid, wantedGrid, count);
            Grid = wantedGrid;
            _gridSmallerFrames = 0;
            Array.Clear(_slotValid);
            Array.Clear(_slotHash);
            Array.Clear(_slotFrame);
        }
        else if (wantedGrid >= Grid)
            _gridSmallerFrames = 0;
    }

    /// <summary>
    /// Grid side in tiles, starting at 6 (36 slots); SlotCount is its square, and indices past 143
    /// would fall outside the per-slot arrays.
    /// </summary>
    public int Grid { get; private set; } = 6;
    private int SlotCount => Grid * Grid;
    internal int Renders { get; private set; }
    internal int LastFrameRenders { get; private set; }
    internal int LastCasterCount { get; private set; }
    internal long LodCastersDrawn { get; private set; }

    /// <summary>
    /// Hash mixing step: XORs the value into the running hash, then multiplies by a fixed 64-bit
    /// constant, wrapping on overflow in the default unchecked context.
    /// </summary>
    internal static void dp(ref ulong hh, ulong v) { hh ^= v; hh *= 1099511628211UL; }
    /// <summary>
    /// Number of consecutive UpdateGrid calls that must want a smaller grid before it shrinks.
    /// </summary>
    internal const int GridShrinkFrames = 300;
    private int _gridSmallerFrames;

    // Раскладка тайлов кадра.
    private readonly FixtureShadowTile[] _slotTile = new FixtureShadowTile[144];
    private readonly ulong[] _slotHash = new ulong[144];
    /// <summary>
    /// Cleared on every event that makes tile contents stale: a grid change, Release, a new image
    /// and atlas destruction.
    /// </summary>
    private readonly bool[] _slotValid = new bool[144];
    private readonly long[] _slotFrame = new long[144];
    private readonly PlacedTile[] _placed = new PlacedTile[144];
    /// <summary>
    /// Placed exposes _placed[0.._placedCount); Release and DestroyAtlas reset the count so no
    /// tiles are reported for an image that is gone.
    /// </summary>
    private int _placedCount;
    private long _usedFrame = -1;
    private readonly int[] _want = new int[144];
    private readonly ulong[] _wantHash = new ulong[144];
    private readonly bool[] _slotTaken = new bool[144];

    /// <summary>Тайл прибора в этом кадре, если для него был выделен подкадр.</summary>
    internal readonly struct PlacedTile
    {
        public PlacedTile(FixtureShadowTile tile, int slot)
        {
            Tile = tile;
            Slot = slot;
        }

        public FixtureShadowTile Tile { get; }

        /// <summary>Слот атласа.</summary>
        public int Slot { get; }
    }

    /// <summary>
    /// Span over the internal array, not a copy; its contents change whenever _placed or
    /// _placedCount is rewritten.
    /// </summary>
    public ReadOnlySpan<PlacedTile> Placed => new(_placed, 0, _placedCount);

    // Бюджет видеопамяти.
    internal const int MinBudgetResolution = 1024;
    /// <summary>
    /// Frames for which a computed budget resolution is reused while the wanted resolution stays
    /// the same.
    /// </summary>
    private const int BudgetCheckFrames = 120;
    private int _budgetResolution;
    private int _budgetWanted;
    private long _budgetCheckedFrame = long.MinValue;

    public VkFixtureShadowAtlas(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>
    /// Returns an atlas side that fits video memory, cached: the last result is reused while wanted
    /// is unchanged and fewer than BudgetCheckFrames frames have passed. Example: a result for
    /// wanted 4096 computed at frame 1000 serves through frame 1119 and is recomputed at 1120.
    /// Otherwise it queries device-local usage and budget. If the query fails, wanted is returned
    /// unchanged. If it succeeds, the live atlas size (0 without an image) and bytes per texel go
    /// to the shared budget helper.
    /// </summary>
    private int BudgetResolution(int wanted, long frame)
    {
        if (_budgetResolution != 0 && wanted == _budgetWanted
            && frame - _budgetCheckedFrame < BudgetCheckFrames)
            return _budgetResolution;

        _budgetCheckedFrame = frame;
        _budgetWanted = wanted;
        int budget = wanted;
        if (_ctx.TryGetDeviceLocalMemory(out long used, out long budgetBytes))
            budget = VkSunShadowMap.BudgetedResolution(
                wanted, _image.Handle != 0 ? _resolution : 0, used, budgetBytes,
                _format == Format.D16Unorm ? 2 : 4);

        // Logs only real changes after the first computation, not the initial value.
        if (budget != _budgetResolution && _budgetResolution != 0)
            Logger.Info("VkFixtureShadowAtlas: бюджет видеопамяти — атлас {Old}² → {New}² (желаемый {Wanted}²)",
                _budgetResolution, budget, wanted);
        _budgetResolution = budget;
        return budget;
    }

    /// <summary>Освободить атлас.</summary>
    public void Release()
    {
        // Frees only the atlas image, view, framebuffer and memory. Pipeline, sampler, render
        // passes and the small buffer stay, so a later EnsureAtlas needs no new creation.
        // Destruction is deferred because recorded command buffers may still use the image.
        _placedCount = 0;
        Array.Clear(_slotValid);
        Array.Clear(_slotHash);
        if (_image.Handle == 0)
            return;
        DestroyAtlas(deferred: true);
    }

    /// <summary>В атласе есть отрисованное содержимое.</summary>
    public bool HasContent => _initialized && _view.Handle != 0;
    /// <summary>
    /// Tells the shader side whether compare lookups are linearly filtered (hardware PCF) or
    /// nearest.
    /// </summary>
    public bool LinearPcf => _linear;
    public ImageView AtlasView => _view;
    public int Resolution => _image.Handle == 0 ? 0 : _resolution;

    /// <summary>
    /// Reading it triggers lazy creation; the handle is still default when creation failed before
    /// the sampler was made.
    /// </summary>
    public Sampler Sampler
    {
        get
        {
            EnsureCreated();
            return _sampler;
        }
    }

    /// <summary>
    /// Also triggers creation; true only when creation did not fail and a pipeline exists.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            EnsureCreated();
            return !_failed && _pipeline.Handle != 0;
        }
    }

    /// <summary>Начать один из подкадров атласа теней приборов (вьюпорт тайла выставляет вызывающий код).</summary>
    private unsafe void BeginPass(CommandBuffer cmd)
    {
        Vk api = _ctx.Api;
        uint res = (uint)_resolution;

        var clear = new ClearValue
        {
            DepthStencil = new ClearDepthStencilValue { Depth = 1.0f, Stencil = 0 },
        };
        // The first pass on an image uses the clear pass, which starts from Undefined and clears
        // the whole atlas to depth 1.0. Later passes load the contents from ShaderReadOnly layout,
        // so earlier tiles survive. Both passes end in ShaderReadOnly, which keeps the load pass's
        // initial layout correct. The clear value is ignored by the load pass.
        var rpInfo = new RenderPassBeginInfo
        {
            SType = StructureType.RenderPassBeginInfo,
            RenderPass = _initialized ? _passLoad : _passClear,
            Framebuffer = _framebuffer,
            RenderArea = new Rect2D { Offset = new Offset2D(), Extent = new Extent2D(res, res) },
            ClearValueCount = 1,
            PClearValues = &clear,
        };
        api.CmdBeginRenderPass(cmd, &rpInfo, SubpassContents.Inline);
        api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
        // Marked when the pass is recorded, so the next BeginPass on this image selects the load
        // pass.
        _initialized = true;
    }

    /// <summary>
    /// Creation runs once: _created is set before trying, so failures are not retried and
    /// IsAvailable reports them through _failed. The order matters. The format comes first, because
    /// passes and the sampler filter depend on it. Both passes exist before the pipeline, which is
    /// built against _passLoad. Any Vulkan error thrown by Check lands in the catch and disables
    /// the feature.
    /// </summary>
    private void EnsureCreated()
    {
        if (_created || _disposed)
            return;
        _created = true;
        try
        {
            PickFormat();
            // PickFormat signals "no usable format" through _failed rather than an exception.
            if (_failed)
                return;
            _passClear = CreateRenderPass(clear: true);
            _passLoad = CreateRenderPass(clear: false);
            CreateSampler();
            CreatePipeline();
        }
        catch (Exception ex)
        {
            _failed = true;
            Logger.Error(ex, "VkFixtureShadowAtlas: create failed — тени приборов без RTX недоступны");
        }
    }

    private unsafe void PickFormat()
    {
        Vk api = _ctx.Api;
        // Prefers 32-bit float depth and falls back to 16-bit. A format qualifies only if optimal
        // tiling supports both depth attachment and sampling, since the atlas is rendered and then
        // sampled.
        foreach (Format f in new[] { Format.D32Sfloat, Format.D16Unorm })
        {
            api.GetPhysicalDeviceFormatProperties(_ctx.PhysicalDevice, f, out var p);
            FormatFeatureFlags need = FormatFeatureFlags.DepthStencilAttachmentBit
                                      | FormatFeatureFlags.SampledImageBit;
            if ((p.OptimalTilingFeatures & need) != need)
                continue;
            _format = f;
            _linear = (p.OptimalTilingFeatures & FormatFeatureFlags.SampledImageFilterLinearBit) != 0;
            return;
        }

        _failed = true;
        Logger.Warn("VkFixtureShadowAtlas: нет формата глубины с выборкой — тени приборов без RTX недоступны");
    }

    private unsafe RenderPass CreateRenderPass(bool clear)
    {
        // The clear variant discards old contents (Undefined) and clears; the load variant keeps
        // them and expects ShaderReadOnly, which both variants leave behind. Stencil ops are
        // DontCare because only depth is used.
        var ds = new AttachmentDescription
        {
            Format = _format,
            Samples = SampleCountFlags.Count1Bit,
            LoadOp = clear ? AttachmentLoadOp.Clear : AttachmentLoadOp.Load,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = clear ? ImageLayout.Undefined : ImageLayout.ShaderReadOnlyOptimal,
            FinalLayout = ImageLayout.ShaderReadOnlyOptimal,
        };
        var dsRef = new AttachmentReference
        {
            Attachment = 0,
            Layout = ImageLayout.DepthStencilAttachmentOptimal,
        };
        var subpass = new SubpassDescription
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            PDepthStencilAttachment = &dsRef,
        };
        // The first dependency orders earlier fragment-shader reads of the atlas before this
        // pass's depth tests write it. The second makes the depth writes visible to later
        // fragment-shader sampling. Together they cover both hazards between atlas passes and the
        // passes that sample them.
        SubpassDependency* deps = stackalloc SubpassDependency[2];
        deps[0] = new SubpassDependency
        {
            SrcSubpass = Vk.SubpassExternal,
            DstSubpass = 0,
            SrcStageMask = PipelineStageFlags.FragmentShaderBit,
            DstStageMask = PipelineStageFlags.EarlyFragmentTestsBit
                           | PipelineStageFlags.LateFragmentTestsBit,
            SrcAccessMask = AccessFlags.ShaderReadBit,
            DstAccessMask = AccessFlags.DepthStencilAttachmentReadBit
                            | AccessFlags.DepthStencilAttachmentWriteBit,
        };
        deps[1] = new SubpassDependency
        {
            SrcSubpass = 0,
            DstSubpass = Vk.SubpassExternal,
            SrcStageMask = PipelineStageFlags.LateFragmentTestsBit,
            DstStageMask = PipelineStageFlags.FragmentShaderBit,
            SrcAccessMask = AccessFlags.DepthStencilAttachmentWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit,
        };
        var info = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 1,
            PAttachments = &ds,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 2,
            PDependencies = deps,
        };

        Check(_ctx.Api.CreateRenderPass(_ctx.Device, &info, null, out RenderPass rp), "render pass");
        return rp;
    }

    private unsafe void CreateSampler()
    {
        Filter f = _linear ? Filter.Linear : Filter.Nearest;
        // Compare sampler with LessOrEqual, so lookups return a lit/shadowed result, filtered when
        // _linear. Coordinates outside the atlas clamp to an opaque white border of depth 1.0,
        // which passes for any reference up to 1 and reads as lit. MaxLod 0 keeps sampling on the
        // single level.
        var info = new SamplerCreateInfo
        {
            SType = StructureType.SamplerCreateInfo,
            MinFilter = f,
            MagFilter = f,
            MipmapMode = SamplerMipmapMode.Nearest,
            AddressModeU = SamplerAddressMode.ClampToBorder,
            AddressModeV = SamplerAddressMode.ClampToBorder,
            AddressModeW = SamplerAddressMode.ClampToBorder,
            BorderColor = BorderColor.FloatOpaqueWhite,
            CompareEnable = true,
            CompareOp = CompareOp.LessOrEqual,
            MinLod = 0f,
            MaxLod = 0f,
        };
        fixed (Sampler* s = &_sampler)
            Check(_ctx.Api.CreateSampler(_ctx.Device, &info, null, s), "sampler");
    }

    /// <summary>
    /// Source vertices are 32 bytes; this pipeline reads only the position, three floats at byte
    /// offset 20, ending exactly at byte 32.
    /// </summary>
    private const int VertexStride = 32;

    /// <summary>
    /// Пуш-константа: мировая матрица кастера + строки матрицы клипа тайла.
    /// </summary>
    private struct Push
    {
        public Matrix4 World;
        /// <summary>
        /// Matches the GLSL push block, a mat4 plus four vec4s, 64 + 64 = 128 bytes, which is the
        /// size of the push range. The clip transform is passed as explicit rows and applied by dot
        /// products, so there is no question of matrix storage order.
        /// </summary>
        public Vector4 Row0, Row1, Row2, Row3;
    }

    #region GLSL

    /// <summary>
    /// Vertex stage only: the pipeline has no fragment shader, and rasterization still writes depth
    /// without one.
    /// </summary>
    private const string VertexShaderSource = """
                                              #version 450
                                              // Атлас теней приборов: мировая точка в клип тайла теми же строками, что читает
                                              // lsFixtureShadowMap. Цвета нет — только глубина; вьюпорт и ножницы — прямоугольник тайла.
                                              layout(location = 0) in vec3 inPosition;
                                              layout(push_constant) uniform Push
                                              {
                                                  mat4 world;
                                                  vec4 row0;
                                                  vec4 row1;
                                                  vec4 row2;
                                                  vec4 row3;
                                              } pc;

                                              void main()
                                              {
                                                  vec4 wp = pc.world * vec4(inPosition, 1.0);
                                                  gl_Position = vec4(dot(pc.row0, wp), dot(pc.row1, wp), dot(pc.row2, wp), dot(pc.row3, wp));
                                              }

                                              """;

    #endregion

    private unsafe void CreatePipeline()
    {
        // On compile failure nothing else is created, _failed is set and IsAvailable stays false.
        VkShaderCompileResult vs = _ctx.ShaderCompiler.Compile(
            VertexShaderSource, ShaderStageType.Vertex, [], "vulkan1.3", "fixture_shadow_atlas_vert");
        if (!vs.Success)
        {
            _failed = true;
            Logger.Error("VkFixtureShadowAtlas: vertex shader compile failed: {Error}", vs.Error);
            return;
        }

        _vert = _ctx.ShaderModuleFactory.CreateShaderModule(vs.Spirv);

        // One range covering the whole Push struct at offset 0, visible only to the vertex stage.
        var push = new PushConstantRange
        {
            StageFlags = ShaderStageFlags.VertexBit,
            Offset = 0,
            Size = (uint)sizeof(Push),
        };
        var layoutInfo = new PipelineLayoutCreateInfo
        {
            SType = StructureType.PipelineLayoutCreateInfo,
            PushConstantRangeCount = 1,
            PPushConstantRanges = &push,
        };
        fixed (PipelineLayout* pl = &_layout)
            Check(_ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, pl), "pipeline layout");

        // Entry-point name as a native ANSI string; it is needed only during the create call, and
        // the finally block frees it.
        nint entry = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi("main");
        try
        {
            var stage = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vert,
                PName = (byte*)entry,
            };

            var binding = new VertexInputBindingDescription
            {
                Binding = 0,
                Stride = VertexStride,
                InputRate = VertexInputRate.Vertex,
            };
            // Only location 0 is described: three floats at byte 20 of each 32-byte vertex.
            var attrs = new[]
            {
                new VertexInputAttributeDescription
                {
                    Binding = 0,
                    Location = 0,
                    Format = Format.R32G32B32Sfloat,
                    Offset = 20,
                },
            };
            fixed (VertexInputAttributeDescription* a = attrs)
            {
                var vi = new PipelineVertexInputStateCreateInfo
                {
                    SType = StructureType.PipelineVertexInputStateCreateInfo,
                    VertexBindingDescriptionCount = 1,
                    PVertexBindingDescriptions = &binding,
                    VertexAttributeDescriptionCount = 1,
                    PVertexAttributeDescriptions = a,
                };

                var ia = new PipelineInputAssemblyStateCreateInfo
                {
                    SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                    Topology = PrimitiveTopology.TriangleList,
                };
                // Counts are fixed at one, but the values are dynamic, so each tile sets its own
                // rectangle without another pipeline.
                var vp = new PipelineViewportStateCreateInfo
                {
                    SType = StructureType.PipelineViewportStateCreateInfo,
                    ViewportCount = 1,
                    ScissorCount = 1,
                };
                // Culling is off, so triangles cast shadows whatever their winding. The depth bias
                // (constant 1.5, slope 2.0) pushes stored depths back to reduce self-shadowing
                // when receivers compare against them.
                var rs = new PipelineRasterizationStateCreateInfo
                {
                    SType = StructureType.PipelineRasterizationStateCreateInfo,
                    PolygonMode = PolygonMode.Fill,
                    LineWidth = 1f,
                    CullMode = CullModeFlags.None,
                    FrontFace = FrontFace.CounterClockwise,
                    DepthBiasEnable = true,
                    DepthBiasConstantFactor = 1.5f,
                    DepthBiasSlopeFactor = 2.0f,
                };
                var ms = new PipelineMultisampleStateCreateInfo
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    RasterizationSamples = SampleCountFlags.Count1Bit,
                };
                // Less test against a clear value of 1.0 keeps the nearest caster depth per texel.
                var ds = new PipelineDepthStencilStateCreateInfo
                {
                    SType = StructureType.PipelineDepthStencilStateCreateInfo,
                    DepthTestEnable = true,
                    DepthWriteEnable = true,
                    DepthCompareOp = CompareOp.Less,
                };
                // Empty blend state, matching a subpass that has no color attachments.
                var cb = new PipelineColorBlendStateCreateInfo
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                };
                DynamicState* dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
                var dynState = new PipelineDynamicStateCreateInfo
                {
                    SType = StructureType.PipelineDynamicStateCreateInfo,
                    DynamicStateCount = 2,
                    PDynamicStates = dynamicStates,
                };

                // Built against _passLoad but usable in _passClear too: both have one attachment
                // with the same format and sample count, which makes them compatible under
                // Vulkan's rules.
                var pipeInfo = new GraphicsPipelineCreateInfo
                {
                    SType = StructureType.GraphicsPipelineCreateInfo,
                    StageCount = 1,
                    PStages = &stage,
                    PVertexInputState = &vi,
                    PInputAssemblyState = &ia,
                    PViewportState = &vp,
                    PRasterizationState = &rs,
                    PMultisampleState = &ms,
                    PDepthStencilState = &ds,
                    PColorBlendState = &cb,
                    PDynamicState = &dynState,
                    Layout = _layout,
                    RenderPass = _passLoad,
                    Subpass = 0,
                };
                fixed (Pipeline* pp = &_pipeline)
                    Check(_ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipeInfo,
                        null, pp), "pipeline");
            }

            Logger.Info("VkFixtureShadowAtlas: created (format {Format}, linear PCF {Linear})", _format, _linear);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(entry);
        }
    }

    /// <summary>
    /// Keeps the image when the size matches. Otherwise it defers destroying the old image and
    /// creates a new image, depth view and framebuffer. On any failure it destroys the partial new
    /// objects immediately, since no GPU work uses them yet, and returns false with no image
    /// (Resolution 0). A new image invalidates every slot and forces the clear pass.
    /// </summary>
    private unsafe bool EnsureAtlas(int resolution)
    {
        if (_image.Handle != 0 && _resolution == resolution)
            return true;

        DestroyAtlas(deferred: true);

        try
        {
            uint res = (uint)resolution;
            (_image, _memory) = _ctx.CreateImage(res, res, _format, ImageTiling.Optimal,
                ImageUsageFlags.DepthStencilAttachmentBit | ImageUsageFlags.SampledBit, MemoryPropertyFlags.DeviceLocalBit);
            _view = _ctx.CreateImageView(_image, _format, ImageAspectFlags.DepthBit);

            ImageView att = _view;
            // Created against _passLoad; it works with _passClear too because both passes are
            // compatible.
            var fbInfo = new FramebufferCreateInfo
            {
                SType = StructureType.FramebufferCreateInfo,
                RenderPass = _passLoad,
                AttachmentCount = 1,
                PAttachments = &att,
                Width = res,
                Height = res,
                Layers = 1,
            };
            fixed (Framebuffer* fb = &_framebuffer)
                Check(_ctx.Api.CreateFramebuffer(_ctx.Device, &fbInfo, null, fb), "framebuffer");

            _resolution = resolution;
            _initialized = false;   // новый атлас не помнит о кадре: заливка Clear обязательна
            Array.Clear(_slotValid);
            Array.Clear(_slotHash);
            // Example: 4096² at 4 bytes is 4096·4096·4 = 64 MB; the long cast keeps larger sizes
            // from overflowing int.
            Logger.Info("VkFixtureShadowAtlas: atlas {Res}² ({MB} МБ), тайл {Tile}²", resolution, (long)resolution * resolution * (_format == Format.D16Unorm ? 2 : 4) / (1024 * 1024), FixtureShadowMapRules.TileTexels(resolution, Grid));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkFixtureShadowAtlas: atlas {Res}² allocation failed", resolution);
            DestroyAtlas(deferred: false);
            return false;
        }
    }

    /// <summary>
    /// Only grows: a buffer that is big enough is kept, and a smaller one is unmapped and its
    /// destruction deferred. The new capacity is 1.5× the request, and at least 64 KiB. Example:
    /// 100000 bytes gives 150000, while 1000 bytes gives 65536. The mapping stays open for the
    /// buffer's lifetime and _smallMapped points at it.
    /// </summary>
    private unsafe bool EnsureSmall(ulong bytes)
    {
        if (_small.Handle != 0 && _smallCapacity >= bytes)
            return true;

        if (_small.Handle != 0)
        {
            _ctx.Api.UnmapMemory(_ctx.Device, _smallMemory);
            _ctx.DeferDestroyBuffer(_small, _smallMemory);
            _small = default;
            _smallMemory = default;
            _smallMapped = 0;
        }

        ulong cap = Math.Max(64 * 1024UL, bytes + bytes / 2);
        try
        {
            (_small, _smallMemory) = _ctx.CreateBuffer(cap,
                BufferUsageFlags.VertexBufferBit | BufferUsageFlags.IndexBufferBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            void* p;
            Check(_ctx.Api.MapMemory(_ctx.Device, _smallMemory, 0, cap, 0, &p), "map small");
            _smallMapped = (nint)p;
            _smallCapacity = cap;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkFixtureShadowAtlas: small geometry buffer failed");
            _smallCapacity = 0;
            return false;
        }
    }

    private ulong[] _smallOffsets = new ulong[64];

    /// <summary>
    /// The deferred mode hands handles to the context for later destruction while GPU work may
    /// still use them. The immediate mode destroys them now, for Dispose and for failed
    /// allocations. Dependents go first: framebuffer, view, image, then memory. Afterwards the
    /// handles, resolution, placement and slot validity are reset so nothing refers to the old
    /// image.
    /// </summary>
    private unsafe void DestroyAtlas(bool deferred)
    {
        if (_framebuffer.Handle != 0)
        {
            if (deferred)
                _ctx.DeferDestroyFramebuffer(_framebuffer);
            else
                _ctx.Api.DestroyFramebuffer(_ctx.Device, _framebuffer, null);
        }
        if (_view.Handle != 0)
        {
            if (deferred)
                _ctx.DeferDestroyImageView(_view);
            else
                _ctx.Api.DestroyImageView(_ctx.Device, _view, null);
        }
        if (_image.Handle != 0)
        {
            if (deferred)
                _ctx.DeferDestroyImage(_image);
            else
                _ctx.Api.DestroyImage(_ctx.Device, _image, null);
        }
        if (_memory.Handle != 0)
        {
            if (deferred)
                _ctx.DeferFreeMemory(_memory);
            else
            {
                _ctx.Api.FreeMemory(_ctx.Device, _memory, null);
                // Immediate frees are reported to the context's memory accounting.
                _ctx.RecordMemoryFreed(_memory.Handle);
            }
        }

        _framebuffer = default;
        _view = default;
        _image = default;
        _memory = default;
        _resolution = 0;
        _initialized = false;
        _placedCount = 0;
        Array.Clear(_slotValid);
    }

    /// <summary>
    /// Turns any non-success result into an exception, which EnsureCreated, EnsureAtlas and
    /// EnsureSmall catch and log.
    /// </summary>
    private static void Check(Result r, string what)
    {
        if (r != Result.Success)
            throw new InvalidOperationException($"VkFixtureShadowAtlas: {what} failed: {r}");
    }

    /// <summary>
    /// Idempotent, and destroys everything immediately, so the GPU must be finished with these
    /// objects first. The _disposed flag also stops EnsureCreated from building anything again.
    /// </summary>
    public unsafe void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        Vk api = _ctx.Api;
        Device dev = _ctx.Device;
        DestroyAtlas(deferred: false);

        if (_small.Handle != 0)
        {
            api.UnmapMemory(dev, _smallMemory);
            api.DestroyBuffer(dev, _small, null);
            api.FreeMemory(dev, _smallMemory, null);
            _ctx.RecordMemoryFreed(_smallMemory.Handle);
        }
        if (_pipeline.Handle != 0)
            api.DestroyPipeline(dev, _pipeline, null);
        if (_layout.Handle != 0)
            api.DestroyPipelineLayout(dev, _layout, null);
        if (_vert.Handle != 0)
            api.DestroyShaderModule(dev, _vert, null);
        if (_sampler.Handle != 0)
            api.DestroySampler(dev, _sampler, null);
        if (_passClear.Handle != 0)
            api.DestroyRenderPass(dev, _passClear, null);
        if (_passLoad.Handle != 0)
            api.DestroyRenderPass(dev, _passLoad, null);
    }
}
