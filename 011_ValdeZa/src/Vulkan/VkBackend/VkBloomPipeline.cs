/*
 * Implements a Vulkan glow (bloom) and light-streak post-process that reads a finished frame and
 * composites the glow back onto it. EnsureResources must be called first. It builds the sampler,
 * render passes, images, pipelines and scatter resources, and rebuilds them when the size, format
 * or divider changes. RecordBloom (onscreen) and RecordBloomOffscreen both copy the target into a
 * source image, record the layer passes through RecordLayers, and finish with a composite pass
 * into the target. The GLSL sources below are held as constants: a vertex shader for one
 * full-screen triangle, a fragment header shared by the screen-space passes, and a vertex and
 * fragment pair that draws streak rays as instanced quads.
 */
using System;
using NLog;
using Silk.NET.Vulkan;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;

namespace ValdeZa.Vulkan.VkBackend;

internal sealed partial class VkBloomPipeline : IDisposable
{
        /// <summary>
        /// Matches the push block in FragmentHeader: four vec4 fields (texel, params, params2,
        /// params3) of 16 bytes each make 4 × 16 = 64.
        /// </summary>
        internal const uint PushBlockSize = 64u;

        private const uint DescriptorBindings = 3u;

        private const int MaxChainLevels = 8;

        private readonly VkContext _ctx;

        /// <summary>
        /// Latch flag for teardown.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Stored clamped to at least 1. EnsureResources compares the incoming width and height
        /// against these values to decide whether to rebuild.
        /// </summary>
        private uint _width;

        private uint _height;

        private int _dividerShift;

        /// <summary>
        /// Shift counterpart of _haloDivider, computed by ShiftOf the same way as _dividerShift.
        /// </summary>
        private int _haloShift;

        private float _glowHeight;

        private bool _streakNormalization;

        private Format _swapchainFormat;

        private Format _chainFormat;

        /// <summary>
        /// Copy of the frame made by CopyFrameToSource at the start of each Record call. The glow
        /// passes sample this copy, which leaves the target free to be written by the composite
        /// pass.
        /// </summary>
        private Image _sourceImage;

        private DeviceMemory _sourceMemory;

        private ImageView _sourceView;

        private BloomImage[] _chain;

        private BloomImage _streakSeed;

        private BloomImage _streakA;

        private BloomImage _streakB;

        private BloomImage _streakAccum;

        private BloomImage _statsCells;

        private BloomImage[] _statsLevels;

        private BloomImage[] _statsSmooth;

        private int _statsWrite;

        private bool _statsHistoryValid;

        private long _statsLastTicks;

        /// <summary>
        /// Linear-filtered, clamp-to-edge sampler, created first in every rebuild. Edge taps repeat
        /// the border texel instead of wrapping to the opposite side.
        /// </summary>
        private Sampler _sampler;

        private RenderPass _chainRenderPass;

        private RenderPass _chainRenderPassLoad;

        private RenderPass _compositeRenderPass;

        /// <summary>
        /// Created on demand by EnsureReadbackCompositeRenderPass for the offscreen path only. A
        /// zero handle there makes RecordBloomOffscreen return default.
        /// </summary>
        private RenderPass _compositeRenderPassReadback;

        private DescriptorSetLayout _descriptorSetLayout;

        private PipelineLayout _pipelineLayout;

        private VkDescriptorAllocator _allocator;

        private ShaderModule[] _shaderModules;

        private Pipeline _prefilterPipeline;

        private Pipeline _downsamplePipeline;

        private Pipeline _upsamplePipeline;

        private Pipeline _streakPrefilterPipeline;

        private Pipeline _streakPipeline;

        private Pipeline _streakAccumPipeline;

        private Pipeline _streakStatsPipeline;

        private Pipeline _statsReducePipeline;

        private Pipeline _statsSmoothPipeline;

        private Pipeline _compositeAddPipeline;

        private Pipeline _compositeScreenPipeline;

        private Pipeline _compositeLinearPipeline;

        private bool _linearGlow;

        /// <summary>
        /// Set once the pipelines fail to build. While it is set, EnsureResources returns before
        /// tearing anything down, so the failed build is not repeated on every frame.
        /// </summary>
        private bool _shaderCompileFailed;

        private ImageView _frameStats;

        /// <summary>
        /// Destination stage and access masks are bundled here so one barrier covers
        /// fragment-shader reads and transfer reads of the composited image, along with
        /// bottom-of-pipe.
        /// </summary>
        private const PipelineStageFlags CompositeDstStage =
            PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.TransferBit | PipelineStageFlags.BottomOfPipeBit;

