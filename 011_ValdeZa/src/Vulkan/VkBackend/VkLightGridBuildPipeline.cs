/*
 * Builds per-cell light lists for a 3D grid on the GPU with one compute shader run in four modes,
 * and tells the caller through IsAvailable whether to build on the CPU instead. The first
 * IsAvailable query lazily compiles the shader and creates the layouts, pool and pipeline; any
 * failure logs, tears down what was made and turns the GPU path off for good. Record zeroes the
 * cell counters, then dispatches count, scan, fill and order/budget with barriers between them,
 * and ends with a barrier for shader reads. The descriptor set is cached by generation and buffer
 * handles.
 */
using System;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using Silk.NET.Vulkan;
using NLog;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Построение сетки источников на GPU. Компьют-шейдер обходит отрезки ячеек каждого
/// источника и заполняет списки источников по ячейкам.
///
/// 4 прохода с барьерами: подсчёт -> скан ячеек -> заполнение -> порядок и бюджет.
/// </summary>
internal sealed class VkLightGridBuildPipeline : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Размер группы; совпадает с local_size_x шейдера.
    /// </summary>
    public const int GroupSize = 256;

    /// <summary>
    /// Values written into Push.Mode; the shader runs 0 and 2 per light (2 also writes indices), 1
    /// as the single-group scan, and any other value as the per-cell order/budget pass.
    /// </summary>
    public const uint ModeCount = 0u, ModeScan = 1u, ModeFill = 2u, ModeSort = 3u;

    // Всё 32-битное: раскладка совпадает с push-константами шейдера.
    [StructLayout(LayoutKind.Sequential)]
    public struct Push
    {
        /// <summary>
        /// Overwritten by DispatchMode before each of the four pushes, so the caller's value is
        /// never used.
        /// </summary>
        public uint Mode;
        /// <summary>
        /// Threads at or past this count exit in modes 0 and 2; Record returns false when it is
        /// zero.
        /// </summary>
        public uint LightCount;
        /// <summary>
        /// Cells handled by the scan and order passes, and the number of (start, count) pairs
        /// zeroed before counting.
        /// </summary>
        public uint CellCount;
        /// <summary>
        /// Grid width and height; a cell's index is (z * DimY + y) * DimX + x, so cell (2,1,0) in a
        /// 4x3 grid is 1*4+2 = 6.
        /// </summary>
        public uint DimX, DimY;
        /// <summary>
        /// Offset in uvec4 elements into the ranges buffer; light i uses the two entries at
        /// RangeBase + 2i, holding inclusive bounds: min x, y, z in the first entry's x, y, z, max
        /// x in its w, max y and z in the second entry's x and y.
        /// </summary>
        public uint RangeBase;
        /// <summary>
        /// Offset in uint elements into the cells buffer, where each cell owns two uints: its start
        /// in the index list and its count; Record multiplies it by 4 to get the byte offset it
        /// zeroes from.
        /// </summary>
        public uint CellBase;
        /// <summary>
        /// Offset in uint elements added to every cell's start when light indices are written or
        /// reordered.
        /// </summary>
        public uint IndexBase;
        /// <summary>
        /// Offset in light records; the order pass reads a light's range from posRange.w of record
        /// LightBase + light index.
        /// </summary>
        public uint LightBase;
        /// <summary>
        /// Most lights kept per cell; a cell with more keeps the Budget lights of largest range,
        /// ties going to the lower index, and its count is cut to Budget.
        /// </summary>
        public uint Budget;
    }

    private readonly VkContext _ctx;

    private Pipeline _pipeline;
    private PipelineLayout _pipelineLayout;
    private DescriptorSetLayout _setLayout;
    private DescriptorPool _pool;
    private ShaderModule _module;
    /// <summary>
    /// Last allocated set and the generation and handles it was written with; -1 with a null set
    /// means nothing is cached yet.
    /// </summary>
    private DescriptorSet _set;
    private int _setGeneration = -1;
    private ulong _setRanges, _setCells, _setIndices, _setLights;

    /// <summary>
    /// _created is set on the first attempt so creation is tried at most once; _failed records a
    /// failed attempt; _disposed blocks creation after Dispose.
    /// </summary>
    private bool _created;
    private bool _failed;
    private bool _disposed;

    public VkLightGridBuildPipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>Пайплайн готов: можно ли строить сетку на GPU. Нет — ЦП-путь.</summary>
    public bool IsAvailable
    {
        get
        {
            EnsureCreated();
            // A failed or disposed pipeline leaves a null handle, so this reports false and the
            // caller takes the CPU path.
            return _pipeline.Handle != 0UL;
        }
    }

    // -------------------------------------------------------------------------
    // Создание (ленивое).
    // -------------------------------------------------------------------------

    internal const string ComputeShaderSource = @"#version 450
