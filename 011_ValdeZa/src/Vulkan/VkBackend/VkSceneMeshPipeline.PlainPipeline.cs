/*
 * Builds an optional second graphics pipeline that keeps the base pipeline's vertex stage but
 * swaps in a separately compiled fragment shader, and tears it down again. Creation is skipped
 * when a static flag is set; a failed compile or pipeline creation only logs a warning and leaves
 * the handle default. Destroy releases the pipeline before its shader module.
 */
using TorveRia.Common.Enums.Graphics;
using NLog;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkSceneMeshPipeline : IDisposable
{
    private static readonly Logger Logger;
    internal static readonly bool PlainVariantDisabledByEnv;

    private unsafe void CreatePlainPipeline(GraphicsPipelineCreateInfo baseInfo)
    {
        if (PlainVariantDisabledByEnv)
            return;

        var shader = _ctx.ShaderCompiler.Compile(PlainFragmentShaderSource, ShaderStageType.Fragment, [], "vulkan1.3", "scene_mesh_frag_plain");
        if (!shader.Success)
        {
            Logger.Warn("VkSceneMeshPipeline: plain fragment shader compile failed: {Error}", shader.Error);
            return;
        }

        _plainFragModule = _ctx.ShaderModuleFactory.CreateShaderModule(shader.Spirv);

        var stages = new PipelineShaderStageCreateInfo[2];
        stages[0] = *baseInfo.PStages; // вершинный шейдер — тот же модуль
        // Assumes the base info has at least two stages, with the fragment stage at index 1.
        stages[1] = baseInfo.PStages[1];
        stages[1].Module = _plainFragModule;
        // Cleared so the base stage's specialization data is not applied to the new module.
        stages[1].PSpecializationInfo = null;

        // Pinning keeps pStages valid for the whole create call.
        fixed (PipelineShaderStageCreateInfo* pStages = stages)
        {
            // Struct copy: only the stage fields change, and every other state setting matches the
            // base pipeline.
            var info = baseInfo;
            info.StageCount = 2;
            info.PStages = pStages;
            Pipeline plain;
            var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &info, null, &plain);
            if (result == Result.Success)
                _plainPipeline = plain;
            else
                Logger.Warn("VkSceneMeshPipeline: plain pipeline creation failed: {Result}", result);
        }
    }

    private unsafe void DestroyPlainPipeline()
    {
        var api = _ctx.Api;
        // A zero handle means never created or already destroyed, so repeated calls are harmless.
        if (_plainPipeline.Handle != 0)
        {
            api.DestroyPipeline(_ctx.Device, _plainPipeline, null);
            _plainPipeline = default;
        }

        if (_plainFragModule.Handle != 0)
        {
            api.DestroyShaderModule(_ctx.Device, _plainFragModule, null);
            _plainFragModule = default;
        }

        // Cleared so no handle to the destroyed pipeline stays recorded as bound.
        _batchBoundPipeline = default;
    }
}
