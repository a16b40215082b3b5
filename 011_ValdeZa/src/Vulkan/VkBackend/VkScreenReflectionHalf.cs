/*
 * Computes screen-space reflections at half resolution in a Vulkan compute pass that reads a depth
 * snapshot owned by VkScreenAoDepth and writes hit uv, weight and surface distance into an RGBA32F
 * storage image. Record is the single entry point: it sizes the output image, builds the pipeline
 * and descriptor set on first need, and records barriers around one dispatch. The image, its view
 * and the descriptor set are rebuilt when the depth size or depth view changes, and the old
 * handles go to the context for deferred destruction. Release drops only the image, while Dispose
 * destroys everything immediately.
 */
using System;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using NLog;
using Silk.NET.Vulkan;
using Vector4 = OpenTK.Mathematics.Vector4;

namespace ValdeZa.Vulkan.VkBackend
{
	/// <summary>
	/// Отражения по кадру <b>в половину разрешения</b>.
	/// Compute-проход идёт по пулю глубины <see cref="VkScreenAoDepth"/>: у каждого пикселя ½-разрешения
	/// строится нормаль по снимку глубины, отражённый луч шагает по тому же снимку, и в картинку
	/// кладутся uv попадания, вес и дальность отражающей поверхности.
	/// </summary>
	internal sealed class VkScreenReflectionHalf : IDisposable
	{
		#region Constants

		/// <summary>
		/// Размер группы compute-шейдера. Должен совпадать с layout(local_size_x/y) в <see cref="ShaderSource"/>.
		/// </summary>
		private const int GroupSize = 8;

		/// <summary>
		/// Размер push-констант прохода: четыре строки «мир → клип» (64 байта), глубина проекции (16 байт),
		/// размер снимка глубины (16 байт).
		/// </summary>
		internal const int PushBytes = 96;

		#endregion

		#region Fields

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly VkContext _ctx;

		/// <summary>
		/// Output image, memory and view are created and destroyed together in EnsureImage and
		/// DestroyImage. _width and _height hold the half-resolution size they were built for and
		/// are zero when no image exists.
		/// </summary>
		private Image _outImage;
		private DeviceMemory _outMemory;
		private ImageView _outView;
		private int _width;
		private int _height;
		/// <summary>
		/// Created once, on the first successful image creation. It survives image recreation and
		/// Release, and only Dispose destroys it.
		/// </summary>
		private Sampler _sampler;
		/// <summary>
		/// _hasData turns true after a recorded dispatch and false whenever the image is destroyed.
		/// _failed is set only when pipeline creation throws, and from then on every Record returns
		/// false.
		/// </summary>
		private bool _hasData;
		private bool _failed;
		private bool _disposed;

		/// <summary>
		/// _layoutCreated guards EnsureLayout, so the set layout, pool and pipeline layout are
		/// attempted at most once, even when one of those creations threw.
		/// </summary>
		private DescriptorSetLayout _setLayout;
		private PipelineLayout _pipelineLayout;
		private DescriptorPool _pool;
		private Pipeline _pipeline;
		private ShaderModule _module;
		private bool _layoutCreated;

		/// <summary>
		/// _setDepthView and _setOutView are the raw handles the current set was written with.
		/// EnsureSet compares them to decide whether the set can be reused.
		/// </summary>
		private DescriptorSet _set;
		private ulong _setDepthView;
		private ulong _setOutView;
		/// <summary>
		/// Depth record number the current output was computed from. -1 is the value written by
		/// Invalidate and DestroyImage.
		/// </summary>
		private int _forDepthRecord = -1;

		#endregion

		#region Properties

		/// <summary>
		/// Подготовлена ли картинка (после успешного Record).
		/// </summary>
		public bool HasData => _hasData && _outView.Handle != 0;

		/// <summary>
		/// Представление итога для потребителя; default, пока данных нет.
		/// </summary>
		public ImageView View => HasData ? _outView : default;

		/// <summary>
		/// Сэмплер итога (nearest, clamp to edge).
		/// </summary>
		public Sampler Sampler => _sampler;

		/// <summary>
		/// Перезаписей итога с момента создания — потребитель сверяет, что пишет именно кадр.
		/// </summary>
		internal int Records { get; private set; }

		#endregion

		#region ctor

		/// <summary>
		/// Ctor.
		/// </summary>
		/// <param name="ctx">Контекст Vulkan.</param>
		public VkScreenReflectionHalf(VkContext ctx)
		{
			// Only the context is stored here; every Vulkan object is created lazily by the first
			// Record.
			_ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
		}

