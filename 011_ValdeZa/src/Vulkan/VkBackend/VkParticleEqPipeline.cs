/*
 * Draws particle quads into the first color texture of a render target with a graphics pipeline
 * that has no vertex input. On its first call, Draw builds the shared Vulkan objects through
 * EnsureInitialized. Each call then copies the UBO bytes into a new host-visible buffer queued for
 * deferred destruction, allocates a descriptor set from the shared pool and points it at the UBO
 * and three storage buffers. It then records one render pass with a single indexed draw into a
 * one-shot command buffer. The layouts, pool, render pass and pipeline live until Dispose, and
 * framebuffers are kept per target texture in a cache. The pipeline is built from the shader
 * passed on the first successful initialization, and later calls reuse it whatever shader they
 * pass.
 */
using TorveRia.Common.Enums.Graphics;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using System;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;
using BlendFactor = Silk.NET.Vulkan.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// EQ-фильтр частиц: квады частиц рисуются в цель рендера, позиции и объёмы
/// передаются через storage-буферы, UBO — через отдельный буфер на каждый вызов.
/// Блендинг аддитивный: SRC_ALPHA/ONE для цвета и для альфы.
/// </summary>
internal sealed class VkParticleEqPipeline : IDisposable
{
	private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

	private readonly VkContext _ctx;
	private DescriptorSetLayout _dsetLayout;
	private PipelineLayout _pipelineLayout;
	private DescriptorPool _dsetPool;
	private RenderPass _renderPass;
	private Pipeline _pipeline;
	/// <summary>
	/// Set only after all five creation steps succeed. While it is false, every Draw tries the
	/// whole initialization again.
	/// </summary>
	private bool _initialized;
	/// <summary>
	/// Lets Dispose run its release sequence only once.
	/// </summary>
	private bool _disposed;

	/// <summary>
	/// Кэш фреймбуферов для целевых EQ-картинок.
	/// </summary>
	private readonly VkTargetFramebufferCache _fbCache;

	public VkParticleEqPipeline(VkContext ctx)
	{
		// No Vulkan objects are created here, only the framebuffer cache; they are created on the
		// first Draw.
		_ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
		_fbCache = new VkTargetFramebufferCache(_ctx);
	}