        private const AccessFlags CompositeDstAccess =
            AccessFlags.ShaderReadBit | AccessFlags.TransferReadBit;

        private Pipeline _scatterCollectPipeline;

        private PipelineLayout _scatterCollectLayout;

        private DescriptorSetLayout _scatterCollectSetLayout;

        private Pipeline _scatterDrawPipeline;

        private PipelineLayout _scatterDrawLayout;

        private DescriptorSetLayout _scatterDrawSetLayout;

        private DescriptorPool _scatterPool;

        /// <summary>
        /// Fixes the length of _scatterCollectSets.
        /// </summary>
        private const int ScatterCollectSetCount = 3;

        private DescriptorSet _scatterDrawSet;

        private Silk.NET.Vulkan.Buffer _scatterArgs;

        private Silk.NET.Vulkan.Buffer _scatterPoints;

        private DeviceMemory _scatterArgsMemory;

        private DeviceMemory _scatterPointsMemory;

        private ShaderModule _scatterCollectModule;

        private ShaderModule _scatterVertModule;

        private ShaderModule _scatterFragModule;

        private int _scatterCellTexels;

        private uint _scatterGridW;

        private uint _scatterGridH;

        private const uint ScatterArgsBytes = 32u;

        /// <summary>
        /// One vec4 `view` push constant in the scatter vertex shader: 4 floats × 4 bytes = 16.
        /// </summary>
        private const uint ScatterDrawPushBytes = 16u;

        /// <summary>
        /// Instanced streak quads. Each instance reads one StreakPoint by gl_InstanceIndex, and
        /// every 6 vertices form one ray (ray = index / 6), so an instance needs rays × 6 vertices.
        /// Rays are spread evenly from angle w in steps of 2π / max(z, 1). Each quad runs from hw +
        /// 1 behind the centre to edge + reach ahead of it, and is hw + 1 wide on either side of
        /// the ray. `edge` reaches the edge of a square spot of half-side a: along an axis it is a,
        /// and on the 45° ray it is a / 0.707 ≈ 1.41a. pos / view.xy * 2 − 1 maps texel (0, 0) to
        /// NDC (−1, −1) and view.xy to (1, 1).
        /// </summary>
        internal const string ScatterDrawVertexSource =
            "#version 450\r\n" +
            "\r\n" +
            "struct StreakPoint\r\n" +
            "{\r\n" +
            "    vec4 place;\r\n" +
            "    vec4 color;\r\n" +
            "};\r\n" +
            "\r\n" +
            "layout(std430, set = 0, binding = 0) readonly buffer ScatterPoints\r\n" +
            "{\r\n" +
            "    StreakPoint pts[];\r\n" +
            "};\r\n" +
            "\r\n" +
            "layout(push_constant) uniform PushConstants\r\n" +
            "{\r\n" +
            "    vec4 view;   // xy — размер цели в текселях, z — число лучей, w — угол первого луча, рад\r\n" +
            "} pc;\r\n" +
            "\r\n" +
            "layout(location = 0) out vec3 vColor;\r\n" +
            "layout(location = 1) out vec4 vRay;   // x — вдоль луча, y — поперёк, z — длина, w — полутолщина\r\n" +
            "layout(location = 2) out float vEdge; // от центра до края пятна: затухание и сужение — от края\r\n" +
            "\r\n" +
            "void main()\r\n" +
            "{\r\n" +
            "    StreakPoint p = pts[gl_InstanceIndex];\r\n" +
            "    int ray = gl_VertexIndex / 6;\r\n" +
            "    int corner = gl_VertexIndex - ray * 6;\r\n" +
            "\r\n" +
            "    float angle = pc.view.w + float(ray) * 6.28318530718 / max(pc.view.z, 1.0);\r\n" +
            "    vec2 dir = vec2(cos(angle), sin(angle));\r\n" +
            "    vec2 nrm = vec2(-dir.y, dir.x);\r\n" +
            "    float hw = 0.5 * p.place.w;\r\n" +
            "    float reach = p.place.z;\r\n" +
            "    // Край пятна ВДОЛЬ этого луча: пятно — квадрат со стороной 2·a, по диагонали край дальше.\r\n" +
            "    float edge = p.color.a / max(max(abs(dir.x), abs(dir.y)), 0.5);\r\n" +
            "\r\n" +
            "    // Два треугольника: (начало, −) (конец, −) (конец, +) | (начало, −) (конец, +) (начало, +)\r\n" +
            "    bool atEnd = corner == 1 || corner == 2 || corner == 4;\r\n" +
            "    bool plus = corner == 2 || corner == 4 || corner == 5;\r\n" +
            "    float along = atEnd ? edge + reach : -(hw + 1.0);\r\n" +
            "    float across = plus ? hw + 1.0 : -(hw + 1.0);\r\n" +
            "\r\n" +
            "    vec2 pos = p.place.xy + dir * along + nrm * across;\r\n" +
            "    vColor = p.color.rgb;\r\n" +
            "    vRay = vec4(along, across, reach, hw);\r\n" +
            "    vEdge = edge;\r\n" +
            "    gl_Position = vec4(pos / pc.view.xy * 2.0 - 1.0, 0.0, 1.0);\r\n" +
            "}\r\n";

