/*
 * Builds and owns the Vulkan graphics pipeline for a full-screen bake pass: for each sample point
 * read from a storage buffer, it writes up to 16 packed pairs of fixture index and visibility into
 * four integer colour targets. Create compiles both GLSL stages at run time through the context's
 * compiler and turns them into shader modules. It then builds a layout with three descriptor sets
 * and a 64-byte push range, and finally the pipeline against the caller's render pass. Destroy
 * releases these objects; it runs at the start of Create and from Dispose, so Create can be
 * repeated. The fragment shader maps each pixel to one point and marks points enclosed on all
 * sides as hidden. For every other point it evaluates each fixture over several disk rotations,
 * then keeps the strongest contributions plus an optional scale entry.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using TorveRia.Common;
using TorveRia.Common.Enums.Graphics;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using NLog;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend
{
	/// <summary>Конвейер запекания: полноэкранный проход в атлас. Точки берутся из SSBO по gl_FragCoord.
	/// Вершинный шейдер — полноэкранный треугольник.</summary>
	internal sealed partial class VkLightBakePipeline : IDisposable
	{
		/// <summary>
		/// 64 bytes equals the fragment shader's PushConstants block: four 16-byte rows
		/// (vec3+float, vec3+float, vec4, vec4).
		/// </summary>
		internal const uint PushConstantSize = 64;
		/// <summary>
		/// Integer RGBA32 matches the uvec4 outputs. Each uint holds the fixture index in its high
		/// 16 bits and half-float visibility in its low 16. Unused entries are 0xFFFF0000. A hidden
		/// point writes only LS_BAKE_HIDDEN_ID in entry 0. On overflow, one LS_BAKE_SCALE_ID entry
		/// follows the kept ones.
		/// </summary>
		internal const Format TargetFormat = Format.R32G32B32A32Uint;
		/// <summary>
		/// Four targets of four uints give 16 entries per point, which matches LS_BAKE_K in the
		/// shader. This count also sizes the blend attachment array, which Vulkan requires to match
		/// the subpass colour attachment count of the render pass passed to Create.
		/// </summary>
		internal const int Targets = 4;

		private readonly VkContext _ctx;
		/// <summary>
		/// Used as set 0 of the pipeline layout, matching the shader's set 0 points buffer. It is
		/// only referenced here and never destroyed by this class.
		/// </summary>
		private readonly DescriptorSetLayout _pointsLayout;
		/// <summary>
		/// A zero handle means no pipeline exists; IsValid and Destroy both test this.
		/// </summary>
		private Pipeline _pipeline;
		private PipelineLayout _layout;
		/// <summary>
		/// The shader modules stay alive until Destroy rather than being freed right after pipeline
		/// creation.
		/// </summary>
		private ShaderModule _vert;
		private ShaderModule _frag;

		// Блок push-констант запекания: outputMode — число поворотов диска светильника, по которым усредняется тень.
		private const string PushConstantBlock = @"
layout(push_constant) uniform PushConstants
{
    vec3 lightPos;       // x — дальность проверки «скрытой» точки (FixtureLightBakeJob.HiddenReach), 0 — без неё
    float outputMode;    // поворотов диска светильника на тень
    vec3 lightMultiply;
    float unitsPerStored; // приборов в слоте
    vec4 extra;          // x — точек в порции, y — ширина цели, z — первая точка, w — слот света
    vec4 eye;            // x — зерно шума теней
} pc;
int lsLightSlot() { return int(floor(pc.extra.w + 0.01)); }
float lsSpecRoughness() { return -1.0; }
";

		// Запекание: вместо цвета — до 16 пар «id прибора + видимость» на точку (id — в старших 16 битах,
		// видимость в half — в младших).
		private const string BakeDeclarations = @"
layout(std430, set = 0, binding = 0) readonly buffer LsBakePoints { vec4 items[]; } lsBakePoints;
layout(location = 0) out uvec4 BakeOut0;
layout(location = 1) out uvec4 BakeOut1;
layout(location = 2) out uvec4 BakeOut2;
layout(location = 3) out uvec4 BakeOut3;
";

		// Полноэкранный треугольник без вершинных атрибутов.
		private const string VertexShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 viewProj;   // вид × проекция камеры кадра
    vec4 eyeSlot;    // xyz = глаз камеры, w = слот света от приборов
    vec4 params;     // x = единиц сцены в единице G-буфера, y = складывать свет приборов, z = ортокамера
} pc;

void main()
{
    // Полноэкранный треугольник.
    vec2 g = vec2(gl_VertexIndex == 1 ? 3.0 : -1.0, gl_VertexIndex == 2 ? 3.0 : -1.0);
    gl_Position = vec4(g.x, -g.y, 0.0, 1.0);
}
";

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>Исходник фрагментного шейдера запекания.</summary>
		internal static readonly string FragmentShaderSource = PushConstantBlock + BakeDeclarations + MainSource;

		/// <summary><paramref name="pointsLayout"/> — раскладка набора дескрипторов с SSBO точек (set 0).</summary>
		public VkLightBakePipeline(VkContext ctx, DescriptorSetLayout pointsLayout)
		{
			_ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
			_pointsLayout = pointsLayout;
		}

		/// <summary>
		/// False before Create, after a shader compile failure (Create returns before building
		/// anything), and after Dispose.
		/// </summary>
		public bool IsValid => _pipeline.Handle != 0;
		public Pipeline Handle => _pipeline;
		public PipelineLayout Layout => _layout;

		public unsafe void Create(Silk.NET.Vulkan.RenderPass renderPass)
		{
			// Releases any objects from an earlier Create, so calling it again rebuilds the
			// pipeline against a new render pass without leaking.
			Destroy();

			Stopwatch sw = Stopwatch.StartNew();

			IVkShaderCompiler shaderCompiler = _ctx.ShaderCompiler;
			// Both stages are compiled with an empty define list for the vulkan1.3 target.
			VkShaderCompileResult vsResult = shaderCompiler.Compile(VertexShaderSource, ShaderStageType.Vertex, [], "vulkan1.3", "light_bake_vert");
			if (!vsResult.Success)
			{
				Logger.Error("VkLightBakePipeline: vertex shader compile failed: {Error}", vsResult.Error);
				// A compile failure is only logged and Create returns, leaving no pipeline.
				// Callers detect this through IsValid, whereas Vulkan object creation failures
				// further down throw.
				return;
			}

			// The fragment source concatenates the push block, the bake declarations and
			// MainSource. Helpers it calls, such as lsLightEval, fixtureLights and glassTlas, are
			// not declared in these three strings.
			VkShaderCompileResult fsResult = shaderCompiler.Compile(FragmentShaderSource, ShaderStageType.Fragment, [], "vulkan1.3", "light_bake_frag");
			if (!fsResult.Success)
			{
				Logger.Error("VkLightBakePipeline: fragment shader compile failed: {Error}", fsResult.Error);
				return;
			}

			// The vertex module is created only after both compiles succeed, so a fragment compile
			// error leaves no modules behind.
			_vert = _ctx.ShaderModuleFactory.CreateShaderModule(vsResult.Spirv);
			_frag = _ctx.ShaderModuleFactory.CreateShaderModule(fsResult.Spirv);

			// The entry point name is turned into null-terminated unmanaged ANSI bytes and shared
			// by both stages. It only has to outlive the CreateGraphicsPipelines call, which does
			// not keep the pointer.
			IntPtr entry = Marshal.StringToHGlobalAnsi("main");
			try
			{
				// Stack-allocated create-info structs whose pointers stay valid only within this
				// method, long enough for the creation calls below.
				var stages = stackalloc PipelineShaderStageCreateInfo[2];
				stages[0] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.VertexBit, Module = _vert, PName = (byte*)entry };
				stages[1] = new PipelineShaderStageCreateInfo { SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.FragmentBit, Module = _frag, PName = (byte*)entry };

				// Контракт полноэкранного прохода: без вершинных атрибутов, треугольный список без примитивного рестарта.
				var vi = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo };
				// Empty vertex input plus a triangle list: a three-vertex draw with no vertex
				// buffer lets the shader produce (-1,-1), (3,-1) and (-1,3), with Y negated. That
				// is one triangle covering the whole clip square, so each target pixel is shaded
				// once.
				var ia = new PipelineInputAssemblyStateCreateInfo { SType = StructureType.PipelineInputAssemblyStateCreateInfo, Topology = PrimitiveTopology.TriangleList };

				// Вьюпорт и сциссор задаются динамически; здесь — заглушки.
				var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
				// A 1×1 placeholder, because viewport and scissor are dynamic states. The caller
				// must set them to the atlas size before drawing, or only one pixel is baked.
				var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
				var vps = new PipelineViewportStateCreateInfo
				{
					SType = StructureType.PipelineViewportStateCreateInfo,
					ViewportCount = 1, PViewports = &viewport,
					ScissorCount = 1, PScissors = &scissor,
				};

				// Culling is off, so the full-screen triangle is drawn whatever its winding after
				// the Y flip.
				var raster = new PipelineRasterizationStateCreateInfo
				{
					SType = StructureType.PipelineRasterizationStateCreateInfo,
					PolygonMode = PolygonMode.Fill, LineWidth = 1, CullMode = CullModeFlags.None, FrontFace = FrontFace.CounterClockwise,
				};
				var ms = new PipelineMultisampleStateCreateInfo { SType = StructureType.PipelineMultisampleStateCreateInfo, RasterizationSamples = SampleCountFlags.Count1Bit };

				var blendAttachments = stackalloc PipelineColorBlendAttachmentState[Targets];
				// Blending is off on all four targets because Vulkan does not blend integer
				// formats. The packed ids must also land unchanged; any blend would corrupt the
				// bit fields.
				for (int i = 0; i < Targets; i++)
					blendAttachments[i] = new PipelineColorBlendAttachmentState { ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit, BlendEnable = new Silk.NET.Core.Bool32(false) };
				// The attachment count must match the four colour attachments of the render pass
				// subpass.
				var cb = new PipelineColorBlendStateCreateInfo { SType = StructureType.PipelineColorBlendStateCreateInfo, AttachmentCount = Targets, PAttachments = blendAttachments };

				// No depth test or write: every covered pixel runs the shader regardless of any
				// depth attachment.
				var ds = new PipelineDepthStencilStateCreateInfo
				{
					SType = StructureType.PipelineDepthStencilStateCreateInfo,
					DepthTestEnable = new Silk.NET.Core.Bool32(false), DepthWriteEnable = new Silk.NET.Core.Bool32(false),
					DepthCompareOp = CompareOp.Always,
				};

				// Declaring viewport and scissor dynamic lets one pipeline serve targets of any
				// size without being rebuilt.
				var dynStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
				var dyn = new PipelineDynamicStateCreateInfo { SType = StructureType.PipelineDynamicStateCreateInfo, DynamicStateCount = 2, PDynamicStates = dynStates };

				// The set number is the array position: points at 0, the context's fixture light
				// layout at 1 and its scene reflection layout at 2. The shader bindings depend on
				// this order.
				var layouts = stackalloc DescriptorSetLayout[3] { _pointsLayout, _ctx.FixtureLights.Layout, _ctx.SceneReflection.Layout };
				// The range is visible to both stages, since the vertex shader also declares a
				// push block; PushConstantSize caps it at 64 bytes.
				var pcRange = new PushConstantRange { StageFlags = ShaderStageFlags.FragmentBit | ShaderStageFlags.VertexBit, Offset = 0, Size = PushConstantSize };
				var plci = new PipelineLayoutCreateInfo
				{
					SType = StructureType.PipelineLayoutCreateInfo,
					SetLayoutCount = 3, PSetLayouts = layouts,
					PushConstantRangeCount = 1, PPushConstantRanges = &pcRange,
				};

				fixed (PipelineLayout* pLayout = &_layout)
				{
					// Unlike a compile error, a layout creation failure throws. Any modules
					// already created stay in their fields until the next Destroy.
					Result lr = _ctx.Api.CreatePipelineLayout(_ctx.Device, &plci, null, pLayout);
					if (lr != Result.Success)
						throw new InvalidOperationException($"light bake pipeline layout: {lr}");
				}

				var gp = new GraphicsPipelineCreateInfo
				{
					SType = StructureType.GraphicsPipelineCreateInfo,
					StageCount = 2, PStages = stages,
					PVertexInputState = &vi,
					PInputAssemblyState = &ia,
					PViewportState = &vps,
					PRasterizationState = &raster,
					PMultisampleState = &ms,
					PColorBlendState = &cb,
					PDepthStencilState = &ds,
					PDynamicState = &dyn,
					Layout = _layout,
					RenderPass = renderPass,
				};

				fixed (Pipeline* pPipe = &_pipeline)
				{
					// Goes through the context's shared pipeline cache, so a repeated Create can
					// reuse earlier compiled state.
					Result gr = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &gp, null, pPipe);
					if (gr != Result.Success)
						throw new InvalidOperationException($"light bake pipeline: {gr}");
				}

				// The elapsed time includes both GLSL compiles, not just Vulkan object creation.
				Logger.Info("VkLightBakePipeline: created in {Ms} ms", sw.ElapsedMilliseconds);
			}
			finally
			{
				// Runs on the throwing paths too, so the unmanaged entry name is always released.
				Marshal.FreeHGlobal(entry);
			}
		}

		/// <summary>
		/// Destroys the pipeline before the layout it was built with, then both modules. Each
		/// handle is reset to default, so repeated calls and a later Create find nothing left to
		/// free.
		/// </summary>
		private unsafe void Destroy()
		{
			Vk api = _ctx.Api;
			Device device = _ctx.Device;

			if (_pipeline.Handle != 0)
			{
				api.DestroyPipeline(device, _pipeline, null);
				_pipeline = default;
			}

			if (_layout.Handle != 0)
			{
				api.DestroyPipelineLayout(device, _layout, null);
				_layout = default;
			}

			if (_vert.Handle != 0)
			{
				api.DestroyShaderModule(device, _vert, null);
				_vert = default;
			}

			if (_frag.Handle != 0)
			{
				api.DestroyShaderModule(device, _frag, null);
				_frag = default;
			}
		}

		public void Dispose()
		{
			// Frees the same objects as Destroy. The VkContext and the points layout are left to
			// their owners.
			Destroy();
		}

		/// <summary>
		/// Example: for pixel (3,2) with target width 256, idx = 2·256+3 = 515. At or past the
		/// point count the pixel stays empty; otherwise point extra.z+515 is read as position and
		/// normal vec4s. Each fixture is evaluated once per disk rotation. An unshadowed result is
		/// multiplied by the remaining rotations and the rest are skipped. The weight is the mean
		/// unshadowed light, and visibility is acc/accFree. The 16 heaviest fixtures survive by
		/// replacing the current minimum. On overflow the weakest kept one gives way to a scale
		/// entry: total 10 and kept 8, with weakest 0.5, gives 10/7.5 ≈ 1.33, capped at 64.
		/// </summary>
		private static string MainSource => $@"
#define LS_BAKE_K 16
#define LS_BAKE_SCALE_ID 65534
#define LS_BAKE_HIDDEN_ID 65533
// Точка закрыта со всех сторон: 9 лучей по полусфере над ней (по нормали и 8 под 42° к ней) упираются в
// геометрию ближе reach. Стена за пилястрой, грань внутри другой детали — её свет никому не виден, а полная тень,
// подмешанная билинейно к видимым соседям, давала тёмные пятна у пилястр. Точка в нише или под карнизом видит открытую
// сторону хоть одним лучом. Лучи под 42°, а не вскользь: вдоль стены внутри полой пилястры луч ушёл бы далеко.
bool lsBakeHidden(vec3 P, vec3 N, vec4 shadow, float reach)
{{
    if (!(reach > 0.0))
        return false;
    vec3 a = abs(P);
    float bias = max(shadow.y, 0.0) + max(max(a.x, a.y), a.z) * 4.0e-6;
    vec3 t1 = normalize(abs(N.z) < 0.9 ? cross(N, vec3(0.0, 0.0, 1.0)) : cross(N, vec3(1.0, 0.0, 0.0)));
    vec3 t2 = cross(N, t1);
    vec3 origin = P + N * bias;
    for (int r = 0; r < 9; r++)
    {{
        float ang = float(r) * 0.78539816;
        vec3 d = r == 0 ? N : normalize(N + 0.9 * (cos(ang) * t1 + sin(ang) * t2));
        rayQueryEXT q;
        rayQueryInitializeEXT(q, glassTlas, gl_RayFlagsOpaqueEXT | gl_RayFlagsTerminateOnFirstHitEXT,
            LS_RT_MASK_OPAQUE, origin, 0.0, d, reach);
        while (rayQueryProceedEXT(q)) {{ }}
        if (rayQueryGetIntersectionTypeEXT(q, true) != gl_RayQueryCommittedIntersectionTriangleEXT)
            return false;
    }}
    return true;
}}
void main()
{{
    uint empty = 0xFFFF0000u;
    BakeOut0 = uvec4(empty);
    BakeOut1 = uvec4(empty);
    BakeOut2 = uvec4(empty);
    BakeOut3 = uvec4(empty);
    ivec2 px = ivec2(gl_FragCoord.xy);
    int idx = px.y * int(pc.extra.y + 0.5) + px.x;
    if (idx >= int(pc.extra.x + 0.5))
        return;
    int gi = int(pc.extra.z + 0.5) + idx;
    vec3 P = lsBakePoints.items[gi * 2].xyz;
    vec3 N = lsBakePoints.items[gi * 2 + 1].xyz;
    float nl = length(N);
    N = nl > 1e-6 ? N / nl : vec3(0.0, 0.0, 1.0);
    int slot = lsLightSlot();
    FixtureLight header = fixtureLights.items[slot];
    if (lsBakeHidden(P, N, lsLightingFrame(slot).reserved[0], pc.lightPos.x))
    {{
        BakeOut0 = uvec4((uint(LS_BAKE_HIDDEN_ID) << 16) | (empty & 0xFFFFu), empty, empty, empty);
        return;
    }}
    LightingFrame frame = lsLightingFrame(slot);
    // Таблица лепестков IES — для раннего отказа; тень только лучами: тайлы атласа не берём.
    lsSetFixtureShadowMap(slot);
    lsFixMapCount = 0;
    lsShadowFade = 1.0;
    lsFastRays = false;
    lsBakeUnit = true;
    vec4 shadowCfg = frame.reserved[0];
    float falloffRef = header.axisCosOuter.w;
    ivec2 texSize = textureSize(fixtureLightTexture, 0);
    int fixtures = int(pc.unitsPerStored + 0.5);
    int seeds = max(int(pc.outputMode + 0.5), 1);
    // Отбор — по свету БЕЗ тени: прибор, целиком закрытый в этой точке, остаётся в ячейке с видимостью 0 —
    // иначе соседняя ячейка дала бы ему свою видимость, и тень «протекала» бы. В паре — видимость (тень / без тени).
    float topW[LS_BAKE_K];
    float topV[LS_BAKE_K];
    int topId[LS_BAKE_K];
    int kept = 0;
    int minAt = 0;
    float total = 0.0;
    float acc = 0.0;
    float accFree = 0.0;
    int jobs = fixtures * seeds;
    // Один вызов lsLightEval в цикле (правило шейдера мешей: драйвер встраивает каждый вызов).
    LS_DONT_UNROLL for (int j = 0; j < jobs; j++)
    {{
        int i = j / seeds;
        int s = j - i * seeds;
        if (s == 0)
        {{
            acc = 0.0;
            accFree = 0.0;
        }}
        float seed = pc.eye.x + float(s) * 17.0;
        lsShadowBegin(seed);
        lsLtSum = vec3(0.0);
        lsLtSpec = vec3(0.0);
        lsLtSceneSum = vec3(0.0);
        lsLtSceneSpec = vec3(0.0);
        lsLbTailMapped = false;
        lsLightEval(slot, i, 1.0, false, P, N, N, -1.0, false, true, texSize, false, falloffRef, 1.0, shadowCfg, seed);
        bool shadowed = lsShCount > 0 || lsShRestW > 0.0;
        // Свет без тени — до разбора запросов: запросы несут вклад без тени.
        float freeLight = lsLtSum.r + lsLtSceneSum.r + lsShRestD.r;
        for (int m = 0; m < lsShCount; m++)
            freeLight += lsShD[m].r;
        vec3 d = vec3(0.0);
        vec3 sp = vec3(0.0);
        if (shadowed)
            lsShadowResolve(P, N, shadowCfg, d, sp);
        // Источник сцены без теневого запроса копит в lsLtSceneSum.
        acc += lsLtSum.r + lsLtSceneSum.r + d.r;
        accFree += freeLight;
        if (!shadowed)
        {{
            // Без теневого запроса вклад от поворота диска не зависит — остальные повороты не нужны.
            acc *= float(seeds - s);
            accFree *= float(seeds - s);
            j += seeds - 1 - s;
            s = seeds - 1;
        }}
        if (s != seeds - 1)
            continue;
        float w = accFree / float(seeds);
        if (!(w > 1e-7))
            continue;
        float vis = clamp(acc / accFree, 0.0, 1.0);
        total += w;
        if (kept < LS_BAKE_K)
        {{
            topW[kept] = w;
            topV[kept] = vis;
            topId[kept] = i;
            kept++;
        }}
        else if (w > topW[minAt])
        {{
            topW[minAt] = w;
            topV[minAt] = vis;
            topId[minAt] = i;
        }}
        else
            continue;
        if (kept == LS_BAKE_K)
        {{
            minAt = 0;
            for (int m = 1; m < LS_BAKE_K; m++)
                if (topW[m] < topW[minAt])
                    minAt = m;
        }}
    }}
    float sumKept = 0.0;
    for (int m = 0; m < kept; m++)
        sumKept += topW[m];
    // Не влезли все — слабейший из оставленных уступает место множителю «доля слабых» (BakedLightRules.ScaleId): свет
    // остальных ложится на оставленных пропорционально, энергия точки сохраняется.
    bool overflow = total > sumKept * 1.0001;
    if (overflow && kept == LS_BAKE_K)
    {{
        sumKept -= topW[minAt];
        kept--;
        topW[minAt] = topW[kept];
        topV[minAt] = topV[kept];
        topId[minAt] = topId[kept];
    }}
    uint e[LS_BAKE_K];
    for (int m = 0; m < LS_BAKE_K; m++)
        e[m] = m < kept ? (uint(topId[m]) << 16) | (packHalf2x16(vec2(topV[m], 0.0)) & 0xFFFFu) : empty;
    if (overflow && sumKept > 0.0)
        e[kept] = (uint(LS_BAKE_SCALE_ID) << 16) | (packHalf2x16(vec2(min(total / sumKept, 64.0), 0.0)) & 0xFFFFu);
    BakeOut0 = uvec4(e[0], e[1], e[2], e[3]);
    BakeOut1 = uvec4(e[4], e[5], e[6], e[7]);
    BakeOut2 = uvec4(e[8], e[9], e[10], e[11]);
    BakeOut3 = uvec4(e[12], e[13], e[14], e[15]);
}}
";
	}
}
