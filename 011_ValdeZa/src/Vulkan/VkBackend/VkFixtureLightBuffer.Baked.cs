/*
 * Manages the baked fixture light data that sits beside the live light list. PrepareBaked matches
 * the current lights against the baked fixtures and caches the result by light-set, data and
 * switch versions. EnsureBakedData uploads the data's GPU blob into a device-local buffer keyed by
 * its Version. WriteBakedSlot writes a per-slot map between fixtures and light records into a ring
 * and publishes its offset through dst[1].UvFlags. Bindings 17 and 18 get a 64-byte dummy buffer
 * whenever real buffers are missing, and BakedSetStale compares the handles last written into the
 * descriptor set with the current ones. PrepareBaked has to run before WriteBakedSlot in a frame,
 * because it fills _bakedRecordOf and _bakedMatched.
 */
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Silk.NET.Vulkan;
using OpenTK.Mathematics;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed unsafe partial class VkFixtureLightBuffer
{
    /// <summary>
    /// The two bindings must stay adjacent, because AddBakedBindings and the descriptor writes loop
    /// from BakedMapBinding through BakedDataBinding.
    /// </summary>
    internal const int BakedMapBinding  = 17;
    internal const int BakedDataBinding = 18;

    /// <summary>
    /// Ring of per-slot int maps. _bakedMapCapacity counts ints per slot, and EnsureBakedMap sizes
    /// each slot at 4 bytes per int.
    /// </summary>
    Ring? _bakedMap;
    int _bakedMapCapacity;
    Buffer _bakedData;
    DeviceMemory _bakedDataMemory;
    Buffer _bakedDummy;
    DeviceMemory _bakedDummyMemory;
    /// <summary>
    /// Buffer handles last written into the descriptor set. FillBakedInfos records them and
    /// BakedSetStale compares them.
    /// </summary>
    ulong _setBakedData;
    ulong _setBakedMap;

    public BakedFixtureLightData? Baked { get; set; }
    public int BakedLightCount { get; private set; }

    private static void AddBakedBindings(DescriptorSetLayoutBinding* bindings)
    {
        for (int b = BakedMapBinding; b <= BakedDataBinding; b++)
        {
            bindings[b] = new DescriptorSetLayoutBinding
            {
                Binding = (uint)b,
                DescriptorType = DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit,
            };
        }
    }

    /// <summary>
    /// Version of the blob now in _bakedData. -1 means nothing is uploaded, so the next
    /// EnsureBakedData rebuilds it.
    /// </summary>
    private int _bakedDataVersion = -1;
    /// <summary>
    /// Indexed by baked fixture and filled by data.Match. WriteBakedSlot treats values outside
    /// 0..records-1 as having no record.
    /// </summary>
    private int[] _bakedRecordOf = Array.Empty<int>();
    private bool[] _bakedMask = Array.Empty<bool>();

    /// <summary>
    /// Keys of the cached match. A change in any of the three reruns Match.
    /// </summary>
    private int _bakedMatchSetVersion = -1;
    private int _bakedMatchDataVersion = -1;
    private int _bakedMatchSwitchVersion = -1;
    private int _bakedMatched;

    /// <summary>
    /// When nothing changed, the previous _bakedMatched is reused without calling Match. With the
    /// switch off, data is null and its version is 0, so the cached count is reset to 0.
    /// </summary>
    private bool PrepareBaked(ReadOnlySpan<FixtureLightInstance> span, int count, out bool changed)
    {
        var data = SceneFrameSwitches.IsOn(SceneFramePass.BakedFixtureLight)
            ? Baked : null;
        int dataVersion = data?.Version ?? 0;
        int switchVersion = SceneFrameSwitches.Version;
        changed = _bakedMatchSetVersion != _setVersion
            || _bakedMatchDataVersion != dataVersion
            || _bakedMatchSwitchVersion != switchVersion;
        if (changed)
        {
            _bakedMatchSetVersion = _setVersion;
            _bakedMatchDataVersion = dataVersion;
            _bakedMatchSwitchVersion = switchVersion;
            _bakedMatched = 0;
            if (data is not null && count > 0 && data.Fixtures.Length > 0)
            {
                if (_bakedRecordOf.Length < data.Fixtures.Length)
                    _bakedRecordOf = new int[data.Fixtures.Length];
                // The mask grows to at least count, and by doubling if that is more. For example,
                // length 10 and count 12 gives 20.
                if (_bakedMask.Length < count)
                    _bakedMask = new bool[Math.Max(count, _bakedMask.Length * 2)];
                _bakedMatched = data.Match(span,
                    _bakedRecordOf.AsSpan(0, data.Fixtures.Length),
                    _bakedMask.AsSpan(0, count));
            }
        }
        return _bakedMatched > 0 && data is not null;
    }

    /// <summary>
    /// Returns true at once when the uploaded version matches and a buffer exists. Otherwise it
    /// builds the blob, creates a new buffer and uploads through staging with a 16 MiB value (16
    /// &lt;&lt; 20). The old buffer is released only after the new one is in place, so a failed
    /// upload leaves the previous buffer bound.
    /// </summary>
    private bool EnsureBakedData(BakedFixtureLightData? data)
    {
        if (data is null) return false;
        if (_bakedDataVersion == data.Version && _bakedData.Handle != 0) return true;

        uint[] blob = data.BuildGpuBlob();
        // Byte size of the blob. For example, 250,000 uints gives 1,000,000 bytes.
        ulong size = (ulong)blob.Length * sizeof(uint);
        if (!_ctx.TryCreateDeviceLocalBuffer(size, BufferUsageFlags.StorageBufferBit,
                out Buffer buffer, out DeviceMemory memory))
        {
            Logger.Warn("VkFixtureLightBuffer: запечённый свет ({MB} МБ) не влез в видеопамять",
                size / (1024 * 1024));
            return false;
        }

        bool uploaded;
        fixed (uint* p = blob)
            uploaded = _ctx.TryUploadViaStaging(buffer, (nint)p, size, 16ul << 20, "baked-fixture-light");
        if (!uploaded)
        {
            // On a failed upload the new buffer is freed at once, since no descriptor set has
            // referenced it yet.
            _ctx.Api.DestroyBuffer(_ctx.Device, buffer, null);
            _ctx.Api.FreeMemory(_ctx.Device, memory, null);
            return false;
        }

        ReleaseBakedData();
        _bakedData = buffer;
        _bakedDataMemory = memory;
        _bakedDataVersion = data.Version;
        Logger.Info("VkFixtureLightBuffer: запечённый свет в видеопамяти — ячеек {Cells}, приборов {Fixtures}, {MB:F1} МБ",
            data.CellCount, data.Fixtures.Length, size / 1048576.0);
        return true;
    }

    /// <summary>
    /// Destruction is deferred through the context, not done immediately. The version is reset to
    /// -1 so that EnsureBakedData uploads again.
    /// </summary>
    private void ReleaseBakedData()
    {
        if (_bakedData.Handle != 0)
            _ctx.DeferDestroyBuffer(_bakedData, _bakedDataMemory);
        _bakedData = default;
        _bakedDataMemory = default;
        _bakedDataVersion = -1;
    }

    /// <summary>
    /// Created lazily as a 64-byte host-visible buffer and kept until DisposeBaked.
    /// </summary>
    private Buffer EnsureBakedDummy()
    {
        if (_bakedDummy.Handle == 0)
        {
            (_bakedDummy, _bakedDummyMemory) = _ctx.CreateBuffer(64,
                BufferUsageFlags.StorageBufferBit | BufferUsageFlags.TransferDstBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        }
        return _bakedDummy;
    }

    private Buffer WantedBakedData => _bakedData.Handle == 0 ? EnsureBakedDummy() : _bakedData;

    /// <summary>
    /// The map holds fixtures ints giving the record of each fixture, then records ints giving the
    /// fixture of each record, or -1. UvFlags packs the slot's int offset, the fixture count, 1 as
    /// an on flag and the record count. A zero UvFlags marks baked light as off.
    /// </summary>
    private void WriteBakedSlot(FixtureLightInstance* dst, bool bakedOn, int records)
    {
        BakedLightCount = 0;
        var data = Baked;
        if (!bakedOn || data is null || !EnsureBakedData(data))
        {
            dst[1].UvFlags = Vector4.Zero;
            return;
        }

        int fixtures = data.Fixtures.Length;
        records = Math.Max(records, 0);
        EnsureBakedMap(fixtures + records);
        if (_bakedMap is null)
        {
            dst[1].UvFlags = Vector4.Zero;
            return;
        }

        // Int offset of this slot within the whole ring. For example, SlotBytes 1024 and _slot 2
        // give 256 × 2 = 512.
        int slotInts = _bakedMap.SlotBytes / sizeof(int);
        var map = new Span<int>(_bakedMap.Slot(_slot), fixtures + records);
        _bakedRecordOf.AsSpan(0, fixtures).CopyTo(map);
        var fixtureOf = map.Slice(fixtures, records);
        fixtureOf.Fill(-1);
        // Inverts the fixture-to-record map. If two fixtures name the same record, the later
        // fixture wins.
        for (int f = 0; f < fixtures; f++)
        {
            int record = _bakedRecordOf[f];
            if (record >= 0 && record < records)
                fixtureOf[record] = f;
        }

        dst[1].UvFlags = new Vector4(_slot * slotInts, fixtures, 1f, records);
        BakedLightCount = _bakedMatched;
    }

    /// <summary>
    /// On growth, the current descriptor set is freed under _lock, because it still points at the
    /// old ring buffer. With _set cleared, the next Update or CurrentSet writes a fresh set.
    /// </summary>
    private void EnsureBakedMap(int needed)
    {
        if (_bakedMap is not null && needed <= _bakedMapCapacity) return;
        if (!GrowRing(ref _bakedMap, ref _bakedMapCapacity, Math.Max(needed, 64), 64,
                cap => cap * 4, "baked-map"))
            return;
        lock (_lock)
        {
            if (_set.Handle != 0)
                _ctx.DeferFreeDescriptorSet(_pool, _set);
            _set = default;
            _setTextureId = -1;
        }
    }

    /// <summary>
    /// Makes sure a map of at least 64 ints exists before binding it. If the ring cannot be
    /// created, the dummy buffer is bound instead.
    /// </summary>
    private void FillBakedInfos(DescriptorBufferInfo* infos)
    {
        EnsureBakedMap(64);
        infos[0] = new DescriptorBufferInfo
        {
            Buffer = _bakedMap?.Buffer ?? EnsureBakedDummy(),
            Offset = 0,
            Range = ulong.MaxValue,
        };
        infos[1] = new DescriptorBufferInfo
        {
            Buffer = WantedBakedData,
            Offset = 0,
            Range = ulong.MaxValue,
        };
        _setBakedMap = infos[0].Buffer.Handle;
        _setBakedData = infos[1].Buffer.Handle;
    }

    private bool BakedSetStale
        => _setBakedData != WantedBakedData.Handle
        || _setBakedMap != (_bakedMap?.Buffer.Handle ?? 0);

    /// <summary>
    /// Destroys buffers immediately rather than deferred; Dispose calls it during teardown.
    /// </summary>
    private void DisposeBaked()
    {
        var vk = _ctx.Api;
        var device = _ctx.Device;
        DestroyRing(ref _bakedMap);
        if (_bakedData.Handle != 0)
        {
            vk.DestroyBuffer(device, _bakedData, null);
            vk.FreeMemory(device, _bakedDataMemory, null);
        }
        _bakedData = default;
        if (_bakedDummy.Handle != 0)
        {
            vk.DestroyBuffer(device, _bakedDummy, null);
            vk.FreeMemory(device, _bakedDummyMemory, null);
        }
        _bakedDummy = default;
    }
}