        /// <summary>
        /// Shades one ray quad; x is the distance past the spot edge. The half-width tapers
        /// linearly from vRay.w at the edge and never drops below 0.5. `cover` anti-aliases the
        /// sides, `head` fades in the part behind the centre, and `atten` = 0.02^(x / reach).
        /// Example with hw = 2, reach = 10, x = 5: width = max(0.5, 2 × 0.5) = 1 and atten =
        /// 0.02^0.5 ≈ 0.14. At x = reach, atten reaches 0.02. Alpha is written as 0.
        /// </summary>
        internal const string ScatterDrawFragmentSource =
            "#version 450\r\n" +
            "\r\n" +
            "layout(location = 0) in vec3 vColor;\r\n" +
            "layout(location = 1) in vec4 vRay;\r\n" +
            "layout(location = 2) in float vEdge;\r\n" +
            "layout(location = 0) out vec4 FragColor;\r\n" +
            "\r\n" +
            "void main()\r\n" +
            "{\r\n" +
            "    // Луч сужается от центра к концу до текселя (StreakScatter.HalfWidthAt):\r\n" +
            "    // аккуратная линия с тонким концом, а не вытянутый кубик.\r\n" +
            "    // Луч крупного прибора гаснет и сужается от КРАЯ пятна, а не от его середины (vEdge).\r\n" +
            "    float x = max(vRay.x - vEdge, 0.0);\r\n" +
            "    float hw = max(0.5, vRay.w * (1.0 - clamp(x / max(vRay.z, 1e-3), 0.0, 1.0)));\r\n" +
            "    float cover = clamp(hw + 0.5 - abs(vRay.y), 0.0, 1.0);\r\n" +
            "    float head = clamp(vRay.x + vRay.w + 0.5, 0.0, 1.0);\r\n" +
            "    float atten = pow(0.02, x / max(vRay.z, 1e-3));\r\n" +
            "    FragColor = vec4(vColor * (cover * head * atten), 0.0);\r\n" +
            "}\r\n";

        private const uint ScatterCollectSamplers = 3u;

        private const uint ScatterCollectBindings = 5u;

        /// <summary>
        /// Draws one oversized triangle from gl_VertexIndex alone, with no vertex buffer. Three
        /// vertices cover the whole viewport once clipped, so there is no diagonal seam as there
        /// would be with a two-triangle quad. Interpolated UV runs 0..1 across the visible area.
        /// </summary>
        internal const string VertexSource =
            "#version 450\r\n" +
            "\r\n" +
            "layout(location = 0) out vec2 vUV;\r\n" +
            "\r\n" +
            "void main()\r\n" +
            "{\r\n" +
            "    //   вершина 0: (-1, -1), uv (0, 0)\r\n" +
            "    //   вершина 1: ( 3, -1), uv (2, 0)\r\n" +
            "    //   вершина 2: (-1,  3), uv (0, 2)\r\n" +
            "    vec2 pos = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);\r\n" +
            "    vUV = pos;\r\n" +
            "    gl_Position = vec4(pos * 2.0 - 1.0, 0.0, 1.0);\r\n" +
            "}\r\n";

