/*
 * Builds and records a Vulkan compute pass that, for each projection group, blends a source
 * point's colour pair with every linked point in turn and writes the result back to the source and
 * to all linked points. Create compiles the embedded GLSL, then builds the descriptor set layout,
 * the descriptor pool, the pipeline layout with push constants, and the pipeline. RecordCombine
 * skips bad input, reuses or rebuilds one cached descriptor set keyed by the four buffers, and
 * records barrier, bind, push, dispatch and barrier in that order. Destroy releases every handle
 * and clears the cache, and Create calls it first, so the pipeline can be rebuilt in place.
 */
using NLog;
using Silk.NET.Vulkan;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Compute-пайплайн для when-компоновки перекрытий проекций: один dispatch сводит
/// все FixtureProjectionGroup'ы патча, заменяя CPU-цикл и stall staging-readback'а.
///
/// Биндинги (set 0): 0 = colorsRgbW (RW storage, std430), 1 = colorsWww (RW storage),
/// 2 = groups (RO uvec3[] storage, std430), 3 = indices (RO uint[] storage, std430).
/// Push constants: { int groupCount; int pointCount; }.
///
/// Семантика совпадает с FixtureProjectionMixer.ApplyProjectionCombine: для каждой
/// группы редактируемой точки — итеративное смешивание накопленного с каждой связанной
/// точкой режимом пары (по умолчанию — max(dst, src)); результат пишется в редактируемую
/// и во все связанные точки группы.
/// Workgroup size = 64, диспатч = ceil(groupCount / 64).
/// </summary>
internal sealed class VkProjectionCombinePipeline : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Supplies the API, device, shader compiler, shader module factory, pipeline cache and the
    /// deferred-release helpers used below; it is not owned or disposed here.
    /// </summary>
    private readonly VkContext _ctx;
    /// <summary>
    /// Stays zero until Create succeeds completely; IsValid and RecordCombine rely on that.
    /// </summary>
    private Pipeline _pipeline;
    private PipelineLayout _pipelineLayout;
    private DescriptorSetLayout _descriptorSetLayout;
    private DescriptorPool _descriptorPool;
    /// <summary>
    /// The only descriptor set allocated from _descriptorPool; it is rebuilt whenever the bound
    /// buffers change.
    /// </summary>
    private DescriptorSet _descriptorSet;
    private ShaderModule _computeModule;
    /// <summary>
    /// Set by Dispose only; Destroy does not check or change it.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// These eight fields are the cache key for _descriptorSet: the handle and byte size of each
    /// bound buffer, written only after a successful descriptor update.
    /// </summary>
    private ulong _lastColors;
    private ulong _lastColorsSize;
    private ulong _lastWww;
    private ulong _lastWwwSize;
    private ulong _lastGroups;
    private ulong _lastGroupsSize;
    private ulong _lastIndices;
    private ulong _lastIndicesSize;

    /// <summary>
    /// Only the pipeline handle is checked, because it is created last and a failed compile leaves
    /// it zero.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;

    /// <summary>
    /// Each invocation handles one group: it reads the triple at groups[g*3] as source point, first
    /// index and index count, and returns when the source is out of range or the count is zero.
    /// Each packed index carries the point in its low 28 bits and the blend code in its top 4 bits,
    /// so 0x3000000A means point 10 with code 3 (screen). With dst 0.5 and src 0.5, that gives 0.5
    /// + 0.5 - 0.25 = 0.75. Linked points out of range are skipped. Empty cells are skipped for
    /// every code except 0.
    /// </summary>
    internal const string ComputeShaderSource = @"#version 450
layout(local_size_x = 64) in;

layout(push_constant) uniform PushConstants {
    int groupCount;
    int pointCount;
} pc;

layout(set = 0, binding = 0, std430) buffer ColorsRgbW { vec4 colorsRgbW[]; };
layout(set = 0, binding = 1, std430) buffer ColorsWww { vec4 colorsWww[]; };
layout(set = 0, binding = 2, std430) readonly buffer Groups { uint groups[]; };
layout(set = 0, binding = 3, std430) readonly buffer Indices { uint indices[]; };