layout(local_size_x = 256) in;

layout(push_constant) uniform PushConstants {
    uint mode;
    uint lightCount;
    uint cellCount;
    uint dimX;
    uint dimY;
    uint rangeBase;
    uint cellBase;
    uint indexBase;
    uint lightBase;
    uint budget;
} pc;

struct LightRecord { vec4 posRange; vec4 dirCosInner; vec4 axisCosOuter; vec4 uvFlags; };

layout(set = 0, binding = 0, std430) readonly buffer Ranges { uvec4 ranges[]; };
layout(set = 0, binding = 1, std430) buffer Cells { uint cells[]; };
layout(set = 0, binding = 2, std430) buffer Indices { uint indices[]; };
layout(set = 0, binding = 3, std430) readonly buffer Lights { LightRecord lights[]; };

shared uint sums[256];

void visitCells(uint i, bool fill)
{
    uvec4 a = ranges[pc.rangeBase + 2u * i];
    uvec4 b = ranges[pc.rangeBase + 2u * i + 1u];
    for (uint z = a.z; z <= b.y; ++z)
    for (uint y = a.y; y <= b.x; ++y)
    {
        uint rowBase = (z * pc.dimY + y) * pc.dimX;
        for (uint x = a.x; x <= a.w; ++x)
        {
            uint at = pc.cellBase + 2u * (rowBase + x);
            if (!fill)
                atomicAdd(cells[at + 1u], 1u);
            else
            {
                uint pos = atomicAdd(cells[at + 1u], 1u);
                indices[pc.indexBase + cells[at] + pos] = i;
            }
        }
    }
}

bool outranks(uint a, uint b)
{
    float ra = lights[pc.lightBase + a].posRange.w;
    float rb = lights[pc.lightBase + b].posRange.w;
    return ra > rb || (ra == rb && a < b);
}