        /// <summary>
        /// Shared prefix for the full-screen fragment shaders: bindings srcA and srcB, the 64-byte
        /// push block, and helpers. withoutBase subtracts the base colour scaled by (1 − a) / 0.09,
        /// so a = 0.955 gives share 0.5. highlightGain returns 2^(3s) only for alpha above the 0.6
        /// mark: a = 0.63 gives s = 0.5 and a gain of about 2.83. viewportPixel averages k×k blocks
        /// with k = round(texel.x) clamped to 1..8. Among the sliding windows it keeps the
        /// best-scoring one, where a window inside the band scores 2 + luma and always beats one
        /// outside it. For k = 4 the stride is 2, giving 4 windows of 16 fetches each.
        /// </summary>
        private const string FragmentHeader =
            "#version 450\r\n" +
            "\r\n" +
            "layout(location = 0) in vec2 vUV;\r\n" +
            "layout(location = 0) out vec4 FragColor;\r\n" +
            "\r\n" +
            "layout(set = 0, binding = 0) uniform sampler2D srcA;\r\n" +
            "layout(set = 0, binding = 1) uniform sampler2D srcB;\r\n" +
            "\r\n" +
            "layout(push_constant) uniform PushConstants\r\n" +
            "{\r\n" +
            "    vec4 texel;    // xy = 1 / размер источника в текселях, zw = размер источника\r\n" +
            "    vec4 params;   // префильтр: x = порог, y = колено, z = сторона коробки в текселях кадра,\r\n" +
            "                   //            w = основной цвет приборов, красный\r\n" +
            "                   // подъём:    z = радиус тента в текселях источника\r\n" +
            "                   // луч:       xy = направление в пикселях, z = шаг в текселях, w = затухание на шаг\r\n" +
            "    vec4 params2;  // префильтр: xy = полоса метки свечения в альфе кадра (от, до),\r\n" +
            "                   //            zw = основной цвет приборов, зелёный и синий\r\n" +
            "                   // композит: x = яркость ореола, y = яркость лучей, z = режим (LinearGlow:\r\n" +
            "                   //           0 — прежнее смешивание конвейера, 1 — сложение в свете, 2 — «экран»\r\n" +
            "                   //           в свете), w = доля пересвета ядра\r\n" +
            "                   // накопитель луча: x = наименьшая занятость (один целиком горящий тексель)\r\n" +
            "    vec4 params3;  // «Авто» лучей, см. шейдеры статистики, префильтра и луча;\r\n" +
            "                   // префильтр ореола: w > 0,5 — цвет в свет (ореол в линейной яркости)\r\n" +
            "} pc;\r\n" +
            "\r\n" +
            "// sRGB ↔ свет, стандартные формулы (LinearGlow.ToLinear / ToSrgb).\r\n" +
            "vec3 lsToLinear(vec3 c)\r\n" +
            "{\r\n" +
            "    c = clamp(c, 0.0, 1.0);\r\n" +
            "    return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));\r\n" +
            "}\r\n" +
            "\r\n" +
            "vec3 lsToSrgb(vec3 l)\r\n" +
            "{\r\n" +
            "    l = clamp(l, 0.0, 1.0);\r\n" +
            "    return mix(l * 12.92, 1.055 * pow(l, vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), l));\r\n" +
            "}\r\n" +
            "\r\n" +
            "// Отражённый в стекле прибор — в полосе приборов (светится, как прибор), но статистика «Авто»\r\n" +
            "// (опора порога и размер пикселя подсветки) его не берёт.\r\n" +
            "\r\n" +
            "// Метка ОТРАЖЁННОГО в стекле прибора (BloomMask.ReflectedFixtureAlpha).\r\n" +
            "bool lsReflectedFixture(float a)\r\n" +
            "{\r\n" +
            "    return a >= 0.9 && a < 0.90392157;\r\n" +
            "}\r\n" +
            "\r\n" +
            "// Цвет прибора без его основного цвета. Непрозрачный прибор кладёт в\r\n" +
            "// альфу долю основы: 1 − span · доля (BloomMask.FixtureBaseShareSpan). Основы нет —\r\n" +
            "// цвет как есть.\r\n" +
            "vec3 withoutBase(vec4 s)\r\n" +
            "{\r\n" +
            "    vec3 b = vec3(pc.params.w, pc.params2.z, pc.params2.w);\r\n" +
            "    if (max(b.r, max(b.g, b.b)) <= 0.0) return s.rgb;\r\n" +
            "    // Отражённый в стекле прибор основы не несёт — цвет как есть, как у прежней единицы.\r\n" +
            "    if (lsReflectedFixture(s.a)) return s.rgb;\r\n" +
            "    float share = clamp((1.0 - s.a) / 0.09, 0.0, 1.0);\r\n" +
            "    return max(s.rgb - b * share, vec3(0.0));\r\n" +
            "}\r\n" +
            "\r\n" +
            "// Ореол ярких мест растёт с пересветом: композит HDR-кадра кладёт\r\n" +
            "// пересвет в ВЕРХНЮЮ половину полосы объектов (BloomMask.HighlightAlpha), и тексель\r\n" +
            "// умножается обратно на него. Светящийся меш пишет ровно 0,6 — множитель единица; полоса\r\n" +
            "// приборов (0,9 и выше) сюда не попадает вовсе.\r\n" +
            "float highlightGain(float a)\r\n" +
            "{\r\n" +
            "    const float mark = 0.6;\r\n" +
            "    const float halfWidth = 0.06;\r\n" +
            "    // Половина шага 8-битной альфы: 0,6 в кадре — это 153/255, ровно метка меша.\r\n" +
            "    if (a <= mark + 0.5 / 255.0 || a > mark + halfWidth + 0.5 / 255.0) return 1.0;\r\n" +
            "    float s = clamp((a - mark) / halfWidth, 0.0, 1.0);\r\n" +
            "    return exp2(s * 3.0);\r\n" +
            "}\r\n" +
            "\r\n" +
            "// Пиксель кадра, каким его видит сглаженный вьюпорт. У префильтров texel.x —\r\n" +
            "// сторона блока k «пикселя вьюпорта» (texel.xy им не нужен: выборка идёт texelFetch'ем).\r\n" +
            "// k = 1 — сам пиксель, как всегда. k > 1 ставит только выделенный захват: кадр 4K, где тот\r\n" +
            "// же кусок сцены занимает k×k пикселей, а вьюпорт сводит его в один сглаженный пиксель.\r\n" +
            "// Среднее берётся по RGBA, и полоса метки судится по средней альфе — ровно как у\r\n" +
            "// сглаженного вьюпорта, где край прибора, смешанный с фоном, выпадает из полосы.\r\n" +
            "//\r\n" +
            "// Блок — СКОЛЬЗЯЩИЙ: из окон k×k, накрывающих p, берётся лучшее — в полосе метки\r\n" +
            "// и самое яркое. Окна, выровненные по сетке k, резали пиксель фасада в 2–3 px кадра 4K по стыку:\r\n" +
            "// средняя альфа падала до 0,5…0,25, прибор выпадал из полосы и не давал ни ореола, ни лучей, а\r\n" +
            "// в кадре 1080 тот же прибор целиком накрывает хотя бы один пиксель и светится. Та же причина гасила\r\n" +
            "// на снимке 4K ореол («Размер») мелких приборов 2×2.\r\n" +
            "float lsBlockScore(vec4 m)\r\n" +
            "{\r\n" +
            "    // В полосе метки — всегда лучше, чем вне её; дальше — по яркости для глаза.\r\n" +
            "    bool band = m.a >= pc.params2.x && m.a <= pc.params2.y;\r\n" +
            "    return (band ? 2.0 : 0.0) + clamp(dot(m.rgb, vec3(0.299, 0.587, 0.114)), 0.0, 1.0);\r\n" +
            "}\r\n" +
            "\r\n" +
            "vec4 lsBlockMean(ivec2 o, int k, ivec2 lim)\r\n" +
            "{\r\n" +
            "    vec4 sum = vec4(0.0);\r\n" +
            "    for (int y = 0; y < k; ++y)\r\n" +
            "        for (int x = 0; x < k; ++x)\r\n" +
            "            sum += texelFetch(srcA, min(o + ivec2(x, y), lim), 0);\r\n" +
            "    return sum / float(k * k);\r\n" +
            "}\r\n" +
            "\r\n" +
            "vec4 viewportPixel(ivec2 p)\r\n" +
            "{\r\n" +
            "    int k = clamp(int(pc.texel.x + 0.5), 1, 8);\r\n" +
            "    if (k == 1) return texelFetch(srcA, p, 0);\r\n" +
            "    ivec2 lim = ivec2(pc.texel.zw) - ivec2(1);\r\n" +
            "    // Шаг сдвига окна: 1 до k = 3, дальше k/2 — у кадров 8K и крупнее цена k⁴ выборок была бы\r\n" +
            "    // заметной, а окно со сдвигом в полблока прибор в 1,5 блока всё равно накрывает целиком.\r\n" +
            "    int stride = k <= 3 ? 1 : k / 2;\r\n" +
            "    ivec2 maxOrigin = max(lim - ivec2(k - 1), ivec2(0));\r\n" +
            "    vec4 best = vec4(0.0);\r\n" +
            "    float bestScore = -1.0;\r\n" +
            "    for (int oy = 0; oy < k; oy += stride)\r\n" +
            "    {\r\n" +
            "        for (int ox = 0; ox < k; ox += stride)\r\n" +
            "        {\r\n" +
            "            ivec2 o = clamp(p - ivec2(ox, oy), ivec2(0), maxOrigin);\r\n" +
            "            vec4 m = lsBlockMean(o, k, lim);\r\n" +
            "            float score = lsBlockScore(m);\r\n" +
            "            if (score > bestScore) { bestScore = score; best = m; }\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "    return best;\r\n" +
            "}\r\n" +
            "\r\n" +
            StreakAutoHelpersGlsl;