// Как цвет проекции сводится с цветом прибора. Коды — формат
// провода, их назначает ProjectionBlendOps в движке, и разъехаться двум
// арифметикам нельзя: сторож сверяет обе.
//   0 — «Замена светлым» (максимум, умолчание), 1 — «Нормальный» (замена),
//   2 — «Умножение», 3 — «Экран», 4 — «Добавление», 5 — «Замена тёмным»,
//   6 — «Перекрытие», 7 — «Жёсткий свет», 8 — «Мягкий свет», 9 — «Разница»,
//   10 — «Исключение», 11 — «Осветление основы», 12 — «Затемнение основы»,
//   13 — «Линейное затемнение», 14 — «Вычитание».
// САМ режим приходит от слоя, лежащего на проекции.
const float kPairEps = 1e-6;

// step(edge, x) — это «x < edge ? 0 : 1», поэтому step(0.5, a) отделяет ровно
// ту же половину, что и «a < 0.5» в C#: границы ветвей у двух арифметик обязаны
// совпадать до последнего знака.
vec4 overlayPair(vec4 a, vec4 b)
{
    return mix(2.0 * a * b, 1.0 - 2.0 * (1.0 - a) * (1.0 - b), step(vec4(0.5), a));
}

vec4 hardLightPair(vec4 a, vec4 b)
{
    return mix(2.0 * a * b, 1.0 - 2.0 * (1.0 - a) * (1.0 - b), step(vec4(0.5), b));
}

vec4 softLightPair(vec4 a, vec4 b)
{
    vec4 d = mix(((16.0 * a - 12.0) * a + 4.0) * a, sqrt(max(a, vec4(0.0))), step(vec4(0.25), a));
    vec4 dark = a - (1.0 - 2.0 * b) * a * (1.0 - a);
    vec4 light = a + (2.0 * b - 1.0) * (d - a);
    return mix(dark, light, step(vec4(0.5), b));
}

// Краевые случаи те же, что у смешивания слоёв (fs_blend_new_rectangle.glsl):
// деление на ноль там разобрано руками.
float colorDodgePair(float a, float b)
{
    if (b >= 1.0 - kPairEps) return (a <= kPairEps) ? 0.0 : 1.0;
    return clamp(a / (1.0 - b), 0.0, 1.0);
}

float colorBurnPair(float a, float b)
{
    if (b <= kPairEps) return (a >= 1.0 - kPairEps) ? 1.0 : 0.0;
    return clamp(1.0 - (1.0 - a) / b, 0.0, 1.0);
}

vec4 blendPair(uint op, vec4 dst, vec4 src)
{
    if (op == 1u) return src;
    if (op == 2u) return dst * src;
    if (op == 3u) return dst + src - dst * src;
    if (op == 4u) return min(dst + src, vec4(1.0));
    if (op == 5u) return min(dst, src);
    if (op == 6u) return overlayPair(dst, src);
    if (op == 7u) return hardLightPair(dst, src);
    if (op == 8u) return softLightPair(dst, src);
    if (op == 9u) return abs(dst - src);
    if (op == 10u) return dst + src - 2.0 * dst * src;
    if (op == 11u) return vec4(
        colorDodgePair(dst.r, src.r), colorDodgePair(dst.g, src.g),
        colorDodgePair(dst.b, src.b), colorDodgePair(dst.a, src.a));
    if (op == 12u) return vec4(
        colorBurnPair(dst.r, src.r), colorBurnPair(dst.g, src.g),
        colorBurnPair(dst.b, src.b), colorBurnPair(dst.a, src.a));
    if (op == 13u) return max(dst + src - 1.0, vec4(0.0));
    if (op == 14u) return max(dst - src, vec4(0.0));
    return max(dst, src);
}

// Клетка проекции ПУСТА — слой сюда ничего не нарисовал, и прибор она не
// трогает ни одним режимом, кроме максимума. Альфы у пары нет,
// но цвет в композиции премультиплицирован: непокрытая клетка выходит ровно
// нулём. Решение одно на обе половины пары — цвет и белые каналы.
bool emptyCell(vec4 color, vec4 white)
{
    return color == vec4(0.0) && white.rgb == vec3(0.0);
}

