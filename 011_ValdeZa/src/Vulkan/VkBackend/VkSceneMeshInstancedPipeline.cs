/*
 * Records indexed, instanced triangle-mesh draws through one Vulkan graphics pipeline. Each draw's
 * vertices, 32-bit indices and per-instance records are appended to three persistently mapped,
 * host-visible buffers, which act as per-frame rings. BeginFrame rewinds the rings, and
 * BeginRetiredCapture/EndRetiredCapture can rewind them to a saved point. Create must run before
 * Draw: it compiles the shaders and builds the descriptor set layout, the pool, the pipeline
 * layout (set 1 comes from the fixture lights) and the pipeline. Create calls Destroy first, so it
 * can be repeated for a new render pass. Draw picks a cached descriptor set keyed by texture view,
 * sampler and instance buffer; when any buffer grows, every cached set is dropped.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed unsafe partial class VkSceneMeshInstancedPipeline : IDisposable
{
	private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// Per-instance record supplied by the caller; Draw copies instanceCount of these,
	/// InstanceStride bytes each, into the storage buffer bound at set 0, binding 1.
	/// </summary>
	public struct MeshInstance
	{
		public Matrix4 Mvp;
		public Matrix4 Model;
	}

	/// <summary>
	/// Pushed once per draw to both stages as four Vector4s (64 bytes). W components and Misc carry
	/// scalar flags: the texture flag, the lighting mode, the opacity, the first instance index as
	/// raw bits, the flat mask and the fixture light slot base.
	/// </summary>
	private struct PushConstants
	{
		public Vector4 LightPosHasTex;
		public Vector4 Material;
		public Vector4 LightMulOpacity;
		public Vector4 Misc;
	}

	/// <summary>
	/// True only after Create has built the pipeline; a failed shader compile or Destroy leaves the
	/// handle at 0, and Draw then returns without recording anything.
	/// </summary>
	public bool IsValid => _pipeline.Handle != 0;

	/// <summary>
	/// Descriptor sets built by GetOrCreateDescriptorSet, keyed by the mixed handles of view,
	/// sampler and instance buffer. Sets here come from _descriptorPool, which holds at most 32.
	/// </summary>
	private readonly ConcurrentDictionary<ulong, DescriptorSet> _descriptorCache = new();
	/// <summary>
	/// Frame counter value at which BeginFrame last rewound the offsets; -1 marks that no rewind
	/// has happened yet.
	/// </summary>
	private long _frameOffsetsResetFrame = -1;

	public VkSceneMeshInstancedPipeline(VkContext ctx)
	{
		_ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
	}

	public void BeginFrame()
	{
		// Reset ring buffer offsets for new frame, but only once per frame
		var currentFrame = _ctx.FrameCounter;
		// A second call in the same frame keeps nonzero offsets, so data already written by this
		// frame's draws is not overwritten. If all offsets are still zero, resetting them again
		// changes nothing.
		if (currentFrame == _frameOffsetsResetFrame)
		{
			// Already processed this frame
			if (_vertexFrameOffset != 0 || _indexFrameOffset != 0 || _instanceFrameOffset != 0)
			{
				return;
			}
		}
		_frameOffsetsResetFrame = currentFrame;
		_vertexFrameOffset = 0;
		_indexFrameOffset = 0;
		_instanceFrameOffset = 0;

		// A capture open across a frame start gets bases of 0, so EndRetiredCapture rewinds to the
		// start of the new frame.
		if (_captureOpen)
		{
			_captureVertexBase = _captureIndexBase = _captureInstanceBase = 0;
		}
	}

	/// <summary>
	/// Saves the current ring offsets so that EndRetiredCapture can give back everything written
	/// after this point; a second call while a capture is open is ignored.
	/// </summary>
	public void BeginRetiredCapture()
	{
		if (_captureOpen) return;
		_captureOpen = true;
		_captureVertexBase = _vertexFrameOffset;
		_captureIndexBase = _indexFrameOffset;
		_captureInstanceBase = _instanceFrameOffset;
	}

	public void EndRetiredCapture()
	{
		if (!_captureOpen) return;
		_captureOpen = false;
		// Min only ever moves an offset back. For example, a base of 4096 with a current offset of
		// 10000 rewinds to 4096, and that space is reused by the next draws. If an offset is
		// already below its base (after Destroy zeroed it), it is kept.
		_vertexFrameOffset = Math.Min(_vertexFrameOffset, _captureVertexBase);
		_indexFrameOffset = Math.Min(_indexFrameOffset, _captureIndexBase);
		_instanceFrameOffset = Math.Min(_instanceFrameOffset, _captureInstanceBase);
	}

	/// <summary>
	/// Byte offset in the instance buffer where the next draw's instance records will be written.
	/// </summary>
	internal ulong InstanceFrameOffset => _instanceFrameOffset;

	public void Create(RenderPass renderPass)
	{
		// Once either shader has failed to compile, later Create calls return at once. The earlier
		// call already ran Destroy, so the pipeline stays at 0 and Draw stays a no-op.
		if (_shaderCompileFailed)
		{
			return;
		}

		// Releases any previous pipeline objects, streaming buffers and cached sets, and zeroes
		// the ring offsets before rebuilding.
		Destroy();

		var compiler = _ctx.ShaderCompiler;
		var vertResult = compiler.Compile(
			VertexShaderSource,
			ShaderStageType.VertexShader,
			Array.Empty<string>(),
			"vulkan1.3",
			"scene_mesh_instanced_vert");
		if (!vertResult.Success)
		{
			_shaderCompileFailed = true;
			Logger.Error("VkSceneMeshInstancedPipeline: vertex shader compile failed: {Error}", vertResult.Error);
			return;
		}

		var fragResult = compiler.Compile(
			FragmentShaderSource,
			ShaderStageType.FragmentShader,
			Array.Empty<string>(),
			"vulkan1.3",
			"scene_mesh_instanced_frag");
		if (!fragResult.Success)
		{
			_shaderCompileFailed = true;
			Logger.Error("VkSceneMeshInstancedPipeline: fragment shader compile failed: {Error}", fragResult.Error);
			return;
		}

		_vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
		_fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

		// Both stages share one unmanaged "main" entry point name; it must stay alive until
		// CreateGraphicsPipelines has read it, so it is freed in finally.
		var mainPtr = Marshal.StringToHGlobalAnsi("main");
		try
		{
			var stages = stackalloc PipelineShaderStageCreateInfo[2];
			stages[0] = new PipelineShaderStageCreateInfo
			{
				SType = StructureType.PipelineShaderStageCreateInfo,
				Stage = ShaderStageFlags.VertexBit,
				Module = _vertModule,
				PName = (byte*)mainPtr
			};
			stages[1] = new PipelineShaderStageCreateInfo
			{
				SType = StructureType.PipelineShaderStageCreateInfo,
				Stage = ShaderStageFlags.FragmentBit,
				Module = _fragModule,
				PName = (byte*)mainPtr
			};

			// 44-byte vertices: a vec2 at offset 0 (8 bytes) and three vec3s at 8, 20 and 32 (12
			// bytes each), ending at 44. Draw uses the same 44 to size its copies and to compute
			// the base vertex.
			var bindingDesc = new VertexInputBindingDescription
			{
				Binding = 0,
				Stride = 44,
				InputRate = VertexInputRate.Vertex
			};

			var attrDescs = stackalloc VertexInputAttributeDescription[4];
			attrDescs[0] = new VertexInputAttributeDescription { Binding = 0, Location = 0, Format = Format.R32G32Sfloat, Offset = 0 };
			attrDescs[1] = new VertexInputAttributeDescription { Binding = 0, Location = 1, Format = Format.R32G32B32Sfloat, Offset = 8 };
			attrDescs[2] = new VertexInputAttributeDescription { Binding = 0, Location = 2, Format = Format.R32G32B32Sfloat, Offset = 20 };
			attrDescs[3] = new VertexInputAttributeDescription { Binding = 0, Location = 3, Format = Format.R32G32B32Sfloat, Offset = 32 };

			var vertexInput = new PipelineVertexInputStateCreateInfo
			{
				SType = StructureType.PipelineVertexInputStateCreateInfo,
				VertexBindingDescriptionCount = 1,
				PVertexBindingDescriptions = &bindingDesc,
				VertexAttributeDescriptionCount = 4,
				PVertexAttributeDescriptions = attrDescs
			};

			var inputAssembly = new PipelineInputAssemblyStateCreateInfo
			{
				SType = StructureType.PipelineInputAssemblyStateCreateInfo,
				Topology = PrimitiveTopology.TriangleList
			};

			// Viewport and scissor are dynamic states, so these 1x1 values are placeholders. The
			// command buffer must already have real values set when Draw records.
			var viewport = new Viewport { Width = 1f, Height = 1f, MaxDepth = 1f };
			var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
			var viewportState = new PipelineViewportStateCreateInfo
			{
				SType = StructureType.PipelineViewportStateCreateInfo,
				ViewportCount = 1,
				PViewports = &viewport,
				ScissorCount = 1,
				PScissors = &scissor
			};

			// With culling off, triangles of either winding are rasterized.
			var rasterizer = new PipelineRasterizationStateCreateInfo
			{
				SType = StructureType.PipelineRasterizationStateCreateInfo,
				PolygonMode = PolygonMode.Fill,
				LineWidth = 1f,
				CullMode = CullModeFlags.None,
				FrontFace = FrontFace.CounterClockwise
			};

			// The sample count is taken from the render pass, which the pipeline must match.
			var multisample = new PipelineMultisampleStateCreateInfo
			{
				SType = StructureType.PipelineMultisampleStateCreateInfo,
				RasterizationSamples = _ctx.RenderPassSamples(renderPass)
			};

			var colorBlendAttachment = new PipelineColorBlendAttachmentState
			{
				ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
				BlendEnable = false
			};
			var colorBlend = new PipelineColorBlendStateCreateInfo
			{
				SType = StructureType.PipelineColorBlendStateCreateInfo,
				AttachmentCount = 1,
				PAttachments = &colorBlendAttachment
			};

			// LessOrEqual also passes fragments whose depth equals the stored value.
			var depthStencil = new PipelineDepthStencilStateCreateInfo
			{
				SType = StructureType.PipelineDepthStencilStateCreateInfo,
				DepthTestEnable = true,
				DepthWriteEnable = true,
				DepthCompareOp = CompareOp.LessOrEqual,
			};

			var dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
			var dynamicState = new PipelineDynamicStateCreateInfo
			{
				SType = StructureType.PipelineDynamicStateCreateInfo,
				DynamicStateCount = 2,
				PDynamicStates = dynamicStates
			};

			// Descriptor set layout: binding 0 = combined image sampler, binding 1 = instance storage buffer
			var bindings = stackalloc DescriptorSetLayoutBinding[2];
			bindings[0] = new DescriptorSetLayoutBinding
			{
				Binding = 0,
				DescriptorType = DescriptorType.CombinedImageSampler,
				DescriptorCount = 1,
				StageFlags = ShaderStageFlags.FragmentBit
			};
			bindings[1] = new DescriptorSetLayoutBinding
			{
				Binding = 1,
				DescriptorType = DescriptorType.StorageBuffer,
				DescriptorCount = 1,
				StageFlags = ShaderStageFlags.VertexBit
			};

			var dslInfo = new DescriptorSetLayoutCreateInfo
			{
				SType = StructureType.DescriptorSetLayoutCreateInfo,
				BindingCount = 2,
				PBindings = bindings
			};
			_ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &dslInfo, null, out _descriptorSetLayout);

			// Descriptor pool
			var poolSizes = stackalloc DescriptorPoolSize[2];
			// Each set uses one image sampler and one storage buffer descriptor, so 32 of each
			// cover MaxSets = 32. FreeDescriptorSetBit is what allows single sets to be returned
			// through DeferFreeDescriptorSet.
			poolSizes[0] = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 32 };
			poolSizes[1] = new DescriptorPoolSize { Type = DescriptorType.StorageBuffer, DescriptorCount = 32 };
			var poolInfo = new DescriptorPoolCreateInfo
			{
				SType = StructureType.DescriptorPoolCreateInfo,
				Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
				MaxSets = 32,
				PoolSizeCount = 2,
				PPoolSizes = poolSizes
			};
			_ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, out _descriptorPool);

			// Pipeline layout with push constants
			var pushRange = new PushConstantRange
			{
				StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
				Offset = 0,
				Size = VkSceneMeshInstancedPipeline.PushConstantSize,
			};
			// Set 0: texture/instance descriptors; set 1: fixture lights
			var setLayouts = stackalloc DescriptorSetLayout[2];
			// Set 1 uses the fixture lights' layout; Draw binds that object's current set there
			// when it exists.
			setLayouts[0] = _descriptorSetLayout;
			setLayouts[1] = _ctx.FixtureLights.Layout;
			var layoutInfo = new PipelineLayoutCreateInfo
			{
				SType = StructureType.PipelineLayoutCreateInfo,
				SetLayoutCount = 2,
				PSetLayouts = setLayouts,
				PushConstantRangeCount = 1,
				PPushConstantRanges = &pushRange
			};
			var layoutResult = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, out _pipelineLayout);
			if (layoutResult != Result.Success)
			{
				throw new InvalidOperationException($"Failed to create scene mesh instanced pipeline layout: {layoutResult}");
			}

			var pipelineInfo = new GraphicsPipelineCreateInfo
			{
				SType = StructureType.GraphicsPipelineCreateInfo,
				StageCount = 2,
				PStages = stages,
				PVertexInputState = &vertexInput,
				PInputAssemblyState = &inputAssembly,
				PViewportState = &viewportState,
				PRasterizationState = &rasterizer,
				PMultisampleState = &multisample,
				PColorBlendState = &colorBlend,
				PDepthStencilState = &depthStencil,
				PDynamicState = &dynamicState,
				Layout = _pipelineLayout,
				RenderPass = renderPass
			};

			var result = _ctx.Api.CreateGraphicsPipelines(
				_ctx.Device,
				_ctx.PipelineCache,
				1,
				&pipelineInfo,
				null,
				out _pipeline);
			if (result != Result.Success)
			{
				throw new InvalidOperationException($"Failed to create scene mesh instanced pipeline: {result}");
			}

			Logger.Info("VkSceneMeshInstancedPipeline: created successfully");
		}
		finally
		{
			Marshal.FreeHGlobal(mainPtr);
		}
	}

	/// <summary>
	/// Grows one streaming buffer only when requiredSize exceeds capacity. For example, a required
	/// size of 1000 bytes gives a new capacity of 1500. The new buffer is mapped for its whole size
	/// and receives the old contents, so data written earlier at lower offsets stays valid. The old
	/// buffer and memory are released through the deferred queue, because command buffers already
	/// recorded may still use them.
	/// </summary>
	private void EnsureBuffer(ref Silk.NET.Vulkan.Buffer buffer, ref DeviceMemory memory, ref ulong capacity, ref nint mapped, ulong requiredSize, BufferUsageFlags usage)
	{
		if (requiredSize <= capacity) return;

		var oldBuf = buffer;
		var oldMem = memory;
		var oldCap = capacity;
		var oldMap = mapped;

		// Grow by 1.5x to avoid frequent reallocations
		capacity = Math.Max(requiredSize, (ulong)(requiredSize * 1.5));

		(buffer, memory) = _ctx.CreateBuffer(
			capacity,
			usage,
			MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);

		void* ptr;
		// The memory stays mapped until Destroy or the next growth; the host-coherent memory needs
		// no explicit flush after writes.
		_ctx.Api.MapMemory(_ctx.Device, memory, 0, capacity, 0, &ptr);
		mapped = (nint)ptr;

		if (oldBuf.Handle != 0)
		{
			// Copy data from old buffer to new
			if (oldCap > 0)
			{
				// Copies the whole old capacity, not just the used part; the new buffer is always
				// larger, so it fits.
				System.Buffer.MemoryCopy((void*)oldMap, ptr, capacity, oldCap);
			}
			// Defer destroy old buffer + its memory together
			_ctx.Api.UnmapMemory(_ctx.Device, oldMem);
			_ctx.DeferDestroyBuffer(oldBuf, oldMem);
			// Invalidate cached descriptors that reference the old instance buffer
			foreach (var (_, cachedSet) in _descriptorCache)
			{
				_ctx.DeferFreeDescriptorSet(_descriptorPool, cachedSet);
			}
			_descriptorCache.Clear();
			_dummyDescriptorSet = default;
		}
	}

	/// <summary>
	/// Appends one mesh's data to the rings and records a single instanced indexed draw. The
	/// caller's pointers must cover vertexCount*44 bytes, indexCount 32-bit indices and
	/// instanceCount*InstanceStride bytes. The call returns silently when the pipeline is missing,
	/// when any count is zero or below, or when no descriptor set can be had.
	/// </summary>
	public void Draw(
		CommandBuffer cmd,
		nint vertices, int vertexCount,
		nint indices, int indexCount,
		nint instances, int instanceCount,
		Vector3 lightPos,
		Vector3 kd,
		Vector3 lightMultiply,
		bool illumination,
		bool emitBloom = false,
		ImageView textureView = default,
		Sampler textureSampler = default,
		float opacity = 1f,
		bool flatMask = false,
		bool objectGlow = false)
	{
		if (_pipeline.Handle == 0) return;
		if (instanceCount <= 0 || vertexCount <= 0 || indexCount <= 0) return;

		var hasTexture = textureView.Handle != 0 && textureSampler.Handle != 0;
		var api = _ctx.Api;

		// Vertex data
		var vertexSrcBytes = (ulong)(vertexCount * 44);
		var vertexOffsetBytes = _vertexFrameOffset;
		var vertexNeeded = vertexOffsetBytes + vertexSrcBytes;
		EnsureBuffer(ref _vertexBuffer, ref _vertexMemory, ref _vertexCapacity, ref _vertexMapped, vertexNeeded, BufferUsageFlags.VertexBufferBit);
		// The copy runs after EnsureBuffer, so _vertexMapped already points at the possibly new
		// buffer, which has room for the data at this offset.
		System.Buffer.MemoryCopy((void*)vertices, (void*)(_vertexMapped + (nint)vertexOffsetBytes), _vertexCapacity - vertexOffsetBytes, vertexSrcBytes);

		// Index data
		var indexSrcBytes = (ulong)(indexCount * sizeof(int));
		var indexOffsetBytes = _indexFrameOffset;
		var indexNeeded = indexOffsetBytes + indexSrcBytes;
		EnsureBuffer(ref _indexBuffer, ref _indexMemory, ref _indexCapacity, ref _indexMapped, indexNeeded, BufferUsageFlags.IndexBufferBit);
		System.Buffer.MemoryCopy((void*)indices, (void*)(_indexMapped + (nint)indexOffsetBytes), _indexCapacity - indexOffsetBytes, indexSrcBytes);

		// Instance data
		var instanceSrcBytes = (ulong)(instanceCount * InstanceStride);
		var instanceOffsetBytes = _instanceFrameOffset;
		var instanceNeeded = instanceOffsetBytes + instanceSrcBytes;
		EnsureBuffer(ref _instanceBuffer, ref _instanceMemory, ref _instanceCapacity, ref _instanceMapped, instanceNeeded, BufferUsageFlags.StorageBufferBit);
		System.Buffer.MemoryCopy((void*)instances, (void*)(_instanceMapped + (nint)instanceOffsetBytes), _instanceCapacity - instanceOffsetBytes, instanceSrcBytes);

		// Ring byte offsets become element offsets for CmdDrawIndexed. For example, after 880
		// vertex bytes and 600 index bytes, the base vertex is 20 and the first index is 150, so
		// the mesh's indices stay relative to its own first vertex.
		var indexOffset = (uint)(indexOffsetBytes / sizeof(int));
		var vertexBaseOffset = (int)(vertexOffsetBytes / 44);
		// The first instance index is passed to the shader through the push constants
		var firstInstance = (uint)(instanceOffsetBytes / InstanceStride);

		// Offsets advance after the bases are taken, so the next draw appends behind this one.
		_vertexFrameOffset += vertexSrcBytes;
		_indexFrameOffset += indexSrcBytes;
		_instanceFrameOffset += instanceSrcBytes;

		DescriptorSet descSet;
		// Untextured draws still need a valid image at binding 0, so they use the shared 1x1 dummy
		// set.
		if (hasTexture)
		{
			descSet = GetOrCreateDescriptorSet(textureView, textureSampler, _instanceBuffer);
		}
		else
		{
			EnsureDummyDescriptorSet();
			descSet = _dummyDescriptorSet;
		}

		// Allocation failed; the draw is dropped, but the offsets have already advanced, so the
		// copied data stays reserved until the frame rewinds.
		if (descSet.Handle == 0) return;

		api.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
		api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &descSet, 0, null);
		var lightSet = _ctx.FixtureLights.CurrentSet;
		if (lightSet.Handle != 0)
		{
			api.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 1, 1, &lightSet, 0, null);
		}

		var vertexBuffer = _vertexBuffer;

		// Both buffers are bound at offset 0; the draw position is passed through firstIndex and
		// vertexOffset of CmdDrawIndexed instead of through bind offsets.
		ulong offset = 0;
		api.CmdBindVertexBuffers(cmd, 0, 1, &vertexBuffer, &offset);
		api.CmdBindIndexBuffer(cmd, _indexBuffer, 0, IndexType.Uint32);

		// The instance index is reinterpreted as float bits, so the integer travels unchanged
		// inside a float vector. CmdDrawIndexed gets firstInstance 0, so this value is the only
		// place the draw's instance start is passed.
		var instBits = BitConverter.Int32BitsToSingle((int)firstInstance);
		// Material.w encodes the lighting mode: 0 when illumination is off, 2 when lit without
		// bloom, 1 when lit with bloom, and 3 when lit with bloom and objectGlow.
		var pushConst = new PushConstants
		{
			LightPosHasTex = new Vector4(lightPos, hasTexture ? 1f : 0f),
			Material = new Vector4(kd, illumination ? (emitBloom ? (objectGlow ? 3f : 1f) : 2f) : 0f),
			LightMulOpacity = new Vector4(lightMultiply, opacity),
			Misc = new Vector4(instBits, flatMask ? 1f : 0f, _ctx.FixtureLights.CurrentSlotBase, 0f)
		};
		api.CmdPushConstants(cmd, _pipelineLayout,
			ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, &pushConst);
		api.CmdDrawIndexed(cmd, (uint)indexCount, (uint)instanceCount, indexOffset, vertexBaseOffset, 0);
		_ctx.TrackDrawCall(indexCount, instanceCount);
	}

	/// <summary>
	/// The 1x1 dummy texture is made once and kept until Destroy; only its descriptor set is
	/// rebuilt, for example after the instance buffer has grown.
	/// </summary>
	private void EnsureDummyDescriptorSet()
	{
		if (_dummyDescriptorSet.Handle != 0) return;

		if (_dummyTexture != null)
		{
			_dummyDescriptorSet = GetOrCreateDescriptorSet(_dummyTexture.VkImageView, _dummyTexture.VkSampler, _instanceBuffer);
			return;
		}

		var dummyDesc = new TextureDesc(
			1,
			1,
			TextureFormat.Rgba8,
			TextureFilter.Nearest,
			TextureFilter.Nearest,
			TextureWrap.ClampToEdge,
			TextureWrap.ClampToEdge,
			1);

		_dummyTexture = new VkTexture(_ctx, dummyDesc, nameof(VkSceneMeshInstancedPipeline) + "._dummyTexture");
		_dummyDescriptorSet = GetOrCreateDescriptorSet(_dummyTexture.VkImageView, _dummyTexture.VkSampler, _instanceBuffer);
	}

	private DescriptorSet GetOrCreateDescriptorSet(ImageView textureView, Sampler textureSampler, Silk.NET.Vulkan.Buffer instanceBuffer)
	{
		// The instance buffer handle is part of the key, so sets built for a replaced buffer no
		// longer match even for the same texture.
		var key = textureView.Handle * 31ul ^ textureSampler.Handle * 17ul ^ instanceBuffer.Handle;

		if (_descriptorCache.TryGetValue(key, out var cached)) return cached;

		var layout = _descriptorSetLayout;
		var allocInfo = new DescriptorSetAllocateInfo
		{
			SType = StructureType.DescriptorSetAllocateInfo,
			DescriptorPool = _descriptorPool,
			DescriptorSetCount = 1,
			PSetLayouts = &layout
		};

		DescriptorSet newSet = default;
		var allocResult = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &newSet);
		// Allocation fails when the pool has no sets left, among other causes. The error is logged
		// only the first time.
		if (allocResult != Result.Success || newSet.Handle == 0)
		{
			if (!_allocFailureLogged)
			{
				_allocFailureLogged = true;
				Logger.Error("VkSceneMeshInstancedPipeline: vkAllocateDescriptorSets failed: {Result} (cached {Count}) — draw skipped", allocResult, _descriptorCache.Count);
			}
			// Release the cached sets but the dummy's, so later draws can allocate again once the
			// GPU is done with them while untextured draws go on.
			foreach (var (cachedKey, cachedSet) in _descriptorCache)
			{
				if (cachedSet.Handle == _dummyDescriptorSet.Handle) continue;
				_descriptorCache.TryRemove(cachedKey, out _);
				_ctx.DeferFreeDescriptorSet(_descriptorPool, cachedSet);
			}
			return default;
		}

		var imageInfo = new DescriptorImageInfo
		{
			ImageView = textureView,
			Sampler = textureSampler,
			ImageLayout = ImageLayout.ShaderReadOnlyOptimal
		};
		var bufferInfo = new DescriptorBufferInfo
		{
			Buffer = instanceBuffer,
			Offset = 0,
			Range = ulong.MaxValue
		};

		var writes = stackalloc WriteDescriptorSet[2];
		writes[0] = new WriteDescriptorSet
		{
			SType = StructureType.WriteDescriptorSet,
			DstSet = newSet,
			DstBinding = 0,
			DescriptorType = DescriptorType.CombinedImageSampler,
			DescriptorCount = 1,
			PImageInfo = &imageInfo
		};
		writes[1] = new WriteDescriptorSet
		{
			SType = StructureType.WriteDescriptorSet,
			DstSet = newSet,
			DstBinding = 1,
			DescriptorType = DescriptorType.StorageBuffer,
			DescriptorCount = 1,
			PBufferInfo = &bufferInfo
		};
		_ctx.Api.UpdateDescriptorSets(_ctx.Device, 2, writes, 0, null);

		_descriptorCache[key] = newSet;
		return newSet;
	}

	/// <summary>
	/// Releases everything at once rather than through the deferred queue. Cached sets are not
	/// freed one by one, since destroying the pool releases them. Pipeline and pool go before the
	/// layouts they were built on.
	/// </summary>
	public void Destroy()
	{
		var api = _ctx.Api;
		var device = _ctx.Device;

		_descriptorCache.Clear();
		_dummyDescriptorSet = default;
		_dummyTexture?.Dispose();
		_dummyTexture = null;

		if (_pipeline.Handle != 0)
		{
			api.DestroyPipeline(device, _pipeline, null);
			_pipeline = default;
		}

		if (_pipelineLayout.Handle != 0)
		{
			api.DestroyPipelineLayout(device, _pipelineLayout, null);
			_pipelineLayout = default;
		}

		if (_descriptorPool.Handle != 0)
		{
			_ctx.DestroyDescriptorPoolNow(_descriptorPool);
			_descriptorPool = default;
		}

		if (_descriptorSetLayout.Handle != 0)
		{
			api.DestroyDescriptorSetLayout(device, _descriptorSetLayout, null);
			_descriptorSetLayout = default;
		}

		if (_vertModule.Handle != 0)
		{
			api.DestroyShaderModule(device, _vertModule, null);
			_vertModule = default;
		}

		if (_fragModule.Handle != 0)
		{
			api.DestroyShaderModule(device, _fragModule, null);
			_fragModule = default;
		}

		if (_vertexBuffer.Handle != 0)
		{
			api.UnmapMemory(device, _vertexMemory);
			api.DestroyBuffer(device, _vertexBuffer, null);
			api.FreeMemory(device, _vertexMemory, null);
			_vertexBuffer = default;
			_vertexMemory = default;
			_vertexCapacity = 0;
			_vertexMapped = nint.Zero;
		}

		if (_indexBuffer.Handle != 0)
		{
			api.UnmapMemory(device, _indexMemory);
			api.DestroyBuffer(device, _indexBuffer, null);
			api.FreeMemory(device, _indexMemory, null);
			_indexBuffer = default;
			_indexMemory = default;
			_indexCapacity = 0;
			_indexMapped = nint.Zero;
		}

		if (_instanceBuffer.Handle != 0)
		{
			api.UnmapMemory(device, _instanceMemory);
			api.DestroyBuffer(device, _instanceBuffer, null);
			api.FreeMemory(device, _instanceMemory, null);
			_instanceBuffer = default;
			_instanceMemory = default;
			_instanceCapacity = 0;
			_instanceMapped = nint.Zero;
		}

		_vertexFrameOffset = 0;
		_indexFrameOffset = 0;
		_instanceFrameOffset = 0;
	}

	public void Dispose()
	{
		// A second Dispose does nothing; Destroy can still be called directly, and Create may
		// follow it.
		if (_disposed) return;
		_disposed = true;
		Destroy();
	}
}
