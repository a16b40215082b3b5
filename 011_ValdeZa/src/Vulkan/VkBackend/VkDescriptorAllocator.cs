/*
 * Hands out descriptor sets from one primary pool, which CreatePrimaryPool builds with the size
 * and pool sizes given to the constructor. When an allocation from it fails for any reason,
 * Allocate creates a new overflow pool of the same shape and retries there. Reset empties the
 * primary pool in place and queues the overflow pools for deferred destruction. DestroyAll and
 * Dispose destroy every pool immediately. Until CreatePrimaryPool has run, Allocate returns
 * ErrorInitializationFailed.
 */
using System;
using System.Collections.Generic;
using NLog;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Аллокатор наборов дескрипторов.
    /// </summary>
    /// <remarks>
    /// Аллокатор владеет одним основным пулом; запасной пул создаётся только тогда,
    /// когда выделение из основного не удалось.
    /// </remarks>
    internal sealed class VkDescriptorAllocator: IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly VkContext _ctx;
        private readonly int _maxSetsPerPool;
        private readonly DescriptorPoolSize[] _poolSizes;
        private DescriptorPool _primaryPool;
        /// <summary>
        /// Each Allocate that misses the primary pool adds a new pool here, without trying earlier
        /// overflow pools. They live until Reset or DestroyAll.
        /// </summary>
        private readonly List<DescriptorPool> _overflowPools = new List<DescriptorPool>();
        private bool _disposed;

        public VkDescriptorAllocator(VkContext ctx, int maxSetsPerPool, DescriptorPoolSize[] poolSizes)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _maxSetsPerPool = maxSetsPerPool;
            _poolSizes = poolSizes ?? throw new ArgumentNullException(nameof(poolSizes));
        }

        public void CreatePrimaryPool()
        {
            // Calling this again destroys the old primary pool, and the sets allocated from it,
            // before creating the new one.
            DestroyPrimaryPool();
            _primaryPool = CreatePool();
        }

        /// <summary>Набор из основного пула, при отказе из нового запасного пула.</summary>
        public unsafe Result Allocate(DescriptorSetLayout layout, out DescriptorSet set)
        {
            set = default;
            if (_primaryPool.Handle == 0)
                return Result.ErrorInitializationFailed;
            var setLayout = layout;
            var allocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _primaryPool,
                DescriptorSetCount = 1,
                PSetLayouts = &setLayout,
            };
            var result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out set);
            if (result == Result.Success)
                return result;

            // Any non-success result leads to the overflow attempt, not only pool exhaustion.
            var overflow = CreatePool();
            if (overflow.Handle == 0)
            {
                Logger.Warn("VkDescriptorAllocator: failed to create overflow pool");
                return Result.ErrorOutOfPoolMemory;
            }
            _overflowPools.Add(overflow);
            allocInfo.DescriptorPool = overflow;
            // The retry's result is returned as it is. The overflow pool stays listed even if this
            // allocation fails too.
            result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out set);
            return result;
        }

        /// <summary>Сбрасывает основной пул и отдаёт запасные пулы в отложенное уничтожение.</summary>
        public void Reset()
        {
            // Returns every set allocated from the primary pool to it, so none of those sets may
            // still be in use by the device. Overflow pools are not reset but queued for
            // destruction.
            if (_primaryPool.Handle != 0)
                _ctx.Api.ResetDescriptorPool(_ctx.Device, _primaryPool, 0);
            foreach (var pool in _overflowPools)
                if (pool.Handle != 0)
                    _ctx.DeferDestroyDescriptorPool(pool);
            _overflowPools.Clear();
        }

        public void DestroyAll()
        {
            DestroyPrimaryPool();
            foreach (var pool in _overflowPools)
                if (pool.Handle != 0)
                    _ctx.DestroyDescriptorPoolNow(pool);
            _overflowPools.Clear();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            DestroyAll();
        }

        private unsafe DescriptorPool CreatePool()
        {
            // Pins the array so its address can go into the create info for the duration of the
            // call.
            fixed (DescriptorPoolSize* sizes = _poolSizes)
            {
                var createInfo = new DescriptorPoolCreateInfo
                {
                    SType = StructureType.DescriptorPoolCreateInfo,
                    Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                    MaxSets = (uint)_maxSetsPerPool,
                    PoolSizeCount = (uint)_poolSizes.Length,
                    PPoolSizes = sizes,
                };
                var result = _ctx.Api.CreateDescriptorPool(_ctx.Device, &createInfo, null, out var pool);
                // A failed creation gives a zero handle, which Allocate checks before retrying.
                return result != Result.Success ? default : pool;
            }
        }

        private void DestroyPrimaryPool()
        {
            if (_primaryPool.Handle != 0)
            {
                _ctx.DestroyDescriptorPoolNow(_primaryPool);
                _primaryPool = default;
            }
        }
    }
}
