/*
 * Maintains Vulkan ray-tracing acceleration structures for a scene. It keeps one bottom-level
 * structure (BLAS) per mesh content stamp, up to two AABB BLAS for fixture boxes, a top-level
 * structure (TLAS) over them, and a bindless texture slot table. RecordFramePrologue is called
 * once per frame with a recording command buffer. Under _lock it drains evictions, frees mesh BLAS
 * when idle or short of video memory, builds queued mesh BLAS within per-frame caps, builds any
 * pending fixture BLAS, and rebuilds the TLAS into the other half of the double-sized buffers when
 * something changed. BLAS memory is sub-allocated from device-local arenas, and small meshes
 * absent from the mesh cache are copied into mapped slabs. Nearly all frame-time releases go
 * through the context's deferred destruction, while Dispose frees at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend
{
    internal sealed partial class VkSceneRayTracing : IDisposable
    {
        public const long BuildTriangleBudgetPerFrame = 4_000_000;
        /// <summary>
        /// Per-frame caps used by BuildQueuedBlasLocked: it stops after this many successful
        /// builds, or after this many memory-budget rejections in one frame.
        /// </summary>
        public const int BuildCountBudgetPerFrame = 64;
        /// <summary>
        /// Each new BLAS arena is at least 64 MiB. A single structure bigger than that gets an
        /// arena of exactly its own aligned size.
        /// </summary>
        private const ulong ArenaBytes = 64UL * 1024 * 1024;
        /// <summary>
        /// Every BLAS size is rounded up to this, so every offset handed out inside an arena stays
        /// a multiple of 256, which Vulkan requires for acceleration-structure offsets within a
        /// buffer.
        /// </summary>
        private const ulong AsAlignment = 256;
        /// <summary>
        /// Fraction of the device-local heap that arenas may reserve, never below
        /// FallbackBlasBudget; BlasBudget shows worked numbers.
        /// </summary>
        private const double BlasVramShare = 0.25;
        private const ulong FallbackBlasBudget = 512UL * 1024 * 1024;

        /// <summary>
        /// One per-instance record. The records buffer holds two slots of _recordsCapacity records
        /// each, and RecordsDynamicOffset selects one of them.
        /// </summary>
        public const uint RecordBytes = 64;
        private const int InstanceBytes = 64;
        /// <summary>
        /// These equal the Vulkan instance flag values for disabling triangle facing cull and for
        /// forcing opaque. They belong in the top 8 bits of SbtOffsetAndFlags.
        /// </summary>
        private const uint GeometryInstanceTriangleFacingCullDisable = 0x00000001;
        private const uint GeometryInstanceForceOpaque = 0x00000004;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private unsafe struct AsInstance
        {
            public fixed float M[12];
            public uint CustomIndexAndMask;
            public uint SbtOffsetAndFlags;
            public ulong Reference;
        }

        /// <summary>
        /// One device-local buffer shared by many BLAS. Space comes first from Free, then from the
        /// bump pointer. Live counts the ranges in use; when it reaches zero, ReleaseArenaSpace
        /// drops the whole arena.
        /// </summary>
        private sealed class Arena
        {
            public Silk.NET.Vulkan.Buffer Buffer;
            public DeviceMemory Memory;
            public ulong Address;
            public ulong Capacity;
            public ulong Bump;
            public int Live;
            /// <summary>
            /// Ranges returned by destroyed BLAS. Entries are never merged, so a request is matched
            /// against each entry on its own.
            /// </summary>
            public readonly List<(ulong Offset, ulong Size)> Free = new List<(ulong, ulong)>();
        }

        /// <summary>
        /// A built bottom-level structure and the arena range it occupies. Size is the 256-aligned
        /// byte count that is returned to the arena and subtracted from _blasBytes.
        /// </summary>
        private sealed class Blas
        {
            public long Stamp;
            public AccelerationStructureKHR Handle;
            public ulong Address;
            public Arena Arena;
            public ulong Offset;
            public ulong Size;
            public int Triangles;
            /// <summary>
            /// Set once destruction has been queued, so DestroyBlasDeferred returns early and
            /// Dispose skips the handle on a second encounter.
            /// </summary>
            public volatile bool Dead;
        }

        private struct PendingInstance
        {
            public long Stamp;
            public Matrix4 World;
            public Vector3 Kd;
            public float Emissive;
            public uint Flags;
            public uint TextureSlot;
            public Vector2 UvOffset;
            public Vector2 UvTile;
            public uint WindowSeed;
        }

        public const int MaxTextures = 1024;
        /// <summary>
        /// Both values fit the 24-bit custom-index field of AsInstance, at the very top of its
        /// range (0xFFFFFF and 0xFFFFFE).
        /// </summary>
        public const uint FixtureCustomIndex = 0x00FFFFFF;
        public const uint FixturePixelCustomIndex = 0x00FFFFFE;

        /// <summary>
        /// Each mask is a single bit of the 8-bit instance mask. A ray hits an instance only when
        /// its cull mask shares a bit with the instance mask, so MaskSunRay (1 | 8 = 9) reaches
        /// opaque and sun-only instances alike.
        /// </summary>
        public const uint MaskOpaque = 1;
        public const uint MaskGlass = 2;
        public const uint MaskFixtures = 4;
        public const uint MaskSunOnly = 8;
        public const uint MaskSunRay = MaskOpaque | MaskSunOnly;
        public const uint MaskFixturePixels = 16;

        /// <summary>
        /// Chooses the mask from two flag tests. With neither bit of 0x14 set the result is
        /// MaskOpaque; otherwise bit 0x20 picks glass or glass plus sun-only. Flags 0x04 give
        /// MaskGlass (2), 0x24 gives 10, and 0x20 on its own still gives MaskOpaque.
        /// </summary>
        internal static uint InstanceMask(uint flags) =>
            (flags & 0x14u) == 0 ? MaskOpaque :
            (flags & 0x20u) == 0 ? MaskGlass :
            MaskGlass | MaskSunOnly;

        /// <summary>
        /// Fixture sets above this count are skipped for their stamp. Each source instance is 96
        /// bytes (24 floats), and WriteFixtureAabbs turns each one into a 24-byte box of six
        /// floats.
        /// </summary>
        public const int MaxFixtureInstances = 4_000_000;
        public const int FixtureInstanceBytes = 96;
        public const int AabbBytes = 24;

        /// <summary>
        /// Entry of the bindless texture table. DebugId is kept because the eviction callback
        /// reports only an id, and the slot must be found by it.
        /// </summary>
        private sealed class TextureSlot
        {
            public VkTexture Texture;
            public int DebugId;
            public long LastUsedFrame;
        }

        /// <summary>
        /// A slot unused for more than this many frames is freed by the next sweep.
        /// </summary>
        private const int TextureIdleFrames = 600;

        private bool _slotsInitialized;
        private bool _textureTableWarned;
        /// <summary>
        /// Keyed by reference, so two texture objects that compare equal still get separate slots.
        /// </summary>
        private readonly Dictionary<VkTexture, int> _textureSlots =
            new Dictionary<VkTexture, int>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// The array index is the slot number handed out by SlotFor. Slot 0 is never filled and
        /// stands for "no texture".
        /// </summary>
        private readonly TextureSlot[] _slots = new TextureSlot[MaxTextures];
        private readonly Stack<int> _freeSlots = new Stack<int>();
        private long _lastTextureSweepFrame;
        private Action<int> _textureEvictionCallback;

        /// <summary>
        /// A fixture set of 4 MiB or more waits this many calls with the same stamp for the
        /// light-instance cache, before an own copy is tried.
        /// </summary>
        private const int FixtureCacheWaitFrames = 30;
        private const ulong FixtureOwnCopyLimit = 256UL * 1024 * 1024;
        /// <summary>
        /// The fixture BLAS stay in the TLAS only while SetFixtureInstances has seen data within
        /// this many frames.
        /// </summary>
        private const int FixtureStaleFrames = 3;

        /// <summary>
        /// Inputs for one fixture build. The AABB buffer is always owned here. Instance data is
        /// either borrowed from the light-instance cache (UsesCache) or copied into Own. Margin
        /// keeps the blur margin the boxes were grown by, so a different margin counts as a
        /// different set.
        /// </summary>
        private sealed class FixtureSet
        {
            public long Stamp;
            public int Count;
            public int PixelCount;
            public Buffer Aabb;
            public DeviceMemory AabbMemory;
            public ulong AabbAddress;
            public Buffer Own;
            public DeviceMemory OwnMemory;
            public ulong DataAddress;
            public bool UsesCache;
            public float Margin;
        }

        /// <summary>
        /// Written by the property setter without _lock and read under it by SetFixtureInstances,
        /// hence volatile.
        /// </summary>
        private volatile float _fixtureBlurMargin;

        public const float MaxFixtureBlurMargin = 2000f;

        public float FixtureBlurMargin
        {
            get => _fixtureBlurMargin;
            // Non-finite or non-positive input becomes 0, and larger input is clamped: 5000 gives
            // 2000, NaN gives 0, and 12.5 stays 12.5.
            set => _fixtureBlurMargin = float.IsFinite(value) && value > 0f
                ? MathF.Min(value, MaxFixtureBlurMargin)
                : 0f;
        }

        public float BuiltFixtureBlurMargin
        {
            // Reports the margin of the set the current fixture BLAS were built from, which can
            // lag behind FixtureBlurMargin until the next build.
            get { lock (_lock) return _fixtureBuilt?.Margin ?? 0f; }
        }

        /// <summary>
        /// _fixturePending waits for the next prologue to build it. _fixtureBuilt is the set behind
        /// the current fixture BLAS and is released only together with them.
        /// </summary>
        private FixtureSet _fixturePending;
        private FixtureSet _fixtureBuilt;
        private Blas _fixtureBlas;
        private Blas _fixturePixelBlas;
        private bool _fixtureDirty;
        /// <summary>
        /// These count calls spent waiting for a large set to reach the cache, and
        /// _fixtureSkippedStamp stops any further attempt for a stamp that already failed or was
        /// too big.
        /// </summary>
        private long _fixtureWaitStamp;
        private int _fixtureWaitFrames;
        private long _fixtureSkippedStamp;
        private long _fixtureLastSeenFrame = long.MinValue;
        private VkTexture _fixtureTexture;
        /// <summary>
        /// Whether the built fixture BLAS are wanted in the TLAS. BuildFixtureBlasLocked flips it
        /// as the set goes stale or returns, and reports that as a change.
        /// </summary>
        private bool _fixtureInTlas;

        /// <summary>
        /// After this long without instances, all mesh BLAS are released once. The pressure check
        /// runs at most once per PressureCheckMs.
        /// </summary>
        public const long IdleReleaseMs = 20_000;
        private const long PressureCheckMs = 1_000;

        private long _lastInstancesTicks = Environment.TickCount64;
        private long _lastPressureCheckTicks;
        private bool _idleReleased;
        private bool _growthBlockedWarned;
        private bool _pressureHold;

        /// <summary>
        /// Minimum size of a small-mesh slab. It is also the floor for the scratch buffer size in
        /// EnsureScratch.
        /// </summary>
        private const ulong GeometrySlabBytes = 16UL * 1024 * 1024;
        private const ulong GeometryAlign = 16;
        private const int SmallGeometryIdleFrames = 600;
        /// <summary>
        /// Vertex stride. The BLAS reads three floats of position at byte 20 of each 32-byte
        /// vertex.
        /// </summary>
        private const int VertexBytes = 32;

        /// <summary>
        /// Host-visible, persistently mapped buffer holding vertex and index copies of small
        /// meshes. It is allocated like Arena (free list first, then bump), but when emptied it
        /// stays in _slabs and is only reset.
        /// </summary>
        private sealed class GeometrySlab
        {
            public Buffer Buffer;
            public DeviceMemory Memory;
            public nint Mapped;
            public ulong Address;
            public ulong Capacity;
            public ulong Bump;
            public int Live;
            public readonly List<(ulong Offset, ulong Size)> Free = new List<(ulong, ulong)>();
        }

        /// <summary>
        /// One small mesh copied into a slab. Vertices start at Offset and indices follow at the
        /// next 16-byte boundary. LastSeenFrame drives the idle sweep.
        /// </summary>
        private sealed class SmallGeometry
        {
            public GeometrySlab Slab;
            public ulong Offset;
            public ulong Size;
            public ulong VertexAddress;
            public ulong IndexAddress;
            public int VertexCount;
            public int IndexCount;
            public long LastSeenFrame;
        }

        /// <summary>
        /// Keyed by content stamp. These meshes are not in the scene mesh cache, so their BLAS are
        /// built from this copy.
        /// </summary>
        private readonly Dictionary<long, SmallGeometry> _smallGeometry = new Dictionary<long, SmallGeometry>();
        private readonly List<GeometrySlab> _slabs = new List<GeometrySlab>();
        private long _lastSmallSweepFrame;
        private bool _slabWarned;

        private readonly VkContext _ctx;
        private readonly KhrAccelerationStructure _khr;
        private readonly object _lock = new object();

        /// <summary>
        /// Mesh BLAS by content stamp. Fixture BLAS are held in their own fields and never enter
        /// this map.
        /// </summary>
        private readonly Dictionary<long, Blas> _blas = new Dictionary<long, Blas>();
        private readonly List<Arena> _arenas = new List<Arena>();
        /// <summary>
        /// Sum of the aligned sizes of live BLAS; it feeds only the report.
        /// </summary>
        private ulong _blasBytes;
        /// <summary>
        /// Zero means not yet computed; see BlasBudget.
        /// </summary>
        private ulong _blasBudget;
        private bool _budgetWarned;
        private long _rejectedSinceTicks;
        /// <summary>
        /// Set by TryAllocateArenaSpace when a new arena would break a budget, so the build loop
        /// can tell budget rejections from other failures.
        /// </summary>
        private bool _lastBuildRejectedByBudget;
        private const long RejectedRetryMs = 10_000;
        /// <summary>
        /// Build order. _queued holds the same stamps for quick membership checks, and
        /// RemoveQueuedAt keeps the two in step.
        /// </summary>
        private readonly List<long> _buildQueue = new List<long>();
        private readonly HashSet<long> _queued = new HashSet<long>();
        /// <summary>
        /// Optional per-stamp value passed with the cached index count to
        /// RayTracedInstance.IndexCountIn when a cached mesh is built.
        /// </summary>
        private readonly Dictionary<long, int> _traceIndexCounts = new Dictionary<long, int>();
        /// <summary>
        /// Stamps turned away by the memory budget. They are cleared 10 s after the first
        /// rejection, or at once when any BLAS is destroyed.
        /// </summary>
        private readonly HashSet<long> _rejected = new HashSet<long>();
        /// <summary>
        /// Filled from any thread (the mesh cache event, the small-geometry sweep) and drained
        /// under _lock by RetireEvictedLocked.
        /// </summary>
        private readonly ConcurrentQueue<long> _evicted = new ConcurrentQueue<long>();
        /// <summary>
        /// One scratch buffer shared by every BLAS and TLAS build; _scratchAddress is its aligned
        /// start.
        /// </summary>
        private Buffer _scratch;
        private DeviceMemory _scratchMemory;
        private ulong _scratchAddress;
        private ulong _scratchCapacity;

        private PendingInstance[] _pending = new PendingInstance[256];
        private int _pendingCount;
        private ulong _pendingHash;
        /// <summary>
        /// Starts at ulong.MaxValue so it differs from the first pending hash. The prologue copies
        /// _pendingHash into it after each TLAS rebuild.
        /// </summary>
        private ulong _builtHash = ulong.MaxValue;
        private bool _pendingDirty;

        /// <summary>
        /// The instance and records buffers are host-visible and stay mapped for their lifetime.
        /// Each holds twice the capacity, one half per value of _slot.
        /// </summary>
        private Buffer _instanceBuffer;
        private DeviceMemory _instanceMemory;
        private nint _instanceMapped;
        private ulong _instanceAddress;
        private int _instanceCapacity;
        private Buffer _records;
        private DeviceMemory _recordsMemory;
        private nint _recordsMapped;
        private int _recordsCapacity;

        private Buffer _tlasBuffer;
        private DeviceMemory _tlasMemory;
        private AccelerationStructureKHR _tlas;
        private ulong _tlasScratchBytes;
        private int _tlasCapacity;
        /// <summary>
        /// 0 or 1; flipped before each TLAS rebuild.
        /// </summary>
        private int _slot;
        private int _instanceCount;
        private bool _tlasReady;
        /// <summary>
        /// Incremented whenever the instance, records or TLAS buffers are recreated or a texture
        /// slot changes, so holders of those resources can tell they must refresh.
        /// </summary>
        private int _generation;
        private bool _disposed;
        private long _lastReportTicks;
        private string _lastReport;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Requires the acceleration-structure extension on the context and throws otherwise.
        /// </summary>
        public VkSceneRayTracing(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _khr = ctx.KhrAccelerationStructure ?? throw new InvalidOperationException(
                "VK_KHR_acceleration_structure не включено");
            // Stays subscribed until Dispose removes the handler.
            _ctx.SceneMeshCache.Evicted += OnEntryEvicted;
        }

        public AccelerationStructureKHR Tlas => _tlas;
        /// <summary>
        /// False until a TLAS handle exists and _tlasReady is set.
        /// </summary>
        public bool TlasReady => _tlasReady && _tlas.Handle != 0;
        public Buffer RecordsBuffer => _records;
        /// <summary>
        /// Bytes in one records slot, with at least one record. With capacity 256 it is 16384, so
        /// slot 1 starts at offset 16384 (RecordsDynamicOffset).
        /// </summary>
        public ulong RecordsSlotBytes => (ulong)Math.Max(1, _recordsCapacity) * RecordBytes;
        public uint RecordsDynamicOffset => (uint)(_slot * (long)RecordsSlotBytes);
        public int Generation => _generation;
        public int InstanceCount => _instanceCount;

        public int BlasCount { get { lock (_lock) return _blas.Count; } }

        /// <summary>
        /// XOR the word in, then multiply by a fixed odd constant. Words are mixed in order, so
        /// swapping two values changes the result.
        /// </summary>
        private static ulong Mix(ulong h, ulong v)
        {
            h ^= v;
            h *= 0x100000001b3UL;
            return h;
        }

        /// <summary>
        /// Hashes raw bit patterns, so 0.0 and -0.0 hash differently and NaNs with different
        /// payloads differ too.
        /// </summary>
        private static ulong HashVector(Vector3 v, float w)
        {
            ulong h = 0;
            h = Mix(h, BitConverter.SingleToUInt32Bits(v.X));
            h = Mix(h, BitConverter.SingleToUInt32Bits(v.Y));
            h = Mix(h, BitConverter.SingleToUInt32Bits(v.Z));
            return Mix(h, BitConverter.SingleToUInt32Bits(w));
        }

        private static ulong HashMatrix(in Matrix4 m)
        {
            ulong h = 0;
            // Views the 16 floats of the matrix as 16 uint words without copying, and mixes them
            // in memory order.
            var words = MemoryMarshal.Cast<Matrix4, uint>(MemoryMarshal.CreateReadOnlySpan(in m, 1));
            for (int i = 0; i < words.Length; i++) h = Mix(h, words[i]);
            return h;
        }

        /// <summary>
        /// Only enqueues. It may run on any thread, and RetireEvictedLocked does the real work
        /// under the lock.
        /// </summary>
        private void OnEntryEvicted(long stamp) => _evicted.Enqueue(stamp);

        /// <summary>
        /// Per-frame entry point that records all BLAS and TLAS work into cmd. It does nothing
        /// after Dispose or for a null command buffer.
        /// </summary>
        public void RecordFramePrologue(CommandBuffer cmd)
        {
            if (_disposed || cmd.Handle == 0) return;

            var sw = Stopwatch.StartNew();
            lock (_lock)
            {
                ForgetRejectedWhenDueLocked();
                // The non-short-circuit | makes every step run each frame, even when an earlier
                // step already reported a change.
                bool changed = RetireEvictedLocked()
                    | ReleaseWhenIdleOrPressedLocked()
                    | BuildQueuedBlasLocked(cmd)
                    | BuildFixtureBlasLocked(cmd)
                    | _pendingDirty
                    | _tlas.Handle == 0;

                // A missing TLAS counts as a change, so the first prologue always tries to build
                // one.
                if (changed)
                {
                    // Flipping first makes the rebuild use the other half of the instance and
                    // records buffers, leaving the half from the previous rebuild untouched.
                    _slot = 1 - _slot;
                    BuildTlasLocked(cmd);
                    _pendingDirty = false;
                    _builtHash = _pendingHash;
                }
            }
            // The timing covers the whole locked section. Report throttles itself to one log line
            // per 5 s.
            Report(sw.Elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// Drains every stamp queued by evictions. For each one it destroys its mesh BLAS if built
        /// and clears it from _queued, _rejected and _traceIndexCounts. It returns true only if
        /// some BLAS was dropped, which forces a TLAS rebuild.
        /// </summary>
        private bool RetireEvictedLocked()
        {
            bool any = false;
            while (_evicted.TryDequeue(out long stamp))
            {
                if (_blas.TryGetValue(stamp, out var blas))
                {
                    DestroyBlasDeferred(blas);
                    _blas.Remove(stamp);
                    any = true;
                }
                _queued.Remove(stamp);
                _rejected.Remove(stamp);
                _traceIndexCounts.Remove(stamp);
            }
            return any;
        }

        private void ForgetRejectedWhenDueLocked()
        {
            if (_rejected.Count == 0) return;
            // Waits RejectedRetryMs (10 s) from the first rejection before all budget-rejected
            // stamps become eligible again.
            if (Environment.TickCount64 - _rejectedSinceTicks < RejectedRetryMs) return;
            _rejected.Clear();
        }

        /// <summary>
        /// Walks _buildQueue in order, building one mesh BLAS per stamp that has geometry, and
        /// records everything into cmd. Vertex and index addresses come from the scene mesh cache
        /// when the entry is trace-ready, and from the small-geometry slabs otherwise. Returns true
        /// if at least one BLAS was built.
        /// </summary>
        private unsafe bool BuildQueuedBlasLocked(CommandBuffer cmd)
        {
            if (_buildQueue.Count == 0)
            {
                // Publishes an empty status even when idle, so observers see the queue drain to
                // zero.
                SceneRayTracingBuildStatus.Publish(0, 0);
                return false;
            }

            var cache = _ctx.SceneMeshCache;
            long trianglesThisFrame = 0;
            int builtThisFrame = 0, budgetRejections = 0;
            bool built = false;
            int index = 0;
            long triangleBudget = LightingRayBudget.BlasBuildTrianglesPerFrame;

            // Four stops apply: end of queue, 64 builds, 64 budget rejections, or reaching the
            // triangle budget. The triangle test runs before each build, so the last build may
            // overshoot. With a budget of 4,000,000, 3,900,000 used and a 500,000-triangle mesh
            // next, that mesh is built, the count reaches 4,400,000, and the loop ends.
            while (index < _buildQueue.Count && builtThisFrame < BuildCountBudgetPerFrame
                && budgetRejections < BuildCountBudgetPerFrame
                && trianglesThisFrame < triangleBudget)
            {
                long stamp = _buildQueue[index];
                // Already built, for example when queued twice across evictions, so the entry is
                // just dropped.
                if (_blas.ContainsKey(stamp))
                {
                    RemoveQueuedAt(index);
                    continue;
                }

                ulong vertexAddress, indexAddress;
                int vertexCount, indexCount;
                if (cache.TryGet(stamp, out var entry) && entry.TraceReady)
                {
                    vertexAddress = entry.DeviceAddress;
                    // Indices live in the same buffer as the vertices, IndexByteOffset bytes after
                    // its start.
                    indexAddress = entry.DeviceAddress + entry.IndexByteOffset;
                    vertexCount = entry.VertexCount;
                    indexCount = _traceIndexCounts.TryGetValue(stamp, out int tc)
                        ? RayTracedInstance.IndexCountIn(entry.IndexCount, tc)
                        : entry.IndexCount;
                }
                else if (TryGetSmallGeometry(stamp, out var small))
                {
                    vertexAddress = small.VertexAddress;
                    indexAddress = small.IndexAddress;
                    vertexCount = small.VertexCount;
                    indexCount = small.IndexCount;
                }
                else { index++; continue; }

                Blas blas = null;
                // Reset before each build, so only a rejection raised by this call's arena
                // allocation is seen.
                _lastBuildRejectedByBudget = false;
                try { blas = CreateAndBuildBlas(cmd, stamp, vertexAddress, vertexCount, indexAddress, indexCount); }
                catch (Exception ex) { Logger.Warn(ex, "VkSceneRayTracing: BLAS для штампа {Stamp} не построился", stamp); }
                // The stamp leaves the queue whether or not the build succeeded. A failure that is
                // not a budget rejection is simply dropped.
                RemoveQueuedAt(index);

                if (blas == null)
                {
                    if (_lastBuildRejectedByBudget)
                    {
                        // Marks when the current batch of rejections began; the whole set is
                        // cleared 10 s later.
                        if (_rejected.Count == 0) _rejectedSinceTicks = Environment.TickCount64;
                        _rejected.Add(stamp);
                        budgetRejections++;
                    }
                    continue;
                }
                _blas[stamp] = blas;
                trianglesThisFrame += blas.Triangles;
                builtThisFrame++;
                built = true;
            }
            // Publishes what is still queued and how many BLAS were built this frame.
            SceneRayTracingBuildStatus.Publish(_buildQueue.Count, builtThisFrame);

            if (built)
            {
                // Makes all BLAS writes in this frame visible to later acceleration-structure
                // builds in the same command buffer, the TLAS build among them.
                var barrier = new MemoryBarrier
                {
                    SType = StructureType.MemoryBarrier,
                    SrcAccessMask = AccessFlags.AccelerationStructureWriteBitKhr,
                    DstAccessMask = AccessFlags.AccelerationStructureReadBitKhr | AccessFlags.AccelerationStructureWriteBitKhr,
                };
                _ctx.Api.CmdPipelineBarrier(cmd,
                    PipelineStageFlags.AccelerationStructureBuildBitKhr,
                    PipelineStageFlags.AccelerationStructureBuildBitKhr,
                    0, 1, &barrier, 0, null, 0, null);
            }
            return built;
        }

        private void RemoveQueuedAt(int index)
        {
            _queued.Remove(_buildQueue[index]);
            _buildQueue.RemoveAt(index);
        }

        /// <summary>
        /// Builds a triangle BLAS from device addresses of a 32-byte-vertex buffer and a uint32
        /// index buffer. Whole triangles only: 10 indices give 3 primitives and the last index is
        /// ignored. Fewer than 3 indices returns null without marking a budget rejection, so such a
        /// stamp leaves the queue for good.
        /// </summary>
        private unsafe Blas CreateAndBuildBlas(CommandBuffer cmd, long stamp,
            ulong vertexAddress, int vertexCount, ulong indexAddress, int indexCount)
        {
            uint primitiveCount = (uint)(indexCount / 3);
            if (primitiveCount == 0) return null;

            var triangles = new AccelerationStructureGeometryTrianglesDataKHR
            {
                SType = StructureType.AccelerationStructureGeometryTrianglesDataKhr,
                VertexFormat = Format.R32G32B32Sfloat,
                VertexData = new DeviceOrHostAddressConstKHR { DeviceAddress = vertexAddress + 20 },
                VertexStride = VertexBytes,
                MaxVertex = (uint)Math.Max(0, vertexCount - 1),
                IndexType = IndexType.Uint32,
                IndexData = new DeviceOrHostAddressConstKHR { DeviceAddress = indexAddress },
            };
            var geometry = new AccelerationStructureGeometryKHR
            {
                SType = StructureType.AccelerationStructureGeometryKhr,
                GeometryType = GeometryTypeKHR.TrianglesKhr,
                Flags = GeometryFlagsKHR.OpaqueBitKhr,
                Geometry = new AccelerationStructureGeometryDataKHR { Triangles = triangles },
            };
            return BuildBlasFromGeometry(cmd, ref geometry, primitiveCount, stamp);
        }

        /// <summary>
        /// Shared path for triangle and AABB geometry. It queries build sizes, reserves an aligned
        /// arena range, creates the structure there, makes sure scratch is large enough, records
        /// the build and a barrier, and reads back the device address. Each failure returns null
        /// after undoing the steps taken so far. A budget refusal also sets
        /// _lastBuildRejectedByBudget through TryAllocateArenaSpace.
        /// </summary>
        private unsafe Blas BuildBlasFromGeometry(CommandBuffer cmd, ref AccelerationStructureGeometryKHR geometryRef,
            uint primitiveCount, long stamp)
        {
            // Copied into a local, so &geometry points at a stack value that stays valid while
            // buildInfo is used in this method.
            var geometry = geometryRef;
            var buildInfo = new AccelerationStructureBuildGeometryInfoKHR
            {
                SType = StructureType.AccelerationStructureBuildGeometryInfoKhr,
                Type = AccelerationStructureTypeKHR.BottomLevelKhr,
                Flags = BuildAccelerationStructureFlagsKHR.PreferFastTraceBitKhr,
                Mode = BuildAccelerationStructureModeKHR.BuildKhr,
                GeometryCount = 1,
                PGeometries = &geometry,
            };

            var sizes = new AccelerationStructureBuildSizesInfoKHR
            {
                SType = StructureType.AccelerationStructureBuildSizesInfoKhr,
            };
            uint prim = primitiveCount;
            _khr.GetAccelerationStructureBuildSizes(_ctx.Device, AccelerationStructureBuildTypeKHR.DeviceKhr,
                &buildInfo, &prim, &sizes);

            // The aligned size is what the arena reserves and what _blasBytes counts. The create
            // info still passes the exact size the driver asked for.
            ulong size = Align(sizes.AccelerationStructureSize, AsAlignment);
            if (!TryAllocateArenaSpace(size, out var arena, out ulong offset)) return null;

            var ciBlas = new AccelerationStructureCreateInfoKHR
            {
                SType = StructureType.AccelerationStructureCreateInfoKhr,
                Buffer = arena.Buffer,
                Offset = offset,
                Size = sizes.AccelerationStructureSize,
                Type = AccelerationStructureTypeKHR.BottomLevelKhr,
            };

            AccelerationStructureKHR blas;
            var r = _khr.CreateAccelerationStructure(_ctx.Device, &ciBlas, null, &blas);
            // On a failed create, the arena range is handed back, and the arena itself is freed if
            // that was its only range.
            if (r != Result.Success)
            {
                ReleaseArenaSpace(arena, offset, size);
                Logger.Warn("VkSceneRayTracing: vkCreateAccelerationStructureKHR (BLAS) → {Result}", r);
                return null;
            }

            // A scratch failure undoes both the structure and its arena range.
            if (!EnsureScratch(sizes.BuildScratchSize))
            {
                _khr.DestroyAccelerationStructure(_ctx.Device, blas, null);
                ReleaseArenaSpace(arena, offset, size);
                return null;
            }

            buildInfo.DstAccelerationStructure = blas;
            // Every build reuses the same scratch memory.
            buildInfo.ScratchData = new DeviceOrHostAddressKHR { DeviceAddress = _scratchAddress };
            var range = new AccelerationStructureBuildRangeInfoKHR
            {
                PrimitiveCount = primitiveCount,
                PrimitiveOffset = 0,
                FirstVertex = 0,
                TransformOffset = 0,
            };
            var pRange = &range;
            _khr.CmdBuildAccelerationStructures(cmd, 1, &buildInfo, &pRange);

            // This barrier orders each build's scratch use against the next build. Vulkan counts
            // scratch access as acceleration-structure read/write, so without it two builds could
            // overwrite each other's scratch.
            var barrier = new MemoryBarrier
            {
                SType = StructureType.MemoryBarrier,
                SrcAccessMask = AccessFlags.AccelerationStructureWriteBitKhr,
                DstAccessMask = AccessFlags.AccelerationStructureReadBitKhr | AccessFlags.AccelerationStructureWriteBitKhr,
            };
            _ctx.Api.CmdPipelineBarrier(cmd,
                PipelineStageFlags.AccelerationStructureBuildBitKhr,
                PipelineStageFlags.AccelerationStructureBuildBitKhr,
                0, 1, &barrier, 0, null, 0, null);

            var addressInfo = new AccelerationStructureDeviceAddressInfoKHR
            {
                SType = StructureType.AccelerationStructureDeviceAddressInfoKhr,
                AccelerationStructure = blas,
            };
            // The address placed into instance references for the TLAS.
            ulong address = _khr.GetAccelerationStructureDeviceAddress(_ctx.Device, &addressInfo);

            _blasBytes += size;
            return new Blas
            {
                Stamp = stamp,
                Handle = blas,
                Address = address,
                Arena = arena,
                Offset = offset,
                Size = size,
                Triangles = (int)primitiveCount,
            };
        }

        /// <summary>
        /// Rounds up to a multiple of alignment, which must be nonzero. Align(1000, 256) = 1024,
        /// and Align(1024, 256) stays 1024.
        /// </summary>
        private static ulong Align(ulong value, ulong alignment) =>
            ((value + alignment - 1) / alignment) * alignment;

        /// <summary>
        /// Computed once and cached; zero means not yet computed. A 8 GiB heap gives 2 GiB. A 1 GiB
        /// heap gives 256 MiB, which is raised to the 512 MiB floor. An unknown heap (0) also gives
        /// 512 MiB.
        /// </summary>
        private ulong BlasBudget
        {
            get
            {
                if (_blasBudget != 0) return _blasBudget;
                ulong heap = _ctx.DeviceLocalHeapBytes;
                _blasBudget = heap == 0
                    ? FallbackBlasBudget
                    : Math.Max(FallbackBlasBudget, (ulong)(heap * BlasVramShare));
                return _blasBudget;
            }
        }

        /// <summary>
        /// First fit across arenas in list order. In each arena the free list is scanned, then the
        /// bump space. Only when no arena fits is a new one made, subject to BlasBudget and the
        /// device memory check. For example, a 300 KiB request against a free entry (0, 1 MiB)
        /// takes offset 0 and leaves (300 KiB, 724 KiB) in the list.
        /// </summary>
        private bool TryAllocateArenaSpace(ulong size, out Arena arena, out ulong offset)
        {
            foreach (var candidate in _arenas)
            {
                for (int i = 0; i < candidate.Free.Count; i++)
                {
                    var (freeOffset, freeSize) = candidate.Free[i];
                    if (freeSize < size) continue;
                    // Split: the unused tail goes back as a new entry at the end of the list.
                    candidate.Free.RemoveAt(i);
                    if (freeSize > size)
                        candidate.Free.Add((freeOffset + size, freeSize - size));
                    candidate.Live++;
                    arena = candidate;
                    offset = freeOffset;
                    return true;
                }
                if (candidate.Capacity - candidate.Bump >= size)
                {
                    offset = candidate.Bump;
                    candidate.Bump += size;
                    candidate.Live++;
                    arena = candidate;
                    return true;
                }
            }

            // Counts reserved capacity, not live bytes, against BlasBudget, so a mostly empty
            // arena still counts in full.
            ulong capacity = Math.Max(ArenaBytes, size);
            ulong totalReserved = 0;
            foreach (var existing in _arenas) totalReserved += existing.Capacity;
            // A refusal here marks a budget rejection. The warning is logged once until
            // ReleaseAllMeshBlasLocked resets _budgetWarned.
            if (totalReserved + capacity > BlasBudget || !ArenaGrowthFitsDeviceBudget(capacity))
            {
                _lastBuildRejectedByBudget = true;
                if (!_budgetWarned)
                {
                    _budgetWarned = true;
                    Logger.Warn("VkSceneRayTracing: бюджет видеопамяти под BLAS исчерпан ({Used} MB из {Budget} MB) — остальные меши в отражении трассировкой не участвуют",
                        totalReserved / (1024UL * 1024), BlasBudget / (1024UL * 1024));
                }
                arena = null;
                offset = 0;
                return false;
            }

            // A plain allocation failure is not marked as a budget rejection, so that stamp is not
            // retried later.
            if (!_ctx.TryCreateDeviceLocalBuffer(capacity,
                    BufferUsageFlags.AccelerationStructureStorageBitKhr | BufferUsageFlags.ShaderDeviceAddressBit,
                    out var buffer, out var memory))
            {
                Logger.Warn("VkSceneRayTracing: арена BLAS на {MB} MB не выделилась", capacity / (1024UL * 1024));
                arena = null;
                offset = 0;
                return false;
            }
            // The request takes offset 0 of the new arena, hence Bump = size and Live = 1.
            arena = new Arena
            {
                Buffer = buffer,
                Memory = memory,
                Address = _ctx.GetBufferDeviceAddress(buffer),
                Capacity = capacity,
                Bump = size,
                Live = 1,
            };
            _arenas.Add(arena);
            offset = 0;
            Logger.Info("VkSceneRayTracing: арена BLAS #{N} на {MB} MB", _arenas.Count, capacity / (1024UL * 1024));
            return true;
        }

        /// <summary>
        /// Returns one range. When the last live range goes, the arena leaves _arenas and its
        /// buffer goes to deferred destruction; its ranges are not tracked any further.
        /// </summary>
        private void ReleaseArenaSpace(Arena arena, ulong offset, ulong size)
        {
            arena.Live--;
            if (arena.Live <= 0)
            {
                arena.Live = 0;
                arena.Bump = 0;
                arena.Free.Clear();
                if (_arenas.Remove(arena))
                    _ctx.DeferDestroyBuffer(arena.Buffer, arena.Memory);
                return;
            }
            arena.Free.Add((offset, size));
        }

        /// <summary>
        /// Idempotent through Dead. The handle goes to the deferred queue, while the arena range is
        /// returned at once so the next allocation can use it.
        /// </summary>
        private unsafe void DestroyBlasDeferred(Blas blas)
        {
            if (blas.Dead) return;
            blas.Dead = true;
            var handle = blas.Handle;
            var ext = _khr;
            var device = _ctx.Device;
            _ctx.DeferAction(() => ext.DestroyAccelerationStructure(device, handle, null));
            ReleaseArenaSpace(blas.Arena, blas.Offset, blas.Size);
            // Clamped so the running total never wraps below zero.
            _blasBytes -= Math.Min(_blasBytes, blas.Size);
            // Freed memory may now fit meshes rejected earlier, so all of them become eligible at
            // once.
            _rejected.Clear();
        }

        /// <summary>
        /// Guarantees scratch of at least bytes starting at an address aligned to the device's
        /// scratch alignment. A false return means allocation failed and no scratch buffer remains.
        /// </summary>
        private bool EnsureScratch(ulong bytes)
        {
            ulong alignment = Math.Max(1UL, _ctx.AccelerationStructureScratchAlignment);
            // One extra alignment of room leaves bytes available after the start address is
            // rounded up.
            ulong needed = bytes + alignment;
            if (_scratch.Handle != 0 && _scratchCapacity >= needed) return true;

            // The old buffer may already be used by builds recorded this frame, so it goes to
            // deferred destruction rather than being destroyed at once.
            if (_scratch.Handle != 0)
                _ctx.DeferDestroyBuffer(_scratch, _scratchMemory);

            // Grows at least to double the old size, with a 16 MiB floor. The first request for 1
            // MiB plus a 128-byte alignment gets 16 MiB; a later 40 MiB request after that gets 40
            // MiB plus alignment.
            ulong capacity = Math.Max(needed, Math.Max(_scratchCapacity * 2, GeometrySlabBytes));
            if (!_ctx.TryCreateDeviceLocalBuffer(capacity,
                    BufferUsageFlags.StorageBufferBit | BufferUsageFlags.ShaderDeviceAddressBit,
                    out _scratch, out _scratchMemory))
            {
                _scratch = default;
                _scratchMemory = default;
                _scratchCapacity = 0;
                Logger.Warn("VkSceneRayTracing: scratch-буфер на {MB} MB не выделился", capacity / (1024UL * 1024));
                return false;
            }
            _scratchCapacity = capacity;
            _scratchAddress = Align(_ctx.GetBufferDeviceAddress(_scratch), alignment);
            return true;
        }

        /// <summary>
        /// Grows the mapped instance and records buffers together to a power-of-two capacity of at
        /// least count. Old contents are not carried over, and _generation is bumped. Starting from
        /// capacity 0, count 600 goes 256, 512, 1024, which makes the instance buffer 1024 × 64 × 2
        /// = 131072 bytes.
        /// </summary>
        private unsafe void EnsureInstanceBuffers(int count)
        {
            if (_instanceBuffer.Handle != 0 && _instanceCapacity >= count) return;

            int newCap = Math.Max(256, _instanceCapacity);
            while (newCap < count) newCap *= 2;

            // Old memory is unmapped now, but the buffers themselves are destroyed deferred.
            if (_instanceBuffer.Handle != 0)
            {
                _ctx.Api.UnmapMemory(_ctx.Device, _instanceMemory);
                _ctx.DeferDestroyBuffer(_instanceBuffer, _instanceMemory);
            }
            if (_records.Handle != 0)
            {
                _ctx.Api.UnmapMemory(_ctx.Device, _recordsMemory);
                _ctx.DeferDestroyBuffer(_records, _recordsMemory);
            }

            ulong instanceBytes = (ulong)newCap * InstanceBytes * 2;
            void* mapped;
            (_instanceBuffer, _instanceMemory) = _ctx.CreateBufferWithDeviceAddress(instanceBytes,
                BufferUsageFlags.AccelerationStructureBuildInputReadOnlyBitKhr,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            _ctx.Api.MapMemory(_ctx.Device, _instanceMemory, 0, instanceBytes, 0, &mapped);
            _instanceMapped = (nint)mapped;
            // Zero-filled, so unwritten instances and records start as all-zero bytes.
            Unsafe.InitBlock(mapped, 0, (uint)instanceBytes);
            _instanceAddress = _ctx.GetBufferDeviceAddress(_instanceBuffer);

            ulong recordBytes = (ulong)newCap * RecordBytes * 2;
            (_records, _recordsMemory) = _ctx.CreateBuffer(recordBytes,
                BufferUsageFlags.StorageBufferBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            _ctx.Api.MapMemory(_ctx.Device, _recordsMemory, 0, recordBytes, 0, &mapped);
            _recordsMapped = (nint)mapped;
            Unsafe.InitBlock(mapped, 0, (uint)recordBytes);

            _instanceCapacity = newCap;
            _recordsCapacity = newCap;
            _generation++;
        }

        /// <summary>
        /// Creates the minimal instance buffers and TLAS ahead of the first frame; errors are
        /// logged instead of thrown.
        /// </summary>
        public void EnsureResources()
        {
            if (_disposed) return;
            lock (_lock)
            {
                try
                {
                    EnsureInstanceBuffers(1);
                    EnsureTlas(1);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "VkSceneRayTracing: ресурсы TLAS не завелись");
                }
            }
        }

        /// <summary>
        /// Makes sure a TLAS exists for at least count instances, with matching scratch. If the
        /// TLAS already fits, only scratch is checked. Otherwise capacity grows by doubling from
        /// 256, the sizes for that many instances are queried, the old TLAS and buffer go to
        /// deferred destruction, and a new one is created.
        /// </summary>
        private unsafe bool EnsureTlas(int count)
        {
            if (_tlas.Handle != 0 && _tlasCapacity >= count) return EnsureScratch(_tlasScratchBytes);

            int newCap = Math.Max(256, _tlasCapacity);
            while (newCap < count) newCap *= 2;

            var instances = new AccelerationStructureGeometryInstancesDataKHR
            {
                SType = StructureType.AccelerationStructureGeometryInstancesDataKhr,
                ArrayOfPointers = false,
            };
            var geometry = new AccelerationStructureGeometryKHR
            {
                SType = StructureType.AccelerationStructureGeometryKhr,
                GeometryType = GeometryTypeKHR.InstancesKhr,
                Geometry = new AccelerationStructureGeometryDataKHR { Instances = instances },
            };
            var buildInfo = new AccelerationStructureBuildGeometryInfoKHR
            {
                SType = StructureType.AccelerationStructureBuildGeometryInfoKhr,
                Type = AccelerationStructureTypeKHR.TopLevelKhr,
                Flags = BuildAccelerationStructureFlagsKHR.PreferFastTraceBitKhr,
                Mode = BuildAccelerationStructureModeKHR.BuildKhr,
                GeometryCount = 1,
                PGeometries = &geometry,
            };

            var sizes = new AccelerationStructureBuildSizesInfoKHR
            {
                SType = StructureType.AccelerationStructureBuildSizesInfoKhr,
            };
            uint maxPrim = (uint)newCap;
            _khr.GetAccelerationStructureBuildSizes(_ctx.Device, AccelerationStructureBuildTypeKHR.DeviceKhr,
                &buildInfo, &maxPrim, &sizes);

            // The old TLAS is released before the new buffer exists. If the steps below fail, no
            // TLAS remains and TlasReady reports false.
            if (_tlas.Handle != 0)
            {
                var old = _tlas;
                var ext = _khr;
                var device = _ctx.Device;
                _ctx.DeferAction(() => ext.DestroyAccelerationStructure(device, old, null));
                _ctx.DeferDestroyBuffer(_tlasBuffer, _tlasMemory);
                _tlas = default;
            }

            if (!_ctx.TryCreateDeviceLocalBuffer(Align(sizes.AccelerationStructureSize, AsAlignment),
                    BufferUsageFlags.AccelerationStructureStorageBitKhr | BufferUsageFlags.ShaderDeviceAddressBit,
                    out _tlasBuffer, out _tlasMemory))
            {
                Logger.Warn("VkSceneRayTracing: буфер TLAS на {KB} KB не выделился",
                    sizes.AccelerationStructureSize / 1024);
                return false;
            }

            var ciTlas = new AccelerationStructureCreateInfoKHR
            {
                SType = StructureType.AccelerationStructureCreateInfoKhr,
                Buffer = _tlasBuffer,
                Offset = 0,
                Size = sizes.AccelerationStructureSize,
                Type = AccelerationStructureTypeKHR.TopLevelKhr,
            };
            AccelerationStructureKHR tlas;
            var r = _khr.CreateAccelerationStructure(_ctx.Device, &ciTlas, null, &tlas);
            if (r != Result.Success)
            {
                Logger.Warn("VkSceneRayTracing: vkCreateAccelerationStructureKHR (TLAS) → {Result}", r);
                // The buffer is released, and _tlasCapacity keeps its old value because the new
                // capacity is never recorded.
                _ctx.DeferDestroyBuffer(_tlasBuffer, _tlasMemory);
                _tlasBuffer = default;
                return false;
            }

            _tlas = tlas;
            _tlasCapacity = newCap;
            // Stored so later calls with enough capacity can still make sure scratch covers a TLAS
            // build.
            _tlasScratchBytes = sizes.BuildScratchSize;
            _generation++;
            Logger.Info("VkSceneRayTracing: TLAS на {N} экземпляров ({KB} KB)",
                newCap, sizes.AccelerationStructureSize / 1024);
            return EnsureScratch(_tlasScratchBytes);
        }

        /// <summary>
        /// Logs a one-line summary at most every 5 s, and only when the text differs from the last
        /// logged one.
        /// </summary>
        private void Report(double prologueMs)
        {
            long now = Environment.TickCount64;
            if (now - _lastReportTicks < 5000) return;
            _lastReportTicks = now;

            string summary = $"BLAS {_blas.Count} ({_blasBytes / (1024 * 1024)} MB, арен {_arenas.Count}), " +
                $"в очереди {_buildQueue.Count}, экземпляров {_instanceCount}, tlas={(TlasReady ? "готов" : "пуст")}, " +
                $"текстур {_textureSlots.Count}, кубиков приборов {FixtureCount}, мелких мешей {_smallGeometry.Count}" +
                (_rejected.Count > 0 ? $", мешей мимо бюджета {_rejected.Count}" : string.Empty);
            if (summary == _lastReport) return;
            _lastReport = summary;
            Logger.Info("Трассировка сцены: {Report}, пролог {Ms:F1} мс", summary, prologueMs);
        }

        /// <summary>
        /// Releases everything immediately instead of deferring. Texture eviction and mesh cache
        /// events are detached first, so no callback touches state that is being torn down.
        /// </summary>
        public unsafe void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Failures while unsubscribing are ignored, so disposal always continues.
            try { _ctx.SceneMeshCache.Evicted -= OnEntryEvicted; } catch { }
            DisposeTextureTable();

            var api = _ctx.Api;
            var device = _ctx.Device;
            lock (_lock)
            {
                DisposeFixtures();
                DisposeSmallGeometry();
                foreach (var blas in _blas.Values)
                {
                    // BLAS already marked Dead have their destruction queued elsewhere and are
                    // skipped.
                    if (blas.Dead) continue;
                    if (blas.Handle.Handle != 0)
                        _khr.DestroyAccelerationStructure(device, blas.Handle, null);
                }
                _blas.Clear();
                if (_tlas.Handle != 0)
                {
                    _khr.DestroyAccelerationStructure(device, _tlas, null);
                    _tlas = default;
                }
                // Arena buffers are freed directly; BLAS still in them were destroyed just above.
                foreach (var arena in _arenas)
                {
                    api.DestroyBuffer(device, arena.Buffer, null);
                    api.FreeMemory(device, arena.Memory, null);
                }
                _arenas.Clear();
                DestroyBuffer(ref _tlasBuffer, ref _tlasMemory, false);
                DestroyBuffer(ref _scratch, ref _scratchMemory, false);
                // The instance and records buffers are mapped, so they are unmapped before being
                // freed.
                DestroyBuffer(ref _instanceBuffer, ref _instanceMemory, true);
                DestroyBuffer(ref _records, ref _recordsMemory, true);
            }
        }

        /// <summary>
        /// Frees a buffer and its memory, unmapping first when asked, then clears both handles so a
        /// second call does nothing.
        /// </summary>
        private unsafe void DestroyBuffer(ref Buffer buffer, ref DeviceMemory memory, bool mapped)
        {
            if (buffer.Handle == 0) return;
            if (mapped) _ctx.Api.UnmapMemory(_ctx.Device, memory);
            _ctx.Api.DestroyBuffer(_ctx.Device, buffer, null);
            _ctx.Api.FreeMemory(_ctx.Device, memory, null);
            buffer = default;
            memory = default;
        }

        /// <summary>
        /// Runs once, on first use. It fills the free stack and registers for texture evictions.
        /// </summary>
        private void InitTextureTable()
        {
            if (_slotsInitialized) return;
            _slotsInitialized = true;
            // Pushed in descending order, so slot 1 is popped first. Slot 0 is never pushed.
            for (int i = MaxTextures - 1; i >= 1; i--) _freeSlots.Push(i);
            _textureEvictionCallback = OnTextureEvicted;
            _ctx.RegisterTextureEviction(_textureEvictionCallback);
        }

        public int TextureCount
        {
            get { lock (_lock) return _textureSlots.Count; }
        }

        /// <summary>
        /// Copies live slot and texture pairs under the lock, skipping empty slots and disposed
        /// textures.
        /// </summary>
        public List<(int Slot, VkTexture Texture)> TextureSlotsSnapshot()
        {
            var result = new List<(int, VkTexture)>();
            lock (_lock)
            {
                for (int slot = 1; slot < MaxTextures; slot++)
                {
                    var entry = _slots[slot];
                    if (entry?.Texture == null || entry.Texture.IsDisposed) continue;
                    result.Add((slot, entry.Texture));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the bindless slot for a texture, or 0 for null, disposed, or when the table is
        /// full. Known textures get their LastUsedFrame refreshed. New ones take a slot from the
        /// stack, first forcing a sweep if the stack is empty, and bump _generation.
        /// </summary>
        private uint SlotFor(VkTexture texture, long frame)
        {
            if (texture == null || texture.IsDisposed) return 0;
            InitTextureTable();
            if (_textureSlots.TryGetValue(texture, out int slot))
            {
                _slots[slot].LastUsedFrame = frame;
                return (uint)slot;
            }
            if (_freeSlots.Count == 0)
            {
                // A forced sweep frees dead slots and slots idle for more than 600 frames before
                // giving up.
                SweepTextureSlotsLocked(frame, force: true);
                if (_freeSlots.Count == 0)
                {
                    if (!_textureTableWarned)
                    {
                        _textureTableWarned = true;
                        Logger.Warn("VkSceneRayTracing: bindless-таблица текстур полна ({Max}) — остальные слоты в отражении лучом идут средним серым", MaxTextures);
                    }
                    return 0;
                }
            }
            slot = _freeSlots.Pop();
            _slots[slot] = new TextureSlot { Texture = texture, DebugId = texture.DebugId, LastUsedFrame = frame };
            _textureSlots[texture] = slot;
            _generation++;
            return (uint)slot;
        }

        /// <summary>
        /// Runs every 128 frames unless forced. It frees slots whose texture is gone or disposed,
        /// or that went unused for more than TextureIdleFrames; at frame 1000, a slot last used at
        /// frame 399 is freed and one used at 400 is kept.
        /// </summary>
        private void SweepTextureSlotsLocked(long frame, bool force)
        {
            if (!force && frame - _lastTextureSweepFrame < 128) return;
            _lastTextureSweepFrame = frame;
            for (int slot = 1; slot < MaxTextures; slot++)
            {
                var entry = _slots[slot];
                if (entry == null) continue;
                bool dead = entry.Texture == null || entry.Texture.IsDisposed;
                bool idle = frame - entry.LastUsedFrame > TextureIdleFrames;
                if (dead || idle) ReleaseSlotLocked(slot);
            }
        }

        /// <summary>
        /// Clears both maps and returns the slot to the stack. _generation changes, so any copy of
        /// the table is refreshed.
        /// </summary>
        private void ReleaseSlotLocked(int slot)
        {
            var entry = _slots[slot];
            if (entry == null) return;
            if (entry.Texture != null) _textureSlots.Remove(entry.Texture);
            _slots[slot] = null;
            _freeSlots.Push(slot);
            _generation++;
        }

        /// <summary>
        /// Called by the context when a texture is evicted. It releases every slot with that
        /// DebugId and marks the TLAS dirty so the next prologue rebuilds it.
        /// </summary>
        private void OnTextureEvicted(int debugId)
        {
            if (_disposed) return;
            lock (_lock)
            {
                for (int slot = 1; slot < MaxTextures; slot++)
                {
                    var entry = _slots[slot];
                    if (entry == null || entry.DebugId != debugId) continue;
                    ReleaseSlotLocked(slot);
                    _pendingDirty = true;
                }
                // The fixture texture is matched by DebugId too, and cleared.
                if (_fixtureTexture != null && _fixtureTexture.DebugId == debugId)
                {
                    _fixtureTexture = null;
                    _generation++;
                }
            }
        }

        /// <summary>
        /// Unregisters the eviction callback; failures are ignored so disposal goes on.
        /// </summary>
        private void DisposeTextureTable()
        {
            if (_textureEvictionCallback != null)
            {
                try { _ctx.UnregisterTextureEviction(_textureEvictionCallback); }
                catch { }
                _textureEvictionCallback = null;
            }
        }

        /// <summary>
        /// Hides a fixture texture that has since been disposed.
        /// </summary>
        public VkTexture FixtureTexture
        {
            get
            {
                var tex = _fixtureTexture;
                return (tex != null && !tex.IsDisposed) ? tex : null;
            }
        }

        /// <summary>
        /// Counts fixtures only while their BLAS are in the TLAS.
        /// </summary>
        public int FixtureCount => _fixtureInTlas && _fixtureBuilt != null ? _fixtureBuilt.Count : 0;

        /// <summary>
        /// Takes a fixture instance array (96 bytes each) and prepares a pending set for the next
        /// prologue. Data is borrowed from the light-instance cache when an entry with enough
        /// instances exists; otherwise small sets are copied at once and large ones first wait for
        /// the cache. An AABB buffer is always written here. A pending set replaces any earlier
        /// pending one, and repeat calls for the same stamp and margin return early.
        /// </summary>
        public unsafe void SetFixtureInstances(nint instances, int count, long stamp, VkTexture lightTexture)
        {
            if (_disposed) return;
            long frame = _ctx.FrameCounter;
            lock (_lock)
            {
                // The light texture is updated before any early return, so it changes even when no
                // instances are passed.
                if (!ReferenceEquals(_fixtureTexture, lightTexture))
                {
                    _fixtureTexture = lightTexture;
                    _generation++;
                }
                if (instances == nint.Zero || count <= 0 || stamp == 0) return;

                // Counts as a sighting for staleness even when nothing is rebuilt below.
                _fixtureLastSeenFrame = frame;
                float margin = _fixtureBlurMargin;

                // Same stamp and margin as what is built. The only action is dropping the built
                // set when its cache data has gone away.
                if (_fixtureBuilt != null && _fixtureBuilt.Stamp == stamp && _fixtureBuilt.Margin == margin)
                {
                    if (_fixtureBuilt.UsesCache && !_ctx.LightInstanceCache.TryGet(stamp, out _))
                    {
                        DropBuiltFixturesLocked();
                    }
                    return;
                }
                if (_fixturePending != null && _fixturePending.Stamp == stamp && _fixturePending.Margin == margin) return;
                if (_fixtureSkippedStamp == stamp) return;

                // Too many instances: the stamp is marked skipped, so later calls with it return
                // at once.
                if (count > MaxFixtureInstances)
                {
                    _fixtureSkippedStamp = stamp;
                    Logger.Warn("VkSceneRayTracing: приборов {Count} — больше потолка {Max}, в отражении лучом их кубики не участвуют", count, MaxFixtureInstances);
                    return;
                }

                ulong srcBytes = (ulong)count * FixtureInstanceBytes;
                ulong dataAddress = 0;
                bool usesCache = false;
                Buffer own = default;
                DeviceMemory ownMemory = default;

                // The cache entry must have a device address and at least count instances to be
                // borrowed.
                if (_ctx.LightInstanceCache.TryGet(stamp, out var cacheEntry)
                    && cacheEntry.DeviceAddress != 0 && cacheEntry.Count >= count)
                {
                    dataAddress = cacheEntry.DeviceAddress;
                    usesCache = true;
                }
                else
                {
                    // 4 MiB is about 43,690 instances. For example 50,000 instances (4,800,000
                    // bytes) wait, while 10,000 are copied at once.
                    if (srcBytes >= 4UL * 1024 * 1024)
                    {
                        if (_fixtureWaitStamp != stamp)
                        {
                            _fixtureWaitStamp = stamp;
                            _fixtureWaitFrames = 0;
                        }
                        // Counts calls, not frames. The 31st call with the same stamp stops
                        // waiting.
                        if (++_fixtureWaitFrames <= FixtureCacheWaitFrames) return;
                        // After waiting, sets above 256 MiB are skipped. 3,000,000 instances
                        // (288,000,000 bytes) land here.
                        if (srcBytes > FixtureOwnCopyLimit)
                        {
                            _fixtureSkippedStamp = stamp;
                            Logger.Warn("VkSceneRayTracing: инстансы приборов ({MB} MB) не попали в VRAM-кэш — в отражении лучом их кубики не участвуют", srcBytes / (1024UL * 1024));
                            return;
                        }
                    }
                    // The copy goes into a host-visible buffer, so the GPU reads it by device
                    // address; it is unmapped right after the copy.
                    try
                    {
                        (own, ownMemory) = _ctx.CreateBufferWithDeviceAddress(srcBytes,
                            BufferUsageFlags.StorageBufferBit,
                            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
                        void* mapped;
                        _ctx.Api.MapMemory(_ctx.Device, ownMemory, 0, srcBytes, 0, &mapped);
                        System.Buffer.MemoryCopy((void*)instances, mapped, srcBytes, srcBytes);
                        _ctx.Api.UnmapMemory(_ctx.Device, ownMemory);
                        dataAddress = _ctx.GetBufferDeviceAddress(own);
                    }
                    catch (Exception ex)
                    {
                        _fixtureSkippedStamp = stamp;
                        Logger.Warn(ex, "VkSceneRayTracing: копия инстансов приборов не завелась");
                        return;
                    }
                }

                Buffer aabb = default;
                DeviceMemory aabbMemory = default;
                ulong aabbAddress;
                // Boxes are computed on the CPU from the source array even when the instance data
                // itself comes from the cache.
                try
                {
                    ulong aabbBytes = (ulong)count * AabbBytes;
                    (aabb, aabbMemory) = _ctx.CreateBufferWithDeviceAddress(aabbBytes,
                        BufferUsageFlags.AccelerationStructureBuildInputReadOnlyBitKhr,
                        MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
                    void* mapped;
                    _ctx.Api.MapMemory(_ctx.Device, aabbMemory, 0, aabbBytes, 0, &mapped);
                    WriteFixtureAabbs((float*)instances, count, (float*)mapped, margin);
                    _ctx.Api.UnmapMemory(_ctx.Device, aabbMemory);
                    aabbAddress = _ctx.GetBufferDeviceAddress(aabb);
                }
                catch (Exception ex)
                {
                    // Only an own copy is released; borrowed cache data is not touched.
                    if (own.Handle != 0) _ctx.DeferDestroyBuffer(own, ownMemory);
                    _fixtureSkippedStamp = stamp;
                    Logger.Warn(ex, "VkSceneRayTracing: буфер AABB приборов не завёлся");
                    return;
                }

                // A newer set replaces one that was never built.
                if (_fixturePending != null) DestroyFixtureSetDeferred(_fixturePending);
                _fixturePending = new FixtureSet
                {
                    Stamp = stamp,
                    Count = count,
                    PixelCount = LeadingPixelCount((float*)instances, count),
                    Aabb = aabb, AabbMemory = aabbMemory, AabbAddress = aabbAddress,
                    Own = own, OwnMemory = ownMemory,
                    DataAddress = dataAddress, UsesCache = usesCache, Margin = margin,
                };
                // Waiting state is reset once a set is ready.
                _fixtureDirty = true;
                _fixtureWaitStamp = 0;
            }
        }

        /// <summary>
        /// Counts leading instances whose float 11 exceeds 0.5. The scan stops at the first one
        /// that does not, so pixels must come first in the array; flags 1, 1, 0, 1 give 2.
        /// </summary>
        internal static unsafe int LeadingPixelCount(float* src, int count)
        {
            int pixels = 0;
            while (pixels < count && src[pixels * 24 + 11] > 0.5f) pixels++;
            return pixels;
        }

        /// <summary>
        /// Writes one world-space box of six floats (min xyz, max xyz) per 24-float instance.
        /// Floats 0-2 are the centre, 4-6 are full sizes that are halved and floored at 0.05, and
        /// 12-14, 16-18, 20-22 are axis vectors. Each box extent adds the absolute axis components
        /// weighted by the half sizes, then the margin; an axis-aligned unit cube with margin 0
        /// gives ±0.5.
        /// </summary>
        internal static unsafe void WriteFixtureAabbs(float* src, int count, float* dst, float margin = 0f)
        {
            // Negative or NaN margins count as 0.
            if (!(margin > 0f)) margin = 0f;
            for (int i = 0; i < count; i++)
            {
                float* d = src + i * 24;
                float cx = d[0], cy = d[1], cz = d[2];
                float h = MathF.Max(MathF.Abs(d[4]) * 0.5f, 0.05f);
                float w = MathF.Max(MathF.Abs(d[5]) * 0.5f, 0.05f);
                float dp = MathF.Max(MathF.Abs(d[6]) * 0.5f, 0.05f);
                float ax = MathF.Abs(d[12]) * h + MathF.Abs(d[16]) * w + MathF.Abs(d[20]) * dp;
                float ay = MathF.Abs(d[13]) * h + MathF.Abs(d[17]) * w + MathF.Abs(d[21]) * dp;
                float az = MathF.Abs(d[14]) * h + MathF.Abs(d[18]) * w + MathF.Abs(d[22]) * dp;
                // A zero, negative or NaN extent falls back to 0.05, so no box is empty or
                // invalid.
                if (!(ax > 0f) || float.IsNaN(ax)) ax = 0.05f;
                if (!(ay > 0f) || float.IsNaN(ay)) ay = 0.05f;
                if (!(az > 0f) || float.IsNaN(az)) az = 0.05f;
                float* o = dst + i * 6;
                ax += margin; ay += margin; az += margin;
                o[0] = cx - ax; o[1] = cy - ay; o[2] = cz - az;
                o[3] = cx + ax; o[4] = cy + ay; o[5] = cz + az;
            }
        }

        /// <summary>
        /// Keeps the fixture BLAS in line with the pending and built sets. It drops a built set
        /// whose cache data vanished, flips TLAS inclusion when staleness changes, and builds a
        /// pending set into a body BLAS and a pixel BLAS. The return value tells the prologue to
        /// rebuild the TLAS.
        /// </summary>
        private bool BuildFixtureBlasLocked(CommandBuffer cmd)
        {
            bool built = false;
            // Live means SetFixtureInstances saw data within the last 3 frames.
            bool live = _ctx.FrameCounter - _fixtureLastSeenFrame <= FixtureStaleFrames;

            if (_fixtureBuilt != null && _fixtureBuilt.UsesCache
                && !_ctx.LightInstanceCache.TryGet(_fixtureBuilt.Stamp, out _))
            {
                DropBuiltFixturesLocked();
                built = true;
            }
            if (_fixtureInTlas != (live && _fixtureBuilt != null))
            {
                _fixtureInTlas = live && _fixtureBuilt != null;
                built = true;
            }

            // Nothing pending: only the inclusion changes above can report a change.
            if (!_fixtureDirty || _fixturePending == null) return built;
            var set = _fixturePending;
            // Clamped, so a PixelCount out of range cannot make the body count negative.
            int pixels = Math.Clamp(set.PixelCount, 0, set.Count);
            int bodies = set.Count - pixels;
            Blas bodyBlas = null, pixelBlas = null;
            bool failed = false;
            try
            {
                // Pixels occupy the front of the AABB array, so bodies start at index pixels; the
                // pixel BLAS is tried only if the body BLAS succeeded.
                if (bodies > 0) failed |= (bodyBlas = CreateAndBuildAabbBlas(cmd, set, pixels, bodies)) == null;
                if (!failed && pixels > 0) failed |= (pixelBlas = CreateAndBuildAabbBlas(cmd, set, 0, pixels)) == null;
            }
            catch (Exception ex)
            {
                failed = true;
                Logger.Warn(ex, "VkSceneRayTracing: BLAS коробок приборов не построился");
            }
            // The pending set is consumed on success and on failure alike.
            _fixtureDirty = false;
            _fixturePending = null;
            // On failure, partial results are released and the stamp is marked skipped; the
            // previous built set stays in use.
            if (failed || (bodyBlas == null && pixelBlas == null))
            {
                if (bodyBlas != null) DestroyBlasDeferred(bodyBlas);
                if (pixelBlas != null) DestroyBlasDeferred(pixelBlas);
                DestroyFixtureSetDeferred(set);
                _fixtureSkippedStamp = set.Stamp;
                return built;
            }
            // Success replaces the previous BLAS and set in one step.
            if (_fixtureBlas != null) DestroyBlasDeferred(_fixtureBlas);
            if (_fixturePixelBlas != null) DestroyBlasDeferred(_fixturePixelBlas);
            if (_fixtureBuilt != null) DestroyFixtureSetDeferred(_fixtureBuilt);
            _fixtureBlas = bodyBlas;
            _fixturePixelBlas = pixelBlas;
            _fixtureBuilt = set;
            _fixtureInTlas = live;
            Logger.Info("VkSceneRayTracing: кубики приборов в TLAS — {Count} шт. (пикселей {Pixels}), BLAS {KB} KB, данные {Src}",
                set.Count, pixels, ((bodyBlas?.Size ?? 0) + (pixelBlas?.Size ?? 0)) / 1024,
                set.UsesCache ? "из VRAM-кэша" : "своей копией");
            return true;
        }

        /// <summary>
        /// Releases the built fixture BLAS and their set, and takes them out of the TLAS.
        /// </summary>
        private void DropBuiltFixturesLocked()
        {
            if (_fixtureBlas != null) DestroyBlasDeferred(_fixtureBlas);
            if (_fixturePixelBlas != null) DestroyBlasDeferred(_fixturePixelBlas);
            if (_fixtureBuilt != null) DestroyFixtureSetDeferred(_fixtureBuilt);
            _fixtureBlas = null;
            _fixturePixelBlas = null;
            _fixtureBuilt = null;
            _fixtureInTlas = false;
        }

        /// <summary>
        /// Builds one AABB BLAS over count boxes starting at index first. With first = 100, the
        /// data starts 2400 bytes into the AABB buffer.
        /// </summary>
        private unsafe Blas CreateAndBuildAabbBlas(CommandBuffer cmd, FixtureSet set, int first, int count)
        {
            var aabbs = new AccelerationStructureGeometryAabbsDataKHR
            {
                SType = StructureType.AccelerationStructureGeometryAabbsDataKhr,
                Data = new DeviceOrHostAddressConstKHR
                {
                    DeviceAddress = set.AabbAddress + (ulong)first * AabbBytes,
                },
                Stride = AabbBytes,
            };
            var geometry = new AccelerationStructureGeometryKHR
            {
                SType = StructureType.AccelerationStructureGeometryKhr,
                GeometryType = GeometryTypeKHR.AabbsKhr,
                Flags = GeometryFlagsKHR.OpaqueBitKhr,
                Geometry = new AccelerationStructureGeometryDataKHR { Aabbs = aabbs },
            };
            // The Blas records the negated set stamp.
            return BuildBlasFromGeometry(cmd, ref geometry, (uint)count, -set.Stamp);
        }

        /// <summary>
        /// Sends owned buffers to deferred destruction and clears the handles, so a repeat call
        /// does nothing.
        /// </summary>
        private void DestroyFixtureSetDeferred(FixtureSet set)
        {
            if (set == null) return;
            if (set.Aabb.Handle != 0) _ctx.DeferDestroyBuffer(set.Aabb, set.AabbMemory);
            if (set.Own.Handle != 0) _ctx.DeferDestroyBuffer(set.Own, set.OwnMemory);
            set.Aabb = default;
            set.Own = default;
        }

        /// <summary>
        /// Frees fixture sets and fixture BLAS at once. It is called only from Dispose, under the
        /// lock.
        /// </summary>
        private unsafe void DisposeFixtures()
        {
            var api = _ctx.Api;
            var device = _ctx.Device;
            foreach (var set in new[] { _fixturePending, _fixtureBuilt })
            {
                if (set == null) continue;
                if (set.Aabb.Handle != 0)
                {
                    api.DestroyBuffer(device, set.Aabb, null);
                    api.FreeMemory(device, set.AabbMemory, null);
                }
                if (set.Own.Handle != 0)
                {
                    api.DestroyBuffer(device, set.Own, null);
                    api.FreeMemory(device, set.OwnMemory, null);
                }
            }
            _fixturePending = null;
            _fixtureBuilt = null;

            foreach (var blas in new[] { _fixtureBlas, _fixturePixelBlas })
            {
                if (blas != null && !blas.Dead && blas.Handle.Handle != 0)
                    _khr.DestroyAccelerationStructure(device, blas.Handle, null);
            }
            _fixtureBlas = null;
            _fixturePixelBlas = null;
        }

        /// <summary>
        /// Any frame with instances resets the idle timer and re-arms the one-time idle release.
        /// </summary>
        private void NoteInstancesSeenLocked(int count)
        {
            if (count <= 0) return;
            _lastInstancesTicks = Environment.TickCount64;
            _idleReleased = false;
        }

        /// <summary>
        /// Releases all mesh BLAS once after 20 s without instances. Separately, at most once per
        /// second, it releases them while video memory is under pressure. Returns true when BLAS
        /// were dropped, which forces a TLAS rebuild.
        /// </summary>
        private bool ReleaseWhenIdleOrPressedLocked()
        {
            long now = Environment.TickCount64;
            if (!_idleReleased && now - _lastInstancesTicks > IdleReleaseMs)
            {
                _idleReleased = true;
                return ReleaseAllMeshBlasLocked($"3D-просмотр не рисуется {IdleReleaseMs / 1000} с");
            }

            // The pressure check is throttled to once per second.
            if (now - _lastPressureCheckTicks < PressureCheckMs) return false;
            _lastPressureCheckTicks = now;
            if (!_ctx.TryGetDeviceLocalMemory(out long usage, out long budget)) return false;
            if (!VideoMemoryBudgetRule.IsUnderPressure(usage, budget))
            {
                // The hold is lifted only when usage also fits growth of zero bytes, which can be
                // stricter than not being under pressure.
                if (_pressureHold && VideoMemoryBudgetRule.FitsGrowth(usage, budget, 0)) _pressureHold = false;
                return false;
            }
            _pressureHold = true;
            // Under pressure with nothing to drop, no release is logged.
            if (_blas.Count == 0) return false;
            return ReleaseAllMeshBlasLocked($"не хватает видеопамяти: процесс занял {usage / (1024 * 1024)} MB из бюджета {budget / (1024 * 1024)} MB");
        }

        /// <summary>
        /// Destroys every mesh BLAS and empties the build queue with its bookkeeping. Scratch is
        /// released only when no fixture BLAS exist. Warning flags are reset so new budget limits
        /// are logged again, and the result is true only if some BLAS was dropped.
        /// </summary>
        private bool ReleaseAllMeshBlasLocked(string reason)
        {
            if (_blas.Count == 0 && _buildQueue.Count == 0) return false;
            int dropped = _blas.Count;
            ulong bytes = _blasBytes;
            foreach (var blas in new List<Blas>(_blas.Values))
                DestroyBlasDeferred(blas);
            _blas.Clear();
            _buildQueue.Clear();
            _queued.Clear();
            _traceIndexCounts.Clear();
            if (_scratch.Handle != 0 && _fixtureBlas == null && _fixturePixelBlas == null)
            {
                _ctx.DeferDestroyBuffer(_scratch, _scratchMemory);
                _scratch = default;
                _scratchMemory = default;
                _scratchCapacity = 0;
                _scratchAddress = 0;
            }
            _budgetWarned = false;
            _growthBlockedWarned = false;
            Logger.Info("VkSceneRayTracing: отпущено BLAS {Count} ({MB} MB), арен осталось {Arenas} — {Reason}",
                dropped, bytes / (1024 * 1024), _arenas.Count, reason);
            return dropped > 0;
        }

        /// <summary>
        /// Allows arena growth when the context cannot report memory use; otherwise asks
        /// VideoMemoryBudgetRule and logs a refusal once.
        /// </summary>
        private bool ArenaGrowthFitsDeviceBudget(ulong capacity)
        {
            if (!_ctx.TryGetDeviceLocalMemory(out long usage, out long budget)) return true;
            if (VideoMemoryBudgetRule.FitsGrowth(usage, budget, (long)capacity)) return true;
            if (!_growthBlockedWarned)
            {
                _growthBlockedWarned = true;
                Logger.Info("VkSceneRayTracing: новая арена BLAS не выделяется — процесс занял {Used} MB из бюджета {Budget} MB; остальные меши в отражении трассировкой не участвуют", usage / (1024 * 1024), budget / (1024 * 1024));
            }
            return false;
        }

        public int SmallGeometryCount { get { lock (_lock) return _smallGeometry.Count; } }

        private bool TryGetSmallGeometry(long stamp, out SmallGeometry geometry)
            => _smallGeometry.TryGetValue(stamp, out geometry);

        /// <summary>
        /// Keeps a copy of a small mesh's vertices and indices in a slab so it can be traced. Known
        /// stamps only have their frame refreshed. Nothing is stored without geometry, for stamps
        /// that already have a BLAS, or for meshes in the scene mesh cache. For example, 100
        /// vertices take 3200 bytes and 150 indices take 600, padded to 608, for 3808 bytes in all.
        /// </summary>
        private unsafe void TouchOrStoreSmallGeometryLocked(in RayTracedInstance src, long frame)
        {
            long stamp = src.ContentStamp;
            if (_smallGeometry.TryGetValue(stamp, out var existing))
            {
                existing.LastSeenFrame = frame;
                return;
            }
            if (!src.HasGeometry) return;
            if (_blas.ContainsKey(stamp)) return;
            if (_ctx.SceneMeshCache.TryGet(stamp, out _)) return;

            ulong vertexBytes = (ulong)src.VertexCount * VertexBytes;
            ulong indexBytes = (ulong)src.IndexCount * sizeof(uint);
            ulong region = Align(vertexBytes, GeometryAlign);
            ulong size = region + Align(indexBytes, GeometryAlign);
            if (!TryAllocateSlabSpace(size, out var slab, out ulong offset)) return;

            // The copy goes through the persistent mapping into host-coherent memory.
            byte* dst = (byte*)slab.Mapped + offset;
            System.Buffer.MemoryCopy((void*)src.Vertices, dst, vertexBytes, vertexBytes);
            System.Buffer.MemoryCopy((void*)src.Indices, dst + region, indexBytes, indexBytes);

            _smallGeometry[stamp] = new SmallGeometry
            {
                Slab = slab,
                Offset = offset,
                Size = size,
                VertexAddress = slab.Address + offset,
                IndexAddress = slab.Address + offset + region,
                VertexCount = src.VertexCount,
                IndexCount = src.IndexCount,
                LastSeenFrame = frame,
            };
        }

        /// <summary>
        /// Every 128 frames, it retires small meshes unseen for more than 600 frames.
        /// </summary>
        private void SweepSmallGeometryLocked(long frame)
        {
            if (frame - _lastSmallSweepFrame < 128) return;
            _lastSmallSweepFrame = frame;
            if (_smallGeometry.Count == 0) return;

            List<long> retired = null;
            foreach (var kv in _smallGeometry)
            {
                if (frame - kv.Value.LastSeenFrame <= SmallGeometryIdleFrames) continue;
                (retired ??= new List<long>()).Add(kv.Key);
            }
            if (retired == null) return;
            foreach (long stamp in retired)
            {
                var g = _smallGeometry[stamp];
                _smallGeometry.Remove(stamp);
                // Enqueued like a cache eviction, so the next prologue drops its BLAS as well.
                _evicted.Enqueue(stamp);
                // The slab range is returned only through the deferred queue, under the lock, so
                // work already recorded can still read the copy.
                _ctx.DeferAction(() =>
                {
                    lock (_lock) ReleaseSlabSpace(g.Slab, g.Offset, g.Size);
                });
            }
        }

        /// <summary>
        /// Same first-fit scheme as TryAllocateArenaSpace. A new slab is at least 16 MiB,
        /// host-visible and mapped for its whole life. An allocation error is caught, warned about
        /// once, and returns false.
        /// </summary>
        private unsafe bool TryAllocateSlabSpace(ulong size, out GeometrySlab slab, out ulong offset)
        {
            foreach (var candidate in _slabs)
            {
                for (int i = 0; i < candidate.Free.Count; i++)
                {
                    var (freeOffset, freeSize) = candidate.Free[i];
                    if (freeSize < size) continue;
                    candidate.Free.RemoveAt(i);
                    if (freeSize > size)
                        candidate.Free.Add((freeOffset + size, freeSize - size));
                    candidate.Live++;
                    slab = candidate;
                    offset = freeOffset;
                    return true;
                }
                if (candidate.Capacity - candidate.Bump >= size)
                {
                    offset = candidate.Bump;
                    candidate.Bump += size;
                    candidate.Live++;
                    slab = candidate;
                    return true;
                }
            }

            ulong capacity = Math.Max(GeometrySlabBytes, size);
            try
            {
                var (buffer, memory) = _ctx.CreateBufferWithDeviceAddress(capacity,
                    BufferUsageFlags.AccelerationStructureBuildInputReadOnlyBitKhr |
                    BufferUsageFlags.StorageBufferBit,
                    MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
                void* mapped;
                _ctx.Api.MapMemory(_ctx.Device, memory, 0, capacity, 0, &mapped);
                slab = new GeometrySlab
                {
                    Buffer = buffer,
                    Memory = memory,
                    Mapped = (nint)mapped,
                    Address = _ctx.GetBufferDeviceAddress(buffer),
                    Capacity = capacity,
                    Bump = size,
                    Live = 1,
                };
                _slabs.Add(slab);
                offset = 0;
                Logger.Info("VkSceneRayTracing: слаб геометрии мелких мешей #{N} на {MB} MB",
                    _slabs.Count, capacity / (1024UL * 1024));
                return true;
            }
            catch (Exception ex)
            {
                if (!_slabWarned)
                {
                    _slabWarned = true;
                    Logger.Warn(ex, "VkSceneRayTracing: слаб геометрии мелких мешей не завёлся — мелкие меши в отражении лучом не участвуют");
                }
                slab = null;
                offset = 0;
                return false;
            }
        }

        /// <summary>
        /// When the last range is released, the slab is reset to empty and kept for reuse;
        /// otherwise the range joins the free list.
        /// </summary>
        private static void ReleaseSlabSpace(GeometrySlab slab, ulong offset, ulong size)
        {
            slab.Live--;
            if (slab.Live <= 0)
            {
                slab.Live = 0;
                slab.Bump = 0;
                slab.Free.Clear();
                return;
            }
            slab.Free.Add((offset, size));
        }

        /// <summary>
        /// Unmaps and frees every slab at once and forgets all small meshes; called only from
        /// Dispose.
        /// </summary>
        private unsafe void DisposeSmallGeometry()
        {
            var api = _ctx.Api;
            var device = _ctx.Device;
            foreach (var slab in _slabs)
            {
                if (slab.Buffer.Handle == 0) continue;
                api.UnmapMemory(device, slab.Memory);
                api.DestroyBuffer(device, slab.Buffer, null);
                api.FreeMemory(device, slab.Memory, null);
            }
            _slabs.Clear();
            _smallGeometry.Clear();
        }
    }
}
