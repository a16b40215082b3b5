/*
 * Culls parts of models on the GPU. Record uploads each arena's part bounds into a persistently
 * mapped storage buffer and dispatches a compute shader that writes one five-uint indirect draw
 * command per part into a per-frame command buffer. It returns a ticket that TryResolve turns back
 * into that buffer and a byte offset, but only within the same frame. Part descriptions persist
 * across frames, keyed by arena stamp, and are compacted when the buffer fills; command space
 * restarts each frame and grows by replacing the buffer. The pipeline is built lazily on the first
 * IsAvailable check, and the descriptor set is rewritten whenever either buffer is replaced.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;
using Pipeline = Silk.NET.Vulkan.Pipeline;
using ShaderModule = Silk.NET.Vulkan.ShaderModule;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Отбирает части моделей на видеокарте: compute-шейдер на вход получает описания частей,
/// на выход — буфер indirect-команд для multi-draw. Отключается переменной LS_DISABLE_GPU_ARENA_CULL.
/// </summary>
internal sealed class VkArenaCull : IDisposable
{
	private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// Read once at type initialisation, and only the exact value "1" disables culling, so later
	/// changes to the variable have no effect.
	/// </summary>
	internal static readonly bool DisabledByEnv =
		Environment.GetEnvironmentVariable("LS_DISABLE_GPU_ARENA_CULL") == "1";

	/// <summary>
	/// Must equal local_size_x in the shader, because Record divides the part count by it, rounding
	/// up, to get the workgroup count.
	/// </summary>
	public const int GroupSize = 64;
	/// <summary>
	/// Matches the five-uint VkDrawIndexedIndirectCommand the shader writes: count, instance count
	/// 1 or 0, first, then a zero vertex offset and first instance, so a culled part becomes a
	/// zero-instance draw rather than a gap.
	/// </summary>
	public const int CommandStride = 20; // 5 uint на indirect-команду
	/// <summary>
	/// Equals the shader's Entry of two vec4, whose w components carry first and count as raw float
	/// bits.
	/// </summary>
	private const int EntryStride = 32; // sizeof(GpuCullEntry): 8 float
	private const int EntryIdleFrames = 600; // ~10 с при 60 fps: дольше не вызываемую арену выбрасывают

	private readonly VkContext _ctx;
	private Pipeline _pipeline;
	private PipelineLayout _layout;
	private DescriptorSetLayout _setLayout;
	private DescriptorPool _pool;
	private ShaderModule _module;
	/// <summary>
	/// _created is set before the attempt, so creation runs at most once; after a failure the
	/// handles are reset and IsAvailable stays false.
	/// </summary>
	private bool _created;
	private bool _failed;
	private bool _disposed;

	/// <summary>
	/// Mirrors the shader's push block in order: a 64-byte matrix, then the viewport vec4 and the
	/// counts uvec4, where the Pad fields fill each fourth component.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Push
	{
		public Matrix4 ModelToClip;
		public float ViewportWidth, ViewportHeight, TinyPixels, Pad0;
		public uint Count, EntryBase, CommandBase, Pad1;
	}

	/// <summary>
	/// Each invocation projects the eight corners of one part's box. If all corners are behind the
	/// camera the part is culled, and if only some are, it is kept because the screen box is
	/// unreliable. Otherwise it is culled when every corner lies past the same side plane, which
	/// keeps the AND of the outside bits nonzero. For the tiny test, a box spanning 0.01 NDC on a
	/// 1920-pixel-wide viewport is 9.6 px wide; with a threshold of 12 it is culled only if its
	/// height is also under 12 px.
	/// </summary>
	internal const string ComputeShaderSource = @"#version 450
layout(local_size_x = 64) in;

struct Entry { vec4 minFirst; vec4 maxCount; };
layout(std430, set = 0, binding = 0) readonly buffer Entries { Entry entries[]; };
layout(std430, set = 0, binding = 1) writeonly buffer Commands { uint commands[]; };

layout(push_constant) uniform Push {
    mat4 modelToClip;
    vec4 viewport;   // ширина, высота, порог мелкого в px (0 — не отсекать), запас
    uvec4 counts;    // число частей, первая часть, первое слово команд, запас
} pc;

void main()
{
    uint i = gl_GlobalInvocationID.x;
    if (i >= pc.counts.x) return;
    Entry e = entries[pc.counts.y + i];
    vec3 mn = e.minFirst.xyz;
    vec3 mx = e.maxCount.xyz;
    uint first = floatBitsToUint(e.minFirst.w);
    uint count = floatBitsToUint(e.maxCount.w);

    uint allOut = 15u;
    uint behind = 0u;
    vec2 lo = vec2(1e30), hi = vec2(-1e30);
    for (int c = 0; c < 8; ++c)
    {
        vec3 p = vec3((c & 1) == 0 ? mn.x : mx.x, (c & 2) == 0 ? mn.y : mx.y, (c & 4) == 0 ? mn.z : mx.z);
        vec4 clip = pc.modelToClip * vec4(p, 1.0);
        if (clip.w <= 0.0) { behind++; continue; }
        uint outside = 0u;
        if (clip.x < -clip.w) outside |= 1u;
        if (clip.x > clip.w) outside |= 2u;
        if (clip.y < -clip.w) outside |= 4u;
        if (clip.y > clip.w) outside |= 8u;
        allOut &= outside;
        vec2 ndc = clip.xy / clip.w;
        lo = min(lo, ndc);
        hi = max(hi, ndc);
    }

    bool visible;
    if (behind == 8u) visible = false;
    else if (behind > 0u) visible = true;
    else if (allOut != 0u) visible = false;
    else
    {
        vec2 px = (hi - lo) * 0.5 * pc.viewport.xy;
        visible = !(pc.viewport.z > 0.0 && px.x < pc.viewport.z && px.y < pc.viewport.z);
    }

    uint o = pc.counts.z + i * 5u;
    commands[o] = count;
    commands[o + 1u] = visible ? 1u : 0u;
    commands[o + 2u] = first;
    commands[o + 3u] = 0u;
    commands[o + 4u] = 0u;
}
";

	// Описания частей каждой арены лежат в буфере постоянно: повторный вызов с тем же ключом
	// только отмечает кадр; новые описания дописываются в хвост буфера.
	private readonly Dictionary<long, (ulong Base, int Count, long Frame)> _arenas = new();
	/// <summary>
	/// Mapped for its whole life in host-coherent memory, so EnsureEntries writes through
	/// _entriesMapped without a flush; capacity and used are counted in entries, not bytes.
	/// </summary>
	private Buffer _entries;
	private DeviceMemory _entriesMemory;
	private nint _entriesMapped;
	private ulong _entriesCapacity, _entriesUsed;

	// Команды одного кадра — в одном буфере, отдельный хвост на каждую арену; в новом кадре счётчик
	// начинают сначала.
	private long _commandsFrame = long.MinValue;
	/// <summary>
	/// On growth this buffer is replaced, not resized, and earlier tickets of the frame still point
	/// at the old one, which is why each ticket stores its own buffer.
	/// </summary>
	private Buffer _commands;
	private DeviceMemory _commandsMemory;
	private ulong _commandsCapacity, _commandsUsed;

	// Дескрипторный набор привязан к буферам: пересоздаётся вместе с ними.
	private DescriptorSet _set;
	/// <summary>
	/// These are the handles the current set was written with, and EnsureSet compares them to
	/// detect a replaced buffer.
	/// </summary>
	private ulong _setEntries, _setCommands;

	// Билеты кадра: token = (кадр & 0x7FFF) << 16 | (номер+1); действительны только в своём кадре.
	private readonly List<(Buffer Buffer, ulong Offset)> _tickets = new();
	private long _ticketsFrame = long.MinValue;

	/// <summary>
	/// Counts the dispatches Record has recorded over the object's life.
	/// </summary>
	internal long Dispatches { get; private set; }

	public VkArenaCull(VkContext ctx)
	{
		_ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
	}

	/// <summary>
	/// The first query builds the pipeline; the result is false when the switch is set, multi-draw
	/// indirect is unsupported, or creation failed.
	/// </summary>
	public bool IsAvailable
	{
		get
		{
			if (DisabledByEnv || !_ctx.MultiDrawIndirectSupported) return false;
			EnsureCreated();
			return _pipeline.Handle != 0;
		}
	}

	/// <summary>
	/// Записывает compute-отбор массива частей в предкадровый буфер команд; возвращает билет
	/// (0 — отбор не записан).
	/// </summary>
	public unsafe int Record(CommandBuffer pre, long arenaStamp, ReadOnlySpan<GpuCullEntry> entries,
		in Matrix4 modelToClip, float viewportWidth, float viewportHeight, float tinyPixels)
	{
		// A zero ticket tells the caller that no GPU culling was recorded.
		if (pre.Handle == 0 || entries.Length == 0 || !IsAvailable) return 0;
		long frame = _ctx.FrameCounter;
		if (frame != _ticketsFrame) { _tickets.Clear(); _ticketsFrame = frame; }
		// Caps the list at 32767 so that index plus one always fits the low 16 bits of the ticket.
		if (_tickets.Count >= short.MaxValue) return 0;

		if (!EnsureEntries(arenaStamp, entries, frame, out ulong entryBase)) return 0;
		if (!EnsureCommands((ulong)entries.Length, frame, out ulong commandBase)) return 0;
		// The set is ensured after entries and commands because either of them may replace a
		// buffer that the set must describe.
		DescriptorSet set = EnsureSet();
		if (set.Handle == 0) return 0;

		// The first barrier orders earlier indirect reads ahead of this dispatch, since command
		// space restarts at zero each frame and the same bytes are overwritten; the second barrier
		// makes the shader's writes visible to the indirect draws.
		var api = _ctx.Api;
		// [индирект-чтение] / [запись шейдера]
		Barrier(pre, PipelineStageFlags.DrawIndirectBit, AccessFlags.IndirectCommandReadBit,
			PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderWriteBit);
		api.CmdBindPipeline(pre, PipelineBindPoint.Compute, _pipeline);
		api.CmdBindDescriptorSets(pre, PipelineBindPoint.Compute, _layout, 0, 1, &set, 0, null);
		// CommandBase is given in uint words, five per command, while the ticket keeps bytes: for
		// commandBase 3 the shader starts at word 15 and the ticket offset is 60.
		var push = new Push
		{
			ModelToClip = modelToClip,
			ViewportWidth = viewportWidth,
			ViewportHeight = viewportHeight,
			TinyPixels = tinyPixels,
			Count = (uint)entries.Length,
			EntryBase = (uint)entryBase,
			CommandBase = (uint)commandBase * 5
		};
		api.CmdPushConstants(pre, _layout, ShaderStageFlags.ComputeBit, 0, (uint)sizeof(Push), &push);
		// The count is rounded up, so 130 parts give 3 groups of 64, and the 62 surplus
		// invocations return on the shader's count check.
		api.CmdDispatch(pre, (uint)((entries.Length + GroupSize - 1) / GroupSize), 1, 1);
		_ctx.TrackComputeDispatch();
		// [запись шейдера] / [индирект-чтение]
		Barrier(pre, PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderWriteBit,
			PipelineStageFlags.DrawIndirectBit, AccessFlags.IndirectCommandReadBit);
		Dispatches++;

		_tickets.Add((_commands, commandBase * CommandStride));
		// In frame 40000 the low 15 bits are 7233, so the first ticket is 7233 << 16 | 1 =
		// 474021889; the 15-bit mask keeps the sign bit clear, so every ticket is positive and
		// never zero.
		return (int)((frame & ((1L << 15) - 1)) << 16) | _tickets.Count;
	}

	public bool TryResolve(int ticket, out Buffer buffer, out ulong offset)
	{
		buffer = default;
		offset = 0;
		// Tickets expire when the frame changes, even before the next Record clears the list.
		if (ticket <= 0 || _ctx.FrameCounter != _ticketsFrame) return false;
		if (ticket >> 16 != (int)(_ticketsFrame & ((1L << 15) - 1))) return false;
		int index = (ticket & 0xFFFF) - 1;
		// The unsigned compare also rejects index -1, which comes from a ticket whose low bits are
		// zero.
		if ((uint)index >= (uint)_tickets.Count) return false;
		(buffer, offset) = _tickets[index];
		return buffer.Handle != 0;
	}

	// --- буфер записей частей ---

	// Ключ арены отображается на область буфера записей. При переполнении буфер пересобирают:
	// арены, к которым не обращались дольше EntryIdleFrames кадров, выбрасывают, остальные
	// переносят в новый буфер, старый удаляют отложенно.
	private bool EnsureEntries(long stamp, ReadOnlySpan<GpuCullEntry> entries, long frame, out ulong entryBase)
	{
		// Only the stamp and the length are compared, never the contents, so changed data needs a
		// new stamp. A call with the same stamp but a different length appends a fresh copy, and
		// the old region stays unused until the next repack.
		if (_arenas.TryGetValue(stamp, out var cached) && cached.Count == entries.Length)
		{
			_arenas[stamp] = (cached.Base, cached.Count, frame);
			entryBase = cached.Base;
			return true;
		}
		ulong count = (ulong)entries.Length;
		if (_entriesUsed + count > _entriesCapacity)
		{
			if (!RepackEntries(count, frame)) { entryBase = 0; return false; }
		}
		entryBase = _entriesUsed;
		unsafe
		{
			// The destination size is the room left up to capacity, which the check above
			// guarantees covers count entries.
			fixed (GpuCullEntry* source = entries)
				System.Buffer.MemoryCopy(source, (void*)(_entriesMapped + (nint)(entryBase * EntryStride)),
					(long)((_entriesCapacity - entryBase) * EntryStride), (long)(count * EntryStride));
		}
		_entriesUsed += count;
		_arenas[stamp] = (entryBase, entries.Length, frame);
		return true;
	}

	private unsafe bool RepackEntries(ulong need, long frame)
	{
		// Arenas last used more than EntryIdleFrames frames ago are dropped; the incoming need is
		// not yet in _arenas.
		ulong live = 0;
		var kept = new List<(long stamp, ulong start, int count, long frame)>();
		foreach (var kv in _arenas)
			if (frame - kv.Value.Frame <= EntryIdleFrames)
			{
				kept.Add((kv.Key, kv.Value.Base, kv.Value.Count, kv.Value.Frame));
				live += (ulong)kv.Value.Count;
			}
		// For example, 3000 live entries and a need of 500 give a capacity of 7000, while small
		// totals get at least 4096.
		ulong capacity = Math.Max(4096, (live + need) * 2);
		Buffer nb;
		DeviceMemory nm;
		void* nmapped;
		// If allocation throws, the old buffer and _arenas are still untouched, so only this call
		// skips culling.
		try
		{
			(nb, nm) = _ctx.CreateBuffer(capacity * EntryStride,
				BufferUsageFlags.StorageBufferBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
		}
		catch (Exception x)
		{
			Logger.Warn("VkArenaCull: буфер частей не выделен: {0}", x.Message);
			return false;
		}
		_ctx.Api.MapMemory(_ctx.Device, nm, 0, capacity * EntryStride, 0, &nmapped);
		ulong cursor = 0;
		// The map is cleared only once the new buffer exists, and kept arenas are packed from
		// offset 0 in enumeration order, so their Base values change.
		_arenas.Clear();
		foreach (var e in kept)
		{
			System.Buffer.MemoryCopy((void*)(_entriesMapped + (nint)(e.start * EntryStride)),
				(void*)((nint)nmapped + (nint)(cursor * EntryStride)), (long)((capacity - cursor) * EntryStride), (long)((ulong)e.count * EntryStride));
			_arenas[e.stamp] = (cursor, e.count, e.frame);
			cursor += (ulong)e.count;
		}
		// Old contents are copied before the old mapping is released; on the first call nothing is
		// kept, so the unset mapping is never read.
		ReleaseEntriesBuffer();
		_entries = nb;
		_entriesMemory = nm;
		_entriesMapped = (nint)nmapped;
		_entriesCapacity = capacity;
		_entriesUsed = cursor;
		return true;
	}

	// --- буфер команд ---

	private bool EnsureCommands(ulong count, long frame, out ulong commandBase)
	{
		// The first request of a new frame resets command space to zero.
		if (frame != _commandsFrame) { _commandsFrame = frame; _commandsUsed = 0; }
		if (_commandsUsed + count > _commandsCapacity)
		{
			// For example, 8000 used plus 300 needed exceeds 8192 and gives 16600 slots; the new
			// buffer starts at 0, and this frame's earlier commands stay in the old buffer handed
			// to DeferDestroyBuffer.
			ulong capacity = Math.Max(8192, (_commandsUsed + count) * 2);
			try
			{
				var (nb, nm) = _ctx.CreateBuffer(capacity * CommandStride,
					BufferUsageFlags.StorageBufferBit | BufferUsageFlags.IndirectBufferBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
				if (_commands.Handle != 0)
					_ctx.DeferDestroyBuffer(_commands, _commandsMemory);
				_commands = nb;
				_commandsMemory = nm;
				_commandsCapacity = capacity;
				_commandsUsed = 0;
			}
			catch (Exception x)
			{
				Logger.Warn("VkArenaCull: буфер команд не выделен: {0}", x.Message);
				commandBase = 0;
				return false;
			}
		}
		commandBase = _commandsUsed;
		_commandsUsed += count;
		return true;
	}

	// --- дескрипторный набор ---

	private unsafe DescriptorSet EnsureSet()
	{
		// The set is reused only while both buffer handles match the ones it was written with.
		if (_set.Handle != 0 && _setEntries == _entries.Handle && _setCommands == _commands.Handle) return _set;
		// The pool was created with FreeDescriptorSetBit, which lets a single set be freed back to
		// it.
		if (_set.Handle != 0)
		{
			_ctx.DeferFreeDescriptorSet(_pool, _set);
			_set = default;
		}
		var layout = _setLayout;
		var ai = new DescriptorSetAllocateInfo
		{
			SType = StructureType.DescriptorSetAllocateInfo,
			DescriptorPool = _pool,
			DescriptorSetCount = 1,
			PSetLayouts = &layout
		};
		DescriptorSet set;
		// If allocation fails, a null set is returned and Record then returns ticket 0.
		if (_ctx.Api.AllocateDescriptorSets(_ctx.Device, &ai, &set) != Result.Success) return default;

		// Оба буфера целиком
		var be = stackalloc DescriptorBufferInfo[2];
		*be = new DescriptorBufferInfo { Buffer = _entries, Offset = 0, Range = ulong.MaxValue };
		// A range of ulong.MaxValue is VK_WHOLE_SIZE, so each binding covers its whole buffer.
		be[1] = new DescriptorBufferInfo { Buffer = _commands, Offset = 0, Range = ulong.MaxValue };
		var writes = stackalloc WriteDescriptorSet[2];
		for (uint i = 0; i < 2; i++)
			writes[i] = new WriteDescriptorSet
			{
				SType = StructureType.WriteDescriptorSet,
				DstSet = set,
				DstBinding = i,
				DescriptorCount = 1,
				DescriptorType = DescriptorType.StorageBuffer,
				PBufferInfo = be + i
			};
		_ctx.Api.UpdateDescriptorSets(_ctx.Device, 2, writes, 0, null);
		_set = set;
		_setEntries = _entries.Handle;
		_setCommands = _commands.Handle;
		return set;
	}

	/// <summary>
	/// This is a global memory barrier with no buffer ranges, so it covers every buffer the given
	/// stages touch.
	/// </summary>
	private unsafe void Barrier(CommandBuffer cmd, PipelineStageFlags src, AccessFlags srcAccess,
		PipelineStageFlags dst, AccessFlags dstAccess)
	{
		var b = new MemoryBarrier { SType = StructureType.MemoryBarrier, SrcAccessMask = srcAccess, DstAccessMask = dstAccess };
		_ctx.Api.CmdPipelineBarrier(cmd, src, dst, 0, 1, &b, 0, null, 0, null);
	}

	// --- конвейер ---

	private unsafe void EnsureCreated()
	{
		if (_created || _failed || _disposed) return;
		_created = true;
		try
		{
			var compiled = _ctx.ShaderCompiler.Compile(ComputeShaderSource, ShaderStageType.Compute, Array.Empty<string>(), "vulkan1.3", "arena_cull_compute");
			if (!compiled.Success)
			{
				Logger.Error("VkArenaCull: shader compile failed: {Error}", compiled.Error);
				_failed = true;
				return;
			}
			_module = _ctx.ShaderModuleFactory.CreateShaderModule(compiled.Spirv);

			var bindings = stackalloc DescriptorSetLayoutBinding[2];
			for (uint i = 0; i < 2; i++)
				bindings[i] = new DescriptorSetLayoutBinding
				{
					Binding = i,
					DescriptorType = DescriptorType.StorageBuffer,
					DescriptorCount = 1,
					StageFlags = ShaderStageFlags.ComputeBit
				};
			var sli = new DescriptorSetLayoutCreateInfo
			{
				SType = StructureType.DescriptorSetLayoutCreateInfo, BindingCount = 2, PBindings = bindings
			};
			// Each Check throws on a non-success result, and the catch below turns that into
			// _failed plus cleanup of whatever was already created.
			fixed (DescriptorSetLayout* p = &_setLayout) Check(_ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &sli, null, p), "set layout");

			// Each set uses two storage descriptors, so 64 descriptors serve the 32 sets the pool
			// allows.
			var size = new DescriptorPoolSize { Type = DescriptorType.StorageBuffer, DescriptorCount = 64 };
			var poolInfo = new DescriptorPoolCreateInfo
			{
				SType = StructureType.DescriptorPoolCreateInfo,
				Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
				MaxSets = 32,
				PoolSizeCount = 1,
				PPoolSizes = &size
			};
			fixed (DescriptorPool* p = &_pool) Check(_ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, p), "pool");

			var range = new PushConstantRange { StageFlags = ShaderStageFlags.ComputeBit, Offset = 0, Size = (uint)sizeof(Push) };
			fixed (DescriptorSetLayout* setLayout = &_setLayout)
			{
				var lci = new PipelineLayoutCreateInfo
				{
					SType = StructureType.PipelineLayoutCreateInfo,
					SetLayoutCount = 1,
					PSetLayouts = setLayout,
					PushConstantRangeCount = 1,
					PPushConstantRanges = &range
				};
				fixed (PipelineLayout* p = &_layout) Check(_ctx.Api.CreatePipelineLayout(_ctx.Device, &lci, null, p), "pipeline layout");
			}
			// The entry point name is copied to unmanaged memory for the create call and freed
			// right after it.
			var entry = Marshal.StringToHGlobalAnsi("main");
			try
			{
				var pci = new ComputePipelineCreateInfo
				{
					SType = StructureType.ComputePipelineCreateInfo,
					Stage = new PipelineShaderStageCreateInfo
					{
						SType = StructureType.PipelineShaderStageCreateInfo,
						Stage = ShaderStageFlags.ComputeBit,
						Module = _module,
						PName = (byte*)entry
					},
					Layout = _layout
				};
				fixed (Pipeline* p = &_pipeline) Check(_ctx.Api.CreateComputePipelines(_ctx.Device, _ctx.PipelineCache, 1, &pci, null, p), "pipeline");
			}
			finally { Marshal.FreeHGlobal(entry); }
			Logger.Info("VkArenaCull: created — части моделей отбирает видеокарта");
		}
		catch (Exception x)
		{
			Logger.Error(x, "VkArenaCull: create failed — части отбирает процессор");
			_failed = true;
			DestroyPipeline();
		}
	}

	private static void Check(Result r, string what)
	{
		if (r != Result.Success) throw new InvalidOperationException($"VkArenaCull: {what} failed: {r}");
	}

	/// <summary>
	/// Unmaps the buffer and passes it to DeferDestroyBuffer, then clears the fields so a second
	/// call does nothing.
	/// </summary>
	private void ReleaseEntriesBuffer()
	{
		if (_entries.Handle == 0) return;
		_ctx.Api.UnmapMemory(_ctx.Device, _entriesMemory);
		_ctx.DeferDestroyBuffer(_entries, _entriesMemory);
		_entries = default;
		_entriesMemory = default;
		_entriesMapped = 0;
	}

	/// <summary>
	/// This also runs after a failed creation, so each handle is checked first; _set is only
	/// cleared, because destroying the pool frees its sets.
	/// </summary>
	private unsafe void DestroyPipeline()
	{
		var api = _ctx.Api;
		var dev = _ctx.Device;
		if (_pipeline.Handle != 0) api.DestroyPipeline(dev, _pipeline, null);
		if (_layout.Handle != 0) api.DestroyPipelineLayout(dev, _layout, null);
		if (_pool.Handle != 0) _ctx.DestroyDescriptorPoolNow(_pool);
		if (_setLayout.Handle != 0) api.DestroyDescriptorSetLayout(dev, _setLayout, null);
		if (_module.Handle != 0) api.DestroyShaderModule(dev, _module, null);
		_pipeline = default;
		_layout = default;
		_pool = default;
		_setLayout = default;
		_module = default;
		_set = default;
	}

	public unsafe void Dispose()
	{
		// Buffers are destroyed directly here instead of through the deferred calls, and any
		// exception is logged rather than thrown.
		if (_disposed) return;
		_disposed = true;
		try
		{
			var api = _ctx.Api;
			var dev = _ctx.Device;
			if (_entries.Handle != 0)
			{
				api.UnmapMemory(dev, _entriesMemory);
				api.DestroyBuffer(dev, _entries, null);
				api.FreeMemory(dev, _entriesMemory, null);
			}
			if (_commands.Handle != 0)
			{
				api.DestroyBuffer(dev, _commands, null);
				api.FreeMemory(dev, _commandsMemory, null);
			}
			DestroyPipeline();
		}
		catch (Exception x) { Logger.Warn("VkArenaCull: dispose: {0}", x.Message); }
	}
}