        /// <summary>
        /// Appended to FragmentHeader, so every header user gets these helpers. bandRun probes
        /// offsets 1, 2, 4, 8 and 16 (each scaled by s), stops at the first pixel outside the band,
        /// and returns the last hit, with reflected fixtures counted as outside. Example: hits at
        /// 1, 2 and 4 on both horizontal sides give w = 4 + 4 + 1 = 9, but with no vertical hits h
        /// = 1, so the size is min(9, 1) = 1. closeness is smoothstep(1, 3, log2 size): sizes up to
        /// 2 give 0, 4 gives 0.5, and 8 or more gives 1.
        /// </summary>
        private const string StreakAutoHelpersGlsl =
            "\r\n" +
            "// ── «Авто» лучей (правило — StreakAuto) ──\r\n" +
            "\r\n" +
            "// Пиксель кадра в полосе метки params2.xy (у шейдеров «Авто» — полоса приборов).\r\n" +
            "bool inBand(ivec2 q)\r\n" +
            "{\r\n" +
            "    ivec2 lim = ivec2(pc.texel.zw);\r\n" +
            "    if (q.x < 0 || q.y < 0 || q.x >= lim.x || q.y >= lim.y) return false;\r\n" +
            "    float a = texelFetch(srcA, q, 0).a;\r\n" +
            "    // Отражение в стекле вокруг ленты размер пикселя подсветки не раздувает.\r\n" +
            "    return a >= pc.params2.x && a <= pc.params2.y && !lsReflectedFixture(a);\r\n" +
            "}\r\n" +
            "\r\n" +
            "// Сколько эталонных пикселей полоса тянется от p в сторону dir: шаги 1, 2, 4, 8, 16\r\n" +
            "// (шаг — s пикселей кадра), до первого выхода из полосы.\r\n" +
            "float bandRun(ivec2 p, ivec2 dir, float s)\r\n" +
            "{\r\n" +
            "    float r = 0.0;\r\n" +
            "    for (int i = 0; i < 5; ++i)\r\n" +
            "    {\r\n" +
            "        float o = float(1 << i);\r\n" +
            "        if (!inBand(p + dir * int(o * s + 0.5))) break;\r\n" +
            "        r = o;\r\n" +
            "    }\r\n" +
            "    return r;\r\n" +
            "}\r\n" +
            "\r\n" +
            "// Экранный размер пикселя подсветки под p в эталонных пикселях: меньшее из протяжённостей\r\n" +
            "// полосы по горизонтали и по вертикали. Далёкая лента — линия в 1–3 px, ближний кубик — 8+.\r\n" +
            "float pixelSizeRef(ivec2 p, float s)\r\n" +
            "{\r\n" +
            "    float w = bandRun(p, ivec2(1, 0), s) + bandRun(p, ivec2(-1, 0), s) + 1.0;\r\n" +
            "    float h = bandRun(p, ivec2(0, 1), s) + bandRun(p, ivec2(0, -1), s) + 1.0;\r\n" +
            "    return min(w, h);\r\n" +
            "}\r\n" +
            "\r\n" +
            "// Близость 0…1 (0 — далеко, 1 — близко) по размеру пикселя подсветки.\r\n" +
            "float closeness(float sizeRef)\r\n" +
            "{\r\n" +
            "    return smoothstep(1.0, 3.0, log2(max(sizeRef, 1.0)));\r\n" +
            "}\r\n";