		#endregion

		#region Methods

		/// <summary>
		/// Соответствует ли итог записи пуля глубины с таким порядковым номером.
		/// </summary>
		/// <param name="depthRecord">Порядковый номер записи пуля <see cref="VkScreenAoDepth.Records"/>.</param>
		public bool IsFor(int depthRecord)
		{
			// After Invalidate the image still has HasData and a View, but this returns false
			// because _forDepthRecord holds -1, so a consumer can tell the output is stale.
			return HasData && _forDepthRecord == depthRecord;
		}

		/// <summary>
		/// Записать проход в command buffer.
		/// </summary>
		/// <param name="cmd">Command buffer.</param>
		/// <param name="depth">Пуль глубины.</param>
		/// <param name="view">Строки «мир → клип» и глубина проекции кадра.</param>
		/// <param name="depthWidth">Ширина снимка глубины, пикселей.</param>
		/// <param name="depthHeight">Высота снимка глубины, пикселей.</param>
		/// <returns>Записан ли проход.</returns>
		public unsafe bool Record(CommandBuffer cmd, VkScreenAoDepth depth, in ScreenAoView view,
			int depthWidth, int depthHeight)
		{
			// Any missing or empty input makes the call a no-op that returns false. Once _failed
			// is set, the pass never records again.
			if(_disposed || _failed || cmd.Handle == 0 || depth == null || !depth.HasData ||
				!view.IsValid || depthWidth <= 0 || depthHeight <= 0)
			{
				return false;
			}

			// Rounds up so odd depth sizes are fully covered: a 1919x1079 snapshot gives a 960x540
			// output.
			var width = (depthWidth + 1) / 2;
			var height = (depthHeight + 1) / 2;

			// The order matters because EnsureSet writes the current _outView into the set, so the
			// image must exist before the set is built.
			if(!EnsureImage(cmd, width, height))
			{
				return false;
			}

			// After a failure EnsurePipeline returns a null handle and has already set _failed.
			if(EnsurePipeline().Handle == 0)
			{
				return false;
			}

			// A null set means allocation failed. Nothing is flagged, so the next Record tries
			// again.
			var set = EnsureSet(depth);

			if(set.Handle == 0)
			{
				return false;
			}

			var api = _ctx.Api;

			// Итог переходит из чтения шейдерами в запись compute-проходом.
			var sample = Barrier(_outImage, ImageLayout.ShaderReadOnlyOptimal, ImageLayout.General,
				AccessFlags.ShaderReadBit, AccessFlags.ShaderWriteBit);

			// Source stages cover both fragment and compute because an earlier consumer may have
			// sampled the image in either. The old layout ShaderReadOnlyOptimal matches what
			// EnsureImage leaves on creation and what the closing barrier of the previous Record
			// leaves.
			api.CmdPipelineBarrier(cmd, PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit,
				PipelineStageFlags.ComputeShaderBit, DependencyFlags.None,
				0, null, 0, null, 1, &sample);

			// 64 байта — четыре строки «мир → клип»; 16 байт — глубина проекции; 16 байт — размер снимка глубины.
			var push = stackalloc float[24];

			// The 24 floats fill exactly PushBytes (24 × 4 = 96) in the order of the shader's Push
			// block: r0..r3 at floats 0–15, dp at 16–19 and prm at 20–23, where only prm.xy carry
			// the full-resolution depth size.
			Put(push, 0, view.Row0);
			Put(push, 4, view.Row1);
			Put(push, 8, view.Row2);
			Put(push, 12, view.Row3);
			Put(push, 16, view.Depth);
			Put(push, 20, new Vector4(depthWidth, depthHeight, 0f, 0f));

			api.CmdBindPipeline(cmd, PipelineBindPoint.Compute, _pipeline);
			api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Compute, _pipelineLayout, 0, 1, &set, 0, null);
			api.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.ComputeBit, 0, PushBytes, push);
			// Groups round up on each axis: a 960x540 output dispatches 120x68 groups of 8x8, and
			// the shader returns early for invocations past imageSize.
			api.CmdDispatch(cmd, (uint)((width + GroupSize - 1) / GroupSize),
				(uint)((height + GroupSize - 1) / GroupSize), 1);
			_ctx.TrackComputeDispatch();

