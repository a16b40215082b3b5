/*
 * Builds and owns the Vulkan objects for a full-screen FXAA post-processing pass. Create compiles
 * the GLSL vertex and fragment sources and turns them into shader modules, a one-binding
 * descriptor set layout, a 32-set descriptor pool, a pipeline layout with an 80-byte fragment
 * push-constant block, and a graphics pipeline tied to the given render pass. Descriptor sets that
 * bind a source texture are allocated on first request, cached by texture id, and released when
 * the context calls the eviction callback registered in the constructor. Create must run before
 * any set is requested, because allocation uses the layout and pool it makes. Create can be called
 * again, because it starts with Destroy. Dispose unregisters the callback and releases everything.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using Silk.NET.Vulkan;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// FXAA-пост-обработка отрисованного кадра: шейдер читает кадр из исходной картинки
/// и пишет сглаженный результат в свою цель. Для HDR-кадра перед сглаживанием
/// применяются экспозиция, кривая и цветокоррекция; приборы и помощники идут мимо них.
///
/// Альфа — маска свечения: берётся из центральной выборки и с соседями не смешивается.
/// </summary>
internal sealed partial class VkFxaaPipeline : IDisposable
{
    /// <summary>
    /// Shader compile failures are logged here as errors and descriptor allocation failures as
    /// warnings; Vulkan object creation failures throw instead.
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Shared context that supplies the API, the device, the shader compiler, the pipeline cache,
    /// and the eviction and deferred-free hooks used below.
    /// </summary>
    private readonly VkContext _ctx;
    /// <summary>
    /// Pipeline, layout and module handles stay zero until Create makes them, and Destroy sets them
    /// back to default; every cleanup step checks for zero first.
    /// </summary>
    private Silk.NET.Vulkan.PipelineLayout _pipelineLayout;
    private Pipeline _pipeline;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;

    /// <summary>
    /// Size in bytes of the fragment push-constant block under std430 layout. texelSize and uvScale
    /// take 16 bytes. The eight floats from subpix to highlightThreshold end at 48. whiteBalance is
    /// a vec3 aligned to 16, so it sits at 48..60. saturation, contrast, vignette,
    /// skipPixelFixtures and gradePad then sit at 60, 64, 68, 72 and 76, which ends at exactly 80.
    /// A new field needs this value raised, and Vulkan only guarantees 128 bytes.
    /// </summary>
    private const uint PushConstantSize = 80;

    /// <summary>
    /// Layout with the single combined image sampler at binding 0; the pool and the pipeline layout
    /// are both built against it.
    /// </summary>
    private DescriptorSetLayout _descriptorSetLayout;
    private DescriptorPool _descriptorPool;
    /// <summary>
    /// Capacity of the pool in sets and in combined image samplers, one per set. While 32 texture
    /// ids hold live sets, the next allocation fails.
    /// </summary>
    private const int MaxDescriptorSets = 32;

    /// <summary>
    /// Maps a texture id to the set that samples it. Every entry belongs to _descriptorPool, so
    /// Destroy empties the map whenever it destroys the pool.
    /// </summary>
    private readonly ConcurrentDictionary<int, DescriptorSet> _descriptorCache = new();
    private bool _disposed;
    /// <summary>
    /// The delegate instance registered in the constructor, kept so that Dispose unregisters the
    /// very same object.
    /// </summary>
    private readonly Action<int> _evictionCallback;

    /// <summary>
    /// True only after Create has gone all the way through pipeline creation; a compile failure or
    /// a Destroy leaves it false.
    /// </summary>
    public bool IsValid => _pipeline.Handle != 0;

    public VkFxaaPipeline(VkContext ctx)
    {
        // A null context throws here, before anything is registered with it.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _evictionCallback = EvictDescriptorSet;
        // From here on the context can call EvictDescriptorSet at any time, including before
        // Create or after Destroy; that method tolerates both states.
        _ctx.RegisterTextureEviction(_evictionCallback);
    }

    /// <summary>
    /// Полноэкранный треугольник из gl_VertexIndex (тот же приём, что в bloom-проходах).
    /// </summary>
    internal const string VertexShaderSource =
        """
        #version 450

        layout(location = 0) out vec2 fragUV;

        void main()
        {
            // Полноэкранный треугольник из gl_VertexIndex (тот же приём, что в bloom-проходах).
            vec2 uv = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
            gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
            fragUV = uv;
        }

        """;

    /// <summary>
    /// Per pixel, tapAt clamps the sample to the frame area and takes alpha from the nearest texel.
    /// When toneMode is above 0.5, it also applies exposure, grading and the ACES or AgX curve,
    /// while fixtures and negative-alpha helpers keep their colour. main returns the centre sample
    /// as is in four cases: edgeThresholdMin is above 1e8; a helper or pixel-fixture mark is in the
    /// centre or a cross neighbour; or the luma range is under max(edgeThresholdMin,
    /// lumaMax*edgeThreshold). For example, with lumaMax 0.8 and edgeThreshold 0.125, ranges below
    /// 0.1 pass. Otherwise it walks along the edge for at most 12 steps, shifts the final sample
    /// across it, and keeps the centre alpha.
    /// </summary>
    internal static readonly string FragmentShaderSource =
        """
        #version 450

        layout(push_constant) uniform PushConstants
        {
            vec2  texelSize;        // 1/размер источника
            vec2  uvScale;          // доля таргета, занятая кадром
            float subpix;           // сила субпиксельного сглаживания
            float edgeThreshold;    // порог контраста границы (доля от максимума)
            float edgeThresholdMin; // абсолютный порог (отсекает тёмный шум)
            float toneMode;         // кривая HDR-кадра: 0 — нет (прежний проход), 1 — ACES, 2 — AgX
            float exposure;         // множитель экспозиции 2^EV
            float emissiveGain;     // усиление света горящих приборов
            float emissiveBandMin;  // нижняя граница полосы приборов в маске свечения
            float highlightThreshold; // порог ореола ярких мест, 0 — нет
            vec3  whiteBalance;     // цветокоррекция: множители каналов баланса белого
            float saturation;       // насыщенность, 1 — как есть
            float contrast;         // контраст вокруг среднего серого, 1 — как есть
            float vignette;         // сила виньетки, 0 — нет
            float skipPixelFixtures; // 1 — «Пиксели без FXAA»: кубики рода «Пиксель» не сглаживаются
            float gradePad;
        } pc;

        layout(set = 0, binding = 0) uniform sampler2D srcSampler;

        layout(location = 0) in vec2 fragUV;
        layout(location = 0) out vec4 outColor;

        // Шаги поиска вдоль границы: сначала по текселю, дальше всё крупнее — так
        // длинные пологие границы дотягиваются до конца за ограниченное число выборок.
        const int ITERATIONS = 12;
        const float QUALITY[12] = float[12](1.0, 1.0, 1.0, 1.0, 1.0, 1.5, 2.0, 2.0, 2.0, 2.0, 4.0, 8.0);

        // sqrt — грубая гамма-коррекция: делает порог контраста равномерным в тенях и светах.
        float luma(vec3 c) { return sqrt(dot(c, vec3(0.299, 0.587, 0.114))); }


        // ── Экранное преобразование HDR-кадра ──
        vec3 lsHdrSrgbToLinear(vec3 c)
        {
            c = max(c, vec3(0.0));
            return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
        }

        vec3 lsHdrLinearToSrgb(vec3 c)
        {
            c = clamp(c, vec3(0.0), vec3(1.0));
            return mix(c * 12.92, 1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), c));
        }

        vec3 lsHdrAces(vec3 x)
        {
            return clamp((x * (2.51 * x + 0.03)) / (x * (2.43 * x + 0.59) + 0.14), 0.0, 1.0);
        }

        vec3 lsHdrAgx(vec3 c)
        {
            const mat3 agxIn = mat3(0.842479062253094, 0.0423282422610123, 0.0423756549057051,
                                    0.0784335999999992, 0.878468636469772, 0.0784336,
                                    0.0792237451477643, 0.0791661274605434, 0.879142973793104);
            const mat3 agxOut = mat3(1.19687900512017, -0.0528968517574562, -0.0529716355144438,
                                     -0.0980208811401368, 1.15190312990417, -0.0980434501171241,
                                     -0.0990297440797205, -0.0989611768448433, 1.15107367264116);
            const float minEv = -12.47393;
            const float maxEv = 4.026069;
            vec3 v = agxIn * max(c, vec3(1e-10));
            v = clamp(log2(v), minEv, maxEv);
            v = (v - minEv) / (maxEv - minEv);
            vec3 v2 = v * v;
            vec3 v4 = v2 * v2;
            v = 15.5 * v4 * v2 - 40.14 * v4 * v + 31.96 * v4 - 6.868 * v2 * v + 0.4298 * v2 + 0.1191 * v - 0.00232;
            return clamp(agxOut * v, 0.0, 1.0);
        }

        // Ореол ярких мест: пиксель без своей метки свечения, который
        // после экспозиции ярче белого (самый яркий канал выше порога), получает метку свечения
        // ОБЪЕКТОВ — и цепочка «Свечения объектов» даёт ему ореол. Приборы и светящиеся меши
        // несут свою метку и не трогаются. threshold <= 0 — ореола нет, альфа как есть.
        // Метка несёт и ПЕРЕСВЕТ: ровно на пороге — 0,6, в 2^STOPS раз
        // ярче и больше — верх полосы объектов; префильтр свечения умножает тексель обратно на
        // пересвет (BloomMask.HighlightAlpha / HighlightGain), и ореол растёт вместе с ним.
        float lsHighlightMark(vec3 rgb, float a, float exposure, float threshold)
        {
            // a > 0 ниже полосы объектов — прозрачный далёкий прибор: он не светится
            // и метку яркого места не получает, сколько бы его ни подняла экспозиция.
            if (threshold <= 0.0 || a > 0.0) return a;
            vec3 lin = lsHdrSrgbToLinear(rgb) * exposure;
            float m = max(lin.r, max(lin.g, lin.b));
            if (m <= threshold) return a;
            float s = clamp(log2(m / threshold) / 3.0, 0.0, 1.0);
            return 0.6 + 0.06 * s;
        }

        // Доля прибора в пикселе по маске свечения. Полоса приборов — прибор целиком. Альфа ниже полосы
        // объектов, но больше нуля, — ПРОЗРАЧНЫЙ далёкий прибор под «Исчезающими приборами»:
        // его альфа — покрытие (не выше BloomMask.FadedFixtureMaxCover), и прибор в пикселе
        // идёт мимо экспозиции и кривой, как и непрозрачный. Пока такой пиксель считался стеной,
        // авто-экспозиция ночной сцены поднимала тусклые приборы в разы, и они горели ярче, чем с
        // выключенной галочкой. emissiveBandMin >= 1,5 — приборы не отделяются вовсе.
        // Вся полоса приборов — прибор ЦЕЛИКОМ, без плавного порога: корпус с основным
        // цветом пишет 1 − 0,09·доля основы (0,91…1), и прежний smoothstep 0,86…0,94 отдавал такому
        // прибору треть цветокоррекции и кривой. Альфа над полосой объектов и ниже полосы приборов
        // (BloomMask.FixtureCoverAboveObjects…FixtureBandMin) — покрытие прибора или луча
        // (BloomMask.FixtureMark), и это его доля в пикселе, как у прозрачного далёкого прибора снизу.
        float lsFixtureShare(float a, float emissiveBandMin)
        {
            if (emissiveBandMin >= 1.5) return 0.0;
            if (a >= emissiveBandMin) return 1.0;
            if (a > 0.66) return clamp(a, 0.0, 1.0);
            return (a > 0.0 && a < 0.54)
                ? clamp(a / 0.53, 0.0, 1.0)
                : 0.0;
        }

        // rgb — значение HDR-цели (sRGB без обрезки), a — маска свечения кадра.
        // Приборы (полоса приборов в маске) идут МИМО кривой и экспозиции: цвет
        // пикселя прибора — это значение DMX, и ACES/AgX обесцвечивали бы насыщенный синий или
        // фиолетовый до белого, а авто-экспозиция гасила бы его вместе со стенами. Прибор
        // показывается ровно тем цветом, что записан, — как в стандартном режиме; кривая ложится
        // только на освещённое (стены, небо, пятна света от приборов). emissiveGain здесь больше
        // не участвует — его берёт только замер авто-экспозиции.
        vec3 lsDisplay(vec3 rgb, float a, int mode, float exposure, float emissiveGain, float emissiveBandMin)
        {
            float fixture = lsFixtureShare(a, emissiveBandMin);
            vec3 lin = lsHdrSrgbToLinear(rgb) * exposure;
            vec3 mapped = mode == 2 ? lsHdrAgx(lin) : lsHdrLinearToSrgb(lsHdrAces(lin));
            return mix(mapped, clamp(rgb, vec3(0.0), vec3(1.0)), fixture);
        }

        // Цветокоррекция HDR-кадра: в линейном свете после
        // экспозиции и ДО кривой — баланс белого (множители каналов), насыщенность (смешивание с
        // яркостью), контраст (степень вокруг среднего серого 0,18 — как в Unreal) и виньетка
        // (затемнение к углам кадра, screenUv 0…1). Приборы, как и с кривой, идут мимо.
        // Нейтральные значения (1, 1, 1, 0) дают ровно lsDisplay.
        vec3 lsGrade(vec3 lin, vec3 wb, float saturation, float contrast, float vignette, vec2 screenUv)
        {
            lin *= wb;
            float y = dot(lin, vec3(0.2126, 0.7152, 0.0722));
            lin = max(mix(vec3(y), lin, saturation), vec3(0.0));
            if (contrast != 1.0)
                lin = 0.18 * pow(lin / 0.18, vec3(contrast));
            if (vignette > 0.0)
            {
                vec2 d = screenUv * 2.0 - 1.0;
                float r2 = clamp(dot(d, d) * 0.5, 0.0, 1.0);
                lin *= 1.0 - vignette * r2 * r2 * (3.0 - 2.0 * r2);
            }
            return lin;
        }

        vec3 lsDisplayGraded(vec3 rgb, float a, int mode, float exposure, float emissiveBandMin,
            vec3 wb, float saturation, float contrast, float vignette, vec2 screenUv)
        {
            float fixture = lsFixtureShare(a, emissiveBandMin);
            vec3 lin = lsGrade(lsHdrSrgbToLinear(rgb) * exposure, wb, saturation, contrast, vignette, screenUv);
            vec3 mapped = mode == 2 ? lsHdrAgx(lin) : lsHdrLinearToSrgb(lsHdrAces(lin));
            return mix(mapped, clamp(rgb, vec3(0.0), vec3(1.0)), fixture);
        }


        // Все выборки прижаты к области кадра: при поиске вдоль границы у самого края
        // экрана uv уезжает за таргет, и без прижатия туда попадал бы соседний край.
        vec4 tapAt(vec2 uv)
        {
            vec2 halfTexel = pc.texelSize * 0.5;
            vec2 cuv = clamp(uv, halfTexel, pc.uvScale - halfTexel);
            vec4 c = texture(srcSampler, cuv);
            // Альфа — маска свечения: ближайший тексель, без смешивания. При
            // растягивании уменьшенного кадра билинейная альфа края прибора (1 с фоном 0) попадала
            // в полосу «Свечения объектов» (0,6), и прибор светился настройками объектов. В точке
            // центра текселя (кадр 1:1) это ровно прежнее значение.
            c.a = texelFetch(srcSampler, ivec2(cuv / pc.texelSize), 0).a;
            if (pc.toneMode > 0.5)
            {
                // Помощник (линия выделения, кривая сплайна, линия-помощник, подпись) пишет в альфу
                // HDR-цели минус (BloomMask.HelperAlpha): показываем его КАК ЕСТЬ, без
                // экспозиции, кривой и цветокоррекции, и метки свечения он не получает никогда.
                float helper = clamp(c.a / (-4.0), 0.0, 1.0);
                float a0 = max(c.a, 0.0);
                float a = c.a < 0.0 ? 0.0 : lsHighlightMark(c.rgb, a0, pc.exposure, pc.highlightThreshold);
                vec3 shown = lsDisplayGraded(c.rgb, a0, int(pc.toneMode + 0.5), pc.exposure, pc.emissiveBandMin,
                    pc.whiteBalance, pc.saturation, pc.contrast, pc.vignette, uv / max(pc.uvScale, vec2(1e-6)));
                c.rgb = mix(shown, clamp(c.rgb, vec3(0.0), vec3(1.0)), helper);
                c.a = a;
            }
            return c;
        }

        float lumaAt(vec2 uv) { return luma(tapAt(uv).rgb); }

        bool lsIsPixelFixtureMark(float a)
        {
            return a >= 0.99411765 && a < 0.99803922;
        }


        void main()
        {
            vec2 inv = pc.texelSize;
            vec2 uv = fragUV * pc.uvScale;

            vec4 centerTap = tapAt(uv);

            // Перенос кадра без сглаживания (DrawSceneFrame — пороги недостижимы): кадр как есть, без
            // выборок соседей. Ниже вышло бы то же самое, только на десяток выборок дороже.
            if (pc.edgeThresholdMin > 1e8)
            {
                outColor = centerTap;
                return;
            }

            // Помощник 3D-просмотра (метка BloomMask.HelperAlpha в альфе HDR-цели) не сглаживается:
            // ни сам, ни соседний пиксель — иначе выборка вдоль границы тянула бы
            // цвет линии в соседей, а цвет соседей в линию. В 8-битном источнике альфа минусом
            // не бывает — проверка ничего не меняет.
            {
                ivec2 srcSize = textureSize(srcSampler, 0);
                ivec2 cp = ivec2(clamp(uv, inv * 0.5, pc.uvScale - inv * 0.5) / inv);
                float helperA = texelFetch(srcSampler, cp, 0).a;
                helperA = min(helperA, texelFetch(srcSampler, clamp(cp + ivec2(1, 0), ivec2(0), srcSize - 1), 0).a);
                helperA = min(helperA, texelFetch(srcSampler, clamp(cp - ivec2(1, 0), ivec2(0), srcSize - 1), 0).a);
                helperA = min(helperA, texelFetch(srcSampler, clamp(cp + ivec2(0, 1), ivec2(0), srcSize - 1), 0).a);
                helperA = min(helperA, texelFetch(srcSampler, clamp(cp - ivec2(0, 1), ivec2(0), srcSize - 1), 0).a);
                if (helperA < 0.0)
                {
                    outColor = centerTap;
                    return;
                }
            }

            // «Пиксели без FXAA»: пиксель прибора рода «Пиксель» (метка 254/255 в альфе,
            // PixelFixtureFxaa) и соседний с ним крестом не сглаживаются — иначе выборка поперёк границы
            // тянула бы цвет фона в пиксель, а цвет пикселя в фон. Прожекторы, линейные и лучи — как прежде.
            if (pc.skipPixelFixtures > 0.5)
            {
                ivec2 srcSize = textureSize(srcSampler, 0);
                ivec2 cp = ivec2(clamp(uv, inv * 0.5, pc.uvScale - inv * 0.5) / inv);
                if (lsIsPixelFixtureMark(texelFetch(srcSampler, cp, 0).a)
                    || lsIsPixelFixtureMark(texelFetch(srcSampler, clamp(cp + ivec2(1, 0), ivec2(0), srcSize - 1), 0).a)
                    || lsIsPixelFixtureMark(texelFetch(srcSampler, clamp(cp - ivec2(1, 0), ivec2(0), srcSize - 1), 0).a)
                    || lsIsPixelFixtureMark(texelFetch(srcSampler, clamp(cp + ivec2(0, 1), ivec2(0), srcSize - 1), 0).a)
                    || lsIsPixelFixtureMark(texelFetch(srcSampler, clamp(cp - ivec2(0, 1), ivec2(0), srcSize - 1), 0).a))
                {
                    outColor = centerTap;
                    return;
                }
            }

            float lumaCenter = luma(centerTap.rgb);

            float lumaDown  = lumaAt(uv + vec2(0.0, -inv.y));
            float lumaUp    = lumaAt(uv + vec2(0.0,  inv.y));
            float lumaLeft  = lumaAt(uv + vec2(-inv.x, 0.0));
            float lumaRight = lumaAt(uv + vec2( inv.x, 0.0));

            float lumaMin = min(lumaCenter, min(min(lumaDown, lumaUp), min(lumaLeft, lumaRight)));
            float lumaMax = max(lumaCenter, max(max(lumaDown, lumaUp), max(lumaLeft, lumaRight)));
            float lumaRange = lumaMax - lumaMin;

            // Ровная область — оставляем как есть (и это же основной путь по площади кадра).
            if (lumaRange < max(pc.edgeThresholdMin, lumaMax * pc.edgeThreshold))
            {
                outColor = centerTap;
                return;
            }

            float lumaDownLeft  = lumaAt(uv + vec2(-inv.x, -inv.y));
            float lumaUpRight   = lumaAt(uv + vec2( inv.x,  inv.y));
            float lumaUpLeft    = lumaAt(uv + vec2(-inv.x,  inv.y));
            float lumaDownRight = lumaAt(uv + vec2( inv.x, -inv.y));

            float lumaDownUp    = lumaDown + lumaUp;
            float lumaLeftRight = lumaLeft + lumaRight;

            float lumaLeftCorners  = lumaDownLeft + lumaUpLeft;
            float lumaDownCorners  = lumaDownLeft + lumaDownRight;
            float lumaRightCorners = lumaDownRight + lumaUpRight;
            float lumaUpCorners    = lumaUpRight + lumaUpLeft;

            float edgeHorizontal = abs(-2.0 * lumaLeft + lumaLeftCorners)
                                 + abs(-2.0 * lumaCenter + lumaDownUp) * 2.0
                                 + abs(-2.0 * lumaRight + lumaRightCorners);
            float edgeVertical   = abs(-2.0 * lumaUp + lumaUpCorners)
                                 + abs(-2.0 * lumaCenter + lumaLeftRight) * 2.0
                                 + abs(-2.0 * lumaDown + lumaDownCorners);

            bool isHorizontal = edgeHorizontal >= edgeVertical;

            float luma1 = isHorizontal ? lumaDown : lumaLeft;
            float luma2 = isHorizontal ? lumaUp : lumaRight;
            float gradient1 = luma1 - lumaCenter;
            float gradient2 = luma2 - lumaCenter;

            bool is1Steepest = abs(gradient1) >= abs(gradient2);
            float gradientScaled = 0.25 * max(abs(gradient1), abs(gradient2));

            // Полшага поперёк границы — на саму границу между двумя рядами текселей.
            float stepLength = isHorizontal ? inv.y : inv.x;
            float lumaLocalAverage;
            if (is1Steepest)
            {
                stepLength = -stepLength;
                lumaLocalAverage = 0.5 * (luma1 + lumaCenter);
            }
            else
            {
                lumaLocalAverage = 0.5 * (luma2 + lumaCenter);
            }

            vec2 currentUv = uv;
            if (isHorizontal) currentUv.y += stepLength * 0.5;
            else              currentUv.x += stepLength * 0.5;

            vec2 offset = isHorizontal ? vec2(inv.x, 0.0) : vec2(0.0, inv.y);

            vec2 uv1 = currentUv - offset;
            vec2 uv2 = currentUv + offset;

            float lumaEnd1 = lumaAt(uv1) - lumaLocalAverage;
            float lumaEnd2 = lumaAt(uv2) - lumaLocalAverage;

            bool reached1 = abs(lumaEnd1) >= gradientScaled;
            bool reached2 = abs(lumaEnd2) >= gradientScaled;
            bool reachedBoth = reached1 && reached2;

            if (!reached1) uv1 -= offset;
            if (!reached2) uv2 += offset;

            if (!reachedBoth)
            {
                for (int i = 2; i < ITERATIONS; i++)
                {
                    if (!reached1) lumaEnd1 = lumaAt(uv1) - lumaLocalAverage;
                    if (!reached2) lumaEnd2 = lumaAt(uv2) - lumaLocalAverage;

                    reached1 = abs(lumaEnd1) >= gradientScaled;
                    reached2 = abs(lumaEnd2) >= gradientScaled;
                    reachedBoth = reached1 && reached2;

                    if (!reached1) uv1 -= offset * QUALITY[i];
                    if (!reached2) uv2 += offset * QUALITY[i];

                    if (reachedBoth) break;
                }
            }

            float distance1 = isHorizontal ? (uv.x - uv1.x) : (uv.y - uv1.y);
            float distance2 = isHorizontal ? (uv2.x - uv.x) : (uv2.y - uv.y);

            bool isDirection1 = distance1 < distance2;
            float distanceFinal = min(distance1, distance2);
            float edgeThickness = distance1 + distance2;

            // Покрытие пикселя границей: у конца границы сдвиг нулевой, в середине — полпикселя.
            float pixelOffset = -distanceFinal / edgeThickness + 0.5;

            bool isLumaCenterSmaller = lumaCenter < lumaLocalAverage;
            // Если яркость на найденном конце меняется не в ту сторону — пиксель не на той
            // стороне границы, сдвигать его нельзя (иначе граница "дрожит" через пиксель).
            bool correctVariation = ((isDirection1 ? lumaEnd1 : lumaEnd2) < 0.0) != isLumaCenterSmaller;
            float finalOffset = correctVariation ? pixelOffset : 0.0;

            // Субпиксельная составляющая: деталь тоньше пикселя границы не образует,
            // и её вытягивает только эта часть — иначе тонкие рёбра моделей мерцают.
            float lumaAverage = (1.0 / 12.0) * (2.0 * (lumaDownUp + lumaLeftRight) + lumaLeftCorners + lumaRightCorners);
            float subPixelOffset1 = clamp(abs(lumaAverage - lumaCenter) / lumaRange, 0.0, 1.0);
            float subPixelOffset2 = (-2.0 * subPixelOffset1 + 3.0) * subPixelOffset1 * subPixelOffset1;
            float subPixelOffsetFinal = subPixelOffset2 * subPixelOffset2 * pc.subpix;

            // Светящуюся точку субпиксельная ветка не сглаживает, а СЪЕДАЕТ. У одиночной
            // яркой точки соседи чёрные, lumaAverage ~ 0 и subPixelOffset1 = 1 — сдвиг уходит
            // в pc.subpix целиком (0,75 текселя), а билинейная выборка отдаёт четверть самой
            // точки плюс три четверти чёрного соседа: яркость падает вчетверо, и точка ещё и
            // уезжает на три четверти пикселя, то есть дрожит при движении камеры. Ровно так
            // выглядит светодиод мельче пикселя на дистанции в сотни метров.
            // Признак «пиксель светится» — взведённая маска блума в альфе центральной выборки
            // (см. раздел «Альфа» в шапке класса). Границы геометрии с нулевой альфой ветку
            // сохраняют: на ней держатся тонкие рёбра моделей, ради которых она и заведена.
            if (centerTap.a > 0.5) subPixelOffsetFinal = 0.0;

            finalOffset = max(finalOffset, subPixelOffsetFinal);

            vec2 finalUv = uv;
            if (isHorizontal) finalUv.y += finalOffset * stepLength;
            else              finalUv.x += finalOffset * stepLength;

            // Альфа — из центральной выборки: это маска блума, смешивать её с соседями нельзя.
            outColor = vec4(tapAt(finalUv).rgb, centerTap.a);
        }

        """;

    /// <summary>
    /// Returns v when it is a finite number of zero or more, otherwise fallback. Finite(NaN, 1),
    /// Finite(-0.5, 1) and Finite(infinity, 1) all give 1, while Finite(0, 1) gives 0.
    /// </summary>
    private static float Finite(float v, float fallback) => float.IsFinite(v) && v >= 0 ? v : fallback;

    /// <summary>
    /// Создаёт пайплайн под конкретный render pass; число сэмплов берётся из самого прохода.
    /// </summary>
    public unsafe void Create(RenderPass renderPass)
    {
        // Releases everything from an earlier Create and empties the cache. Re-creating for
        // another render pass therefore leaks no pipeline and keeps no sets from the old pool.
        Destroy();

        var shaderCompiler = _ctx.ShaderCompiler;

        // Compiled for the vulkan1.3 target without extra defines; the last argument is the name
        // the compiler reports against.
        var vertResult = shaderCompiler.Compile(VertexShaderSource, ShaderStageType.Vertex,
            Array.Empty<string>(), "vulkan1.3", "fxaa_vert");
        // A compile failure is logged and Create returns without throwing. Destroy has already
        // run, so every handle stays zero and IsValid reports false.
        if (!vertResult.Success)
        {
            Logger.Error("VkFxaaPipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        var fragResult = shaderCompiler.Compile(FragmentShaderSource, ShaderStageType.Fragment,
            Array.Empty<string>(), "vulkan1.3", "fxaa_frag");
        // Both sources are compiled before either module is created, so a fragment failure leaves
        // no vertex module behind.
        if (!fragResult.Success)
        {
            Logger.Error("VkFxaaPipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        // Modules are created only after both compilations succeed. They stay in fields until
        // Destroy and are not released after pipeline creation.
        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // Binding 0 for the fragment stage matches layout(set = 0, binding = 0) uniform sampler2D
        // srcSampler in the fragment source; changing one side alone breaks the match.
        var binding = new DescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit,
        };

        var layoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 1,
            PBindings = &binding,
        };

        // The field is pinned so that Vulkan writes the new handle directly into it.
        fixed (DescriptorSetLayout* setLayoutPtr = &_descriptorSetLayout)
        {
            var dsResult = _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, setLayoutPtr);
            if (dsResult != Result.Success)
            {
                // From here on, failures throw instead of logging. Handles made before the throw
                // stay in their fields and are released by the next Destroy or Dispose.
                throw new InvalidOperationException($"Failed to create FXAA descriptor set layout: {dsResult}");
            }
        }

        const int maxSets = MaxDescriptorSets;
        var poolSize = new DescriptorPoolSize
        {
            Type = DescriptorType.CombinedImageSampler,
            DescriptorCount = maxSets,
        };

        // FreeDescriptorSetBit is what allows single sets to be returned to this pool, rather than
        // only by resetting or destroying the whole pool.
        var poolInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
            MaxSets = maxSets,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize,
        };

        fixed (DescriptorPool* poolPtr = &_descriptorPool)
        {
            var poolResult = _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, poolPtr);
            if (poolResult != Result.Success)
            {
                throw new InvalidOperationException($"Failed to create FXAA descriptor pool: {poolResult}");
            }
        }

        // The entry-point name is copied into unmanaged memory as a null-terminated ANSI string,
        // because PName is a byte pointer. It is freed only in the finally block, after
        // CreateGraphicsPipelines, which is the last call that reads it.
        var entryPoint = Marshal.StringToHGlobalAnsi("main");
        try
        {
            // Both stages point at the same "main" string; the array lives on the stack for the
            // duration of this block.
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = _vertModule,
                PName = (byte*)entryPoint,
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = _fragModule,
                PName = (byte*)entryPoint,
            };

            // There are no vertex buffers or attributes, because the vertex shader derives
            // positions from gl_VertexIndex. Indices 0, 1 and 2 give uv (0,0), (2,0) and (0,2),
            // which map to clip positions (-1,-1), (3,-1) and (-1,3): a single triangle covering
            // the whole viewport.
            var vertexInputState = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo,
            };

            var inputAssemblyState = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList,
                PrimitiveRestartEnable = new Silk.NET.Core.Bool32(0u),
            };

            // Viewport/Scissor — динамические; структуры ниже лишь заполняют обязательные поля.
            var viewport = new Viewport { Width = 1f, Height = 1f, MaxDepth = 1f };
            var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
            // Because viewport and scissor are dynamic, these values are ignored, but the count of
            // one is fixed here. Command recording has to set both before drawing.
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor,
            };

            // Culling is off, so the winding of the generated triangle has no effect.
            var rasterizationState = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                LineWidth = 1.0f,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise,
            };

            // The sample count is read from the render pass, so the pipeline matches it. A
            // different target pass calls for a new Create.
            var multisampleState = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _ctx.RenderPassSamples(renderPass),
            };

            // Blending is off and all four channels are written. The alpha the shader outputs,
            // which is the centre sample's glow mask, therefore replaces the target's alpha rather
            // than mixing with it.
            var colorBlendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                 ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = new Silk.NET.Core.Bool32(0u),
            };

            // There is a single colour attachment, matching the single outColor at location 0.
            var colorBlendState = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &colorBlendAttachment,
            };

            // Dynamic viewport and scissor let one pipeline serve any target size without
            // rebuilding.
            DynamicState* dynamicStates = stackalloc DynamicState[2];
            dynamicStates[0] = DynamicState.Viewport;
            dynamicStates[1] = DynamicState.Scissor;

            var dynamicState = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates,
            };

            // The range is visible only to the fragment stage, at offset 0 with 80 bytes. Push
            // commands must use the same stage flags and stay within this size.
            var pushRange = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.FragmentBit,
                Offset = 0,
                Size = PushConstantSize,
            };

            // Both fields are pinned together. Creation reads the set-layout handle and writes the
            // pipeline-layout handle straight into the field.
            fixed (DescriptorSetLayout* setLayoutPtr = &_descriptorSetLayout)
            fixed (PipelineLayout* layoutPtr = &_pipelineLayout)
            {
                var pipelineLayoutInfo = new PipelineLayoutCreateInfo
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = setLayoutPtr,
                    PushConstantRangeCount = 1,
                    PPushConstantRanges = &pushRange,
                };

                var result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &pipelineLayoutInfo, null, layoutPtr);
                if (result != Result.Success)
                {
                    throw new InvalidOperationException($"Failed to create FXAA pipeline layout: {result}");
                }
            }

            // Depth testing and writing are both off, so the full-screen triangle is never
            // rejected by depth and the pass only replaces colour.
            var depthStencilState = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = new Silk.NET.Core.Bool32(0u),
                DepthWriteEnable = new Silk.NET.Core.Bool32(0u),
                DepthCompareOp = CompareOp.Always,
            };

            // Ties the pipeline to subpass 0 of the given render pass, using the layout created
            // just above.
            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInputState,
                PInputAssemblyState = &inputAssemblyState,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizationState,
                PMultisampleState = &multisampleState,
                PColorBlendState = &colorBlendState,
                PDepthStencilState = &depthStencilState,
                PDynamicState = &dynamicState,
                Layout = _pipelineLayout,
                RenderPass = renderPass,
                Subpass = 0,
            };

            fixed (Pipeline* pipelinePtr = &_pipeline)
            {
                // Creation goes through the context's pipeline cache. The pipeline handle is
                // written straight into the pinned field, which is what IsValid tests.
                var result = _ctx.Api.CreateGraphicsPipelines(
                    _ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pipelinePtr);
                if (result != Result.Success)
                {
                    throw new InvalidOperationException($"Failed to create FXAA pipeline: {result}");
                }
            }
        }
        finally
        {
            // Runs whether pipeline creation succeeded or threw, so the entry-point string is
            // never kept.
            Marshal.FreeHGlobal(entryPoint);
        }
    }

    /// <summary>
    /// Returns the set that binds a texture for sampling, cached by textureId alone. A later call
    /// with the same id returns the first set even if imageView or sampler differ, so the set must
    /// be evicted when the image behind an id changes. On allocation failure it logs a warning and
    /// returns a default set with Handle 0, which callers need to check.
    /// </summary>
    private unsafe DescriptorSet GetOrCreateDescriptorSet(int textureId, ImageView imageView, Silk.NET.Vulkan.Sampler sampler)
    {
        if (_descriptorCache.TryGetValue(textureId, out var cached))
        {
            return cached;
        }

        // The layout is copied to a local so that its address can be taken without pinning the
        // field.
        var layout = _descriptorSetLayout;
        var allocInfo = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _descriptorPool,
            DescriptorSetCount = 1,
            PSetLayouts = &layout,
        };

        DescriptorSet set;
        // Allocates one set from the class pool. This is where the 32-set capacity runs out.
        var result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &set);
        if (result != Result.Success)
        {
            Logger.Warn("VkFxaaPipeline: failed to allocate descriptor set: {Result}", result);
            return default;
        }

        // The descriptor records ShaderReadOnlyOptimal, so the image has to be in that layout
        // whenever a draw uses this set.
        var imageInfo = new DescriptorImageInfo
        {
            Sampler = sampler,
            ImageView = imageView,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
        };

        var write = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = set,
            DstBinding = 0,
            DstArrayElement = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            PImageInfo = &imageInfo,
        };
        // The update is recorded with the set and view handles in hex before it is issued.
        _ctx.RecordGpuOp($"DS_UPDATE Fxaa set=0x{set.Handle:X} view=0x{imageView.Handle:X}");
        // Each set is written exactly once, here at allocation; cache hits reuse it without
        // rewriting it.
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 1, &write, 0, null);

        // The set enters the cache only after it is written, so a cached set is always filled in.
        _descriptorCache[textureId] = set;
        // Reports the current cache size under the "Fxaa" label after each new set.
        _ctx.ReportDescriptorCacheSize("Fxaa", _descriptorCache.Count);
        return set;
    }

    /// <summary>
    /// Called through the registered callback for a texture id. It removes the cached set and
    /// passes it, with its pool, to DeferFreeDescriptorSet instead of freeing it here. An id with
    /// no cached set changes nothing.
    /// </summary>
    public void EvictDescriptorSet(int textureId)
    {
        // Without a pool, either before Create or after Destroy, there is nothing to free, and
        // Destroy has already emptied the cache.
        if (_descriptorPool.Handle == 0)
        {
            return;
        }

        if (_descriptorCache.TryRemove(textureId, out var set))
        {
            // A set with a zero handle is only dropped from the cache, not passed on for freeing.
            if (set.Handle != 0)
            {
                _ctx.DeferFreeDescriptorSet(_descriptorPool, set);
            }
        }
    }

    /// <summary>
    /// Releases every object Create made and resets each handle to default. A second call finds
    /// only zeros and does nothing, and IsValid turns false.
    /// </summary>
    public unsafe void Destroy()
    {
        // Cached sets are dropped without being freed one by one, because destroying their pool
        // below releases them all at once.
        _descriptorCache.Clear();

        if (_descriptorPool.Handle != 0)
        {
            // The pool goes through the context's helper rather than the raw API call. The field
            // is cleared next so that EvictDescriptorSet stops using it.
            _ctx.DestroyDescriptorPoolNow(_descriptorPool);
            _descriptorPool = default;
        }

        // The set layout is destroyed after the pool whose sets were allocated with it.
        if (_descriptorSetLayout.Handle != 0)
        {
            _ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _descriptorSetLayout, null);
            _descriptorSetLayout = default;
        }

        // The pipeline goes before the pipeline layout it was built with.
        if (_pipeline.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipeline, null);
            _pipeline = default;
        }
        if (_pipelineLayout.Handle != 0)
        {
            _ctx.Api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null);
            _pipelineLayout = default;
        }

        // The shader modules are released last; they were kept for the lifetime of the pipeline.
        if (_vertModule.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _vertModule, null);
            _vertModule = default;
        }
        if (_fragModule.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _fragModule, null);
            _fragModule = default;
        }
    }

    public void Dispose()
    {
        // A second Dispose returns here, so unregistration and destruction happen at most once.
        if (_disposed) return;
        _disposed = true;

        // Unregisters the same delegate instance stored in the constructor, then destroys
        // everything. Any eviction that still arrives finds a zero pool handle and returns.
        _ctx.UnregisterTextureEviction(_evictionCallback);
        Destroy();
    }
}