	/// <param name="uboData">Pinned-буфер с данными UBO.</param>
	/// <param name="uboSize">Размер UBO в байтах.</param>
	/// <param name="posBuf">Storage-буфер с позициями частиц.</param>
	/// <param name="eqBuf">Storage-буфер с объёмами частиц.</param>
	/// <param name="posPrevBuf">Storage-буфер с предыдущими позициями частиц.</param>
	/// <param name="indexBuf">Индексный буфер квадов.</param>
	/// <param name="indexCount">Количество индексов для отрисовки.</param>
	public unsafe void Draw(VkShaderProgram shader, VkRenderTarget renderTarget, nint uboData, int uboSize, VkStorageBuffer<OpenTK.Mathematics.Vector4> posBuf, VkStorageBuffer<OpenTK.Mathematics.Vector4> eqBuf, VkStorageBuffer<OpenTK.Mathematics.Vector4> posPrevBuf, VkIndexBuffer indexBuf, int indexCount)
	{
		// A null shader or target, or an index count of zero or less, makes the call a silent
		// no-op. Nothing has been allocated before these checks, so nothing leaks.
		if (shader == null || renderTarget == null || indexCount <= 0)
		{
			return;
		}
		if (!shader.IsCompiled)
		{
			Logger.Warn("VkParticleEqPipeline.Draw: shader '{Name}' not compiled — skipping", shader.Name);
			return;
		}
		if (!EnsureInitialized(shader))
		{
			return;
		}
		// Only color attachment 0 is drawn into. A target without it is skipped before any
		// per-call buffer is created.
		VkTexture vkTexture = renderTarget.GetColorTexture(0);
		if (vkTexture == null)
		{
			return;
		}
		(Silk.NET.Vulkan.Buffer uboBuffer, DeviceMemory uboMemory) = _ctx.CreateBuffer((ulong)uboSize, BufferUsageFlags.UniformBufferBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
		// The uniform buffer created above is new for every call. The uboSize bytes at uboData are
		// copied in through a map, copy and unmap. The memory is host-coherent, so no explicit
		// flush is needed, and the caller's memory must hold at least uboSize readable bytes.
		void* mapped = null;
		_ctx.Api.MapMemory(_ctx.Device, uboMemory, 0uL, (ulong)uboSize, MemoryMapFlags.None, &mapped);
		System.Buffer.MemoryCopy((void*)uboData, mapped, uboSize, uboSize);
		_ctx.Api.UnmapMemory(_ctx.Device, uboMemory);
		// The buffer is queued for destruction rather than destroyed, because the command buffer
		// recorded below still reads it. Every later early return leaves it in that queue, so it
		// is released either way.
		_ctx.DeferDestroyBuffer(uboBuffer, uboMemory);
		DescriptorSet set;
		DescriptorSetAllocateInfo allocateInfo = new DescriptorSetAllocateInfo
		{
			SType = StructureType.DescriptorSetAllocateInfo,
			DescriptorPool = _dsetPool,
			DescriptorSetCount = 1u
		};
		// _dsetLayout is a field of a movable object, so it is pinned while its address sits in
		// the allocate info.
		fixed (DescriptorSetLayout* layoutPtr = &_dsetLayout)
		{
			allocateInfo.PSetLayouts = layoutPtr;
			Result result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocateInfo, &set);
			// If allocation fails, for example because the pool has run out of sets, the pool is
			// replaced by a 1024-set pool and allocation is retried once. A second failure skips
			// the draw.
			if (result != Result.Success)
			{
				Logger.Warn("VkParticleEqPipeline: descriptor set alloc failed ({Result}); recreating pool", result);
				RecreateDescriptorPool();
				allocateInfo.DescriptorPool = _dsetPool;
				result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocateInfo, &set);
				if (result != Result.Success)
				{
					Logger.Error("VkParticleEqPipeline: descriptor set alloc failed twice — skipping draw");
					return;
				}
			}
		}
		// Each descriptor covers its whole buffer from offset 0, and the UBO range equals uboSize.
		DescriptorBufferInfo uboInfo = new DescriptorBufferInfo
		{
			Buffer = uboBuffer,
			Offset = 0uL,
			Range = (ulong)uboSize
		};
		DescriptorBufferInfo posInfo = new DescriptorBufferInfo
		{
			Buffer = posBuf.VulkanBuffer,
			Offset = 0uL,
			Range = posBuf.SizeBytes
		};
		DescriptorBufferInfo eqInfo = new DescriptorBufferInfo
		{
			Buffer = eqBuf.VulkanBuffer,
			Offset = 0uL,
			Range = eqBuf.SizeBytes
		};
		DescriptorBufferInfo posPrevInfo = new DescriptorBufferInfo
		{
			Buffer = posPrevBuf.VulkanBuffer,
			Offset = 0uL,
			Range = posPrevBuf.SizeBytes
		};
		// Binding numbers 0 to 3 here must match CreateDescriptorSetLayout and the shader: 0 is
		// the UBO, 1 the positions, 2 the eq data and 3 the previous positions. The
		// DescriptorBufferInfo locals whose addresses are stored stay in scope through the
		// UpdateDescriptorSets call.
		WriteDescriptorSet* writes = stackalloc WriteDescriptorSet[4];
		writes[0] = new WriteDescriptorSet
		{
			SType = StructureType.WriteDescriptorSet,
			DstSet = set,
			DstBinding = 0u,
			DescriptorCount = 1u,
			DescriptorType = DescriptorType.UniformBuffer,
			PBufferInfo = &uboInfo
		};
		writes[1] = new WriteDescriptorSet
		{
			SType = StructureType.WriteDescriptorSet,
			DstSet = set,
			DstBinding = 1u,
			DescriptorCount = 1u,
			DescriptorType = DescriptorType.StorageBuffer,
			PBufferInfo = &posInfo
		};
		writes[2] = new WriteDescriptorSet
		{
			SType = StructureType.WriteDescriptorSet,
			DstSet = set,
			DstBinding = 2u,
			DescriptorCount = 1u,
			DescriptorType = DescriptorType.StorageBuffer,
			PBufferInfo = &eqInfo
		};
		writes[3] = new WriteDescriptorSet
		{
			SType = StructureType.WriteDescriptorSet,
			DstSet = set,
			DstBinding = 3u,
			DescriptorCount = 1u,
			DescriptorType = DescriptorType.StorageBuffer,
			PBufferInfo = &posPrevInfo
		};
		_ctx.Api.UpdateDescriptorSets(_ctx.Device, 4u, writes, 0u, null);
		int width = renderTarget.Width;
		int height = renderTarget.Height;
		// The framebuffer is looked up for this texture, the shared render pass and the target's
		// current size. Failure skips the draw after the descriptor set has already been written.
		Result fbResult = _fbCache.GetOrCreate(vkTexture, _renderPass, width, height, out Framebuffer framebuffer);
		if (fbResult != Result.Success)
		{
			Logger.Warn("VkParticleEqPipeline: framebuffer create failed ({Result})", fbResult);
			return;
		}
		// A zero handle means no command buffer was obtained, and the draw is dropped without
		// touching the image layout.
		CommandBuffer commandBuffer = _ctx.BeginSingleTimeCommands("Draw");
		if (commandBuffer.Handle == 0)
		{
			return;
		}
		Vk api = _ctx.Api;
		// The render pass declares ColorAttachmentOptimal as its initial layout, so the image is
		// transitioned inside the same command buffer when its tracked layout differs. The tracked
		// field is updated to match.
		if (vkTexture.CurrentLayout != ImageLayout.ColorAttachmentOptimal)
		{
			_ctx.TransitionImageLayoutInCmd(commandBuffer, vkTexture.VkImage, vkTexture.CurrentLayout, ImageLayout.ColorAttachmentOptimal);
			vkTexture.CurrentLayout = ImageLayout.ColorAttachmentOptimal;
		}
		// No clear values are given because the attachment uses LoadOp Load. The existing pixels
		// are kept and the particles blend onto them.
		RenderPassBeginInfo renderPassBeginInfo = new RenderPassBeginInfo
		{
			SType = StructureType.RenderPassBeginInfo,
			RenderPass = _renderPass,
			Framebuffer = framebuffer,
			RenderArea = new Rect2D
			{
				Offset = new Offset2D(0, 0),
				Extent = new Extent2D((uint)width, (uint)height)
			},
			ClearValueCount = 0u
		};
		_ctx.NotifyRenderPassBegin(commandBuffer);
		api.CmdBeginRenderPass(commandBuffer, &renderPassBeginInfo, SubpassContents.Inline);
		// Viewport and scissor are dynamic states of the pipeline, so they must be set in every
		// command buffer. Both cover the full target.
		Viewport viewport = new Viewport
		{
			X = 0f,
			Y = 0f,
			Width = width,
			Height = height,
			MinDepth = 0f,
			MaxDepth = 1f
		};
		api.CmdSetViewport(commandBuffer, 0u, 1u, &viewport);
		Rect2D scissor = new Rect2D
		{
			Offset = new Offset2D(0, 0),
			Extent = new Extent2D((uint)width, (uint)height)
		};
		api.CmdSetScissor(commandBuffer, 0u, 1u, &scissor);
		api.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, _pipeline);
		api.CmdBindDescriptorSets(commandBuffer, PipelineBindPoint.Graphics, _pipelineLayout, 0u, 1u, &set, 0u, null);
		// Only an index buffer is bound, because the pipeline declares no vertex input. The vertex
		// shader gets particle data from the storage buffers bound in set 0.
		api.CmdBindIndexBuffer(commandBuffer, indexBuf.VulkanBuffer, 0uL, indexBuf.VulkanIndexType);
		api.CmdDrawIndexed(commandBuffer, (uint)indexCount, 1u, 0u, 0, 0u);
		_ctx.TrackDrawCall(indexCount, 1);
		api.CmdEndRenderPass(commandBuffer);
		_ctx.NotifyRenderPassEnd(commandBuffer);
		// The render pass leaves the image in its final layout, ShaderReadOnlyOptimal. The tracked
		// layout is set to that so the next transition starts from the right state.
		vkTexture.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
		_ctx.EndSingleTimeCommands(commandBuffer, "Draw", true);
		// Reached only when the draw was recorded and handed to EndSingleTimeCommands, so a
		// skipped draw never marks the target as filled.
		renderTarget.HasContent = true;
	}

	/// <summary>
	/// Layout'ы, pool, render pass и pipeline создаются на первом Draw.
	/// <c>false</c> если инициализация упала — drawcall пропускается,
	/// повторится на следующем кадре.
	/// </summary>
	private bool EnsureInitialized(VkShaderProgram shader)
	{
		// After the first success this returns true at once, ignoring the shader argument.
		if (_initialized)
		{
			return true;
		}
		try
		{
			// The order matters. The pipeline layout needs the set layout, and the pipeline needs
			// both the pipeline layout and the render pass. The first pool holds 256 sets.
			CreateDescriptorSetLayout();
			CreatePipelineLayout();
			CreateDescriptorPool(256u);
			CreateRenderPass();
			CreatePipeline(shader);
			_initialized = true;
			return true;
		}
		catch (System.Exception ex)
		{
			// The exception is logged and swallowed, so a failed build only skips this draw.
			Logger.Error(ex, "VkParticleEqPipeline.EnsureInitialized failed");
			return false;
		}
	}

	/// <summary>
	/// Set 0: binding0=UBO(vertex), binding1=posBuf(storage vertex),
	/// binding2=eqBuf(storage vertex), binding3=posPrevBuf(storage vertex).
	/// Layout и pool переиспользуются между кадрами.
	/// </summary>
	private unsafe void CreateDescriptorSetLayout()
	{
		// Every binding is visible to the vertex stage only, so the fragment shader reads no
		// descriptors from this set.
		DescriptorSetLayoutBinding* bindings = stackalloc DescriptorSetLayoutBinding[4];
		bindings[0] = new DescriptorSetLayoutBinding
		{
			Binding = 0u,
			DescriptorType = DescriptorType.UniformBuffer,
			DescriptorCount = 1u,
			StageFlags = ShaderStageFlags.VertexBit
		};
		// Fills slots 1, 2 and 3 with storage-buffer bindings whose binding number equals their
		// array index.
		for (uint binding = 1u; binding <= 3; binding++)
		{
			bindings[binding] = new DescriptorSetLayoutBinding
			{
				Binding = binding,
				DescriptorType = DescriptorType.StorageBuffer,
				DescriptorCount = 1u,
				StageFlags = ShaderStageFlags.VertexBit
			};
		}
		DescriptorSetLayoutCreateInfo descriptorSetLayoutCreateInfo = new DescriptorSetLayoutCreateInfo
		{
			SType = StructureType.DescriptorSetLayoutCreateInfo,
			BindingCount = 4u,
			PBindings = bindings
		};
		fixed (DescriptorSetLayout* layoutPtr = &_dsetLayout)
		{
			Result result = _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &descriptorSetLayoutCreateInfo, null, layoutPtr);
			if (result != Result.Success)
			{
				throw new System.InvalidOperationException($"CreateDescriptorSetLayout failed: {result}");
			}
		}
	}

	/// <summary>
	/// One descriptor set layout and no push-constant ranges, so all per-draw data goes through the
	/// UBO.
	/// </summary>
	private unsafe void CreatePipelineLayout()
	{
		fixed (DescriptorSetLayout* setLayoutPtr = &_dsetLayout)
		{
			PipelineLayoutCreateInfo pipelineLayoutCreateInfo = new PipelineLayoutCreateInfo
			{
				SType = StructureType.PipelineLayoutCreateInfo,
				SetLayoutCount = 1u,
				PSetLayouts = setLayoutPtr
			};
			fixed (PipelineLayout* pipelineLayoutPtr = &_pipelineLayout)
			{
				Result result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &pipelineLayoutCreateInfo, null, pipelineLayoutPtr);
				if (result != Result.Success)
				{
					throw new System.InvalidOperationException($"CreatePipelineLayout failed: {result}");
				}
			}
		}
	}

	/// <summary>
	/// Each set uses one UBO and three storage descriptors, so the pool is sized in that ratio.
	/// With 256 sets that is 256 UBO and 768 storage descriptors, and with 1024 sets it is 1024 and
	/// 3072.
	/// </summary>
	private unsafe void CreateDescriptorPool(uint maxSets)
	{
		DescriptorPoolSize* poolSizes = stackalloc DescriptorPoolSize[2];
		poolSizes[0] = new DescriptorPoolSize
		{
			Type = DescriptorType.UniformBuffer,
			DescriptorCount = maxSets
		};
		poolSizes[1] = new DescriptorPoolSize
		{
			Type = DescriptorType.StorageBuffer,
			DescriptorCount = maxSets * 3
		};
		DescriptorPoolCreateInfo descriptorPoolCreateInfo = new DescriptorPoolCreateInfo
		{
			SType = StructureType.DescriptorPoolCreateInfo,
			MaxSets = maxSets,
			PoolSizeCount = 2u,
			PPoolSizes = poolSizes
		};
		fixed (DescriptorPool* poolPtr = &_dsetPool)
		{
			Result result = _ctx.Api.CreateDescriptorPool(_ctx.Device, &descriptorPoolCreateInfo, null, poolPtr);
			if (result != Result.Success)
			{
				throw new System.InvalidOperationException($"CreateDescriptorPool failed: {result}");
			}
		}
	}

	/// <summary>
	/// Пул исчерпан: старый уничтожается отложенно, создаётся новый на 1024 набора.
	/// </summary>
	private void RecreateDescriptorPool()
	{
		// A zero handle means there is no pool to release. Otherwise the old pool is handed to the
		// context for deferred destruction instead of being destroyed on the spot.
		if (_dsetPool.Handle != 0L)
		{
			_ctx.DeferDestroyDescriptorPool(_dsetPool);
		}
		CreateDescriptorPool(1024u);
	}

	/// <summary>
	/// Single-subpass render pass: color R8G8B8A8Unorm, LoadOp=Load, StoreOp=Store,
	/// InitialLayout=ColorAttachmentOptimal, FinalLayout=ShaderReadOnlyOptimal.
	/// </summary>
	private unsafe void CreateRenderPass()
	{
		// The format is fixed, so only target textures in R8G8B8A8Unorm fit this render pass.
		// LoadOp Load keeps earlier content, and StoreOp Store keeps the blended result.
		AttachmentDescription attachmentDescription = new AttachmentDescription
		{
			Format = Format.R8G8B8A8Unorm,
			Samples = SampleCountFlags.Count1Bit,
			LoadOp = AttachmentLoadOp.Load,
			StoreOp = AttachmentStoreOp.Store,
			StencilLoadOp = AttachmentLoadOp.DontCare,
			StencilStoreOp = AttachmentStoreOp.DontCare,
			InitialLayout = ImageLayout.ColorAttachmentOptimal,
			FinalLayout = ImageLayout.ShaderReadOnlyOptimal
		};
		AttachmentReference attachmentReference = new AttachmentReference
		{
			Attachment = 0u,
			Layout = ImageLayout.ColorAttachmentOptimal
		};
		SubpassDescription subpassDescription = new SubpassDescription
		{
			PipelineBindPoint = PipelineBindPoint.Graphics,
			ColorAttachmentCount = 1u,
			PColorAttachments = &attachmentReference
		};
		RenderPassCreateInfo renderPassCreateInfo = new RenderPassCreateInfo
		{
			SType = StructureType.RenderPassCreateInfo,
			AttachmentCount = 1u,
			PAttachments = &attachmentDescription,
			SubpassCount = 1u,
			PSubpasses = &subpassDescription
		};
		fixed (RenderPass* renderPassPtr = &_renderPass)
		{
			Result result = _ctx.Api.CreateRenderPass(_ctx.Device, &renderPassCreateInfo, null, renderPassPtr);
			if (result != Result.Success)
			{
				throw new System.InvalidOperationException($"CreateRenderPass failed: {result}");
			}
		}
	}

	/// <summary>
	/// Graphics pipeline без вершинных атрибутов: данные частиц читаются
	/// вершинным шейдером из storage-буферов, viewport и scissor — динамические.
	/// </summary>
	private unsafe void CreatePipeline(VkShaderProgram shader)
	{
		// If either stage module is missing, an exception is thrown. EnsureInitialized catches it,
		// and initialization is tried again on the next Draw.
		ShaderModule vertexModule = shader.GetModule(ShaderStageType.VertexShader);
		ShaderModule fragmentModule = shader.GetModule(ShaderStageType.FragmentShader);
		if (vertexModule.Handle == 0L || fragmentModule.Handle == 0L)
		{
			throw new System.InvalidOperationException("VkParticleEqPipeline: shader '" + shader.Name + "' missing stages");
		}
		// PName needs a null-terminated byte pointer, so the entry point name is copied to
		// unmanaged ANSI memory. The finally block frees it once pipeline creation has returned.
		nint entryName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi("main");
		try
		{
			PipelineShaderStageCreateInfo* stages = stackalloc PipelineShaderStageCreateInfo[2];
			stages[0] = new PipelineShaderStageCreateInfo
			{
				SType = StructureType.PipelineShaderStageCreateInfo,
				Stage = ShaderStageFlags.VertexBit,
				Module = vertexModule,
				PName = (byte*)entryName
			};
			stages[1] = new PipelineShaderStageCreateInfo
			{
				SType = StructureType.PipelineShaderStageCreateInfo,
				Stage = ShaderStageFlags.FragmentBit,
				Module = fragmentModule,
				PName = (byte*)entryName
			};
			// The empty vertex input state means no vertex bindings or attributes.
			PipelineVertexInputStateCreateInfo pipelineVertexInputStateCreateInfo = new PipelineVertexInputStateCreateInfo
			{
				SType = StructureType.PipelineVertexInputStateCreateInfo
			};
			PipelineInputAssemblyStateCreateInfo pipelineInputAssemblyStateCreateInfo = new PipelineInputAssemblyStateCreateInfo
			{
				SType = StructureType.PipelineInputAssemblyStateCreateInfo,
				Topology = PrimitiveTopology.TriangleList
			};
			// These 1×1 values are placeholders. The real viewport and scissor come from the
			// dynamic state set in Draw, but the counts must still be 1.
			Viewport viewport = new Viewport
			{
				Width = 1f,
				Height = 1f,
				MaxDepth = 1f
			};
			Rect2D scissor = new Rect2D
			{
				Extent = new Extent2D(1u, 1u)
			};
			PipelineViewportStateCreateInfo pipelineViewportStateCreateInfo = new PipelineViewportStateCreateInfo
			{
				SType = StructureType.PipelineViewportStateCreateInfo,
				ViewportCount = 1u,
				PViewports = &viewport,
				ScissorCount = 1u,
				PScissors = &scissor
			};
			// Culling is off, so quads are drawn whatever their winding order.
			PipelineRasterizationStateCreateInfo pipelineRasterizationStateCreateInfo = new PipelineRasterizationStateCreateInfo
			{
				SType = StructureType.PipelineRasterizationStateCreateInfo,
				PolygonMode = PolygonMode.Fill,
				LineWidth = 1f,
				CullMode = CullModeFlags.None,
				FrontFace = FrontFace.CounterClockwise
			};
			PipelineMultisampleStateCreateInfo pipelineMultisampleStateCreateInfo = new PipelineMultisampleStateCreateInfo
			{
				SType = StructureType.PipelineMultisampleStateCreateInfo,
				RasterizationSamples = SampleCountFlags.Count1Bit
			};
			// Аддитивный блендинг: SRC_ALPHA/ONE для цвета и для альфы.
			PipelineColorBlendAttachmentState pipelineColorBlendAttachmentState = new PipelineColorBlendAttachmentState
			{
				ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
				BlendEnable = new Bool32(1u),
				SrcColorBlendFactor = BlendFactor.SrcAlpha,
				DstColorBlendFactor = BlendFactor.One,
				ColorBlendOp = BlendOp.Add,
				SrcAlphaBlendFactor = BlendFactor.SrcAlpha,
				DstAlphaBlendFactor = BlendFactor.One,
				AlphaBlendOp = BlendOp.Add
			};
			// With the additive blend above, a source color of 1.0 at alpha 0.5 over a destination
			// of 0.2 gives 1.0·0.5 + 0.2 = 0.7. Alpha uses the same factors, so a source alpha of
			// 0.5 over a destination alpha of 0.2 gives 0.5·0.5 + 0.2 = 0.45.
			PipelineColorBlendStateCreateInfo pipelineColorBlendStateCreateInfo = new PipelineColorBlendStateCreateInfo
			{
				SType = StructureType.PipelineColorBlendStateCreateInfo,
				AttachmentCount = 1u,
				PAttachments = &pipelineColorBlendAttachmentState
			};
			DynamicState* dynamicStates = stackalloc DynamicState[2];
			dynamicStates[0] = DynamicState.Viewport;
			dynamicStates[1] = DynamicState.Scissor;
			PipelineDynamicStateCreateInfo pipelineDynamicStateCreateInfo = new PipelineDynamicStateCreateInfo
			{
				SType = StructureType.PipelineDynamicStateCreateInfo,
				DynamicStateCount = 2u,
				PDynamicStates = dynamicStates
			};
			// Depth test and depth write are off, which fits a render pass that has only a color
			// attachment.
			PipelineDepthStencilStateCreateInfo pipelineDepthStencilStateCreateInfo = new PipelineDepthStencilStateCreateInfo
			{
				SType = StructureType.PipelineDepthStencilStateCreateInfo,
				DepthTestEnable = new Bool32(0u),
				DepthWriteEnable = new Bool32(0u)
			};
			GraphicsPipelineCreateInfo graphicsPipelineCreateInfo = new GraphicsPipelineCreateInfo
			{
				SType = StructureType.GraphicsPipelineCreateInfo,
				StageCount = 2u,
				PStages = stages,
				PVertexInputState = &pipelineVertexInputStateCreateInfo,
				PInputAssemblyState = &pipelineInputAssemblyStateCreateInfo,
				PViewportState = &pipelineViewportStateCreateInfo,
				PRasterizationState = &pipelineRasterizationStateCreateInfo,
				PMultisampleState = &pipelineMultisampleStateCreateInfo,
				PColorBlendState = &pipelineColorBlendStateCreateInfo,
				PDepthStencilState = &pipelineDepthStencilStateCreateInfo,
				PDynamicState = &pipelineDynamicStateCreateInfo,
				Layout = _pipelineLayout,
				RenderPass = _renderPass,
				Subpass = 0u
			};
			fixed (Pipeline* pipelinePtr = &_pipeline)
			{
				// Creation goes through the context's shared pipeline cache. A failure throws, and
				// EnsureInitialized turns that into a skipped draw.
				Result result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1u, &graphicsPipelineCreateInfo, null, pipelinePtr);
				if (result != Result.Success)
				{
					throw new System.InvalidOperationException($"CreateGraphicsPipelines failed: {result}");
				}
			}
		}
		finally
		{
			System.Runtime.InteropServices.Marshal.FreeHGlobal(entryName);
		}
	}

	/// <summary>
	/// Only handles that are not zero are destroyed, so Dispose also works after a partial or
	/// missing initialization. The framebuffer cache is released first.
	/// </summary>
	public unsafe void Dispose()
	{
		if (!_disposed)
		{
			_disposed = true;
			_fbCache.Dispose();
			if (_pipeline.Handle != 0)
			{
				_ctx.Api.DestroyPipeline(_ctx.Device, _pipeline, null);
			}
			if (_pipelineLayout.Handle != 0)
			{
				_ctx.Api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null);
			}
			if (_dsetLayout.Handle != 0)
			{
				_ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _dsetLayout, null);
			}
			if (_dsetPool.Handle != 0)
			{
				// Here the pool is destroyed at once through the context, unlike
				// RecreateDescriptorPool, which defers it. The per-call UBO buffers stay in the
				// context's deferred queue.
				_ctx.DestroyDescriptorPoolNow(_dsetPool);
			}
			if (_renderPass.Handle != 0)
			{
				_ctx.Api.DestroyRenderPass(_ctx.Device, _renderPass, null);
			}
		}
	}
}
