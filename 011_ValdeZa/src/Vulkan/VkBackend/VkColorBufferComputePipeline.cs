/*
 * Compiles a GLSL compute shader that samples two textures at a list of UV points and writes each
 * point's two colours into storage buffers, then records that work into caller-supplied command
 * buffers. Create builds the chain in order: shader module, a five-binding descriptor set layout,
 * a pool, a pipeline layout with one int push constant, then the compute pipeline. RecordDispatch
 * needs a successful Create first; it gets a descriptor set from GetOrUpdateDescriptorSet, which
 * reuses one set while the ten bound handles and sizes stay the same and rewrites a new one when
 * they change. Destroy releases everything and is called by both Create and Dispose.
 */
using NLog;
using Silk.NET.Vulkan;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// The LED pixel-mapping readback: for each mapped point, samples the RGB and the white output
/// textures at the point's UV (xy of its vec4) and writes the two colours into storage buffers,
/// which the projection combine and the fixture quads read on the GPU or the CPU reads back.
/// </summary>
internal sealed class VkColorBufferComputePipeline : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly VkContext _ctx;
    private Pipeline _pipeline;
    private PipelineLayout _pipelineLayout;
    private DescriptorSetLayout _descriptorSetLayout;
    private DescriptorPool _descriptorPool;
    private DescriptorSet _descriptorSet;
    private ShaderModule _computeModule;
    private bool _disposed;
    /// <summary>
    /// The ten handles and sizes last written into _descriptorSet, compared by tuple equality so a
    /// dispatch with the same views, samplers, buffers and ranges reuses the set; Destroy resets it
    /// to default.
    /// </summary>
    private (ulong, ulong, ulong, ulong, ulong, ulong, ulong, ulong, ulong, ulong) _lastBindings;

    /// <summary>
    /// Only the pipeline handle is checked; it is the last object Create makes, so a compile
    /// failure or a throw before the pipeline call leaves this false.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;

    /// <summary>
    /// Each workgroup runs 64 invocations and invocations past pointCount return early, because the
    /// dispatch rounds up to whole groups. textureLod at level 0 reads the base mip, since compute
    /// shaders have no implicit derivatives. Bindings 0 to 4 must match the layout built in Create
    /// and the writes in GetOrUpdateDescriptorSet.
    /// </summary>
    internal const string ComputeShaderSource = @"#version 450
layout(local_size_x = 64) in;

layout(push_constant) uniform PushConstants { int pointCount; } pc;

layout(set = 0, binding = 0) uniform sampler2D texRgb;
layout(set = 0, binding = 1) uniform sampler2D texW;
layout(set = 0, binding = 2, std430) readonly buffer Uvs { vec4 uvs[]; };
layout(set = 0, binding = 3, std430) writeonly buffer ColorsRgbW { vec4 colorsRgbW[]; };
layout(set = 0, binding = 4, std430) writeonly buffer ColorsWww { vec4 colorsWww[]; };