        /// <summary>
        /// Read by GlowSizingHeight; only an interactive view gets the preview height rule.
        /// </summary>
        internal bool IsInteractiveView { get; set; }

        /// <summary>
        /// Returns the raw frame height unless the view is interactive and the new pixel rules
        /// apply. In that case GlowScale.SizingHeight derives it from _height and
        /// settings.PreviewMinFrameHeight.
        /// </summary>
        private float GlowSizingHeight(in BloomSettings settings)
        {
            if (!IsInteractiveView || LegacyPixelRules)
                return _height;

            return GlowScale.SizingHeight(_height, settings.PreviewMinFrameHeight);
        }

        /// <summary>
        /// Checks the five core pipelines and a non-empty chain only; streak, stats and linear
        /// pipelines are not checked. This gate guards both Record methods and the no-change early
        /// exit in EnsureResources.
        /// </summary>
        public bool IsValid =>
            _prefilterPipeline.Handle != 0
            && _downsamplePipeline.Handle != 0
            && _upsamplePipeline.Handle != 0
            && _compositeAddPipeline.Handle != 0
            && _compositeScreenPipeline.Handle != 0
            && _chain != null
            && _chain.Length > 0;

        private int _divider = 1;

        private int _referenceBlock = 1;

        private int _haloDivider = 1;

