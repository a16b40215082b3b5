/*
 * Records one full-screen FXAA and display pass into the render pass that is already open. After
 * checking its handles, the method takes a descriptor set for the texture, fills a 20-float push
 * block and binds the pipeline, the set and the constants. It then draws three vertices and
 * reports the draw to the context.
 */
using Silk.NET.Vulkan;
using TorveRia.Common.Interfaces.Graphics;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkFxaaPipeline
{
    /// <summary>
    /// Draws the full-screen FXAA (and HDR display) pass from the source texture into the pass that
    /// is open on <paramref name="cmd"/>, with the push block the fragment shader declares (80 bytes).
    /// Null grading is neutral.
    /// </summary>
    public unsafe void Draw(CommandBuffer cmd, float texelX, float texelY, float uvScaleX, float uvScaleY,
        float subpix, float edgeThreshold, float edgeThresholdMin, int textureId, ImageView view, Sampler sampler,
        int toneMode, float exposure, float emissiveGain, float emissiveBandMin, float highlightThreshold,
        ColorGradingSettings? grading, bool skipPixelFixtures)
    {
        // If any handle is zero, nothing is recorded, and the caller gets no signal.
        if (_pipeline.Handle == 0 || view.Handle == 0 || sampler.Handle == 0 || cmd.Handle == 0) return;
        var set = GetOrCreateDescriptorSet(textureId, view, sampler);
        if (set.Handle == 0) return;
        var g = grading ?? ColorGradingSettings.Neutral;
        // 80 bytes / 4 = 20 floats, indices 0 to 19; the order must match the shader's push block.
        var push = stackalloc float[(int)PushConstantSize / sizeof(float)];
        push[0] = texelX; push[1] = texelY;
        push[2] = uvScaleX; push[3] = uvScaleY;
        push[4] = Finite(subpix, 0f);
        push[5] = Finite(edgeThreshold, 0.166f);
        push[6] = Finite(edgeThresholdMin, 0.0833f);
        // The integer tone mode goes in as a float, like every other slot.
        push[7] = toneMode;
        push[8] = Finite(exposure, 1f);
        push[9] = Finite(emissiveGain, 1f);
        push[10] = emissiveBandMin;
        push[11] = Finite(highlightThreshold, 0f);
        push[12] = g.WhiteBalance.X; push[13] = g.WhiteBalance.Y; push[14] = g.WhiteBalance.Z;
        push[15] = g.Saturation;
        push[16] = g.Contrast;
        push[17] = g.Vignette;
        // The bool is packed as 1.0 or 0.0.
        push[18] = skipPixelFixtures ? 1f : 0f;
        // The last slot is padding; it is zeroed so that the whole block pushed is defined.
        push[19] = 0f;
        var vk = _ctx.Api;
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
        vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &set, 0, null);
        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.FragmentBit, 0, PushConstantSize, push);
        // Three vertices and one instance with no vertex buffer make the full-screen triangle.
        vk.CmdDraw(cmd, 3, 1, 0, 0);
        _ctx.TrackDrawCall(3, 1);
    }
}