void main()
{
    uint i = gl_GlobalInvocationID.x;
    if (i >= uint(pc.pointCount)) return;
    vec2 uv = uvs[i].xy;
    colorsRgbW[i] = textureLod(texRgb, uv, 0.0);
    colorsWww[i] = textureLod(texW, uv, 0.0);
}
";

    public VkColorBufferComputePipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>Compile failures leave IsValid false; failing Vulkan create calls throw.</summary>
    public unsafe void Create()
    {
        // Tearing down first means a second Create releases the previous objects instead of
        // overwriting their handles.
        Destroy();
        var compile = _ctx.ShaderCompiler.Compile(ComputeShaderSource, ShaderStageType.Compute, Array.Empty<string>(),
            "vulkan1.3", "color_buffer_compute");
        // Returns before any Vulkan object exists, so IsValid stays false and RecordDispatch
        // records nothing.
        if (!compile.Success)
        {
            Logger.Error("VkColorBufferComputePipeline: shader compile failed: {Error}", compile.Error);
            return;
        }
        _computeModule = _ctx.ShaderModuleFactory.CreateShaderModule(compile.Spirv!);

        var bindings = stackalloc DescriptorSetLayoutBinding[5];
        // Bindings 0 and 1 become combined image samplers (texRgb, texW) and 2 to 4 storage
        // buffers, the same split the shader declares.
        for (uint i = 0; i < 5; i++)
        {
            bindings[i] = new DescriptorSetLayoutBinding
            {
                Binding = i,
                DescriptorType = i < 2 ? DescriptorType.CombinedImageSampler : DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.ComputeBit
            };
        }
        var layoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 5,
            PBindings = bindings
        };
        Check(_ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, out _descriptorSetLayout), "descriptor set layout");

        // Room for four sets, so sets waiting for deferred freeing can exist next to the live one.
        var poolSizes = stackalloc DescriptorPoolSize[2];
        // The counts are per-set needs times four sets: 4 × 2 samplers = 8 and 4 × 3 buffers = 12.
        poolSizes[0] = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 8 };
        poolSizes[1] = new DescriptorPoolSize { Type = DescriptorType.StorageBuffer, DescriptorCount = 12 };
        // FreeDescriptorSetBit is what lets single sets be returned to this pool, as Destroy does
        // with FreeDescriptorSets.
        var poolInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
            MaxSets = 4,
            PoolSizeCount = 2,
            PPoolSizes = poolSizes
        };
        Check(_ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, out _descriptorPool), "descriptor pool");

        // Four bytes at offset 0 carry pointCount, the shader's only push-constant member.
        var pushRange = new PushConstantRange { StageFlags = ShaderStageFlags.ComputeBit, Offset = 0, Size = sizeof(int) };
        // The field lives in a movable class object, so it is pinned to pass its address to
        // Vulkan.
        fixed (DescriptorSetLayout* setLayout = &_descriptorSetLayout)
        {
            var plInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 1,
                PSetLayouts = setLayout,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &pushRange
            };
            Check(_ctx.Api.CreatePipelineLayout(_ctx.Device, &plInfo, null, out _pipelineLayout), "pipeline layout");
        }

        // PName needs a null-terminated ANSI string; Vulkan reads it only during the create call,
        // so it is freed in finally once the call returns or throws.
        nint mainName = Marshal.StringToHGlobalAnsi("main");
        try
        {
            var cpInfo = new ComputePipelineCreateInfo
            {
                SType = StructureType.ComputePipelineCreateInfo,
                Stage = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.ComputeBit,
                    Module = _computeModule,
                    PName = (byte*)mainName
                },
                Layout = _pipelineLayout
            };
            Check(_ctx.Api.CreateComputePipelines(_ctx.Device, _ctx.PipelineCache, 1, &cpInfo, null, out _pipeline), "pipeline");
        }
        finally
        {
            Marshal.FreeHGlobal(mainName);
        }
        Logger.Info("VkColorBufferComputePipeline: created successfully");
    }

    /// <summary>
    /// Turns any non-success result into an exception naming the object; objects already made stay
    /// in their fields and are released by the next Destroy.
    /// </summary>
    private static void Check(Result result, string what)
    {
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to create color-buffer compute {what}: {result}");
    }

    /// <summary>
    /// Records the dispatch, one invocation per point. The textures must already be in
    /// SHADER_READ_ONLY_OPTIMAL. With <paramref name="recordBarrier"/> the writes are made visible to
    /// later transfer, vertex and compute reads.
    /// </summary>
    public unsafe void RecordDispatch(CommandBuffer cmd,
        ImageView rgbView, Sampler rgbSampler, ImageView wView, Sampler wSampler,
        Buffer uvsBuffer, ulong uvsSize, Buffer colorsBuffer, ulong colorsSize, Buffer wwwBuffer, ulong wwwSize,
        int pointCount, bool recordBarrier)
    {
        // An invalid pipeline, zero points or a null command buffer records nothing, and so does
        // any null buffer below.
        if (!IsValid || pointCount <= 0 || cmd.Handle == 0) return;
        if (uvsBuffer.Handle == 0 || colorsBuffer.Handle == 0 || wwwBuffer.Handle == 0) return;
        var set = GetOrUpdateDescriptorSet(rgbView, rgbSampler, wView, wSampler, uvsBuffer, uvsSize, colorsBuffer, colorsSize, wwwBuffer, wwwSize);
        // A zero set means allocation failed (already logged), so nothing is bound or dispatched.
        if (set.Handle == 0) return;

        var api = _ctx.Api;
        api.CmdBindPipeline(cmd, PipelineBindPoint.Compute, _pipeline);
        api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Compute, _pipelineLayout, 0, 1, &set, 0, null);
        int count = pointCount;
        api.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.ComputeBit, 0, sizeof(int), &count);
        // Group count rounds up: 100 points give (100 + 63) / 64 = 2 groups, 128 invocations, and
        // the last 28 return early in the shader.
        api.CmdDispatch(cmd, (uint)((pointCount + 63) / 64), 1, 1);
        _ctx.TrackComputeDispatch();

        // Without recordBarrier the ordering of later reads of the colour buffers is left to the
        // caller. The barrier is global memory, from compute-shader writes to later compute reads
        // and writes, transfer reads and vertex-shader reads.
        if (!recordBarrier) return;
        var after = new MemoryBarrier
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = AccessFlags.ShaderWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit | AccessFlags.ShaderWriteBit | AccessFlags.TransferReadBit
        };
        api.CmdPipelineBarrier(cmd, PipelineStageFlags.ComputeShaderBit,
            PipelineStageFlags.ComputeShaderBit | PipelineStageFlags.TransferBit | PipelineStageFlags.VertexShaderBit,
            0, 1, &after, 0, null, 0, null);
    }

    private unsafe DescriptorSet GetOrUpdateDescriptorSet(ImageView rgbView, Sampler rgbSampler, ImageView wView, Sampler wSampler,
        Buffer uvs, ulong uvsSize, Buffer colors, ulong colorsSize, Buffer www, ulong wwwSize)
    {
        // Sizes are part of the key because each buffer's range is written into the set; a buffer
        // reused under the same handle with a new size still gets a fresh set.
        var key = (rgbView.Handle, rgbSampler.Handle, wView.Handle, wSampler.Handle, uvs.Handle, uvsSize,
            colors.Handle, colorsSize, www.Handle, wwwSize);
        if (_descriptorSet.Handle != 0 && key == _lastBindings) return _descriptorSet;
        // The previous set may still be referenced by command buffers already recorded, so it goes
        // to the context's deferred free rather than being freed here.
        if (_descriptorSet.Handle != 0)
        {
            _ctx.DeferFreeDescriptorSet(_descriptorPool, _descriptorSet);
            _descriptorSet = default;
        }
        fixed (DescriptorSetLayout* setLayout = &_descriptorSetLayout)
        {
            var allocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _descriptorPool,
                DescriptorSetCount = 1,
                PSetLayouts = setLayout
            };
            var r = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out _descriptorSet);
            // On failure the field is cleared while _lastBindings keeps its old value, so the next
            // call finds no set and tries to allocate again.
            if (r != Result.Success)
            {
                Logger.Error("VkColorBufferComputePipeline: descriptor set alloc failed: {Result}", r);
                _descriptorSet = default;
                return default;
            }
        }

        var images = stackalloc DescriptorImageInfo[2];
        images[0] = new DescriptorImageInfo { ImageView = rgbView, Sampler = rgbSampler, ImageLayout = ImageLayout.ShaderReadOnlyOptimal };
        images[1] = new DescriptorImageInfo { ImageView = wView, Sampler = wSampler, ImageLayout = ImageLayout.ShaderReadOnlyOptimal };
        var buffers = stackalloc DescriptorBufferInfo[3];
        buffers[0] = new DescriptorBufferInfo { Buffer = uvs, Offset = 0, Range = uvsSize };
        buffers[1] = new DescriptorBufferInfo { Buffer = colors, Offset = 0, Range = colorsSize };
        buffers[2] = new DescriptorBufferInfo { Buffer = www, Offset = 0, Range = wwwSize };
        var writes = stackalloc WriteDescriptorSet[5];
        // Bindings below 2 take images[i]; the rest take buffers[i - 2], so binding 2 gets the
        // UVs, 3 the RGB colours and 4 the white colours.
        for (uint i = 0; i < 5; i++)
        {
            writes[i] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = _descriptorSet,
                DstBinding = i,
                DescriptorCount = 1,
                DescriptorType = i < 2 ? DescriptorType.CombinedImageSampler : DescriptorType.StorageBuffer,
                PImageInfo = i < 2 ? &images[i] : null,
                PBufferInfo = i < 2 ? null : &buffers[i - 2]
            };
        }
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 5, writes, 0, null);
        // The key is stored only after the set has been allocated and written, so a failed
        // allocation never counts as a cached match.
        _lastBindings = key;
        return _descriptorSet;
    }

    public unsafe void Destroy()
    {
        // Each handle is reset to default after release, so Destroy can run again from Create or
        // Dispose without releasing anything twice. The set is freed before its pool is destroyed.
        _lastBindings = default;
        if (_descriptorSet.Handle != 0 && _descriptorPool.Handle != 0)
        {
            _ctx.Api.FreeDescriptorSets(_ctx.Device, _descriptorPool, 1, in _descriptorSet);
            _descriptorSet = default;
        }
        if (_descriptorPool.Handle != 0) { _ctx.DestroyDescriptorPoolNow(_descriptorPool); _descriptorPool = default; }
        if (_descriptorSetLayout.Handle != 0) { _ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _descriptorSetLayout, null); _descriptorSetLayout = default; }
        if (_pipeline.Handle != 0) { _ctx.Api.DestroyPipeline(_ctx.Device, _pipeline, null); _pipeline = default; }
        if (_pipelineLayout.Handle != 0) { _ctx.Api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null); _pipelineLayout = default; }
        if (_computeModule.Handle != 0) { _ctx.Api.DestroyShaderModule(_ctx.Device, _computeModule, null); _computeModule = default; }
    }

    public void Dispose()
    {
        // The flag makes a second Dispose return without doing anything.
        if (_disposed) return;
        _disposed = true;
        Destroy();
    }
}