        /// <summary>
        /// When true, the halo divider equals the streak divider and GlowSizingHeight returns the
        /// raw height.
        /// </summary>
        internal bool LegacyPixelRules { get; set; } =
            GlowScale.Disabled;

        internal bool StatsSmoothing { get; set; } = true;

        /// <summary>
        /// Composite framebuffers kept across frames for the onscreen path, looked up by
        /// GetOrCreateCompositeFB. The offscreen path does not use this cache.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, Framebuffer> _compositeFBCache =
            new();

        /// <summary>
        /// Descriptor sets keyed by a pair of handles, so each image view and sampler combination
        /// gets one set that is reused.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(ulong view, ulong sampler), DescriptorSet> _descriptorCache =
            new();

        /// <summary>
        /// Each streak feature flag below starts enabled unless its class reports it disabled by
        /// the environment.
        /// </summary>
        internal bool ScatterStreaks { get; set; } =
            !StreakScatter.DisabledByEnvironment;

        internal bool Peaks { get; set; } = !StreakPeaks.DisabledByEnvironment;

        internal bool BrightnessLength { get; set; } =
            !StreakLength.DisabledByEnvironment;

        internal bool BodyStars { get; set; } =
            !StreakBodyStar.DisabledByEnvironment;

        private readonly DescriptorSet[] _scatterCollectSets = new DescriptorSet[ScatterCollectSetCount];