void main()
{
    uint gid = gl_GlobalInvocationID.x;
    if (pc.mode == 0u || pc.mode == 2u)
    {
        if (gid >= pc.lightCount) return;
        visitCells(gid, pc.mode == 2u);
        return;
    }

    if (pc.mode == 1u)
    {
        // Одна группа: у потока свой отрезок ячеек, суммы отрезков — сканом в общей памяти.
        uint t = gl_LocalInvocationID.x;
        uint n = pc.cellCount;
        uint per = (n + 255u) / 256u;
        uint b0 = min(t * per, n);
        uint e = min(b0 + per, n);
        uint s = 0u;
        for (uint c = b0; c < e; ++c) s += cells[pc.cellBase + 2u * c + 1u];
        sums[t] = s;
        barrier();
        for (uint off = 1u; off < 256u; off <<= 1u)
        {
            uint v = t >= off ? sums[t - off] : 0u;
            barrier();
            sums[t] += v;
            barrier();
        }
        uint run = t == 0u ? 0u : sums[t - 1u];
        for (uint c = b0; c < e; ++c)
        {
            uint at = pc.cellBase + 2u * c;
            uint len = cells[at + 1u];
            cells[at] = run;
            cells[at + 1u] = 0u; // курсор заполнения; заполнение вернёт длину
            run += len;
        }
        return;
    }

    // mode 3 — порядок и бюджет ячейки.
    if (gid >= pc.cellCount) return;
    uint at = pc.cellBase + 2u * gid;
    uint first = pc.indexBase + cells[at];
    uint n = cells[at + 1u];
    if (n > pc.budget)
    {
        for (uint p = 0u; p < pc.budget; ++p)
        {
            uint best = p;
            for (uint q = p + 1u; q < n; ++q)
                if (outranks(indices[first + q], indices[first + best])) best = q;
            uint tmp = indices[first + p];
            indices[first + p] = indices[first + best];
            indices[first + best] = tmp;
        }
        n = pc.budget;
        cells[at + 1u] = n;
    }
    for (uint k = 1u; k < n; ++k)
    {
        uint v = indices[first + k];
        uint j = k;
        while (j > 0u && indices[first + j - 1u] > v)
        {
            indices[first + j] = indices[first + j - 1u];
            --j;
        }
        indices[first + j] = v;
    }
}
";

    private unsafe void EnsureCreated()
    {
        if (_created || _failed || _disposed) return;
        // Set before trying, so a failed compile or a thrown error does not start a new attempt on
        // every query.
        _created = true;

        // Создаётся один раз; при сбое сетка строится на ЦП.
        try
        {
            var result = _ctx.ShaderCompiler.Compile(
                ComputeShaderSource,
                ShaderStageType.Compute,
                Array.Empty<string>(),
                "vulkan1.3",
                "light_grid_build_compute");
            // Nothing on the Vulkan side exists yet at this point, so returning without Destroy
            // leaves every handle null.
            if (!result.Success)
            {
                Logger.Error("VkLightGridBuildPipeline: shader compile failed: {Error}", result.Error);
                _failed = true;
                return;
            }
            _module = _ctx.ShaderModuleFactory.CreateShaderModule(result.Spirv);

            // Four storage buffers matching shader bindings 0 to 3: ranges, cells, indices and
            // lights.
            ReadOnlySpan<DescriptorSetLayoutBinding> bindings = stackalloc DescriptorSetLayoutBinding[4]
            {
                Binding(0), Binding(1), Binding(2), Binding(3)
            };
            DescriptorSetLayoutCreateInfo setLayoutInfo;
            unsafe
            {
                fixed (DescriptorSetLayoutBinding* pb = bindings)
                {
                    setLayoutInfo = new DescriptorSetLayoutCreateInfo
                    {
                        SType = StructureType.DescriptorSetLayoutCreateInfo,
                        BindingCount = 4u,
                        PBindings = pb,
                    };
                    Check(_ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &setLayoutInfo, null, out _setLayout), "set layout");
                }
            }

            // Sixteen sets of four storage buffers need 64 descriptors; FreeDescriptorSetBit lets
            // a replaced set be freed on its own.
            var poolSize = new DescriptorPoolSize
            {
                Type = DescriptorType.StorageBuffer,
                DescriptorCount = 64u,
            };
            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                MaxSets = 16u,
                PoolSizeCount = 1u,
                PPoolSizes = &poolSize,
            };
            unsafe { Check(_ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, out _pool), "pool"); }

            PushConstantRange push;
            unsafe
            {
                // Covers the whole Push struct, ten uints or 40 bytes, matching the shader's
                // push-constant block field for field.
                push = new PushConstantRange
                {
                    StageFlags = ShaderStageFlags.ComputeBit,
                    Offset = 0u,
                    Size = (uint)sizeof(Push),
                };
            }

            PipelineLayoutCreateInfo layoutInfo;
            unsafe
            {
                fixed (DescriptorSetLayout* psets = &_setLayout)
                {
                    layoutInfo = new PipelineLayoutCreateInfo
                    {
                        SType = StructureType.PipelineLayoutCreateInfo,
                        SetLayoutCount = 1u,
                        PSetLayouts = psets,
                        PushConstantRangeCount = 1u,
                        PPushConstantRanges = &push,
                    };
                    Check(_ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, out _pipelineLayout), "pipeline layout");
                }
            }

            // The entry-point name needs a null-terminated ANSI copy that lives until pipeline
            // creation; the finally frees it even when Check throws.
            nint entry = Marshal.StringToHGlobalAnsi("main");
            try
            {
                var stage = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.ComputeBit,
                    Module = _module,
                    PName = (byte*)entry,
                };
                var pipelineInfo = new ComputePipelineCreateInfo
                {
                    SType = StructureType.ComputePipelineCreateInfo,
                    Stage = stage,
                    Layout = _pipelineLayout,
                };
                unsafe { Check(_ctx.Api.CreateComputePipelines(_ctx.Device, _ctx.PipelineCache, 1u, &pipelineInfo, null, out _pipeline), "pipeline"); }
            }
            finally { Marshal.FreeHGlobal(entry); }

            Logger.Info("VkLightGridBuildPipeline: created");
        }
        catch (Exception ex)
        {
            // Every Check failure lands here; Destroy releases whatever objects were created
            // before the throw, and _failed keeps IsAvailable false.
            Logger.Error(ex, "VkLightGridBuildPipeline: create failed — сетка источников строится на ЦП");
            _failed = true;
            Destroy();
        }
    }

    /// <summary>
    /// Each binding is one storage buffer visible only to the compute stage.
    /// </summary>
    private static DescriptorSetLayoutBinding Binding(uint n) => new()
    {
        Binding = n,
        DescriptorType = DescriptorType.StorageBuffer,
        DescriptorCount = 1u,
        StageFlags = ShaderStageFlags.ComputeBit,
    };

    /// <summary>
    /// Turns any non-success Vulkan result into an exception for EnsureCreated's handler.
    /// </summary>
    private static void Check(Result r, string what)
    {
        if (r != Result.Success)
            throw new InvalidOperationException($"VkLightGridBuildPipeline: {what} failed: {r}");
    }

    // -------------------------------------------------------------------------
    // Запись.
    // -------------------------------------------------------------------------

    /// <summary>
    /// Записывает сборку: очистку и 4 прохода с барьерами. false — ничего не записано
    /// (пайплайн недоступен / нечего строить).
    /// </summary>
    public unsafe bool Record(
        CommandBuffer cmd,
        int generation,
        Buffer ranges,
        Buffer cells,
        Buffer indices,
        Buffer lights,
        Push push)
    {
        // IsAvailable may create the pipeline here on the first call.
        if (!IsAvailable || cmd.Handle == 0) return false;
        // With no lights or no cells there is nothing to build, and the buffer fill below would
        // get a zero size.
        if (push.LightCount == 0 || push.CellCount == 0) return false;

        // A failed set allocation gives a null handle, and nothing is recorded.
        DescriptorSet set = EnsureSet(generation, ranges, cells, indices, lights);
        if (set.Handle == 0UL) return false;

        var api = _ctx.Api;

        // Счётчики обнулить на GPU — fill, затем барьер transfer -> compute.
        api.CmdFillBuffer(cmd, cells, push.CellBase * 4UL, push.CellCount * 2UL * 4UL, 0u);
        Barrier(cmd,
            PipelineStageFlags.TransferBit, AccessFlags.TransferWriteBit,
            PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderReadBit | AccessFlags.ShaderWriteBit);

        api.CmdBindPipeline(cmd, PipelineBindPoint.Compute, _pipeline);
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Compute, _pipelineLayout, 0u, 1u, &set, 0u, null);

        // Rounded-up group counts: 1000 lights give (1000 + 255) / 256 = 4 groups of 256 threads,
        // the last one partly idle.
        uint perLight = (push.LightCount + GroupSize - 1u) / GroupSize;
        uint perCell = (push.CellCount + GroupSize - 1u) / GroupSize;

        // mode 0 — подсчёт, mode 1 — скан: одна группа.
        // mode 2 — заполнение, mode 3 — порядок и бюджет.
        DispatchMode(cmd, ref push, 0u, perLight);
        // Every atomic count must reach the cells buffer before the scan reads them.
        ComputeBarrier(cmd);
        // One group of 256 threads: each sums a contiguous run of ceil(CellCount/256) cells, a
        // shared-memory prefix sum turns run totals into run starts, then each thread writes
        // exclusive starts and resets counts to zero. With 1000 cells each thread takes 4, and
        // thread 1 starts at the total of cells 0 to 3.
        DispatchMode(cmd, ref push, 1u, 1u);
        ComputeBarrier(cmd);
        // The fill pass uses each reset count as an atomic cursor, so afterwards counts are back
        // to their full values and each light index sits inside its cell's slice.
        DispatchMode(cmd, ref push, 2u, perLight);
        ComputeBarrier(cmd);
        // Per cell: if the count exceeds Budget, a partial selection sort moves the Budget
        // largest-range lights to the front and the count is cut; then an insertion sort puts the
        // kept indices in ascending order, replacing the arbitrary order the atomic fill left.
        DispatchMode(cmd, ref push, 3u, perCell);

        // Выход сборки читают вершинный, фрагментный и вычислительный шейдеры.
        Barrier(cmd,
            PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderWriteBit,
            PipelineStageFlags.VertexShaderBit | PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit,
            AccessFlags.ShaderReadBit);

        return true;
    }

    private unsafe void DispatchMode(CommandBuffer cmd, ref Push push, uint mode, uint groups)
    {
        // Changes the caller's struct through ref, so one Push carries each pass's mode in turn.
        push.Mode = mode;
        fixed (Push* pp = &push)
        {
            _ctx.Api.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.ComputeBit, 0u,
                (uint)sizeof(Push), pp);
        }

        // At least one group is always dispatched.
        _ctx.Api.CmdDispatch(cmd, Math.Max(1u, groups), 1u, 1u);
        _ctx.TrackComputeDispatch();
    }

    /// <summary>
    /// Each pass reads and writes buffers the previous pass wrote.
    /// </summary>
    private void ComputeBarrier(CommandBuffer cmd)
    {
        Barrier(cmd,
            PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderWriteBit,
            PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderReadBit | AccessFlags.ShaderWriteBit);
    }

    private unsafe void Barrier(CommandBuffer cmd,
        PipelineStageFlags src, AccessFlags srcAccess,
        PipelineStageFlags dst, AccessFlags dstAccess)
    {
        // A global memory barrier rather than per-buffer ones, so one barrier covers all four
        // buffers.
        var barrier = new MemoryBarrier
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = srcAccess,
            DstAccessMask = dstAccess,
        };
        _ctx.Api.CmdPipelineBarrier(cmd, src, dst, DependencyFlags.None,
            1u, &barrier, 0u, null, 0u, null);
    }

    // -------------------------------------------------------------------------
    // Набор ресурсов — перевыбирается при смене поколения или буферов сборки.
    // -------------------------------------------------------------------------

    private unsafe DescriptorSet EnsureSet(int generation, Buffer ranges, Buffer cells, Buffer indices, Buffer lights)
    {
        // Reused only when the generation and all four buffer handles match the cached set.
        if (_set.Handle != 0UL
            && _setGeneration == generation
            && _setRanges == ranges.Handle
            && _setCells == cells.Handle
            && _setIndices == indices.Handle
            && _setLights == lights.Handle)
        {
            return _set;
        }

        if (_set.Handle != 0UL)
        {
            // Passed to the context's deferred free rather than freed here; clearing the handle
            // means a failed allocation below leaves no stale set cached.
            _ctx.DeferFreeDescriptorSet(_pool, _set);
            _set = default;
        }

        var layout = _setLayout;
        var allocInfo = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _pool,
            DescriptorSetCount = 1u,
            PSetLayouts = &layout,
        };
        Result r = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out DescriptorSet set);
        if (r != Result.Success)
        {
            Logger.Error("VkLightGridBuildPipeline: AllocateDescriptorSets failed: {Result}", r);
            // _set is already cleared, so the next Record allocates again.
            return default;
        }

        // Буферы целиком: смещения отрезков — данные шейдера, а не привязка.
        DescriptorBufferInfo* infos = stackalloc DescriptorBufferInfo[4];
        infos[0] = new DescriptorBufferInfo { Buffer = ranges,  Offset = 0UL, Range = Vk.WholeSize };
        infos[1] = new DescriptorBufferInfo { Buffer = cells,   Offset = 0UL, Range = Vk.WholeSize };
        infos[2] = new DescriptorBufferInfo { Buffer = indices, Offset = 0UL, Range = Vk.WholeSize };
        infos[3] = new DescriptorBufferInfo { Buffer = lights,  Offset = 0UL, Range = Vk.WholeSize };

        // Отдельная запись на привязку: у каждой свой pBufferInfo.
        WriteDescriptorSet* writes = stackalloc WriteDescriptorSet[4];
        for (uint b = 0u; b < 4u; b++)
        {
            writes[b] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = b,
                DescriptorCount = 1u,
                DescriptorType = DescriptorType.StorageBuffer,
                PBufferInfo = infos + b,
            };
        }
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 4u, writes, 0u, null);

        // The cache key is stored only after the set is fully written.
        _set = set;
        _setGeneration = generation;
        _setRanges = ranges.Handle;
        _setCells = cells.Handle;
        _setIndices = indices.Handle;
        _setLights = lights.Handle;
        return set;
    }

    // -------------------------------------------------------------------------
    // Разрушение.
    // -------------------------------------------------------------------------

    private unsafe void Destroy()
    {
        var api = _ctx.Api;
        var device = _ctx.Device;
        // Destroying the pool releases its sets as well, so _set is only cleared, not freed
        // separately.
        if (_pool.Handle != 0UL)
        {
            _ctx.DestroyDescriptorPoolNow(_pool);
            _pool = default;
        }
        _set = default;
        if (_pipeline.Handle != 0UL) { api.DestroyPipeline(device, _pipeline, null); _pipeline = default; }
        if (_pipelineLayout.Handle != 0UL) { api.DestroyPipelineLayout(device, _pipelineLayout, null); _pipelineLayout = default; }
        if (_setLayout.Handle != 0UL) { api.DestroyDescriptorSetLayout(device, _setLayout, null); _setLayout = default; }
        if (_module.Handle != 0UL) { api.DestroyShaderModule(device, _module, null); _module = default; }
    }

    public void Dispose()
    {
        // Runs once; _disposed also stops EnsureCreated from rebuilding, so IsAvailable stays
        // false afterwards.
        if (_disposed) return;
        _disposed = true;
        Destroy();
    }
}
