using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TorveRia.Common.Interfaces.Graphics;
using NLog;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan implementation of <see cref="IComputePipeline"/>.
/// Binds shader modules as compute pipelines, manages SSBO/UBO/image descriptor sets,
/// and dispatches compute work.
/// </summary>
public sealed class VkComputePipeline : IComputePipeline
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly VkContext _context;
    private readonly VkShaderProgram _shader;
    private bool _disposed;
    private bool _warnedZeroGroupsDispatch;
    private bool _warnedPipelineNotCreated;
    private bool _warnedDescriptorAllocFail;

    // diag: monotonic counter of successful DescriptorSet allocations, useful for
    // tracking "did we spawn a new descriptor set" without spelunking native handles
    private long _diagDsAllocCount;

    // Pipeline state
    private Silk.NET.Vulkan.Pipeline _pipeline;
    private Silk.NET.Vulkan.PipelineLayout _pipelineLayout;
    private Silk.NET.Vulkan.DescriptorSetLayout _descriptorSetLayout;
    private Silk.NET.Vulkan.DescriptorPool _descriptorPool;
    private bool _pipelineCreated;

    // UBO (uniform buffer) for struct packing
    private Silk.NET.Vulkan.Buffer _uboBuffer;
    private Silk.NET.Vulkan.DeviceMemory _uboMemory;
    private IntPtr _uboMappedPtr;
    private ulong _uboCapacity;
    private Silk.NET.Vulkan.DescriptorSet _descriptorSet;

    // Uniform storage is owned by VkShaderProgram (Name→object). No secondary buffer.

    /// <summary>Binding slot of the struct UBO.</summary>
    private const int UBO_BINDING = 15;

    /// <summary>
    /// Async dispatch uniform ring. Each async Dispatch and each DispatchInFrame takes a slot,
    /// writes UBO/descriptor to per-slot memory, and defers fence-wait+free until the slot is reused.
    /// Each slot owns a UBO + DescriptorSet.
    /// </summary>
    private const int ASYNC_RING_SIZE = 8;
    private AsyncSlot[] _asyncSlots;
    private int _asyncCursor;

    /// <summary>When true, readbacks are submitted in a separate command buffer.</summary>
    public bool SeparateReadbackSubmit { get; set; }

    /// <summary>When true, dispatches without readbacks go through the async slot ring.</summary>
    public bool AsyncDispatch { get; set; }

    /// <inheritdoc />
    public IShaderProgram Uniforms => _shader;

    // ---- Bound resources (can change per dispatch) ------------------------
    // Dictionaries not SortedDictionary — Bind/Dispatch is per-frame hot path
    private readonly Dictionary<int, IStorageBuffer> _boundStorageBuffers = [];
    private readonly Dictionary<int, ITexture3D> _boundTextures3D = [];
    private bool _descriptorsDirty = true;

    // Diagnostic: capture last-bound SSBO Vulkan handles + range size per binding so
    // a change of handle or range between dispatches forces a descriptor rebuild.
    // Cleared on allocation rebuild.
    private readonly Dictionary<int, ulong> _lastSsboHandles = new();
    private readonly Dictionary<int, ulong> _lastSsboRanges = new();

    // ---- Readback recording slot ------------------------------------------
    private ReadbackSlot[] _readbackSlots = new ReadbackSlot[4];
    private int _readbackSlotCount;

    /// <summary>
    /// Construct from GLSL source, compiled with the context's shader compiler
    /// inside <see cref="VkShaderProgram.CreateCompute"/>.
    /// </summary>
    internal VkComputePipeline(VkContext context, string computeSource)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        var compiler = _context.ShaderCompiler;
        _shader = VkShaderProgram.CreateCompute(context, compiler, computeSource, null);
    }

    /// <summary>Construct from a pre-created VkShaderProgram.</summary>
    internal VkComputePipeline(VkContext context, VkShaderProgram shaderProgram)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _shader = shaderProgram ?? throw new ArgumentNullException(nameof(shaderProgram));
    }

    /// <inheritdoc />
    public void Bind()
    {
        ThrowIfDisposed();
        _shader.Use();
    }

    /// <inheritdoc />
    public void Unbind()
    {
        ThrowIfDisposed();
    }

    /// <inheritdoc />
    public void SetStorageBuffer(int binding, IStorageBuffer buffer)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(buffer);
        // Reference equality: the same object passed again leaves the descriptor set alone. A
        // buffer that has reallocated internally is caught later by the handle and range checks in
        // GetOrUpdateDescriptorSet.
        if (_boundStorageBuffers.TryGetValue(binding, out var existing) && existing == buffer)
            return; // identical handle at this binding — caller may call this every frame; don't taint descriptors
        var isNewBinding = existing == null;
        _boundStorageBuffers[binding] = buffer;
        _descriptorsDirty = true;
        if (isNewBinding && _pipelineCreated)
        {
            // New binding introduced after pipeline already created — rebuild.
            DestroyAsyncSlots();
            DestroyPipeline();
        }
    }

    /// <inheritdoc />
    public void UnbindStorageBuffer(int binding)
    {
        ThrowIfDisposed();
        // Removing a binding does not mark descriptors dirty or change the layout.
        _boundStorageBuffers.Remove(binding);
    }

    /// <inheritdoc />
    public void BindTexture3D(int unit, ITexture3D texture)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(texture);

        // Every rebind marks the cached descriptor set dirty so the next dispatch
        // writes the current texture.
        var hadPrevious = _boundTextures3D.ContainsKey(unit);
        _boundTextures3D[unit] = texture;
        _descriptorsDirty = true;

        // If we already have an allocated pipeline and the new texture introduces a binding
        // the pipeline wasn't created with, release the async slots and invalidate the pipeline
        // so the next dispatch recreates it with the right layout.
        if (hadPrevious == false && _pipelineCreated)
        {
            // New unit introduced after pipeline already created — rebuild.
            DestroyAsyncSlots();
            DestroyPipeline();
        }
    }

    /// <inheritdoc />
    public unsafe void Dispatch(int groupsX, int groupsY, int groupsZ)
    {
        ThrowIfDisposed();

        // Explicit skip on all-zero group counts. One-shot warn so callers that hit
        // this accidentally are visible in the log.
        if (groupsX <= 0 && groupsY <= 0 && groupsZ <= 0)
        {
            if (!_warnedZeroGroupsDispatch)
            {
                _warnedZeroGroupsDispatch = true;
                Logger.Warn(
                    "VkComputePipeline.Dispatch: zero-group dispatch skipped ({X},{Y},{Z}) — caller should not call Dispatch with all <= 0",
                    groupsX, groupsY, groupsZ);
            }
            return;
        }

        EnsurePipeline();
        if (_pipelineCreated == false)
        {
            // One-shot warning: pipeline never came up (compile error, badly bound
            // resources, etc.).
            if (!_warnedPipelineNotCreated)
            {
                _warnedPipelineNotCreated = true;
                Logger.Warn("VkComputePipeline.Dispatch: pipeline not created — dispatch skipped. Shader='{Shader}', ssbo={Ssbo}, tex3d={Tex}",
                    _shader?.Name ?? "<null>", _boundStorageBuffers.Count, _boundTextures3D.Count);
            }
            return;
        }

        // Pack uniform values into the shader's UBO FIRST so its range is final before
        // GetOrUpdateDescriptorSet() writes the descriptor.
        var uboData = PackUniformsToStd140();
        // Async path owns its own per-slot UBO ring — skip the synchronous UBO here so
        // we don't write the same UBO twice. Readback path stays sync (caller needs result).
        if (AsyncDispatch && _readbackSlotCount == 0)
        {
            DispatchAsync(groupsX, groupsY, groupsZ, uboData);
            return;
        }
        if (uboData.Length > 0)
        {
            EnsureUboCapacity((ulong)uboData.Length);
            if (_uboMappedPtr != IntPtr.Zero)
            {
                Marshal.Copy(uboData, 0, _uboMappedPtr, uboData.Length);
            }
        }

        var descriptorSet = GetOrUpdateDescriptorSet();
        if (descriptorSet.Handle == 0)
        {
            Logger.Error("VkComputePipeline.Dispatch: descriptor set is null, aborting dispatch");
            return;
        }
        // diag: log every successful dispatch's descriptor-set handle.
        Logger.Debug("[DS] DISPATCH shader='{Shader}' ds=0x{Ds:X} groups=({X},{Y},{Z})",
            _shader?.Name ?? "<null>", descriptorSet.Handle, groupsX, groupsY, groupsZ);

        var cmd = _context.BeginDedicatedCommands("Dispatch");
        if (cmd.Handle == 0) return;

        var vk = _context.Api;

        vk.CmdBindPipeline(cmd, Silk.NET.Vulkan.PipelineBindPoint.Compute, _pipeline);
        vk.CmdBindDescriptorSets(cmd, Silk.NET.Vulkan.PipelineBindPoint.Compute,
            _pipelineLayout, 0, 1, &descriptorSet, 0, null);
        vk.CmdDispatch(cmd, (uint)groupsX, (uint)groupsY, (uint)groupsZ);
        // PERF: count for the per-frame compute rollup at FrameSubmit
        _context.TrackComputeDispatch();

        // diag: log shader name + bound SSBO count + group count, so a session log
        // alone reveals which shader is dispatching with what bindings.
        var dispShader = _shader?.Name ?? "<null>";
        var dispSsboCount = _boundStorageBuffers.Count;
        var dispTexCount = _boundTextures3D.Count;
        // Y and Z count as at least 1 here so the product used for logging and the size warning
        // does not collapse to zero. Example: (2000, 0, 600) gives 1,200,000 and trips the
        // warning.
        var dispTotal = (long)groupsX * Math.Max(1, groupsY) * Math.Max(1, groupsZ);
        Logger.Debug("VkComputePipeline.Dispatch: {Shader} dispatch({X},{Y},{Z})={Total} ssbo={Ssbo} tex3d={Tex} readbacks={Rb}",
            dispShader, groupsX, groupsY, groupsZ, dispTotal, dispSsboCount, dispTexCount, _readbackSlotCount);

        // diag: anomaly canary — a single dispatch with categorically large group
        // dims usually means NaN/Inf in a uniform feeding the group count.
        // Threshold: 1M total groups dispatched in a single call.
        if (dispTotal > 1_000_000L || groupsX > 100_000 || groupsY > 100_000 || groupsZ > 100_000)
        {
            Logger.Warn("VkComputePipeline.Dispatch: SUSPICIOUSLY LARGE dispatch shader='{Shader}' ({X},{Y},{Z})={Total} — possible NaN/Inf in uniform feeding group count",
                dispShader, groupsX, groupsY, groupsZ, dispTotal);
        }

        _context.RecordGpuOp($"Dispatch shader={dispShader} ({groupsX},{groupsY},{groupsZ}) ssbo={dispSsboCount} tex3d={dispTexCount} rb={_readbackSlotCount}");

        // With separate submission the compute work and the copies go into two command buffers, so
        // no compute-to-transfer barrier is recorded between them; ordering between the two relies
        // on how the context submits dedicated command buffers.
        if (SeparateReadbackSubmit && _readbackSlotCount > 0)
        {
            _context.EndDedicatedCommands(cmd, "VkComputePipeline.Dispatch(compute)");

            var readbackCmd = _context.BeginDedicatedCommands("Dispatch");
            if (readbackCmd.Handle != 0)
            {
                for (int i = 0; i < _readbackSlotCount; i++)
                {
                    ref var slot = ref _readbackSlots[i];
                    if (slot.SrcBuffer.Handle != 0)
                    {
                        var copyRegion = new Silk.NET.Vulkan.BufferCopy { Size = slot.Size };
                        vk.CmdCopyBuffer(readbackCmd, slot.SrcBuffer, slot.DstBuffer, 1, &copyRegion);
                    }
                }

                var readbackBarrier = new Silk.NET.Vulkan.MemoryBarrier
                {
                    SType = Silk.NET.Vulkan.StructureType.MemoryBarrier,
                    SrcAccessMask = Silk.NET.Vulkan.AccessFlags.TransferWriteBit,
                    DstAccessMask = Silk.NET.Vulkan.AccessFlags.HostReadBit,
                };
                // Transfer-to-host barrier so that host reads of the mapped destination buffers
                // see the copied bytes once the submission completes.
                vk.CmdPipelineBarrier(readbackCmd,
                    Silk.NET.Vulkan.PipelineStageFlags.TransferBit,
                    Silk.NET.Vulkan.PipelineStageFlags.HostBit,
                    0, 1, &readbackBarrier, 0, null, 0, null);

                _context.EndDedicatedCommands(readbackCmd, "VkComputePipeline.Dispatch(readback)");
            }
        }
        else
        {
            // The compute-to-transfer barrier is recorded even when there are no readbacks.
            var barrier = new Silk.NET.Vulkan.MemoryBarrier
            {
                SType = Silk.NET.Vulkan.StructureType.MemoryBarrier,
                SrcAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderWriteBit,
                DstAccessMask = Silk.NET.Vulkan.AccessFlags.TransferReadBit,
            };
            vk.CmdPipelineBarrier(cmd,
                Silk.NET.Vulkan.PipelineStageFlags.ComputeShaderBit,
                Silk.NET.Vulkan.PipelineStageFlags.TransferBit,
                0, 1, &barrier, 0, null, 0, null);

            for (int i = 0; i < _readbackSlotCount; i++)
            {
                ref var slot = ref _readbackSlots[i];
                if (slot.SrcBuffer.Handle != 0)
                {
                    var copyRegion = new Silk.NET.Vulkan.BufferCopy { Size = slot.Size };
                    vk.CmdCopyBuffer(cmd, slot.SrcBuffer, slot.DstBuffer, 1, &copyRegion);
                }
            }

            if (_readbackSlotCount > 0)
            {
                var readbackBarrier = new Silk.NET.Vulkan.MemoryBarrier
                {
                    SType = Silk.NET.Vulkan.StructureType.MemoryBarrier,
                    SrcAccessMask = Silk.NET.Vulkan.AccessFlags.TransferWriteBit,
                    DstAccessMask = Silk.NET.Vulkan.AccessFlags.HostReadBit,
                };
                vk.CmdPipelineBarrier(cmd,
                    Silk.NET.Vulkan.PipelineStageFlags.TransferBit,
                    Silk.NET.Vulkan.PipelineStageFlags.HostBit,
                    0, 1, &readbackBarrier, 0, null, 0, null);
            }

            _context.EndDedicatedCommands(cmd, "VkComputePipeline.Dispatch");
        }
    }

    /// <inheritdoc />
    public void MemoryBarrier()
    {
        // This is a no-op because barriers are recorded with every dispatch.
    }

    /// <summary>
    /// Same logic as <see cref="Dispatch"/> but records into the current per-frame
    /// one-time command buffer instead of submitting a fresh one. Returns true if
    /// the recording was issued, false if no frame command buffer is active or the
    /// dispatch was skipped.
    /// </summary>
    public unsafe bool DispatchInFrame(int groupsX, int groupsY, int groupsZ)
    {
        ThrowIfDisposed();

        // Returns false without recording when no frame command buffer is active, so the caller
        // can choose another dispatch path.
        if (!_context.IsFrameCommandBufferActive)
            return false;

        if (groupsX <= 0 && groupsY <= 0 && groupsZ <= 0)
        {
            if (!_warnedZeroGroupsDispatch)
            {
                _warnedZeroGroupsDispatch = true;
                Logger.Warn("VkComputePipeline.DispatchInFrame: zero-group dispatch skipped ({X},{Y},{Z})",
                    groupsX, groupsY, groupsZ);
            }
            return false;
        }

        EnsurePipeline();
        if (_pipelineCreated == false)
        {
            if (!_warnedPipelineNotCreated)
            {
                _warnedPipelineNotCreated = true;
                Logger.Warn("VkComputePipeline.DispatchInFrame: pipeline not created — dispatch skipped. Shader='{Shader}'",
                    _shader?.Name ?? "<null>");
            }
            return false;
        }

        // Each in-frame dispatch takes its own slot of the async ring, so a later dispatch in the
        // same frame does not overwrite the UBO or descriptor set this one records.
        _asyncSlots ??= new AsyncSlot[ASYNC_RING_SIZE];
        ref var ringSlot = ref _asyncSlots[_asyncCursor];
        _asyncCursor = (_asyncCursor + 1) % ASYNC_RING_SIZE;
        if (ringSlot.Pending.IsValid)
        {
            _context.WaitAndFreeDedicatedAsync(ringSlot.Pending, "VkComputePipeline.DispatchInFrame(reuse)");
            ringSlot.Pending = default;
        }

        var uboData = PackUniformsToStd140();
        if (uboData.Length > 0)
        {
            EnsureAsyncSlotUbo(ref ringSlot, (ulong)uboData.Length);
            if (ringSlot.UboPtr != IntPtr.Zero)
            {
                Marshal.Copy(uboData, 0, ringSlot.UboPtr, uboData.Length);
            }
        }

        var descriptorSet = WriteAsyncSlotDescriptor(ref ringSlot) ? ringSlot.Ds : default;
        if (descriptorSet.Handle == 0)
        {
            Logger.Error("VkComputePipeline.DispatchInFrame: descriptor set is null, aborting dispatch");
            return false;
        }

        // Records into the frame command buffer that is already active; the final true argument to
        // EndSingleTimeCommands goes with that mode.
        var cmd = _context.BeginSingleTimeCommands("DispatchInFrame");
        if (cmd.Handle == 0) return false;

        var vk = _context.Api;

        // Make prior compute/transfer writes visible to this dispatch's shader reads.
        var preBarrier = new Silk.NET.Vulkan.MemoryBarrier
        {
            SType = Silk.NET.Vulkan.StructureType.MemoryBarrier,
            SrcAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderWriteBit | Silk.NET.Vulkan.AccessFlags.TransferWriteBit,
            DstAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderReadBit,
        };
        vk.CmdPipelineBarrier(cmd,
            Silk.NET.Vulkan.PipelineStageFlags.ComputeShaderBit | Silk.NET.Vulkan.PipelineStageFlags.TransferBit,
            Silk.NET.Vulkan.PipelineStageFlags.ComputeShaderBit,
            0, 1, &preBarrier, 0, null, 0, null);

        vk.CmdBindPipeline(cmd, Silk.NET.Vulkan.PipelineBindPoint.Compute, _pipeline);
        vk.CmdBindDescriptorSets(cmd, Silk.NET.Vulkan.PipelineBindPoint.Compute,
            _pipelineLayout, 0, 1, &descriptorSet, 0, null);
        vk.CmdDispatch(cmd, (uint)groupsX, (uint)groupsY, (uint)groupsZ);
        // PERF: count for the per-frame compute rollup at FrameSubmit
        _context.TrackComputeDispatch();

        _context.RecordGpuOp($"DispatchInFrame shader={_shader?.Name ?? "<null>"} ({groupsX},{groupsY},{groupsZ}) rb={_readbackSlotCount}");

        if (_readbackSlotCount > 0)
        {
            var barrier = new Silk.NET.Vulkan.MemoryBarrier
            {
                SType = Silk.NET.Vulkan.StructureType.MemoryBarrier,
                SrcAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderWriteBit,
                DstAccessMask = Silk.NET.Vulkan.AccessFlags.TransferReadBit,
            };
            vk.CmdPipelineBarrier(cmd,
                Silk.NET.Vulkan.PipelineStageFlags.ComputeShaderBit,
                Silk.NET.Vulkan.PipelineStageFlags.TransferBit,
                0, 1, &barrier, 0, null, 0, null);

            for (int i = 0; i < _readbackSlotCount; i++)
            {
                ref var slot = ref _readbackSlots[i];
                if (slot.SrcBuffer.Handle != 0)
                {
                    var copyRegion = new Silk.NET.Vulkan.BufferCopy { Size = slot.Size };
                    vk.CmdCopyBuffer(cmd, slot.SrcBuffer, slot.DstBuffer, 1, &copyRegion);
                }
            }

            var readbackBarrier = new Silk.NET.Vulkan.MemoryBarrier
            {
                SType = Silk.NET.Vulkan.StructureType.MemoryBarrier,
                SrcAccessMask = Silk.NET.Vulkan.AccessFlags.TransferWriteBit,
                DstAccessMask = Silk.NET.Vulkan.AccessFlags.HostReadBit,
            };
            vk.CmdPipelineBarrier(cmd,
                Silk.NET.Vulkan.PipelineStageFlags.TransferBit,
                Silk.NET.Vulkan.PipelineStageFlags.HostBit,
                0, 1, &readbackBarrier, 0, null, 0, null);
        }

        _context.EndSingleTimeCommands(cmd, "DispatchInFrame", true);
        return true;
    }

    /// <inheritdoc />
    public void ResetReadbacks() => _readbackSlotCount = 0;

    /// <inheritdoc />
    public unsafe int ScheduleReadback(IStorageBuffer ssbo, ulong sizeBytes)
    {
        // The slot count is bumped before the slot is filled, so every call claims a new index
        // until ResetReadbacks sets the count back to zero; indices are only meaningful between
        // two resets.
        var slotIdx = _readbackSlotCount++;
        if (slotIdx >= _readbackSlots.Length)
            Array.Resize(ref _readbackSlots, slotIdx + 4);

        ref var slot = ref _readbackSlots[slotIdx];
        var vkSsbo = GetVulkanBuffer(ssbo);

        // A destination buffer is reused across resets while it is large enough, so a steady
        // readback size allocates only once per slot.
        if (slot.DstBuffer.Handle == 0 || slot.Capacity < sizeBytes)
        {
            if (slot.DstBuffer.Handle != 0)
            {
                if (slot.MappedPtr != IntPtr.Zero)
                    _context.Api.UnmapMemory(_context.Device, slot.DstMemory);
                // The old buffer is handed to the context's deferred destroy rather than destroyed
                // here, since a copy into it may still be in flight.
                _context.DeferDestroyBuffer(slot.DstBuffer, slot.DstMemory);
                slot.MappedPtr = IntPtr.Zero;
                slot.DstBuffer = default;
                slot.DstMemory = default;
            }

            // Over-allocates by half so a slowly growing readback size does not reallocate every
            // time. Example: 1000 bytes asks for 1500. The Max keeps the size from dropping below
            // the request if the double conversion rounds down.
            var sz = Math.Max(sizeBytes, (ulong)(sizeBytes * 1.5));
            var (dstBuf, dstMem, _) = _context.CreateBufferPreferCached(sz, Silk.NET.Vulkan.BufferUsageFlags.TransferDstBit);
            slot.DstBuffer = dstBuf;
            slot.DstMemory = dstMem;
            slot.Capacity = sz;

            void* mapPtr;
            // The mapping stays live for the slot's lifetime; ReadbackResult reads straight from
            // it and DestroyReadbackSlots unmaps it.
            _context.Api.MapMemory(_context.Device, slot.DstMemory, 0, sz, 0, &mapPtr);
            slot.MappedPtr = (IntPtr)mapPtr;
        }

        // Source and size are rewritten on every call, even when the destination buffer is reused,
        // so a slot always copies from the most recently scheduled buffer.
        slot.SrcBuffer = vkSsbo;
        slot.Size = sizeBytes;
        return slotIdx;
    }

    /// <inheritdoc />
    public unsafe void ReadbackResult<T>(int slotIndex, Span<T> destination) where T : unmanaged
    {
        // Out-of-range indices, including slots from before the last ResetReadbacks, return
        // silently and leave the destination untouched.
        if (slotIndex < 0 || slotIndex >= _readbackSlotCount) return;

        ref var slot = ref _readbackSlots[slotIndex];
        if (slot.MappedPtr == IntPtr.Zero) return;

        // Copies no more than the scheduled size and no more than the span holds. Example: 256
        // scheduled bytes into a 32-element float span copies 128 bytes. Any remaining span
        // elements are left as they were.
        var totalBytes = (ulong)(destination.Length * Marshal.SizeOf<T>());
        var copyBytes = Math.Min(slot.Size, totalBytes);
        // The bytes are only valid once the command buffer that recorded the copy has completed;
        // this method does not wait for it.
        fixed (T* dst = &destination.GetPinnableReference())
            System.Buffer.MemoryCopy((void*)slot.MappedPtr, dst, copyBytes, copyBytes);
    }

    // ---- Internal helpers -------------------------------------------------

    /// <summary>Extract the VkBuffer from any supported storage buffer type.</summary>
    private static Silk.NET.Vulkan.Buffer GetVulkanBuffer(IStorageBuffer buffer)
    {
        if (buffer is VkStorageBuffer<OpenTK.Mathematics.Vector4> vkSsbo)
            return vkSsbo.VulkanBuffer;
        if (buffer is VkStorageBuffer<int> vkSsboInt)
            return vkSsboInt.VulkanBuffer;
        if (buffer is VkStorageBuffer<uint> vkSsboUint)
            return vkSsboUint.VulkanBuffer;
        if (buffer is VkStorageBuffer<float> vkSsboFloat)
            return vkSsboFloat.VulkanBuffer;
        if (buffer is VkExternalStorageBuffer<OpenTK.Mathematics.Vector4> vkExt)
            return vkExt.VulkanBuffer;
        if (buffer is VkExternalStorageBuffer<uint> vkExtUint)
            return vkExtUint.VulkanBuffer;
        return default;
    }

    /// <summary>Extract the logical SizeBytes from any supported storage buffer type.
    /// Used as the descriptor Range instead of VK_WHOLE_SIZE. Returns 0 for unknown
    /// buffer types.</summary>
    private static ulong GetBufferSize(IStorageBuffer buffer)
    {
        if (buffer is VkStorageBuffer<OpenTK.Mathematics.Vector4> vkSsbo)
            return vkSsbo.SizeBytes;
        if (buffer is VkStorageBuffer<int> vkSsboInt)
            return vkSsboInt.SizeBytes;
        if (buffer is VkStorageBuffer<uint> vkSsboUint)
            return vkSsboUint.SizeBytes;
        if (buffer is VkStorageBuffer<float> vkSsboFloat)
            return vkSsboFloat.SizeBytes;
        if (buffer is VkExternalStorageBuffer<OpenTK.Mathematics.Vector4> vkExt)
            return vkExt.SizeBytes;
        if (buffer is VkExternalStorageBuffer<uint> vkExtUint)
            return vkExtUint.SizeBytes;
        return 0UL;
    }

    /// <summary>Create compute pipeline if not already created.</summary>
    private unsafe void EnsurePipeline()
    {
        if (_pipelineCreated)
            return;

        var module = _shader.GetModule(TorveRia.Common.Enums.Graphics.ShaderStageType.Compute);
        if (module.Handle == 0)
        {
            Logger.Error("VkComputePipeline: no compute shader module available");
            return;
        }

        try
        {
            // The layout is built from whatever storage buffers and textures are bound at the
            // first dispatch, so everything the shader uses must be bound before then.
            var hasUbo = _shader.UboMembers != null && _shader.UboMembers.Count > 0;
            var ssboCount = _boundStorageBuffers.Count;
            var tex3dCount = _boundTextures3D.Count;
            var totalBindings = ssboCount + tex3dCount + (hasUbo ? 1 : 0);

            // Stack allocation sized by the binding count; with nothing bound and no UBO this is a
            // zero-length array and a layout with no bindings.
            var bindings = stackalloc Silk.NET.Vulkan.DescriptorSetLayoutBinding[totalBindings];
            int idx = 0;

            foreach (var kvp in _boundStorageBuffers)
            {
                bindings[idx++] = new Silk.NET.Vulkan.DescriptorSetLayoutBinding
                {
                    Binding = (uint)kvp.Key,
                    DescriptorType = Silk.NET.Vulkan.DescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = Silk.NET.Vulkan.ShaderStageFlags.ComputeBit
                };
            }

            foreach (var kvp in _boundTextures3D)
            {
                bindings[idx++] = new Silk.NET.Vulkan.DescriptorSetLayoutBinding
                {
                    Binding = (uint)kvp.Key,
                    DescriptorType = Silk.NET.Vulkan.DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    StageFlags = Silk.NET.Vulkan.ShaderStageFlags.ComputeBit
                };
            }

            if (hasUbo)
            {
                bindings[idx++] = new Silk.NET.Vulkan.DescriptorSetLayoutBinding
                {
                    Binding = UBO_BINDING,
                    DescriptorType = Silk.NET.Vulkan.DescriptorType.UniformBuffer,
                    DescriptorCount = 1,
                    StageFlags = Silk.NET.Vulkan.ShaderStageFlags.ComputeBit
                };
            }

            var layoutInfo = new Silk.NET.Vulkan.DescriptorSetLayoutCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = (uint)totalBindings,
                PBindings = bindings
            };

            fixed (Silk.NET.Vulkan.DescriptorSetLayout* dslPtr = &_descriptorSetLayout)
            {
                var dslResult = _context.Api.CreateDescriptorSetLayout(
                    _context.Device, &layoutInfo, null, dslPtr);
                if (dslResult != Silk.NET.Vulkan.Result.Success)
                    throw new InvalidOperationException(
                        $"VkComputePipeline: descriptor set layout failed: {dslResult}");
            }

            // Pool sizing: per-type descriptor budget of one per set times the bound count (minimum 4).
            // FreeDescriptorSetBit is required because descriptor sets are freed and
            // re-allocated whenever the bindings change.
            var poolSizes = stackalloc Silk.NET.Vulkan.DescriptorPoolSize[3];
            poolSizes[0] = new Silk.NET.Vulkan.DescriptorPoolSize
            {
                Type = Silk.NET.Vulkan.DescriptorType.StorageBuffer,
                DescriptorCount = (uint)Math.Max(ssboCount * (ASYNC_RING_SIZE + 1), 4)
            };
            poolSizes[1] = new Silk.NET.Vulkan.DescriptorPoolSize
            {
                Type = Silk.NET.Vulkan.DescriptorType.UniformBuffer,
                DescriptorCount = (uint)Math.Max(ASYNC_RING_SIZE + 1, 4)
            };
            poolSizes[2] = new Silk.NET.Vulkan.DescriptorPoolSize
            {
                Type = Silk.NET.Vulkan.DescriptorType.CombinedImageSampler,
                DescriptorCount = (uint)Math.Max(tex3dCount * (ASYNC_RING_SIZE + 1), 4)
            };

            var poolInfo = new Silk.NET.Vulkan.DescriptorPoolCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.DescriptorPoolCreateInfo,
                Flags = Silk.NET.Vulkan.DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                // One set for the synchronous path plus one per async ring slot.
                MaxSets = (uint)Math.Max(4, ASYNC_RING_SIZE + 1),
                PoolSizeCount = 3,
                PPoolSizes = poolSizes
            };

            fixed (Silk.NET.Vulkan.DescriptorPool* poolPtr = &_descriptorPool)
            {
                var poolResult = _context.Api.CreateDescriptorPool(
                    _context.Device, &poolInfo, null, poolPtr);
                if (poolResult != Silk.NET.Vulkan.Result.Success)
                    throw new InvalidOperationException(
                        $"VkComputePipeline: descriptor pool failed: {poolResult}");
            }

            fixed (Silk.NET.Vulkan.DescriptorSetLayout* dslPtr2 = &_descriptorSetLayout)
            {
                var pipelineLayoutInfo = new Silk.NET.Vulkan.PipelineLayoutCreateInfo
                {
                    SType = Silk.NET.Vulkan.StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = dslPtr2
                };

                fixed (Silk.NET.Vulkan.PipelineLayout* plPtr = &_pipelineLayout)
                {
                    var plResult = _context.Api.CreatePipelineLayout(
                        _context.Device, &pipelineLayoutInfo, null, plPtr);
                    if (plResult != Silk.NET.Vulkan.Result.Success)
                        throw new InvalidOperationException(
                            $"VkComputePipeline: pipeline layout failed: {plResult}");
                }
            }

            // The entry point name has to be an unmanaged ANSI string for the create info; it is
            // freed in the finally block whether or not creation succeeds.
            var entryPointName = Marshal.StringToHGlobalAnsi("main");
            try
            {
                var stageInfo = new Silk.NET.Vulkan.PipelineShaderStageCreateInfo
                {
                    SType = Silk.NET.Vulkan.StructureType.PipelineShaderStageCreateInfo,
                    Stage = Silk.NET.Vulkan.ShaderStageFlags.ComputeBit,
                    Module = module,
                    PName = (byte*)entryPointName
                };

                var pipelineInfo = new Silk.NET.Vulkan.ComputePipelineCreateInfo
                {
                    SType = Silk.NET.Vulkan.StructureType.ComputePipelineCreateInfo,
                    Stage = stageInfo,
                    Layout = _pipelineLayout
                };

                fixed (Silk.NET.Vulkan.Pipeline* piPtr = &_pipeline)
                {
                    var piResult = _context.Api.CreateComputePipelines(
                        _context.Device, _context.PipelineCache, 1,
                        &pipelineInfo, null, piPtr);
                    if (piResult != Silk.NET.Vulkan.Result.Success)
                        throw new InvalidOperationException(
                            $"VkComputePipeline: pipeline creation failed: {piResult}");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(entryPointName);
            }

            _pipelineCreated = true;
            Logger.Info("VkComputePipeline: created successfully ({SsboCount} SSBOs, {Tex3DCount} tex3D, UBO={HasUbo})",
                ssboCount, tex3dCount, hasUbo);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkComputePipeline: pipeline creation failed");
            // Any partly created layout, pool or pipeline is torn down here, so _pipelineCreated
            // is false again and the next dispatch retries creation from scratch.
            DestroyPipeline();
        }
    }

    /// <summary>
    /// Packs uniform values from VkShaderProgram's storage into a std140-packed byte array.
    /// NO-FALLBACK: if the storage dictionary lacks a name, the slot is left zero.
    /// </summary>
    private byte[] PackUniformsToStd140()
    {
        var members = _shader.UboMembers;
        if (members == null || members.Count == 0)
            return Array.Empty<byte>();

        var values = _shader.SnapshotUniformsForFlush();  // one snapshot for whole pack

        // Offsets follow std140 rules in member order. Example: float, vec3, float gives offsets
        // 0, 16, 28; the end is 32, which is already a multiple of 16.
        int offset = 0;
        var slotOffsets = new int[members.Count];
        var slotSizes = new int[members.Count];

        for (int i = 0; i < members.Count; i++)
        {
            var alignment = Std140Alignment(members[i].GlslType);
            var size = Std140Size(members[i].GlslType);

            // Align offset
            offset = AlignUp(offset, alignment);
            slotOffsets[i] = offset;
            slotSizes[i] = size;
            offset += size;
        }

        // Pad to multiple of 16 for GPU alignment
        var totalSize = AlignUp(offset, 16);
        var packed = new byte[totalSize];

        for (int i = 0; i < members.Count; i++)
        {
            // A member with no stored value stays zero, because the array is freshly allocated.
            if (!values.TryGetValue(members[i].Name, out var val))
                continue;  // no-fallback: leave bytes zero

            WriteUniformValue(packed, slotOffsets[i], members[i].GlslType, val);
        }

        return packed;
    }

    /// <summary>std140 alignment requirement for a GLSL type.</summary>
    private static int Std140Alignment(string glslType) => glslType switch
    {
        "float" => 4,
        "int" => 4,
        "bool" => 4,
        "vec2" => 8,
        "vec3" => 16,
        "vec4" => 16,
        "mat3" => 16,
        "mat4" => 16,
        _ => 16,
    };

    /// <summary>std140 size for a GLSL type in bytes.</summary>
    private static int Std140Size(string glslType) => glslType switch
    {
        "float" => 4,
        "int" => 4,
        "bool" => 4,
        "vec2" => 8,
        "vec3" => 12,
        "vec4" => 16,
        "mat3" => 48,  // 3 columns × 16 bytes (std140 pads columns)
        "mat4" => 64,  // 4 columns × 16 bytes
        _ => 16,
    };

    /// <summary>
    /// Works only for power-of-two alignments; every value from Std140Alignment is 4, 8 or 16.
    /// </summary>
    private static int AlignUp(int value, int alignment) =>
        (value + alignment - 1) & ~(alignment - 1);

    /// <summary>Write a uniform value into the packed buffer at the given offset.</summary>
    private static void WriteUniformValue(byte[] data, int offset, string glslType, object value)
    {
        // The write follows the runtime type of the value, not the declared GLSL type. A value
        // whose type does not match any case, such as a double, leaves its slot zero, and a mat3
        // member has no writer here.
        switch (value)
        {
            case float f:
                BitConverter.TryWriteBytes(data.AsSpan(offset, 4), f);
                break;
            case int i:
                BitConverter.TryWriteBytes(data.AsSpan(offset, 4), i);
                break;
            case bool b:
                BitConverter.TryWriteBytes(data.AsSpan(offset, 4), b ? 1 : 0);
                break;
            case OpenTK.Mathematics.Vector2 v2:
                BitConverter.TryWriteBytes(data.AsSpan(offset, 4), v2.X);
                BitConverter.TryWriteBytes(data.AsSpan(offset + 4, 4), v2.Y);
                break;
            case OpenTK.Mathematics.Vector3 v3:
                BitConverter.TryWriteBytes(data.AsSpan(offset, 4), v3.X);
                BitConverter.TryWriteBytes(data.AsSpan(offset + 4, 4), v3.Y);
                BitConverter.TryWriteBytes(data.AsSpan(offset + 8, 4), v3.Z);
                break;
            case OpenTK.Mathematics.Vector4 v4:
                BitConverter.TryWriteBytes(data.AsSpan(offset, 4), v4.X);
                BitConverter.TryWriteBytes(data.AsSpan(offset + 4, 4), v4.Y);
                BitConverter.TryWriteBytes(data.AsSpan(offset + 8, 4), v4.Z);
                BitConverter.TryWriteBytes(data.AsSpan(offset + 12, 4), v4.W);
                break;
            // Row i of the matrix is written as column i, so the packed matrix is the transpose of
            // the C# row layout.
            case OpenTK.Mathematics.Matrix4 m4:
                // Row-major in C#, column-major in GLSL → write as 4 column vectors
                for (int c = 0; c < 4; c++)
                {
                    var col = c switch { 0 => m4.Row0, 1 => m4.Row1, 2 => m4.Row2, _ => m4.Row3 };
                    var colOffset = offset + c * 16;
                    BitConverter.TryWriteBytes(data.AsSpan(colOffset, 4), col.X);
                    BitConverter.TryWriteBytes(data.AsSpan(colOffset + 4, 4), col.Y);
                    BitConverter.TryWriteBytes(data.AsSpan(colOffset + 8, 4), col.Z);
                    BitConverter.TryWriteBytes(data.AsSpan(colOffset + 12, 4), col.W);
                }
                break;
        }
    }

    /// <summary>Ensure the UBO buffer is large enough.</summary>
    private unsafe void EnsureUboCapacity(ulong requiredSize)
    {
        if (requiredSize == 0)
            return;

        // The UBO only grows; a smaller later payload reuses the larger buffer, and the descriptor
        // range stays the full capacity.
        if (_uboBuffer.Handle != 0 && _uboCapacity >= requiredSize)
            return;

        // UBO recreated = fresh VkBuffer handle, so the descriptor set must be
        // rewritten to reference the new UBO before the next dispatch.
        DestroyUboBuffer();
        (_uboBuffer, _uboMemory) = _context.CreateBuffer(requiredSize,
            Silk.NET.Vulkan.BufferUsageFlags.UniformBufferBit,
            Silk.NET.Vulkan.MemoryPropertyFlags.HostVisibleBit | Silk.NET.Vulkan.MemoryPropertyFlags.HostCoherentBit);
        void* mapPtr;
        _context.Api.MapMemory(_context.Device, _uboMemory, 0, requiredSize, 0, &mapPtr);
        _uboMappedPtr = (IntPtr)mapPtr;
        _uboCapacity = requiredSize;
        _descriptorsDirty = true;
    }

    /// <summary>
    /// Get or update the descriptor set with current bindings.
    /// </summary>
    /// <returns>The descriptor set to bind.</returns>
    private unsafe Silk.NET.Vulkan.DescriptorSet GetOrUpdateDescriptorSet()
    {
        // Diagnostic: capture WHY the set was dirty (if it was) BEFORE we clear the flag.
        // Explicit SetStorageBuffer/BindTexture3D mutations and UBO recreate set
        // _descriptorsDirty; handle-drift and range-drift are a defensive check.
        string? rebuildReason = _descriptorsDirty ? "explicit-dirty" : null;

        // Even without an explicit dirty flag, each storage buffer's current handle and size are
        // compared with the values captured at the last rebuild, since a buffer can reallocate
        // itself under the same object.
        if (!_descriptorsDirty)
        {
            foreach (var kvp in _boundStorageBuffers)
            {
                ulong currentHandle = GetVulkanBuffer(kvp.Value).Handle;

                // A stale descriptor naming a destroyed buffer handle would be a
                // use-after-free at dispatch time.
                if (!_lastSsboHandles.TryGetValue(kvp.Key, out var prior) || prior != currentHandle)
                {
                    _descriptorsDirty = true;
                    // When the key is missing, TryGetValue leaves prior at 0, so a newly seen
                    // binding and a handle that really was 0 get the same label.
                    rebuildReason = prior == 0UL
                        ? $"binding{kvp.Key}-first-seen-handle=0x{currentHandle:X}"
                        : $"binding{kvp.Key}-handle-changed-0x{prior:X}->0x{currentHandle:X}";
                    break;
                }

                // The descriptor's declared Range must match the buffer's current size.
                ulong currentRange = GetBufferSize(kvp.Value);
                if (!_lastSsboRanges.TryGetValue(kvp.Key, out var priorRange) || priorRange != currentRange)
                {
                    _descriptorsDirty = true;
                    rebuildReason = $"binding{kvp.Key}-range-changed-{priorRange}B->{currentRange}B";
                    break;
                }
            }
        }

        if (!_descriptorsDirty && _descriptorSet.Handle != 0)
            return _descriptorSet;

        // Free old descriptor set if exists — pool is created with FreeDescriptorSetBit.
        var prevSetHandle = _descriptorSet.Handle;
        // The old set is freed before a new one is allocated, so the synchronous path only ever
        // holds one set from the pool.
        if (_descriptorSet.Handle != 0)
        {
            _context.Api.FreeDescriptorSets(_context.Device, _descriptorPool, 1, ref _descriptorSet);
            _descriptorSet = default;
        }

        // diag: log the rebuild trigger reason.
        Logger.Debug("[DS] REBUILD shader='{Shader}' reason={Reason} oldDs=0x{OldDs:X} thread={Tid}",
            _shader?.Name ?? "<null>", rebuildReason ?? "init", prevSetHandle,
            System.Environment.CurrentManagedThreadId);

        fixed (Silk.NET.Vulkan.DescriptorSetLayout* dslPtr = &_descriptorSetLayout)
        {
            var allocInfo = new Silk.NET.Vulkan.DescriptorSetAllocateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _descriptorPool,
                DescriptorSetCount = 1,
                PSetLayouts = dslPtr
            };

            var allocResult = _context.Api.AllocateDescriptorSets(_context.Device, &allocInfo, out _descriptorSet);
            if (allocResult != Silk.NET.Vulkan.Result.Success)
            {
                // Detailed log on the first failure for this pipeline, short log afterwards.
                if (!_warnedDescriptorAllocFail)
                {
                    _warnedDescriptorAllocFail = true;
                    Logger.Error("VkComputePipeline: descriptor set alloc failed: {Result} (shader='{Shader}', allocCountSinceInit={N}, bound ssbo={Ssbo}, tex3d={Tex}, poolMaxSets=4). Dispatch will be aborted; downstream readbacks will be stale / zeroed.",
                        allocResult, _shader?.Name ?? "<null>", _diagDsAllocCount, _boundStorageBuffers.Count, _boundTextures3D.Count);
                }
                else
                {
                    Logger.Error("VkComputePipeline: descriptor set alloc failed: {Result} (count={N})",
                        allocResult, _diagDsAllocCount);
                }
                return default;
            }
            _diagDsAllocCount++;
        }

        // The UBO write depends on whether the buffer exists, not on the layout; a shader whose
        // UBO payload was empty has no buffer and skips this write.
        bool hasUbo = _uboBuffer.Handle != 0;
        int totalWrites = _boundStorageBuffers.Count + _boundTextures3D.Count + (hasUbo ? 1 : 0);

        // Build write descriptors
        var writes = stackalloc Silk.NET.Vulkan.WriteDescriptorSet[totalWrites];
        var bufInfos = stackalloc Silk.NET.Vulkan.DescriptorBufferInfo[_boundStorageBuffers.Count + (hasUbo ? 1 : 0)];
        // At least one element so the stackalloc is never zero-length when no textures are bound.
        var imgInfos = stackalloc Silk.NET.Vulkan.DescriptorImageInfo[Math.Max(_boundTextures3D.Count, 1)];
        int writeIdx = 0, bufIdx = 0;

        foreach (var kvp in _boundStorageBuffers)
        {
            var vkBuf = GetVulkanBuffer(kvp.Value);
            // Use the logical SizeBytes as the descriptor range instead of VK_WHOLE_SIZE.
            ulong bufferRange = GetBufferSize(kvp.Value);
            int vkInstanceId = -1;
            ulong vkCapacity = 0UL;
            int vkGrow = -1;
            if (kvp.Value is ValdeZa.Vulkan.VkBackend.VkStorageBuffer<OpenTK.Mathematics.Vector4> vv4)
            { vkInstanceId = vv4.InstanceId; vkCapacity = vv4.CapacityBytes; vkGrow = vv4.GrowCount; }
            else if (kvp.Value is ValdeZa.Vulkan.VkBackend.VkStorageBuffer<uint> vu4)
            { vkInstanceId = vu4.InstanceId; vkCapacity = vu4.CapacityBytes; vkGrow = vu4.GrowCount; }
            else if (kvp.Value is ValdeZa.Vulkan.VkBackend.VkStorageBuffer<int> vi4)
            { vkInstanceId = vi4.InstanceId; vkCapacity = vi4.CapacityBytes; vkGrow = vi4.GrowCount; }
            else if (kvp.Value is ValdeZa.Vulkan.VkBackend.VkStorageBuffer<float> vf4)
            { vkInstanceId = vf4.InstanceId; vkCapacity = vf4.CapacityBytes; vkGrow = vf4.GrowCount; }
            Logger.Debug("[DS]   write binding={Bind} ssbo#{Id} handle=0x{H:X} range={R}B capacity={C}B grows={Gc}",
                kvp.Key, vkInstanceId, vkBuf.Handle, bufferRange, vkCapacity, vkGrow);
            // A storage buffer with no Vulkan handle, including an unrecognized type, gets no
            // write, so its binding is left unwritten in the new set.
            if (vkBuf.Handle == 0)
            {
                Logger.Warn("[DS]   binding={Bind} has ZERO handle — descriptor will be invalid for this binding!", kvp.Key);
                continue;
            }
            bufInfos[bufIdx] = new Silk.NET.Vulkan.DescriptorBufferInfo
            {
                Buffer = vkBuf,
                Offset = 0,
                Range = bufferRange
            };
            writes[writeIdx] = new Silk.NET.Vulkan.WriteDescriptorSet
            {
                SType = Silk.NET.Vulkan.StructureType.WriteDescriptorSet,
                DstSet = _descriptorSet,
                DstBinding = (uint)kvp.Key,
                DescriptorType = Silk.NET.Vulkan.DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                PBufferInfo = &bufInfos[bufIdx]
            };
            writeIdx++;
            bufIdx++;
        }

        int imgIdx = 0;
        foreach (var kvp in _boundTextures3D)
        {
            // Textures that are not VkTexture3D are skipped, leaving their binding unwritten.
            var vkTex = kvp.Value as VkTexture3D;
            if (vkTex != null)
            {
                imgInfos[imgIdx] = new Silk.NET.Vulkan.DescriptorImageInfo
                {
                    Sampler = vkTex.VkSampler,
                    ImageView = vkTex.VkImageView,
                    ImageLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal
                };
                writes[writeIdx] = new Silk.NET.Vulkan.WriteDescriptorSet
                {
                    SType = Silk.NET.Vulkan.StructureType.WriteDescriptorSet,
                    DstSet = _descriptorSet,
                    DstBinding = (uint)kvp.Key,
                    DescriptorType = Silk.NET.Vulkan.DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    PImageInfo = &imgInfos[imgIdx]
                };
                writeIdx++;
                imgIdx++;
            }
        }

        // UBO descriptor — bind UBO buffer at binding 15 of this dispatch's descriptor set.
        if (hasUbo)
        {
            bufInfos[bufIdx] = new Silk.NET.Vulkan.DescriptorBufferInfo
            {
                Buffer = _uboBuffer,
                Offset = 0,
                Range = _uboCapacity
            };
            writes[writeIdx] = new Silk.NET.Vulkan.WriteDescriptorSet
            {
                SType = Silk.NET.Vulkan.StructureType.WriteDescriptorSet,
                DstSet = _descriptorSet,
                DstBinding = UBO_BINDING,
                DescriptorType = Silk.NET.Vulkan.DescriptorType.UniformBuffer,
                DescriptorCount = 1,
                PBufferInfo = &bufInfos[bufIdx]
            };
            writeIdx++;
        }

        if (writeIdx > 0)
            _context.Api.UpdateDescriptorSets(_context.Device, (uint)writeIdx, writes, 0, null);

        _descriptorsDirty = false;

        // Capture per-binding handle + range state for next-dispatch drift detection.
        _lastSsboHandles.Clear();
        _lastSsboRanges.Clear();
        foreach (var kvp in _boundStorageBuffers)
        {
            _lastSsboHandles[kvp.Key] = GetVulkanBuffer(kvp.Value).Handle;
            _lastSsboRanges[kvp.Key] = GetBufferSize(kvp.Value);
        }

        // diag: one-line descriptor write summary.
        Logger.Debug("[DS] REBUILD shader='{Shader}' done newDs=0x{Ds:X} writes={Wi}",
            _shader?.Name ?? "<null>", _descriptorSet.Handle, writeIdx);

        return _descriptorSet;
    }

    /// <summary>
    /// Async dispatch:
    /// 1. UBO ring — slot[i].Ubo + UboMem + ptr, capacity tracked per slot.
    /// 2. Descriptor set — slot[i].Ds allocated at first dispatch on that slot and
    ///    rewritten with the current bindings on every dispatch.
    /// 3. Deferred fence wait — slot[i].Pending from EndDedicatedCommandsAsync; drained at
    ///    slot reuse (8 dispatches later).
    /// </summary>
    private unsafe void DispatchAsync(int groupsX, int groupsY, int groupsZ, byte[] uboData)
    {
        if (_asyncSlots == null)
            _asyncSlots = new AsyncSlot[ASYNC_RING_SIZE];

        // The cursor advances before the slot is used, so slots are taken round-robin and a slot
        // comes back after eight async dispatches.
        var idx = _asyncCursor;
        _asyncCursor = (_asyncCursor + 1) % ASYNC_RING_SIZE;
        ref var slot = ref _asyncSlots[idx];

        // Drain prior dispatch on this slot — fence wait, free cmd buffer.
        if (slot.Pending.IsValid)
        {
            _context.WaitAndFreeDedicatedAsync(slot.Pending, "VkComputePipeline.DispatchAsync(reuse)");
            slot.Pending = default;
        }

        // UBO write into this slot's buffer (allocate/grow if needed)
        if (uboData.Length > 0)
        {
            // The slot's UBO is overwritten only after its previous dispatch has been drained, so
            // the GPU never reads half-written uniforms.
            EnsureAsyncSlotUbo(ref slot, (ulong)uboData.Length);
            if (slot.UboPtr != IntPtr.Zero)
                Marshal.Copy(uboData, 0, slot.UboPtr, uboData.Length);
        }

        // Bind this slot's descriptor set, allocating it on first use.
        if (!WriteAsyncSlotDescriptor(ref slot))
        {
            Logger.Error("VkComputePipeline.DispatchAsync: descriptor write failed — dispatch skipped (shader='{Shader}')",
                _shader?.Name ?? "<null>");
            return;
        }

        // Diagnostic: catch suspiciously-large dispatches BEFORE submit — NaN/Inf in a
        // uniform feeding a float→uint cast can produce huge group counts.
        long totalGroups = (long)groupsX * Math.Max(1, groupsY) * Math.Max(1, groupsZ);
        if (totalGroups > 1_000_000L || groupsX > 100_000 || groupsY > 100_000 || groupsZ > 100_000)
        {
            Logger.Warn("VkComputePipeline.DispatchAsync: SUSPICIOUSLY LARGE dispatch shader='{Shader}' ({X},{Y},{Z})={Total}",
                _shader?.Name ?? "<null>", groupsX, groupsY, groupsZ, totalGroups);
        }

        var cmd = _context.BeginDedicatedCommands("DispatchAsync");
        if (cmd.Handle == 0) return;
        var vk = _context.Api;

        vk.CmdBindPipeline(cmd, Silk.NET.Vulkan.PipelineBindPoint.Compute, _pipeline);
        var ds = slot.Ds;
        vk.CmdBindDescriptorSets(cmd, Silk.NET.Vulkan.PipelineBindPoint.Compute, _pipelineLayout, 0, 1, &ds, 0, null);
        vk.CmdDispatch(cmd, (uint)groupsX, (uint)groupsY, (uint)groupsZ);
        // PERF: count for the per-frame compute rollup at FrameSubmit
        _context.TrackComputeDispatch();

        _context.RecordGpuOp($"DispatchAsync shader={_shader?.Name ?? "<null>"} ({groupsX},{groupsY},{groupsZ}) slot={idx}");

        var barrier = new Silk.NET.Vulkan.MemoryBarrier
        {
            SType = Silk.NET.Vulkan.StructureType.MemoryBarrier,
            SrcAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderWriteBit,
            DstAccessMask = Silk.NET.Vulkan.AccessFlags.ShaderReadBit,
        };
        // Makes compute writes visible to shader reads in the vertex stage; a later compute or
        // transfer reader is not covered by this barrier.
        vk.CmdPipelineBarrier(cmd,
            Silk.NET.Vulkan.PipelineStageFlags.ComputeShaderBit,
            Silk.NET.Vulkan.PipelineStageFlags.VertexShaderBit,
            0, 1, &barrier, 0, null, 0, null);

        // Save for deferred wait — DO NOT block here. Next dispatch on this slot
        // will drain it (or DrainAsyncDispatch).
        slot.Pending = _context.EndDedicatedCommandsAsync(cmd, "VkComputePipeline.DispatchAsync");
    }

    /// <summary>Ensure the per-slot UBO buffer is large enough; allocate or grow.</summary>
    private unsafe void EnsureAsyncSlotUbo(ref AsyncSlot slot, ulong requiredSize)
    {
        if (requiredSize == 0)
            return;

        if (slot.Ubo.Handle != 0 && slot.UboCap >= requiredSize)
            return;

        // Old slot resources — destroy if previously allocated.
        if (slot.UboPtr != IntPtr.Zero && slot.UboMem.Handle != 0)
        {
            _context.Api.UnmapMemory(_context.Device, slot.UboMem);
            slot.UboPtr = IntPtr.Zero;
        }
        // Destroyed at once; the slot's previous dispatch has already been drained by the caller,
        // so the GPU no longer uses these.
        if (slot.Ubo.Handle != 0)
            _context.Api.DestroyBuffer(_context.Device, slot.Ubo, null);
        if (slot.UboMem.Handle != 0)
            _context.Api.FreeMemory(_context.Device, slot.UboMem, null);

        (var newBuf, var newMem) = _context.CreateBuffer(requiredSize,
            Silk.NET.Vulkan.BufferUsageFlags.UniformBufferBit,
            Silk.NET.Vulkan.MemoryPropertyFlags.HostVisibleBit | Silk.NET.Vulkan.MemoryPropertyFlags.HostCoherentBit);
        slot.Ubo = newBuf;
        slot.UboMem = newMem;
        void* mapPtr;
        _context.Api.MapMemory(_context.Device, slot.UboMem, 0, requiredSize, 0, &mapPtr);
        slot.UboPtr = (IntPtr)mapPtr;
        slot.UboCap = requiredSize;
    }

    /// <summary>Lazy-allocate the slot's descriptor set once, then write all current bindings.</summary>
    private unsafe bool WriteAsyncSlotDescriptor(ref AsyncSlot slot)
    {
        // Each slot allocates one set from the shared pool and keeps it until teardown, which is
        // why the pool allows ring size plus one sets.
        if (!slot.DsAllocated)
        {
            fixed (Silk.NET.Vulkan.DescriptorSetLayout* dslPtr = &_descriptorSetLayout)
            {
                var allocInfo = new Silk.NET.Vulkan.DescriptorSetAllocateInfo
                {
                    SType = Silk.NET.Vulkan.StructureType.DescriptorSetAllocateInfo,
                    DescriptorPool = _descriptorPool,
                    DescriptorSetCount = 1,
                    PSetLayouts = dslPtr
                };

                Silk.NET.Vulkan.DescriptorSet ds;
                var allocResult = _context.Api.AllocateDescriptorSets(_context.Device, &allocInfo, &ds);
                if (allocResult != Silk.NET.Vulkan.Result.Success)
                {
                    Logger.Error("VkComputePipeline.WriteAsyncSlotDescriptor: AllocateDescriptorSets failed: {Result} (ring={Ring} — pool undersized?)",
                        allocResult, ASYNC_RING_SIZE);
                    return false;
                }
                slot.Ds = ds;
                slot.DsAllocated = true;
            }
        }

        bool hasUbo = slot.Ubo.Handle != 0;
        int totalWrites = _boundStorageBuffers.Count + _boundTextures3D.Count + (hasUbo ? 1 : 0);
        // With no bindings and no UBO the freshly allocated set is bound as it is.
        if (totalWrites == 0)
            return true;

        var writes = stackalloc Silk.NET.Vulkan.WriteDescriptorSet[totalWrites];
        var bufInfos = stackalloc Silk.NET.Vulkan.DescriptorBufferInfo[_boundStorageBuffers.Count + (hasUbo ? 1 : 0)];
        var imgInfos = stackalloc Silk.NET.Vulkan.DescriptorImageInfo[Math.Max(_boundTextures3D.Count, 1)];
        var dstSet = slot.Ds;
        int writeIdx = 0, bufIdx = 0;

        foreach (var kvp in _boundStorageBuffers)
        {
            var vkBuf = GetVulkanBuffer(kvp.Value);
            if (vkBuf.Handle == 0) continue;

            bufInfos[bufIdx] = new Silk.NET.Vulkan.DescriptorBufferInfo
            {
                Buffer = vkBuf,
                Offset = 0,
                Range = GetBufferSize(kvp.Value)
            };
            writes[writeIdx] = new Silk.NET.Vulkan.WriteDescriptorSet
            {
                SType = Silk.NET.Vulkan.StructureType.WriteDescriptorSet,
                DstSet = dstSet,
                DstBinding = (uint)kvp.Key,
                DescriptorType = Silk.NET.Vulkan.DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                PBufferInfo = &bufInfos[bufIdx]
            };
            writeIdx++;
            bufIdx++;
        }

        int imgIdx = 0;
        foreach (var kvp in _boundTextures3D)
        {
            if (kvp.Value is VkTexture3D vkTex)
            {
                imgInfos[imgIdx] = new Silk.NET.Vulkan.DescriptorImageInfo
                {
                    Sampler = vkTex.VkSampler,
                    ImageView = vkTex.VkImageView,
                    ImageLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal
                };
                writes[writeIdx] = new Silk.NET.Vulkan.WriteDescriptorSet
                {
                    SType = Silk.NET.Vulkan.StructureType.WriteDescriptorSet,
                    DstSet = dstSet,
                    DstBinding = (uint)kvp.Key,
                    DescriptorType = Silk.NET.Vulkan.DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    PImageInfo = &imgInfos[imgIdx]
                };
                writeIdx++;
                imgIdx++;
            }
        }

        // UBO — binds this slot's own buffer, NOT a shared one
        if (hasUbo)
        {
            bufInfos[bufIdx] = new Silk.NET.Vulkan.DescriptorBufferInfo
            {
                Buffer = slot.Ubo,
                Offset = 0,
                Range = slot.UboCap
            };
            writes[writeIdx] = new Silk.NET.Vulkan.WriteDescriptorSet
            {
                SType = Silk.NET.Vulkan.StructureType.WriteDescriptorSet,
                DstSet = dstSet,
                DstBinding = UBO_BINDING,
                DescriptorType = Silk.NET.Vulkan.DescriptorType.UniformBuffer,
                DescriptorCount = 1,
                PBufferInfo = &bufInfos[bufIdx]
            };
            writeIdx++;
        }

        if (writeIdx > 0)
            _context.Api.UpdateDescriptorSets(_context.Device, (uint)writeIdx, writes, 0, null);

        return true;
    }

    /// <summary>Drain all pending async dispatches (wait fences, free cmd buffers).</summary>
    public void DrainAsyncDispatch()
    {
        if (_asyncSlots == null) return;
        for (int i = 0; i < _asyncSlots.Length; i++)
        {
            if (_asyncSlots[i].Pending.IsValid)
            {
                _context.WaitAndFreeDedicatedAsync(_asyncSlots[i].Pending, "VkComputePipeline.DrainAsyncDispatch");
                _asyncSlots[i].Pending = default;
            }
        }
    }

    private unsafe void DestroyAsyncSlots()
    {
        if (_asyncSlots == null) return;
        // Fences are waited on first so that no slot UBO or descriptor set is destroyed while a
        // dispatch still reads it.
        DrainAsyncDispatch();  // must complete fences before destroying slot resources
        for (int i = 0; i < _asyncSlots.Length; i++)
        {
            ref var s = ref _asyncSlots[i];
            if (s.UboPtr != IntPtr.Zero && s.UboMem.Handle != 0)
            {
                _context.Api.UnmapMemory(_context.Device, s.UboMem);
                s.UboPtr = IntPtr.Zero;
            }
            if (s.Ubo.Handle != 0)
            {
                _context.Api.DestroyBuffer(_context.Device, s.Ubo, null);
                s.Ubo = default;
            }
            if (s.UboMem.Handle != 0)
            {
                _context.Api.FreeMemory(_context.Device, s.UboMem, null);
                s.UboMem = default;
            }
            // The set is freed only while the pool still exists; Dispose calls this before
            // DestroyPipeline for that reason.
            if (s.DsAllocated && s.Ds.Handle != 0 && _descriptorPool.Handle != 0)
            {
                var ds = s.Ds;
                _context.Api.FreeDescriptorSets(_context.Device, _descriptorPool, 1, ref ds);
                s.Ds = default;
                s.DsAllocated = false;
            }
        }
        _asyncSlots = null;
    }

    /// <summary>Destroy UBO memory mapping, buffer, and allocation.</summary>
    private unsafe void DestroyUboBuffer()
    {
        if (_uboMappedPtr != IntPtr.Zero && _uboMemory.Handle != 0)
        {
            _context.Api.UnmapMemory(_context.Device, _uboMemory);
            _uboMappedPtr = IntPtr.Zero;
        }
        if (_uboBuffer.Handle != 0)
        {
            _context.Api.DestroyBuffer(_context.Device, _uboBuffer, null);
            _uboBuffer = default;
        }
        if (_uboMemory.Handle != 0)
        {
            _context.Api.FreeMemory(_context.Device, _uboMemory, null);
            _uboMemory = default;
        }
        _uboCapacity = 0;
    }

    /// <summary>Destroy pipeline state, descriptor pool and set layout.</summary>
    private unsafe void DestroyPipeline()
    {
        // The synchronous set is freed first because it belongs to the pool destroyed next.
        if (_descriptorSet.Handle != 0 && _descriptorPool.Handle != 0)
        {
            _context.Api.FreeDescriptorSets(_context.Device, _descriptorPool, 1, ref _descriptorSet);
            _descriptorSet = default;
        }
        if (_descriptorPool.Handle != 0)
        {
            _context.DestroyDescriptorPoolNow(_descriptorPool);
            _descriptorPool = default;
        }
        if (_descriptorSetLayout.Handle != 0)
        {
            _context.Api.DestroyDescriptorSetLayout(_context.Device, _descriptorSetLayout, null);
            _descriptorSetLayout = default;
        }
        if (_pipeline.Handle != 0)
        {
            _context.Api.DestroyPipeline(_context.Device, _pipeline, null);
            _pipeline = default;
        }
        if (_pipelineLayout.Handle != 0)
        {
            _context.Api.DestroyPipelineLayout(_context.Device, _pipelineLayout, null);
            _pipelineLayout = default;
        }
        _pipelineCreated = false;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(VkComputePipeline));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _boundStorageBuffers.Clear();
        _boundTextures3D.Clear();

        // Order matters: async slots drain and free their sets from the pool before
        // DestroyPipeline destroys that pool.
        DestroyAsyncSlots();
        DestroyUboBuffer();
        DestroyPipeline();
        DestroyReadbackSlots();
        // The shader program is disposed here as well, including one passed in through the
        // constructor.
        _shader.Dispose();
    }

    /// <summary>Destroy all readback slot buffers and their memory allocations.</summary>
    private unsafe void DestroyReadbackSlots()
    {
        for (int i = 0; i < _readbackSlots.Length; i++)
        {
            ref var slot = ref _readbackSlots[i];
            if (slot.DstBuffer.Handle != 0)
            {
                if (slot.MappedPtr != IntPtr.Zero)
                    _context.Api.UnmapMemory(_context.Device, slot.DstMemory);
                // Destroyed at once rather than deferred; copies into these buffers are expected
                // to have finished by the time of disposal.
                _context.Api.DestroyBuffer(_context.Device, slot.DstBuffer, null);
                _context.Api.FreeMemory(_context.Device, slot.DstMemory, null);
                slot = default;
            }
        }
    }

    /// <summary>
    /// Per-slot state for the async dispatch ring. Each slot owns its UBO buffer + descriptor
    /// set so dispatches on different slots don't trample each other and a slot
    /// is reused only after its prior dispatch's fence has signaled.
    /// </summary>
    private struct AsyncSlot
    {
        public Silk.NET.Vulkan.Buffer Ubo;
        public Silk.NET.Vulkan.DeviceMemory UboMem;
        public IntPtr UboPtr;
        public ulong UboCap;
        public Silk.NET.Vulkan.DescriptorSet Ds;
        public bool DsAllocated;
        public VkContext.AsyncDedicatedResult Pending;
    }

    /// <summary>Per-readback-slot VkBuffer + DeviceMemory pair (Vulkan equivalent of PBO).</summary>
    private struct ReadbackSlot
    {
        public Silk.NET.Vulkan.Buffer SrcBuffer;
        public Silk.NET.Vulkan.Buffer DstBuffer;
        public Silk.NET.Vulkan.DeviceMemory DstMemory;
        public IntPtr MappedPtr;
        public ulong Capacity;
        public ulong Size;
    }
}