        /// <summary>
        /// Stores the context only; nothing is allocated until EnsureResources. A null context
        /// throws.
        /// </summary>
        public VkBloomPipeline(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        public void EnsureResources(
            Format swapchainFormat,
            uint width,
            uint height,
            int resolutionDivider = 1)
        {
            // Out-of-range dividers are normalised by BloomSettings.ClampResolutionDivider before
            // any comparison, so equivalent requests do not trigger a rebuild.
            int divider = BloomSettings.ClampResolutionDivider(resolutionDivider);
            // Under the new rules the halo divider also depends on frame height through
            // GlowScale.HaloDivider.
            int haloDivider = LegacyPixelRules
                ? divider
                : GlowScale.HaloDivider(divider, height);
            // Returns early when every input matches and the resources are valid, which keeps a
            // per-frame call cheap. Any change leads to a full teardown and rebuild.
            if (width == _width && height == _height && swapchainFormat == _swapchainFormat
                && divider == _divider && haloDivider == _haloDivider && IsValid)
                return;

            if (_shaderCompileFailed)
                return;

            // Everything from the previous size is released before the fields are overwritten.
            DestroyResources();

            // Clamped so a zero-sized request still produces non-empty images.
            _width = Math.Max(1, width);
            _height = Math.Max(1, height);
            _swapchainFormat = swapchainFormat;
            // Проход лучей ведётся на 1/divider осей «Разрешения бликов»; здесь остаются сдвиги,
            // которыми конвейер из них получается (x >> _dividerShift).
            _divider = divider;
            _dividerShift = ShiftOf(divider);
            _haloDivider = haloDivider;
            _haloShift = ShiftOf(haloDivider);

            try
            {
                // Created first; the rest of the build uses it.
                _sampler = _ctx.CreateSampler(
                    Filter.Linear,
                    Filter.Linear,
                    SamplerAddressMode.ClampToEdge,
                    SamplerAddressMode.ClampToEdge,
                    1u);

                _chainFormat = PickChainFormat();

                // Render passes come before pipelines because Vulkan graphics pipelines are
                // created against a render pass.
                CreateRenderPasses();
                CreateImages();
                CreatePipelines();
                // A failed shader build leaves pipeline handles at 0 and IsValid false. The code
                // then sets the latch, tears down the partial build and returns, and Record calls
                // become no-ops.
                if (!IsValid)
                {
                    _shaderCompileFailed = true;
                    Logger.Warn("VkBloomPipeline: шейдеры не собрались, свечение выключено. Повторять до смены размера кадра не будем.");
                    DestroyResources();
                    return;
                }
                // Built only once the core pipelines are valid.
                CreateScatterResources();

                Logger.Debug("VkBloomPipeline: ресурсы созданы ({W}x{H}, кадр={Fmt}, цепочка={Chain}, уровней={Levels}, разрешение лучей=1:{Divider}, ореола=1:{Halo})",
                    _width, _height, swapchainFormat, _chainFormat, _chain.Length, _divider, _haloDivider);
            }
            catch (Exception ex)
            {
                // Any exception during the build destroys whatever was created, leaving IsValid
                // false so both Record methods skip.
                Logger.Error(ex, "VkBloomPipeline: не создать ресурсы свечения");
                DestroyResources();
            }
        }

        /// <summary>
        /// Onscreen path: the swapchain image starts and ends in PresentSrcKhr. It is copied out,
        /// then composited back through the cached framebuffer.
        /// </summary>
        public void RecordBloom(
            CommandBuffer cmd,
            Image swapchainImage,
            ImageView swapchainImageView,
            Extent2D extent,
            in BloomSettings settings)
        {
            // Does nothing when resources are missing or the settings turn glow off; the image is
            // left untouched.
            if (!IsValid || !settings.IsActive)
                return;

            // Copying leaves the swapchain image in TransferSrcOptimal, which is the layout the
            // failure branch below transitions back from.
            CopyFrameToSource(
                cmd,
                swapchainImage,
                extent,
                ImageLayout.PresentSrcKhr,
                PipelineStageFlags.BottomOfPipeBit,
                0,
                PipelineStageFlags.TopOfPipeBit);

            Framebuffer compositeFB = GetOrCreateCompositeFB(swapchainImageView, extent);
            if (compositeFB.Handle == 0)
            {
                // Without a framebuffer, the image is returned to PresentSrcKhr so presentation
                // still receives the layout it expects.
                TransitionImageLayout(cmd, swapchainImage,
                    ImageLayout.TransferSrcOptimal, ImageLayout.PresentSrcKhr,
                    AccessFlags.TransferReadBit, 0,
                    PipelineStageFlags.TransferBit, PipelineStageFlags.BottomOfPipeBit);
                return;
            }

            // The final layout PresentSrcKhr is passed so the composite pass ends ready to
            // present; the string labels the pass.
            RecordLayers(cmd, swapchainImage, extent, in settings,
                _compositeRenderPass, compositeFB, ImageLayout.PresentSrcKhr, "BloomPipeline.Composite");
        }

        // Внеэкранный вариант RecordBloom: целевое изображение не обязано быть свопчейн-образом.
        // Исходник копируется из srcLayout. Если проход или framebuffer композита не созданы,
        // возвращается default (0), и вызывающий код должен обрабатывать это как «без свечения».
        public Framebuffer RecordBloomOffscreen(
            CommandBuffer cmd,
            Image targetImage,
            ImageView targetImageView,
            Extent2D extent,
            in BloomSettings settings,
            ImageLayout srcLayout)
        {
            // default (a zero handle) signals that no glow was recorded and the target was left
            // alone.
            if (!IsValid || !settings.IsActive)
                return default;

            EnsureReadbackCompositeRenderPass();
            if (_compositeRenderPassReadback.Handle == 0)
                return default;

            // The source layout comes from the caller, since an offscreen target need not be in
            // PresentSrcKhr.
            CopyFrameToSource(
                cmd,
                targetImage,
                extent,
                srcLayout,
                PipelineStageFlags.TopOfPipeBit, 0,
                PipelineStageFlags.TopOfPipeBit);

            // Created per call and not added to _compositeFBCache; the handle is returned to the
            // caller.
            Framebuffer compositeFB = CreateTransientCompositeFB(targetImageView, extent);
            if (compositeFB.Handle == 0)
            {
                // The failure branch leaves the target in ShaderReadOnlyOptimal, the same final
                // layout as the success path, so the caller can sample it either way.
                TransitionImageLayout(cmd, targetImage,
                    ImageLayout.TransferSrcOptimal, ImageLayout.ShaderReadOnlyOptimal,
                    AccessFlags.TransferReadBit, AccessFlags.ShaderReadBit,
                    PipelineStageFlags.TransferBit, PipelineStageFlags.FragmentShaderBit);
                return default;
            }

            // Ends in ShaderReadOnlyOptimal so the result can be sampled after the pass.
            RecordLayers(cmd, targetImage, extent, in settings,
                _compositeRenderPassReadback, compositeFB,
                ImageLayout.ShaderReadOnlyOptimal, "BloomPipeline.CompositeOffscreen");

            return compositeFB;
        }
}
