/*
 * Records a compute dispatch that copies a render target's depth into a single-channel float
 * snapshot. Record checks the target, makes sure the snapshot image, a pipeline for the target's
 * sampling mode and a descriptor set exist, then surrounds the dispatch with two pairs of image
 * barriers. Afterwards it marks the snapshot as holding data and counts the recording.
 */
using Silk.NET.Vulkan;
using TorveRia.Common.Graphics;

namespace ValdeZa.Vulkan.VkBackend
{
    internal sealed partial class VkScreenAoDepth
    {
        /// <summary>
        /// Copies the target's depth into the R32F snapshot with the compute shader, outside any
        /// render pass: depth goes read-only for the dispatch and back to an attachment after it,
        /// the snapshot ends readable by shaders. False when the target has no sampleable depth or
        /// the snapshot or its pipeline cannot be made.
        /// </summary>
        public unsafe bool Record(CommandBuffer cmd, VkRenderTarget target, in ScreenAoView view, bool reflections)
        {
            // Any missing piece gives false before anything is recorded.
            if (_disposed || _failed || cmd.Handle == 0 || target == null || target.IsDisposed
                || !target.HasDepthAttachment || target.DepthSampleView.Handle == 0)
                return false;
            if (!EnsureImage(cmd, target.Width, target.Height)) return false;
            // The pipeline is chosen by whether the target is multisampled.
            var pipeline = EnsurePipeline(target.IsMultisampled);
            if (pipeline.Handle == 0) return false;
            var set = EnsureSet(target);
            if (set.Handle == 0) return false;

            var vk = _ctx.Api;
            var before = stackalloc ImageMemoryBarrier[2];
            // Waits for depth-test writes, then makes depth readable by the shader. The snapshot
            // leaves ShaderReadOnlyOptimal for General so the compute shader can write it.
            before[0] = Barrier(target.DepthImage, _ctx.DepthAspectFlags, ImageLayout.DepthStencilAttachmentOptimal,
                ImageLayout.DepthStencilReadOnlyOptimal, AccessFlags.DepthStencilAttachmentWriteBit, AccessFlags.ShaderReadBit);
            before[1] = Barrier(_outImage, ImageAspectFlags.ColorBit, ImageLayout.ShaderReadOnlyOptimal, ImageLayout.General,
                AccessFlags.ShaderReadBit, AccessFlags.ShaderWriteBit);
            vk.CmdPipelineBarrier(cmd, PipelineStageFlags.LateFragmentTestsBit | PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit,
                PipelineStageFlags.ComputeShaderBit, DependencyFlags.None, 0, null, 0, null, 2, before);

            vk.CmdBindPipeline(cmd, PipelineBindPoint.Compute, pipeline);
            vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Compute, _pipelineLayout, 0, 1, &set, 0, null);
            // Group counts round up so edge pixels are covered. With a group size of 8, a width of
            // 1000 gives 125 groups and 1001 gives 126.
            vk.CmdDispatch(cmd, (uint)((target.Width + GroupSize - 1) / GroupSize), (uint)((target.Height + GroupSize - 1) / GroupSize), 1);
            _ctx.TrackComputeDispatch();

            var after = stackalloc ImageMemoryBarrier[2];
            // Depth returns to DepthStencilAttachmentOptimal, the initial layout the target's
            // continuing render pass expects.
            after[0] = Barrier(target.DepthImage, _ctx.DepthAspectFlags, ImageLayout.DepthStencilReadOnlyOptimal,
                ImageLayout.DepthStencilAttachmentOptimal, AccessFlags.ShaderReadBit,
                AccessFlags.DepthStencilAttachmentReadBit | AccessFlags.DepthStencilAttachmentWriteBit);
            // The snapshot goes back to ShaderReadOnlyOptimal for fragment and compute reads,
            // which is also the layout the next Record's first barrier starts from.
            after[1] = Barrier(_outImage, ImageAspectFlags.ColorBit, ImageLayout.General, ImageLayout.ShaderReadOnlyOptimal,
                AccessFlags.ShaderWriteBit, AccessFlags.ShaderReadBit);
            vk.CmdPipelineBarrier(cmd, PipelineStageFlags.ComputeShaderBit,
                PipelineStageFlags.EarlyFragmentTestsBit | PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit,
                DependencyFlags.None, 0, null, 0, null, 2, after);
            _hasData = true;
            Records++;
            return true;
        }
    }
}
