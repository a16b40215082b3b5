/*
 * Nested helpers for VkSceneMeshPipeline. PrepassGeometry carries the buffer handles and offsets
 * for a prepass draw. LibraryLinker holds the Vk API, device, cache and owner, and links four
 * pipeline-library parts into one graphics pipeline that uses the owner's pipeline layout.
 * FragmentPartBuilder and TransparentPipelineBuilder read create-info structs through raw
 * addresses kept as nint and store their results and pipelines in fields. Callers therefore set
 * the fields, call Build, and then read the outputs, and the memory behind those addresses must
 * stay valid until Build returns.
 */
using System;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan-конвейер отрисовки мешей сцены, собираемый из частей графической библиотеки конвейеров.
/// </summary>
internal sealed partial class VkSceneMeshPipeline : IDisposable
{
    /// <summary>
    /// Привязки геометрии для предварительного прохода: буферы вершин и индексов и смещения в них.
    /// </summary>
    private readonly struct PrepassGeometry(Silk.NET.Vulkan.Buffer vertexBuffer, Silk.NET.Vulkan.Buffer indexBuffer, ulong indexByteOffset, uint firstIndex, int vertexOffset)
    {
        public Silk.NET.Vulkan.Buffer VertexBuffer { get; } = vertexBuffer;
        public Silk.NET.Vulkan.Buffer IndexBuffer { get; } = indexBuffer;
        public ulong IndexByteOffset { get; } = indexByteOffset;
        public uint FirstIndex { get; } = firstIndex;
        public int VertexOffset { get; } = vertexOffset;
    }

    /// <summary>
    /// Уничтожает части библиотеки конвейеров и сшивает из них готовые конвейеры.
    /// </summary>
    private sealed class LibraryLinker
    {
        public VkSceneMeshPipeline Owner;

        public Vk vk;

        public Silk.NET.Vulkan.Device device;

        public Silk.NET.Vulkan.PipelineCache cache;

        /// <summary>
        /// Уничтожает конвейер, если он был создан.
        /// </summary>
        internal unsafe void DestroyPart(Silk.NET.Vulkan.Pipeline p)
        {
            // A zero handle means the part was never created, so there is nothing to destroy.
            if (p.Handle != 0UL) vk.DestroyPipeline(device, p, null);
        }

        /// <summary>
        /// The four parts are passed in a fixed order: vertex input, pre-rasterization, fragment
        /// shader and fragment output.
        /// </summary>
        internal unsafe Silk.NET.Vulkan.Result Link(Silk.NET.Vulkan.Pipeline vi, Silk.NET.Vulkan.Pipeline pre, Silk.NET.Vulkan.Pipeline fs, Silk.NET.Vulkan.Pipeline output, out Silk.NET.Vulkan.Pipeline linked)
        {
            // The stack array lives only for this call, which is enough because
            // CreateGraphicsPipelines reads it before returning.
            var pipes = stackalloc Silk.NET.Vulkan.Pipeline[4] { vi, pre, fs, output };

            var libInfo = new PipelineLibraryCreateInfoKHR
            {
                SType = StructureType.PipelineLibraryCreateInfoKhr,
                LibraryCount = 4,
                PLibraries = pipes,
            };

            // Only the layout and the chained libraries are set here; shaders and fixed-function
            // state come from the linked parts.
            var info = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                PNext = &libInfo,
                Layout = Owner._pipelineLayout,
            };

            var result = vk.CreateGraphicsPipelines(device, cache, 1, &info, null, out var pipeline);

            // On failure the caller gets a zero handle, which DestroyPart skips.
            linked = result == Result.Success ? pipeline : default;

            if (result != Result.Success)
                Logger.Warn("VkSceneMeshPipeline: сшивка варианта из библиотек не удалась: {Result}", result);
            return result;
        }
    }

    /// <summary>
    /// Создает фрагментную часть библиотеки для прозрачного варианта.
    /// </summary>
    private sealed class FragmentPartBuilder
    {
        public Result fsTransResult;
        public nint transAddr;
        public Pipeline fsTransOut;
        public LibraryLinker Linker;

        /// <summary>
        /// Reads the create info stored at transAddr and builds only its fragment-shader part,
        /// keeping the result code in fsTransResult.
        /// </summary>
        internal unsafe void Build()
            => fsTransResult = Linker.Owner.CreateLibraryPart(GraphicsPipelineLibraryFlagsEXT.FragmentShaderBitExt, *(GraphicsPipelineCreateInfo*)transAddr, out fsTransOut);
    }

    /// <summary>
    /// Создает прозрачный конвейер и его вариант с отсечением граней.
    /// </summary>
    private sealed class TransparentPipelineBuilder
    {
        public VkSceneMeshPipeline Owner;
        public Result transResult;
        public nint transInfoAddr;
        public Pipeline transCulledOut;
        public Result transCulledResult;
        public nint transCulledInfoAddr;
        public Pipeline transOut;

        internal unsafe void Build()
        {
            // The culled call runs even if this one fails, so the caller must check both result
            // codes before using either pipeline.
            transResult = Owner._ctx.Api.CreateGraphicsPipelines(Owner._ctx.Device, Owner._ctx.PipelineCache, 1, (GraphicsPipelineCreateInfo*)transInfoAddr, null, out var out_);
            transCulledResult = Owner._ctx.Api.CreateGraphicsPipelines(Owner._ctx.Device, Owner._ctx.PipelineCache, 1, (GraphicsPipelineCreateInfo*)transCulledInfoAddr, null, out var culled);
            transOut = out_;
            transCulledOut = culled;
        }
    }
}
