/*
 * Copies the depth of a render target into a private single-channel 32-bit float image with a
 * small compute shader, so later passes can sample frame depth for reflections. EnsureImage sizes
 * the output image and moves it out of the Undefined layout, EnsurePipeline lazily builds the
 * shared layout, pool and one compute pipeline per sample mode, and EnsureSet caches a descriptor
 * set keyed on the target and the output view. DestroyImage tears down the image, view, memory and
 * set either through the context's deferred queues or at once. Release uses the deferred path and
 * keeps pipelines; Dispose destroys everything immediately. Creation failures are logged rather
 * than thrown out: a failed image leaves HasData false, and a failed pipeline sets _failed.
 */
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using NLog;
using Silk.NET.Vulkan;
using System;
using System.Runtime.InteropServices;
using VkFormat = Silk.NET.Vulkan.Format;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Снимок нелинейной глубины кадра (в r32f) для отражений по кадру.
    /// </summary>
    internal sealed partial class VkScreenAoDepth : IDisposable
    {
        /// <summary>
        /// Shader workgroup edge in both x and y. Covering a 1001-pixel width takes 126 groups
        /// (1008 invocations), and the shader's bounds check makes the 7 surplus invocations of the
        /// last group return without writing.
        /// </summary>
        private const int GroupSize = 8;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Supplies the device, API table, deferred-destruction queues, shader compiler and
        /// pipeline cache used throughout.
        /// </summary>
        private readonly VkContext _ctx;

        private Image _outImage;
        private DeviceMemory _outMemory;
        private ImageView _outView;
        /// <summary>
        /// Width and height of the live output image; DestroyImage zeroes them so the next
        /// EnsureImage call always recreates.
        /// </summary>
        private int _width;
        private int _height;
        /// <summary>
        /// Created on the first successful EnsureImage and kept across DestroyImage; only Dispose
        /// destroys it.
        /// </summary>
        private Sampler _sampler;
        /// <summary>
        /// Cleared by DestroyImage; HasData also requires a live view, so a stale true cannot
        /// expose a destroyed handle.
        /// </summary>
        private bool _hasData;
        /// <summary>
        /// Set when EnsurePipeline catches any failure while building a pipeline.
        /// </summary>
        private bool _failed;
        private bool _disposed;

        private DescriptorSetLayout _setLayout;
        private PipelineLayout _pipelineLayout;
        /// <summary>
        /// Created with FreeDescriptorSetBit so single sets can be handed back through
        /// DeferFreeDescriptorSet.
        /// </summary>
        private DescriptorPool _pool;
        private Pipeline _pipelineSingle;
        private Pipeline _pipelineMulti;
        private ShaderModule _moduleSingle;
        private ShaderModule _moduleMulti;
        /// <summary>
        /// Set before any layout object is created, so a creation that throws is not retried;
        /// handles left at zero are skipped by Dispose.
        /// </summary>
        private bool _layoutCreated;

        /// <summary>
        /// _setTarget and _setOutView are the cache key for _set: a different target object or a
        /// recreated output view forces a new set.
        /// </summary>
        private DescriptorSet _set;
        private VkRenderTarget _setTarget;
        private ulong _setOutView;

        public VkScreenAoDepth(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        /// <summary>
        /// True only while the flag is set and the output view handle is non-zero.
        /// </summary>
        public bool HasData => _hasData && _outView.Handle != 0;

        /// <summary>
        /// Снимок есть — свой или полуразмерный, созданный для текущей записи.
        /// </summary>
        public bool HasAny => HasData || (_ctx.ScreenAoHalfIfCreated?.IsFor(Records) == true);

        /// <summary>
        /// Yields a default handle without data so callers never receive a view that DestroyImage
        /// has released.
        /// </summary>
        public ImageView View => HasData ? _outView : default;
        public Sampler Sampler => _sampler;

        /// <summary>Счётчик записей кадров: снимок действует только для кадра, в который был записан.</summary>
        internal int Records { get; private set; }

        /// <summary>
        /// Записывает снимок: нелинейная глубина target в r32f.
        /// </summary>
        public bool Record(CommandBuffer cmd, VkRenderTarget target)
        {
            // Forwards with a default-constructed ScreenAoView and the flag set to true.
            var view = default(ScreenAoView);
            return Record(cmd, target, in view, true);
        }

        /// <summary>
        /// Uses deferred destruction because command buffers still in flight may reference the
        /// image; pipelines and layouts stay for reuse. Does nothing after Dispose.
        /// </summary>
        public void Release()
        {
            if (_disposed)
                return;
            DestroyImage(deferred: true);
            _ctx.ScreenAoHalfIfCreated?.Release();
        }

        /// <summary>
        /// Returns true when an image of the requested size exists or was just made, false when
        /// creation failed. Only a newly created image gets the layout barrier recorded into cmd.
        /// </summary>
        private unsafe bool EnsureImage(CommandBuffer cmd, int width, int height)
        {
            if (_outImage.Handle != 0 && _width == width && _height == height)
                return true;

            // The old image may still be read by frames in flight, so it goes through the deferred
            // queues.
            DestroyImage(deferred: true);
            try
            {
                (_outImage, _outMemory) = _ctx.CreateImage((uint)width, (uint)height, VkFormat.R32Sfloat,
                    ImageTiling.Optimal, ImageUsageFlags.SampledBit | ImageUsageFlags.StorageBit, MemoryPropertyFlags.DeviceLocalBit,
                    1, SampleCountFlags.Count1Bit, 1, ImageCreateFlags.None);
                _outView = _ctx.CreateImageView(_outImage, VkFormat.R32Sfloat, ImageAspectFlags.ColorBit, 1,
                    ImageViewType.Type2D, 1);
                // The sampler does not depend on size, so one is made once and reused across
                // recreations.
                if (_sampler.Handle == 0)
                    _sampler = _ctx.CreateNearestClampSampler();
                _width = width;
                _height = height;
            }
            catch (Exception ex)
            {
                // create отказал — кадр продолжается без снимка глубины (HasData false)
                Logger.Warn("VkScreenAoDepth: снимок глубины {W}x{H} не создан ({Msg}) — кадр без отражений по кадру",
                    width, height, ex.Message);
                // Cleans up partial success, such as an image created whose view then failed.
                DestroyImage(deferred: true);
                return false;
            }

            // Transitioning from Undefined discards contents, which is harmless for a fresh image,
            // and gives it a defined layout before any shader reads it.
            var toRead = Barrier(_outImage, ImageAspectFlags.ColorBit, ImageLayout.Undefined, ImageLayout.ShaderReadOnlyOptimal,
                AccessFlags.None, AccessFlags.ShaderReadBit);
            // TopOfPipe with no source access: a new image has no earlier writes to wait for.
            _ctx.Api.CmdPipelineBarrier(cmd, PipelineStageFlags.TopOfPipeBit, PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit,
                DependencyFlags.None, 0, null, 0, null, 1, &toRead);
            return true;
        }

        /// <summary>
        /// Releases in dependency order: the set refers to the view, the view to the image, the
        /// image to its memory. Each handle is zeroed after release, so repeated calls are
        /// harmless.
        /// </summary>
        private unsafe void DestroyImage(bool deferred)
        {
            var vk = _ctx.Api;
            var device = _ctx.Device;
            if (_set.Handle != 0)
            {
                // On the immediate path the set is only forgotten; Dispose destroys the whole pool
                // right after, which frees its sets.
                if (deferred) _ctx.DeferFreeDescriptorSet(_pool, _set);
                _set = default;
                _setTarget = null;
                _setOutView = 0;
            }
            if (_outView.Handle != 0)
            {
                if (deferred) _ctx.DeferDestroyImageView(_outView); else vk.DestroyImageView(device, _outView, null);
                _outView = default;
            }
            if (_outImage.Handle != 0)
            {
                if (deferred) _ctx.DeferDestroyImage(_outImage); else vk.DestroyImage(device, _outImage, null);
                _outImage = default;
            }
            if (_outMemory.Handle != 0)
            {
                if (deferred)
                    _ctx.DeferFreeMemory(_outMemory);
                else
                {
                    vk.FreeMemory(device, _outMemory, null);
                    // Reports the immediate free to the context's memory tracking.
                    _ctx.RecordMemoryFreed(_outMemory.Handle);
                }
                _outMemory = default;
            }
            // Zero size guarantees EnsureImage will not treat the next request as a match.
            _width = 0;
            _height = 0;
            _hasData = false;
        }

        /// <summary>
        /// Builds the set-0 interface the shader expects: binding 0 a combined image sampler for
        /// the source depth, binding 1 a storage image for the output, both compute-only, with no
        /// push constants.
        /// </summary>
        private unsafe void EnsureLayout()
        {
            if (_layoutCreated)
                return;
            _layoutCreated = true;

            var vk = _ctx.Api;
            // Stack memory is enough because CreateDescriptorSetLayout reads the bindings only
            // during the call.
            var bindings = stackalloc DescriptorSetLayoutBinding[2];
            bindings[0] = new DescriptorSetLayoutBinding { Binding = 0, DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1,
                StageFlags = ShaderStageFlags.ComputeBit };
            bindings[1] = new DescriptorSetLayoutBinding { Binding = 1, DescriptorType = DescriptorType.StorageImage, DescriptorCount = 1,
                StageFlags = ShaderStageFlags.ComputeBit };
            var layoutInfo = new DescriptorSetLayoutCreateInfo
            {
                SType = StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = 2,
                PBindings = bindings,
            };
            fixed (DescriptorSetLayout* setLayout = &_setLayout)
                Check(vk.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, setLayout), "set layout");

            var poolSizes = stackalloc DescriptorPoolSize[2];
            // Sixteen sets, each using one descriptor of each type, so the type counts match
            // MaxSets.
            poolSizes[0] = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 16 };
            poolSizes[1] = new DescriptorPoolSize { Type = DescriptorType.StorageImage, DescriptorCount = 16 };
            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                MaxSets = 16,
                PoolSizeCount = 2,
                PPoolSizes = poolSizes,
            };
            fixed (DescriptorPool* pool = &_pool)
                Check(vk.CreateDescriptorPool(_ctx.Device, &poolInfo, null, pool), "pool");

            fixed (DescriptorSetLayout* setLayout = &_setLayout)
            {
                var pipelineLayoutInfo = new PipelineLayoutCreateInfo
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = setLayout,
                    PushConstantRangeCount = 0,
                };
                fixed (PipelineLayout* pipelineLayout = &_pipelineLayout)
                    Check(vk.CreatePipelineLayout(_ctx.Device, &pipelineLayoutInfo, null, pipelineLayout), "pipeline layout");
            }
        }

        /// <summary>
        /// Returns the cached pipeline for the requested mode or builds it; any failure yields a
        /// default handle, so callers must test Handle. Single-sample and multisampled pipelines
        /// share one layout and pool.
        /// </summary>
        private unsafe Pipeline EnsurePipeline(bool multisampled)
        {
            var existing = multisampled ? _pipelineMulti : _pipelineSingle;
            if (existing.Handle != 0)
                return existing;
            try
            {
                EnsureLayout();
                var source = ShaderSource(multisampled);
                // The GLSL is compiled at runtime to SPIR-V targeting Vulkan 1.3; the last
                // argument distinguishes the two variants.
                var compile = _ctx.ShaderCompiler.Compile(source, ShaderStageType.Compute,
                    Array.Empty<string>(), "vulkan1.3", multisampled ? "screen_ao_depth_ms" : "screen_ao_depth");
                if (!compile.Success)
                    throw new InvalidOperationException("shader compile failed: " + compile.Error);
                var module = _ctx.ShaderModuleFactory.CreateShaderModule(compile.Spirv);
                // The module is stored before the pipeline exists so Dispose destroys it even if
                // pipeline creation fails.
                if (multisampled)
                    _moduleMulti = module;
                else
                    _moduleSingle = module;

                // The entry-point name must be an unmanaged null-terminated string; it is needed
                // only for the duration of the create call and freed in finally.
                var entryName = Marshal.StringToHGlobalAnsi("main");
                try
                {
                    var createInfo = new ComputePipelineCreateInfo
                    {
                        SType = StructureType.ComputePipelineCreateInfo,
                        Stage = new PipelineShaderStageCreateInfo
                        {
                            SType = StructureType.PipelineShaderStageCreateInfo,
                            Stage = ShaderStageFlags.ComputeBit,
                            Module = module,
                            PName = (byte*)entryName,
                        },
                        Layout = _pipelineLayout,
                    };
                    Pipeline pipeline;
                    Check(_ctx.Api.CreateComputePipelines(_ctx.Device, _ctx.PipelineCache, 1, &createInfo, null, &pipeline), "pipeline");
                    if (multisampled)
                        _pipelineMulti = pipeline;
                    else
                        _pipelineSingle = pipeline;
                    Logger.Info("VkScreenAoDepth: конвейер снимка глубины создан ({Kind})", multisampled ? "MSAA" : "1×");
                    return pipeline;
                }
                finally
                {
                    Marshal.FreeHGlobal(entryName);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkScreenAoDepth: конвейер снимка глубины не создан — снимок глубины выключен");
                _failed = true;
                return default;
            }
        }

        /// <summary>
        /// Returns the cached set when target and output view are unchanged. If EnsureImage
        /// recreated the image, the view handle differs and a new set is written. Allocation
        /// failure is logged and returns a default handle with _set left empty, so the next call
        /// retries.
        /// </summary>
        private unsafe DescriptorSet EnsureSet(VkRenderTarget target)
        {
            if (_set.Handle != 0 && ReferenceEquals(_setTarget, target) && _setOutView == _outView.Handle)
                return _set;
            if (_set.Handle != 0)
            {
                // The old set may be bound by a command buffer in flight, so its free is deferred.
                _ctx.DeferFreeDescriptorSet(_pool, _set);
                _set = default;
            }
            // Copied to a local because allocInfo needs a pointer to it.
            var setLayout = _setLayout;
            var allocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _pool,
                DescriptorSetCount = 1,
                PSetLayouts = &setLayout,
            };
            DescriptorSet set;
            var allocResult = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &set);
            if (allocResult != Result.Success)
            {
                Logger.Error("VkScreenAoDepth: AllocateDescriptorSets failed: {Result}", allocResult);
                return default;
            }
            var depthInfo = new DescriptorImageInfo
            {
                Sampler = _sampler,
                ImageView = target.DepthSampleView,
                ImageLayout = ImageLayout.DepthStencilReadOnlyOptimal,
            };
            var outInfo = new DescriptorImageInfo
            {
                ImageView = _outView,
                ImageLayout = ImageLayout.General,
            };
            var writes = stackalloc WriteDescriptorSet[2];
            writes[0] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = 0,
                DescriptorCount = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                PImageInfo = &depthInfo,
            };
            writes[1] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = 1,
                DescriptorCount = 1,
                DescriptorType = DescriptorType.StorageImage,
                PImageInfo = &outInfo,
            };
            _ctx.Api.UpdateDescriptorSets(_ctx.Device, 2, writes, 0, null);
            _set = set;
            _setTarget = target;
            _setOutView = _outView.Handle;
            return set;
        }

        /// <summary>
        /// Builds a barrier over mip 0 and array layer 0 only, with no queue-family ownership
        /// transfer.
        /// </summary>
        private static ImageMemoryBarrier Barrier(Image image, ImageAspectFlags aspect, ImageLayout oldLayout, ImageLayout newLayout,
            AccessFlags srcAccess, AccessFlags dstAccess)
        {
            return new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = oldLayout,
                NewLayout = newLayout,
                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                Image = image,
                SubresourceRange = new ImageSubresourceRange
                {
                    AspectMask = aspect,
                    BaseMipLevel = 0,
                    LevelCount = 1,
                    BaseArrayLayer = 0,
                    LayerCount = 1,
                },
                SrcAccessMask = srcAccess,
                DstAccessMask = dstAccess,
            };
        }

        /// <summary>
        /// Converts a failed Vulkan result into an exception that EnsurePipeline catches and logs.
        /// </summary>
        private static void Check(Result r, string what)
        {
            if (r != Result.Success)
                throw new InvalidOperationException($"VkScreenAoDepth: {what} failed: {r}");
        }

        /// <summary>
        /// Generates the copy shader: each invocation stores the red channel of one source texel
        /// into the r32f output. In the multisampled variant the final texelFetch argument 0
        /// selects sample 0; in the single-sample variant it selects mip level 0.
        /// </summary>
        internal static string ShaderSource(bool multisampled)
        {
            return
                "#version 450\r\n" +
                "// Снимок глубины для отражений по кадру.\r\n" +
                "layout(local_size_x = " + GroupSize + ", local_size_y = " + GroupSize + ") in;\r\n" +
                (multisampled
                    ? "layout(set = 0, binding = 0) uniform sampler2DMS srcDepth;\n"
                    : "layout(set = 0, binding = 0) uniform sampler2D srcDepth;\n") +
                "layout(set = 0, binding = 1, r32f) uniform writeonly image2D dstDepth;\r\n" +
                "void main()\r\n" +
                "{\r\n" +
                "    ivec2 p = ivec2(gl_GlobalInvocationID.xy);\r\n" +
                "    ivec2 size = imageSize(dstDepth);\r\n" +
                "    if (p.x >= size.x || p.y >= size.y)\r\n" +
                "        return;\r\n" +
                "    imageStore(dstDepth, p, vec4(texelFetch(srcDepth, p, 0).r, 0.0, 0.0, 0.0));\r\n" +
                "}\r\n";
        }

        /// <summary>
        /// Destroys everything immediately rather than deferring; after the first call both Dispose
        /// and Release do nothing.
        /// </summary>
        public unsafe void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            var vk = _ctx.Api;
            var device = _ctx.Device;
            // Immediate path: the descriptor set is not freed separately because the pool holding
            // it is destroyed next.
            DestroyImage(deferred: false);
            if (_pool.Handle != 0)
                _ctx.DestroyDescriptorPoolNow(_pool);
            _pool = default;
            if (_pipelineSingle.Handle != 0) vk.DestroyPipeline(device, _pipelineSingle, null);
            if (_pipelineMulti.Handle != 0) vk.DestroyPipeline(device, _pipelineMulti, null);
            if (_pipelineLayout.Handle != 0) vk.DestroyPipelineLayout(device, _pipelineLayout, null);
            if (_setLayout.Handle != 0) vk.DestroyDescriptorSetLayout(device, _setLayout, null);
            if (_moduleSingle.Handle != 0) vk.DestroyShaderModule(device, _moduleSingle, null);
            if (_moduleMulti.Handle != 0) vk.DestroyShaderModule(device, _moduleMulti, null);
            if (_sampler.Handle != 0) vk.DestroySampler(device, _sampler, null);
        }
    }
}