void main()
{
    uint g = gl_GlobalInvocationID.x;
    if (g >= uint(pc.groupCount)) return;

    uint at = g * 3u;
    uint src = groups[at];
    uint first = groups[at + 1u];
    uint count = groups[at + 2u];
    if (src >= uint(pc.pointCount) || count == 0u) return;

    vec4 c = colorsRgbW[src];
    vec4 w = colorsWww[src];

    for (uint k = 0u; k < count; ++k) {
        // В старших четырёх разрядах индекса лежит код смешивания ЭТОЙ пары:
        // упаковка вместо пятой привязки — точек в патче миллионы, до потолка
        // 268 млн далеко (FixtureProjectionMixer.ProjectionCombinePlan).
        uint packed = indices[first + k];
        uint p = packed & 0x0FFFFFFFu;
        uint op = packed >> 28u;
        if (p >= uint(pc.pointCount)) continue;

        vec4 pc4 = colorsRgbW[p];
        vec4 pw4 = colorsWww[p];
        if (op != 0u && emptyCell(pc4, pw4)) continue;

        c = blendPair(op, c, pc4);
        w = blendPair(op, w, pw4);
    }

    colorsRgbW[src] = c;
    colorsWww[src] = w;

    for (uint k = 0u; k < count; ++k) {
        uint p = indices[first + k] & 0x0FFFFFFFu;
        if (p >= uint(pc.pointCount)) continue;
        colorsRgbW[p] = c;
        colorsWww[p] = w;
    }
}
";

    /// <summary>
    /// Only stores the context; no GPU object exists until Create is called.
    /// </summary>
    public VkProjectionCombinePipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    public void Create()
    {
        // Releases anything from an earlier Create and clears the descriptor cache, so calling
        // Create again does not leak handles.
        Destroy();

        // Compiles with no defines for the vulkan1.3 target; the last argument names the shader
        // for the compiler.
        var compile = _ctx.ShaderCompiler.Compile(
            ComputeShaderSource,
            ShaderStageType.Compute,
            Array.Empty<string>(),
            "vulkan1.3", "projection_combine_compute");
        // A compile failure is logged, not thrown, and leaves _pipeline zero, so IsValid is false
        // and RecordCombine records nothing. The later creation steps throw instead.
        if (!compile.Success)
        {
            Logger.Error("VkProjectionCombinePipeline: shader compile failed: {Error}", compile.Error);
            return;
        }
        // Kept in a field because the pipeline refers to it and Destroy releases it.
        _computeModule = _ctx.ShaderModuleFactory.CreateShaderModule(compile.Spirv!);

        // Four identical storage-buffer bindings, 0 to 3, matching the shader's colorsRgbW,
        // colorsWww, groups and indices. Read-only access is declared only in the GLSL.
        Span<DescriptorSetLayoutBinding> bindings = stackalloc DescriptorSetLayoutBinding[4];
        for (uint i = 0; i < 4; i++)
        {
            bindings[(int)i] = new DescriptorSetLayoutBinding
            {
                Binding = i,
                DescriptorType = DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.ComputeBit
            };
        }

        unsafe
        {
            fixed (DescriptorSetLayoutBinding* bindingsPtr = bindings)
            {
                var layoutInfo = new DescriptorSetLayoutCreateInfo
                {
                    SType = StructureType.DescriptorSetLayoutCreateInfo,
                    BindingCount = 4,
                    PBindings = bindingsPtr
                };
                // Vulkan writes the new handle straight into the field through this pinned
                // pointer.
                fixed (DescriptorSetLayout* layoutPtr = &_descriptorSetLayout)
                {
                    var dslResult = _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, layoutPtr);
                    if (dslResult != Result.Success)
                    {
                        throw new InvalidOperationException(
                            $"Failed to create projection-combine descriptor set layout: {dslResult}");
                    }
                }
            }

            // 16 storage descriptors cover the 4 allowed sets at 4 bindings each.
            // FreeDescriptorSetBit is required because sets are freed one by one, both here in
            // Destroy and through the deferred free in GetOrUpdateDescriptorSet.
            var poolSize = new DescriptorPoolSize
            {
                Type = DescriptorType.StorageBuffer,
                DescriptorCount = 16
            };
            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                MaxSets = 4,
                PoolSizeCount = 1,
                PPoolSizes = &poolSize
            };
            fixed (DescriptorPool* poolPtr = &_descriptorPool)
            {
                var dpResult = _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, poolPtr);
                if (dpResult != Result.Success)
                {
                    throw new InvalidOperationException(
                        $"Failed to create projection-combine descriptor pool: {dpResult}");
                }
            }

            // 8 bytes from offset 0, laid out exactly as the shader's { int groupCount; int
            // pointCount; } block.
            var pushConstantRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.ComputeBit,
                Offset = 0,
                Size = sizeof(int) * 2 // groupCount, pointCount
            };

            // The layout field is pinned again because the earlier fixed block has already ended.
            fixed (DescriptorSetLayout* descriptorSetLayoutPtr = &_descriptorSetLayout)
            {
                var plInfo = new PipelineLayoutCreateInfo
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = descriptorSetLayoutPtr,
                    PushConstantRangeCount = 1,
                    PPushConstantRanges = &pushConstantRange
                };
                fixed (PipelineLayout* plPtr = &_pipelineLayout)
                {
                    var plResult = _ctx.Api.CreatePipelineLayout(_ctx.Device, &plInfo, null, plPtr);
                    if (plResult != Result.Success)
                    {
                        throw new InvalidOperationException(
                            $"Failed to create projection-combine pipeline layout: {plResult}");
                    }
                }
            }

            // The entry point name must be an unmanaged, null-terminated ANSI string for PName. It
            // is freed in the finally block, once CreateComputePipelines has returned.
            nint mainName = Marshal.StringToHGlobalAnsi("main");
            try
            {
                var stageInfo = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.ComputeBit,
                    Module = _computeModule,
                    PName = (byte*)mainName.ToPointer()
                };

                var cpInfo = new ComputePipelineCreateInfo
                {
                    SType = StructureType.ComputePipelineCreateInfo,
                    Stage = stageInfo,
                    Layout = _pipelineLayout
                };

                fixed (Pipeline* pipeline = &_pipeline)
                {
                    // Goes through the context's pipeline cache. A failure throws after the
                    // layout, pool and module already exist; those are released by the next
                    // Destroy or Dispose.
                    var cpResult = _ctx.Api.CreateComputePipelines(_ctx.Device, _ctx.PipelineCache, 1, &cpInfo, null, pipeline);
                    if (cpResult != Result.Success)
                    {
                        throw new InvalidOperationException(
                            $"Failed to create projection-combine pipeline: {cpResult}");
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mainName);
            }
        }

        Logger.Info("VkProjectionCombinePipeline: created successfully");
    }

    /// <param name="colorsBuffer">Исходный colorsRgbW (std430 vec4[PointCount], без обмена данными с CPU).</param>
    /// <param name="wwwBuffer">Исходный colorsWww (аналогично).</param>
    /// <param name="groupsBuffer">RO uvec3[GroupCount] — { sourcePoint, firstGroupIndex, groupIndexCount }.</param>
    /// <param name="indicesBuffer">RO uint[TotalIndexCount] — плоские связанные индексы.</param>
    /// <param name="groupCount">Число групп (диспатч = ceil(groupCount / 64)).</param>
    /// <param name="pointCount">Число точек патча (для проверки границ индексов).</param>
    public void RecordCombine(
        CommandBuffer cmd,
        Buffer colorsBuffer, ulong colorsSize,
        Buffer wwwBuffer, ulong wwwSize,
        Buffer groupsBuffer, ulong groupsSize,
        Buffer indicesBuffer, ulong indicesSize,
        int groupCount, int pointCount)
    {
        // Silently records nothing for an invalid pipeline or for non-positive counts. This also
        // keeps the int-to-uint casts in the shader and in the dispatch size non-negative.
        if (!IsValid || groupCount <= 0 || pointCount <= 0)
        {
            return;
        }
        // A zero handle in any of the four buffers means nothing can be bound, so the call returns
        // without recording.
        if (colorsBuffer.Handle == 0 || wwwBuffer.Handle == 0)
        {
            return;
        }
        if (groupsBuffer.Handle == 0 || indicesBuffer.Handle == 0)
        {
            return;
        }

        // Returns the cached set when all four handles and sizes match the last call; otherwise it
        // allocates and writes a new one.
        var descriptorSet = GetOrUpdateDescriptorSet(
            colorsBuffer, colorsSize,
            wwwBuffer, wwwSize,
            groupsBuffer, groupsSize,
            indicesBuffer, indicesSize);
        // Allocation failed and was already logged, so nothing is recorded this frame.
        if (descriptorSet.Handle == 0)
        {
            return;
        }

        // Дождаться записей смешивания/резета предыдущих фаз патча + сделать
        // colorsRgbW/colorsWww read-write'наблюдаемыми для compute-шейдера.
        var api = _ctx.Api;
        // A global memory barrier, not a per-buffer one: every earlier compute-shader write in
        // this command buffer becomes visible to both the reads and the in-place writes of this
        // dispatch.
        var barrierBefore = new MemoryBarrier
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = AccessFlags.ShaderWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit | AccessFlags.ShaderWriteBit
        };
        unsafe
        {
            api.CmdPipelineBarrier(
                cmd,
                srcStageMask: PipelineStageFlags.ComputeShaderBit,
                dstStageMask: PipelineStageFlags.ComputeShaderBit,
                dependencyFlags: 0,
                memoryBarrierCount: 1, pMemoryBarriers: &barrierBefore,
                bufferMemoryBarrierCount: 0, pBufferMemoryBarriers: null,
                imageMemoryBarrierCount: 0, pImageMemoryBarriers: null);
            api.CmdBindPipeline(cmd, PipelineBindPoint.Compute, _pipeline);
            api.CmdBindDescriptorSets(
                cmd, PipelineBindPoint.Compute, _pipelineLayout,
                0, 1, &descriptorSet, 0, null);
            // Both values go on the stack in the same order as the shader's push-constant block;
            // pointCount is what the shader uses to bounds-check every point index.
            int* push = stackalloc int[2];
            push[0] = groupCount;
            push[1] = pointCount;
            api.CmdPushConstants(
                cmd, _pipelineLayout, ShaderStageFlags.ComputeBit,
                0, sizeof(int) * 2, push);
            // Ceiling division by the local size of 64. For example, 130 groups gives (130 + 63) /
            // 64 = 3 workgroups, or 192 invocations; the extra 62 return at the groupCount check
            // in main.
            int groupCountX = (groupCount + 63) / 64;
            api.CmdDispatch(cmd, (uint)groupCountX, 1, 1);
            _ctx.TrackComputeDispatch();

            // Makes the compute writes visible to later transfer reads and vertex-shader reads of
            // the combined colours.
            var barrierAfter = new MemoryBarrier
            {
                SType = StructureType.MemoryBarrier,
                SrcAccessMask = AccessFlags.ShaderWriteBit,
                DstAccessMask = AccessFlags.ShaderReadBit | AccessFlags.TransferReadBit
            };
            api.CmdPipelineBarrier(
                cmd,
                srcStageMask: PipelineStageFlags.ComputeShaderBit,
                dstStageMask: PipelineStageFlags.TransferBit | PipelineStageFlags.VertexShaderBit,
                dependencyFlags: 0,
                memoryBarrierCount: 1, pMemoryBarriers: &barrierAfter,
                bufferMemoryBarrierCount: 0, pBufferMemoryBarriers: null,
                imageMemoryBarrierCount: 0, pImageMemoryBarriers: null);
        }
    }

    /// <summary>
    /// Keeps one live set and reuses it until any handle or size changes. Changing only a size,
    /// with the same buffer handle, also forces a rebuild.
    /// </summary>
    private unsafe DescriptorSet GetOrUpdateDescriptorSet(
        Buffer colorsBuffer, ulong colorsSize,
        Buffer wwwBuffer, ulong wwwSize,
        Buffer groupsBuffer, ulong groupsSize,
        Buffer indicesBuffer, ulong indicesSize)
    {
        bool cached = _descriptorSet.Handle != 0
                      && _lastColors == colorsBuffer.Handle && _lastColorsSize == colorsSize
                      && _lastWww == wwwBuffer.Handle && _lastWwwSize == wwwSize
                      && _lastGroups == groupsBuffer.Handle && _lastGroupsSize == groupsSize
                      && _lastIndices == indicesBuffer.Handle && _lastIndicesSize == indicesSize;
        if (cached)
        {
            return _descriptorSet;
        }

        // The old set is handed to the context rather than freed here, because a command buffer
        // recorded earlier may still reference it. The field is zeroed at once.
        if (_descriptorSet.Handle != 0)
        {
            _ctx.DeferFreeDescriptorSet(_descriptorPool, _descriptorSet);
            _descriptorSet = default;
        }

        fixed (DescriptorSetLayout* descriptorSetLayoutPtr = &_descriptorSetLayout)
        {
            var allocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _descriptorPool,
                DescriptorSetCount = 1,
                PSetLayouts = descriptorSetLayoutPtr
            };
            // Writes straight into _descriptorSet.
            var r = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out _descriptorSet);
            if (r != Result.Success)
            {
                Logger.Error("VkProjectionCombinePipeline: descriptor set alloc failed: {Result}", r);
                // The cache fields are left unchanged on failure, so the next call tries the
                // allocation again.
                return default;
            }
        }

        // Each range starts at offset 0 and spans the caller's byte size. Entry i is written to
        // binding i, so this order must match the shader's binding numbers.
        var bufferInfos = stackalloc DescriptorBufferInfo[4];
        bufferInfos[0] = new DescriptorBufferInfo { Buffer = colorsBuffer, Offset = 0, Range = colorsSize };
        bufferInfos[1] = new DescriptorBufferInfo { Buffer = wwwBuffer, Offset = 0, Range = wwwSize };
        bufferInfos[2] = new DescriptorBufferInfo { Buffer = groupsBuffer, Offset = 0, Range = groupsSize };
        bufferInfos[3] = new DescriptorBufferInfo { Buffer = indicesBuffer, Offset = 0, Range = indicesSize };

        var writes = stackalloc WriteDescriptorSet[4];
        for (uint i = 0; i < 4; i++)
        {
            writes[i] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = _descriptorSet,
                DstBinding = i,
                DescriptorType = DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                PBufferInfo = &bufferInfos[i]
            };
        }
        // A host-side update applied immediately, which is why the set must not already be in use
        // by pending work; hence the deferred free above.
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 4, writes, 0, null);

        // The key is recorded only after a complete write, so a partial attempt is never reused.
        _lastColors = colorsBuffer.Handle;
        _lastColorsSize = colorsSize;
        _lastWww = wwwBuffer.Handle;
        _lastWwwSize = wwwSize;
        _lastGroups = groupsBuffer.Handle;
        _lastGroupsSize = groupsSize;
        _lastIndices = indicesBuffer.Handle;
        _lastIndicesSize = indicesSize;
        return _descriptorSet;
    }

    /// <summary>
    /// Zeroes every handle after releasing it, so a second call releases nothing and Create can run
    /// again afterwards.
    /// </summary>
    public unsafe void Destroy()
    {
        // Clearing the key forces GetOrUpdateDescriptorSet to allocate a new set after a rebuild.
        _lastColors = 0;
        _lastColorsSize = 0;
        _lastWww = 0;
        _lastWwwSize = 0;
        _lastGroups = 0;
        _lastGroupsSize = 0;
        _lastIndices = 0;
        _lastIndicesSize = 0;

        // Unlike the deferred path, the set is freed immediately, and only while its pool still
        // exists; destroying the pool would release it in any case.
        if (_descriptorSet.Handle != 0 && _descriptorPool.Handle != 0)
        {
            _ctx.Api.FreeDescriptorSets(_ctx.Device, _descriptorPool, 1, in _descriptorSet);
            _descriptorSet = default;
        }
        if (_descriptorPool.Handle != 0)
        {
            // The pool is destroyed through the context's immediate helper, after its set has been
            // freed.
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
            // The pipeline is destroyed before the pipeline layout and shader module it was built
            // from.
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipeline, null);
            _pipeline = default;
        }
        if (_pipelineLayout.Handle != 0)
        {
            _ctx.Api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null);
            _pipelineLayout = default;
        }
        if (_computeModule.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _computeModule, null);
            _computeModule = default;
        }
    }

    /// <summary>
    /// The flag lets Dispose run Destroy only once; calling Destroy directly is not affected by it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Destroy();
    }
}
