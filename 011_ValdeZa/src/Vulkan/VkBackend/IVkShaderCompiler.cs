using System.Collections.Generic;
using TorveRia.Common.Enums.Graphics;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Produces SPIR-V bytecode for a Vulkan pipeline from a shader program.
    /// </summary>
    internal interface IVkShaderCompiler
    {
        /// <summary>Whether this compiler can produce the given stage.</summary>
        bool SupportsStage(ShaderStageType stage);

        /// <summary>
        /// Compiles one stage of a shader program to SPIR-V bytecode.
        /// </summary>
        /// <param name="source">Source of the stage.</param>
        /// <param name="stage">Which stage it is.</param>
        /// <param name="defines">Preprocessor defines, already in "NAME=value" form.</param>
        /// <param name="targetProfile">Profile to compile against.</param>
        VkShaderCompileResult Compile(string source, ShaderStageType stage, IReadOnlyList<string> defines, string targetProfile, string debugName);

        /// <summary>Accumulated compile metrics for the status surface.</summary>
        VkShaderCompilerStats GetStats();
    }
}
