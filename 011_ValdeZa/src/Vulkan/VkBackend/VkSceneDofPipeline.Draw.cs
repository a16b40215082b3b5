/*
 * Records this pipeline's full-screen pass into a render pass that is already open, binding a
 * descriptor set that is reused while the same six slots come back. Draw checks its inputs, takes
 * the set from GetOrCreateSet while holding _setsLock, sets a viewport and scissor over the given
 * size, then binds the pipeline, the set and the push block and draws one triangle. GetOrCreateSet
 * reads and rebuilds the _sets cache and is called only under that lock.
 */
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkSceneDofPipeline
{
    /// <summary>
    /// Draws this mode's full-screen pass into the open pass over <paramref name="width"/> ×
    /// <paramref name="height"/>: the six slots bound to bindings 0 to 5 (a set cached by their
    /// texture ids and views), the push block and one triangle. False when the pipeline is invalid,
    /// slots are missing or no set can be had.
    /// </summary>
    public unsafe bool Draw(CommandBuffer cmd, int width, int height, ReadOnlySpan<Slot> slots, float* push)
    {
        if (!IsValid || slots.Length < Bindings || width <= 0 || height <= 0) return false;
        DescriptorSet set;
        lock (_setsLock)
            set = GetOrCreateSet(slots);
        // A zero handle is GetOrCreateSet's failure result, so nothing is recorded.
        if (set.Handle == 0) return false;

        var vk = _ctx.Api;
        var viewport = new Viewport { X = 0, Y = 0, Width = width, Height = height, MinDepth = 0f, MaxDepth = 1f };
        vk.CmdSetViewport(cmd, 0, 1, &viewport);
        var scissor = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)width, (uint)height));
        vk.CmdSetScissor(cmd, 0, 1, &scissor);
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
        vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _layout, 0, 1, &set, 0, null);
        vk.CmdPushConstants(cmd, _layout, ShaderStageFlags.FragmentBit, 0, PushConstantSize, push);
        vk.CmdDraw(cmd, 3, 1, 0, 0);
        _ctx.TrackDrawCall(3, 1);
        return true;
    }

    private unsafe DescriptorSet GetOrCreateSet(ReadOnlySpan<Slot> slots)
    {
        // The key folds every view and sampler handle into rev (rev * 31 + view * 7 + sampler per
        // binding, wrapping on overflow), so the same texture ids with new views or samplers get a
        // fresh set. Example: a single binding with view 2 and sampler 3 gives 17 * 31 + 14 + 3 =
        // 544.
        ulong rev = 17;
        for (int i = 0; i < Bindings; i++)
            rev = rev * 31 + slots[i].View.Handle * 7 + slots[i].Sampler.Handle;
        var key = (slots[0].Id, slots[1].Id, slots[2].Id, slots[3].Id, slots[4].Id, slots[5].Id, rev);
        if (_sets.TryGetValue(key, out var cached)) return cached;
        // Once the cache holds MaxSets entries, every cached set is handed to the context's
        // deferred free and the cache starts empty.
        if (_sets.Count >= MaxSets)
        {
            foreach (var old in _sets.Values) _ctx.DeferFreeDescriptorSet(_pool, old);
            _sets.Clear();
        }
        var setLayout = _setLayout;
        var alloc = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _pool,
            DescriptorSetCount = 1,
            PSetLayouts = &setLayout
        };
        DescriptorSet set;
        // Allocation failure returns the zero handle and caches nothing, so the next draw tries
        // again.
        if (_ctx.Api.AllocateDescriptorSets(_ctx.Device, &alloc, &set) != Result.Success) return default;
        var images = stackalloc DescriptorImageInfo[Bindings];
        var writes = stackalloc WriteDescriptorSet[Bindings];
        for (int i = 0; i < Bindings; i++)
        {
            // Each slot's image is expected in ShaderReadOnlyOptimal whenever the set is used.
            images[i] = new DescriptorImageInfo { ImageView = slots[i].View, Sampler = slots[i].Sampler, ImageLayout = ImageLayout.ShaderReadOnlyOptimal };
            writes[i] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = (uint)i,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                PImageInfo = &images[i]
            };
        }
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, Bindings, writes, 0, null);
        _sets[key] = set;
        return set;
    }
}