			var present = Barrier(_outImage, ImageLayout.General, ImageLayout.ShaderReadOnlyOptimal,
				AccessFlags.ShaderWriteBit, AccessFlags.ShaderReadBit);

			// Returns the image to ShaderReadOnlyOptimal so later fragment or compute readers in
			// the command buffer see the writes, and so the next Record's opening barrier finds
			// the layout it expects.
			api.CmdPipelineBarrier(cmd, PipelineStageFlags.ComputeShaderBit,
				PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit, DependencyFlags.None,
				0, null, 0, null, 1, &present);

			// Updated only after every command is recorded. These fields describe what the image
			// will hold once the buffer executes, not that it has executed.
			_hasData = true;
			_forDepthRecord = depth.Records;
			Records++;

			return true;
		}

		/// <summary>
		/// Итог устарел (снимок глубины уничтожен/пересоздан): память не освобождается, итог лишь перестаёт
		/// соответствовать записи пуля. Следующий Record перезапишет.
		/// </summary>
		public void Invalidate()
		{
			// Only the match number is cleared; the image, the view and _hasData stay, so View
			// still returns the old result.
			_forDepthRecord = -1;
		}

		#region IGraphicsSystem

		/// <summary>
		/// Освободить итог (отложенно); конвейер остаётся до Dispose.
		/// </summary>
		public void Release()
		{
			// Dispose already destroyed the handles immediately, so a later Release must not queue
			// them again.
			if(_disposed)
			{
				return;
			}

			// Deferred because a command buffer still in flight may read the image. The pipeline,
			// layouts, pool and sampler are kept, so the next Record only rebuilds the image and
			// the set.
			DestroyImage(true);
		}

		#endregion

		/// <summary>
		/// Copies a vector into four consecutive floats starting at index at; the callers pass
		/// multiples of four.
		/// </summary>
		private static unsafe void Put(float* dst, int at, Vector4 v)
		{
			dst[at] = v.X;
			dst[at + 1] = v.Y;
			dst[at + 2] = v.Z;
			dst[at + 3] = v.W;
		}

		#region Image

		private unsafe bool EnsureImage(CommandBuffer cmd, int width, int height)
		{
			// The image is reused when the size matches. Depth widths 1919 and 1920 both halve to
			// 960, so switching between them keeps the image.
			if(_outImage.Handle != 0 && _width == width && _height == height)
			{
				return true;
			}

			// Переиспользованная память под кадром может ещё читать предыдущий проход — отложенный сброс.
			DestroyImage(true);

			try
			{
				// RGBA32F holds uv, weight and distance at full float precision. Storage usage
				// serves the compute write and sampled usage serves the consumers.
				var (image, memory) = _ctx.CreateImage((uint)width, (uint)height, Format.R32G32B32A32Sfloat,
					ImageTiling.Optimal, ImageUsageFlags.StorageBit | ImageUsageFlags.SampledBit,
					MemoryPropertyFlags.DeviceLocalBit);

				_outImage = image;
				_outMemory = memory;
				_outView = _ctx.CreateImageView(_outImage, Format.R32G32B32A32Sfloat, ImageAspectFlags.ColorBit);

				if(_sampler.Handle == 0)
				{
					_sampler = _ctx.CreateSampler(Filter.Nearest, Filter.Nearest,
						SamplerAddressMode.ClampToEdge, SamplerAddressMode.ClampToEdge);
				}

				// The size is recorded only after every creation succeeded, so a partly built
				// image can never pass the reuse check above.
				_width = width;
				_height = height;
			}
			catch(Exception e)
			{
				// Unlike a pipeline failure, this does not set _failed, so the next Record
				// retries. Any objects that were already created go to deferred destruction.
				Logger.Warn("VkScreenReflectionHalf: итог {W}x{H} не создан ({Msg}) — отражения лучом в шейдере мешей",
					width, height, e.Message);
				DestroyImage(true);

				return false;
			}

			// UNDEFINED → SHADER_READ_ONLY: проход ждёт итог в раскладке чтения, как после любого кадра.
			var barrier = Barrier(_outImage, ImageLayout.Undefined, ImageLayout.ShaderReadOnlyOptimal,
				AccessFlags.None, AccessFlags.ShaderReadBit);

			// Undefined as the old layout discards the contents. This brings a fresh image into
			// the layout that Record's first barrier starts from.
			_ctx.Api.CmdPipelineBarrier(cmd, PipelineStageFlags.TopOfPipeBit,
				PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ComputeShaderBit,
				DependencyFlags.None, 0, null, 0, null, 1, &barrier);

			return true;
		}

		private unsafe void DestroyImage(bool deferred)
		{
			// Each handle is released only if present and then cleared, so a repeat call or a
			// half-built image only releases what exists.
			var api = _ctx.Api;
			var device = _ctx.Device;

			if(_set.Handle != 0)
			{
				// The set is returned to the pool only on the deferred path. On the immediate
				// path, used by Dispose, it is simply dropped because the whole pool is destroyed
				// right after.
				if(deferred)
				{
					_ctx.DeferFreeDescriptorSet(_pool, _set);
				}

				_set = default;
				_setDepthView = 0;
				_setOutView = 0;
			}

			if(_outView.Handle != 0)
			{
				if(deferred)
				{
					_ctx.DeferDestroyImageView(_outView);
				}
				else
				{
					api.DestroyImageView(device, _outView, null);
				}

				_outView = default;
			}

			if(_outImage.Handle != 0)
			{
				if(deferred)
				{
					_ctx.DeferDestroyImage(_outImage);
				}
				else
				{
					api.DestroyImage(device, _outImage, null);
				}

				_outImage = default;
			}

			if(_outMemory.Handle != 0)
			{
				if(deferred)
				{
					_ctx.DeferFreeMemory(_outMemory);
				}
				else
				{
					api.FreeMemory(device, _outMemory, null);
					// The immediate path reports the freed allocation to the context itself after
					// FreeMemory.
					_ctx.RecordMemoryFreed(_outMemory.Handle);
				}

				_outMemory = default;
			}

			// A zero size forces EnsureImage to recreate the image. _hasData false and -1 make
			// HasData and IsFor false until the next Record.
			_width = 0;
			_height = 0;
			_hasData = false;
			_forDepthRecord = -1;
		}

		#endregion

		#region Pipeline

		private unsafe void EnsureLayout()
		{
			if(_layoutCreated)
			{
				return;
			}

			// The flag is set before anything is created. If a Check below throws,
			// EnsurePipeline's catch marks the pass failed and no second attempt is made.
			_layoutCreated = true;

			var api = _ctx.Api;

			// 0 — снимок глубины с сэмплером, 1 — картинка отражений storage-ом.
			var bindings = stackalloc DescriptorSetLayoutBinding[2];

			// Binding 0 is the depth snapshot, sampled through the depth owner's sampler. Binding
			// 1 is the output, written as a storage image.
			bindings[0] = new DescriptorSetLayoutBinding
			{
				Binding = 0,
				DescriptorType = DescriptorType.CombinedImageSampler,
				DescriptorCount = 1,
				StageFlags = ShaderStageFlags.ComputeBit
			};

			bindings[1] = new DescriptorSetLayoutBinding
			{
				Binding = 1,
				DescriptorType = DescriptorType.StorageImage,
				DescriptorCount = 1,
				StageFlags = ShaderStageFlags.ComputeBit
			};

			var layoutInfo = new DescriptorSetLayoutCreateInfo
			{
				SType = StructureType.DescriptorSetLayoutCreateInfo,
				BindingCount = 2,
				PBindings = bindings
			};

			unsafe
			{
				Check(api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, out _setLayout),
					"set layout");
			}

			// Набор пересоздаётся при смене снимка глубины или итога; пул — на 16 наборов.
			var sizes = stackalloc DescriptorPoolSize[2];

			// Sixteen descriptors of each type match MaxSets of 16, since every set uses one of
			// each.
			sizes[0] = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 16 };
			sizes[1] = new DescriptorPoolSize { Type = DescriptorType.StorageImage, DescriptorCount = 16 };

			// FreeDescriptorSetBit lets single sets go back to the pool, which EnsureSet and
			// DestroyImage rely on through DeferFreeDescriptorSet.
			var poolInfo = new DescriptorPoolCreateInfo
			{
				SType = StructureType.DescriptorPoolCreateInfo,
				Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
				MaxSets = 16,
				PoolSizeCount = 2,
				PPoolSizes = sizes
			};

			unsafe
			{
				Check(api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, out _pool), "pool");
			}

			// Push-константы: строки «мир → клип», глубина проекции и размер снимка глубины.
			var range = new PushConstantRange
			{
				StageFlags = ShaderStageFlags.ComputeBit,
				Offset = 0,
				Size = PushBytes
			};

			unsafe
			{
				// fixed pins the fields so their addresses can be handed to Vulkan. The pipeline
				// layout is written straight into _pipelineLayout.
				fixed(DescriptorSetLayout* layoutPtr = &_setLayout)
				{
					var info = new PipelineLayoutCreateInfo
					{
						SType = StructureType.PipelineLayoutCreateInfo,
						SetLayoutCount = 1,
						PSetLayouts = layoutPtr,
						PushConstantRangeCount = 1,
						PPushConstantRanges = &range
					};

					fixed(PipelineLayout* layoutPtr2 = &_pipelineLayout)
					{
						Check(api.CreatePipelineLayout(_ctx.Device, &info, null, layoutPtr2), "pipeline layout");
					}
				}
			}
		}

		private Pipeline EnsurePipeline()
		{
			// Once built, the pipeline is reused for the object's lifetime. After a failure
			// _pipeline stays null, but Record stops at _failed before it gets here.
			if(_pipeline.Handle != 0)
			{
				return _pipeline;
			}

			try
			{
				EnsureLayout();

				// The GLSL is compiled at runtime for a Vulkan 1.3 target with no defines. A
				// failed compile is turned into an exception so the catch below handles it like
				// any Vulkan error.
				var compile = _ctx.ShaderCompiler.Compile(ShaderSource(), ShaderStageType.Compute, Array.Empty<string>(),
					"vulkan1.3", "screen_reflection_half");

				if(!compile.Success)
				{
					throw new InvalidOperationException("shader compile failed: " + compile.Error);
				}

				_module = _ctx.ShaderModuleFactory.CreateShaderModule(compile.Spirv);

				// The entry-point name is passed as an unmanaged ANSI string and freed in finally
				// once CreateComputePipelines has used it.
				var name = Marshal.StringToHGlobalAnsi("main");

				try
				{
					unsafe
					{
						var info = new ComputePipelineCreateInfo
						{
							SType = StructureType.ComputePipelineCreateInfo,
							Stage = new PipelineShaderStageCreateInfo
							{
								SType = StructureType.PipelineShaderStageCreateInfo,
								Stage = ShaderStageFlags.ComputeBit,
								Module = _module,
								PName = (byte*)name
							},
							Layout = _pipelineLayout
						};

						Check(_ctx.Api.CreateComputePipelines(_ctx.Device, _ctx.PipelineCache, 1, &info, null,
							out _pipeline), "pipeline");
					}
				}
				finally
				{
					Marshal.FreeHGlobal(name);
				}

				Logger.Info("VkScreenReflectionHalf: конвейер отражений по кадру в ½ разрешения создан");

				return _pipeline;
			}
			catch(Exception e)
			{
				// Any exception from layout, compile, module or pipeline creation ends up here and
				// disables the pass for good through _failed.
				Logger.Error(e, "VkScreenReflectionHalf: конвейер не создан — отражения лучом в шейдере мешей");
				_failed = true;

				return default;
			}
		}

		private unsafe DescriptorSet EnsureSet(VkScreenAoDepth depth)
		{
			var depthView = depth.View;

			// The set is reused while both the depth view handle and the output view handle are
			// unchanged. Recreating either one changes its handle and forces a new set.
			if(_set.Handle != 0 && _setDepthView == depthView.Handle && _setOutView == _outView.Handle)
			{
				return _set;
			}

			if(_set.Handle != 0)
			{
				// The old set may still be bound in a command buffer in flight, so it goes through
				// deferred free rather than being freed now.
				_ctx.DeferFreeDescriptorSet(_pool, _set);
				_set = default;
			}

			unsafe
			{
				var layout = _setLayout;

				var allocInfo = new DescriptorSetAllocateInfo
				{
					SType = StructureType.DescriptorSetAllocateInfo,
					DescriptorPool = _pool,
					DescriptorSetCount = 1,
					PSetLayouts = &layout
				};

				var result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, out var set);

				// A failed allocation, such as when the pool's 16 sets are all still outstanding,
				// returns a null set and leaves _set empty.
				if(result != Result.Success)
				{
					Logger.Error("VkScreenReflectionHalf: AllocateDescriptorSets failed: {Result}", result);

					return default;
				}

				// The layouts written here must match those at dispatch time:
				// ShaderReadOnlyOptimal for the depth snapshot, and General for the output, which
				// Record's first barrier sets up.
				var depthInfo = new DescriptorImageInfo
				{
					Sampler = depth.Sampler,
					ImageView = depthView,
					ImageLayout = ImageLayout.ShaderReadOnlyOptimal
				};

				var outInfo = new DescriptorImageInfo
				{
					ImageView = _outView,
					ImageLayout = ImageLayout.General
				};

				var writes = stackalloc WriteDescriptorSet[2];

				writes[0] = new WriteDescriptorSet
				{
					SType = StructureType.WriteDescriptorSet,
					DstSet = set,
					DstBinding = 0,
					DescriptorCount = 1,
					DescriptorType = DescriptorType.CombinedImageSampler,
					PImageInfo = &depthInfo
				};

				writes[1] = new WriteDescriptorSet
				{
					SType = StructureType.WriteDescriptorSet,
					DstSet = set,
					DstBinding = 1,
					DescriptorCount = 1,
					DescriptorType = DescriptorType.StorageImage,
					PImageInfo = &outInfo
				};

				_ctx.Api.UpdateDescriptorSets(_ctx.Device, 2, writes, 0, null);

				// The cache keys are stored only after the writes, so a failed allocation above
				// never leaves keys that point at a missing set.
				_set = set;
				_setDepthView = depthView.Handle;
				_setOutView = _outView.Handle;

				return set;
			}
		}

		#endregion

		/// <summary>
		/// Covers only mip 0 and layer 0 of the colour aspect. Both queue family indices are
		/// ignored, so no ownership transfer happens.
		/// </summary>
		private static ImageMemoryBarrier Barrier(Image image, ImageLayout oldLayout, ImageLayout newLayout,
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
					AspectMask = ImageAspectFlags.ColorBit,
					BaseMipLevel = 0,
					LevelCount = 1,
					BaseArrayLayer = 0,
					LayerCount = 1
				},
				SrcAccessMask = srcAccess,
				DstAccessMask = dstAccess
			};
		}

		/// <summary>
		/// Turns a non-success Vulkan result into an exception that names the failed step.
		/// EnsurePipeline's catch handles it.
		/// </summary>
		private static void Check(Result r, string what)
		{
			if(r != Result.Success)
			{
				throw new InvalidOperationException($"VkScreenReflectionHalf: {what} failed: {r}");
			}
		}

		/// <summary>
		/// Each invocation handles one half-resolution pixel p and reads the full-resolution texel
		/// q = min(2p, size-1), so with 1920x1080 depth, p=(959,539) reads q=(1918,1078). It
		/// rebuilds world positions by inverting the transposed row matrix, takes a normal from the
		/// neighbour nearer in distance on each axis, and reflects the view vector. Output is (hit
		/// uv, weight, distance) on a hit, (0,0,0,distance) on a miss, and -1 in w for sky, an axis
		/// without neighbours or a zero-length normal.
		/// </summary>
		internal static string ShaderSource()
		{
			// GroupSize is spliced into local_size_x/y, so the C# constant and the shader layout
			// stay equal. The march multiplies t by 1.25 from 0.004 of the pixel's distance: the
			// 32nd sample sits 1.25^31 ≈ 1010 times the first, about 4 pixel distances along R,
			// before 6 bisection steps refine the hit.
			return @"#version 450
// Отражения по кадру в ½ разрешения (VkScreenReflectionHalf).
layout(local_size_x = " + GroupSize + @", local_size_y = " + GroupSize + @") in;
layout(set = 0, binding = 0) uniform sampler2D lsSsrDepth;
layout(set = 0, binding = 1, rgba32f) uniform writeonly image2D lsSsrOut;
layout(push_constant) uniform Push
{
    vec4 r0; vec4 r1; vec4 r2; vec4 r3;
    vec4 dp;
    vec4 prm;   // x, y — размер снимка глубины
} pc;

float lsScreenAoDistance(float ndcZ, vec4 dp)
{
    float den = ndcZ * dp.z - dp.x;
    return abs(den) < 1e-12 ? 1e30 : -(dp.y - ndcZ * dp.w) / den;
}

#define LS_SSR_STEPS 32
#define LS_SSR_REFINE 6
#define LS_SSR_GROWTH 1.25

// Луч из точки P (нормаль N к камере, V — на камеру) по направлению R через снимок глубины depthTex,
// снятый матрицей со строками r0..r3 (глубина проекции dp); distP — дальность P в этой проекции.
// Возвращает вес найденного 0…1 (края кадра, конец пути, луч на камеру; 0 — промах) и uv попадания.
float lsSsrMarch(sampler2D depthTex, vec4 r0, vec4 r1, vec4 r2, vec4 r3, vec4 dp,
    vec3 P, vec3 N, vec3 R, vec3 V, float distP, out vec2 uvHit)
{
    uvHit = vec2(0.0);
    // Отступ от своей поверхности и первый шаг — доли расстояния до камеры: глубина снимка вдали грубее.
    vec3 origin = P + N * (distP * 0.002);
    float t = distP * 0.004;
    float prevT = 0.0;
    float hitT = -1.0;
    int hitStep = 0;
    // Хит — только ПЕРЕХОД из «перед поверхностью» в «за»: первые точки луча лежат над своей поверхностью,
    // но пиксель снимка под скользящим взглядом накрывает её отрезок глубиной больше этого подъёма, и без
    // правила луч «попадал» в собственный пол.
    bool wasInFront = false;
    for (int i = 0; i < LS_SSR_STEPS; i++)
    {
        vec4 pp = vec4(origin + R * t, 1.0);
        vec4 c = vec4(dot(r0, pp), dot(r1, pp), dot(r2, pp), dot(r3, pp));
        if (c.w <= 1e-6)
            break;
        vec3 ndc = c.xyz / c.w;
        if (abs(ndc.x) >= 1.0 || abs(ndc.y) >= 1.0 || abs(ndc.z) >= 1.0)
            break;
        vec2 uv = vec2(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5);
        float d = textureLod(depthTex, uv, 0.0).r;
        float behind = d < 1.0 ? lsScreenAoDistance(ndc.z, dp) - lsScreenAoDistance(d * 2.0 - 1.0, dp) : -1.0;
        // Переход за поверхность не толще шага; глубже — луч прошёл ЗА предметом, это не попадание.
        float thick = max((t - prevT) * 1.5, distP * 0.01);
        if (behind <= 0.0)
            wasInFront = true;
        else if (wasInFront && behind < thick)
        {
            hitT = t;
            hitStep = i;
            break;
        }
        prevT = t;
        t *= LS_SSR_GROWTH;
    }
    if (hitT < 0.0)
        return 0.0;

    float a = prevT;
    float b = hitT;
    for (int k = 0; k < LS_SSR_REFINE; k++)
    {
        float m = 0.5 * (a + b);
        vec4 pp = vec4(origin + R * m, 1.0);
        vec4 c = vec4(dot(r0, pp), dot(r1, pp), dot(r2, pp), dot(r3, pp));
        vec3 ndc = c.xyz / max(c.w, 1e-6);
        vec2 uv = vec2(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5);
        float d = textureLod(depthTex, uv, 0.0).r;
        bool past = d < 1.0 && lsScreenAoDistance(ndc.z, dp) > lsScreenAoDistance(d * 2.0 - 1.0, dp);
        if (past) b = m; else a = m;
    }
    {
        vec4 pp = vec4(origin + R * b, 1.0);
        vec4 c = vec4(dot(r0, pp), dot(r1, pp), dot(r2, pp), dot(r3, pp));
        vec3 ndc = c.xyz / max(c.w, 1e-6);
        uvHit = vec2(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5);
    }

    // Вес гаснет ПЛАВНО: у краёв кадра — на 12 % ширины, а не на 6 % (резкий срез у
    // края при повороте камеры), к концу пути луча (найденное на последних шагах — на грани
    // дальности) и у луча, идущего НА камеру (он видит изнанку того, что в кадре заслонено).
    vec2 e = min(uvHit, 1.0 - uvHit);
    float edge = smoothstep(0.0, 0.12, min(e.x, e.y));
    float travel = 1.0 - smoothstep(0.75, 1.0, float(hitStep) / float(LS_SSR_STEPS));
    float facing = 1.0 - smoothstep(0.35, 0.85, dot(R, V));
    return edge * travel * facing;
}

mat4 lsInvVp;

vec3 lsUnproject(vec2 uv, float ndcZ)
{
    vec4 w = lsInvVp * vec4(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, ndcZ, 1.0);
    return w.xyz / w.w;
}

// Точка снимка в пикселе t; ложь — неба или за краем.
bool lsPointAt(ivec2 t, ivec2 fs, out vec3 P, out float dist)
{
    P = vec3(0.0);
    dist = 0.0;
    if (t.x < 0 || t.y < 0 || t.x >= fs.x || t.y >= fs.y)
        return false;
    float d = texelFetch(lsSsrDepth, t, 0).r;
    if (d >= 1.0)
        return false;
    float z = d * 2.0 - 1.0;
    P = lsUnproject((vec2(t) + 0.5) / vec2(fs), z);
    dist = lsScreenAoDistance(z, pc.dp);
    return true;
}

void main()
{
    ivec2 p = ivec2(gl_GlobalInvocationID.xy);
    ivec2 hs = imageSize(lsSsrOut);
    if (p.x >= hs.x || p.y >= hs.y)
        return;
    ivec2 fs = textureSize(lsSsrDepth, 0);
    ivec2 q = min(p * 2, fs - 1);
    // Строки «мир → клип» — это строки матрицы; GLSL собирает mat4 столбцами.
    mat4 vp = transpose(mat4(pc.r0, pc.r1, pc.r2, pc.r3));
    lsInvVp = inverse(vp);

    vec3 P;
    float distP;
    if (!lsPointAt(q, fs, P, distP) || !(distP > 0.0) || distP > 1e29)
    {
        imageStore(lsSsrOut, p, vec4(0.0, 0.0, 0.0, -1.0));
        return;
    }
    // Нормаль по глубине: из двух соседей по каждой оси — тот, что ближе по дальности (на краю предмета
    // дальний сосед — уже другой предмет).
    vec3 Pr, Pl, Pd, Pu;
    float dr, dl, dd, du;
    bool hr = lsPointAt(q + ivec2(1, 0), fs, Pr, dr);
    bool hl = lsPointAt(q - ivec2(1, 0), fs, Pl, dl);
    bool hd = lsPointAt(q + ivec2(0, 1), fs, Pd, dd);
    bool hu = lsPointAt(q - ivec2(0, 1), fs, Pu, du);
    if ((!hr && !hl) || (!hd && !hu))
    {
        imageStore(lsSsrOut, p, vec4(0.0, 0.0, 0.0, -1.0));
        return;
    }
    vec3 dx = (hr && (!hl || abs(dr - distP) <= abs(dl - distP))) ? Pr - P : P - Pl;
    vec3 dy = (hd && (!hu || abs(dd - distP) <= abs(du - distP))) ? Pd - P : P - Pu;
    vec3 N = cross(dx, dy);
    float nl = length(N);
    vec2 uv0 = (vec2(q) + 0.5) / vec2(fs);
    // Взгляд НА камеру — от дальней плоскости к ближней в том же пикселе (перспектива и орто одинаково).
    vec3 V = normalize(lsUnproject(uv0, -1.0) - lsUnproject(uv0, 1.0));
    if (!(nl > 0.0))
    {
        imageStore(lsSsrOut, p, vec4(0.0, 0.0, 0.0, -1.0));
        return;
    }
    N /= nl;
    if (dot(N, V) < 0.0)
        N = -N;
    vec3 R = reflect(-V, N);
    vec2 uvHit;
    float w = lsSsrMarch(lsSsrDepth, pc.r0, pc.r1, pc.r2, pc.r3, pc.dp, P, N, R, V, distP, uvHit);
    imageStore(lsSsrOut, p, w > 0.0 ? vec4(uvHit, w, distP) : vec4(0.0, 0.0, 0.0, distP));
}
";
		}

		public unsafe void Dispose()
		{
			// Unlike Release, this destroys objects immediately, so the GPU must no longer be
			// using them when it is called.
			if(_disposed)
			{
				return;
			}

			_disposed = true;

			var api = _ctx.Api;
			var device = _ctx.Device;

			// The immediate path drops the set without freeing it, because destroying the pool
			// next frees all of its sets.
			DestroyImage(false);

			if(_pool.Handle != 0)
			{
				_ctx.DestroyDescriptorPoolNow(_pool);
				_pool = default;
			}

			// The handles below are not cleared after destruction. _disposed, set first, keeps any
			// later Dispose, Release or Record from touching them again.
			if(_pipeline.Handle != 0)
			{
				api.DestroyPipeline(device, _pipeline, null);
			}

			if(_pipelineLayout.Handle != 0)
			{
				api.DestroyPipelineLayout(device, _pipelineLayout, null);
			}

			if(_setLayout.Handle != 0)
			{
				api.DestroyDescriptorSetLayout(device, _setLayout, null);
			}

			if(_module.Handle != 0)
			{
				api.DestroyShaderModule(device, _module, null);
			}

			if(_sampler.Handle != 0)
			{
				api.DestroySampler(device, _sampler, null);
			}
		}

		#endregion
	}
}
