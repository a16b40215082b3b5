/*
 * Records the Vulkan draw commands for a ground grid on the z = 0 plane and for three coloured
 * world axes. Draw packs a dictionary of named uniform values into one 192-byte push-constant
 * block and pushes it once. It then draws six vertices with the grid pipeline and, if that
 * pipeline exists, six more as three line segments with the axis pipeline; neither draw binds
 * vertex buffers. The GLSL sources held as constants build all geometry from gl_VertexIndex and
 * the push constants, and each fragment shader has a one-target and a two-target form. Destroy
 * frees every Vulkan object and zeroes its handle, and Dispose calls it at most once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NLog;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Pipeline for rendering the scene grid (infinite plane grid) in Vulkan.
    /// Mirrors OpenGlSceneGridPipeline but uses Vulkan push constants and
    /// the existing Vulkan shader compiler pipeline.
    ///
    /// A unit quad is drawn using the push constant matrices (viewProj, offsetExtent, cellFade).
    ///
    /// Grid drawing is done per renderPass via Draw() with push constants.
    /// </summary>
    internal sealed partial class VkSceneGridPipeline : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // Push constant data layout (192 bytes, matching GL uniform layout):
        //   0: mat4  uViewProj       (64 bytes)
        //  64: vec4  uOffsetExtent   (16 bytes)
        //  80: vec4  uCellFade       (16 bytes)
        //  96: vec3  uCamPos         (12 bytes)
        // 108: float uFixedVz        ( 4 bytes)
        // 112: vec4  uColorMinor     (16 bytes)
        // 128: vec4  uColorMajor     (16 bytes)
        // 144: vec4  uColorAxisX     (16 bytes)
        // 160: vec4  uColorAxisY     (16 bytes)
        // 176: vec4  uColorAxisZ     (16 bytes)
        private const uint PushConstantSize = 192;

        private const float DepthBiasUlp = 8f;

        /// <summary>
        /// Supplies the API, the device and the wide-lines capability flag; the constructor rejects
        /// null, so every later use may dereference it without checks.
        /// </summary>
        private readonly VkContext _ctx;
        /// <summary>
        /// The only layout the class holds; Draw pushes constants through it, so both pipelines
        /// must share a layout compatible with it for the single push to reach both draws.
        /// </summary>
        private PipelineLayout _pipelineLayout;
        /// <summary>
        /// A zero handle here means no grid pipeline exists, and Draw and IsValid treat that as
        /// "nothing to draw".
        /// </summary>
        private Pipeline _pipeline;       // grid lines pipeline
        /// <summary>
        /// May be zero while the grid pipeline exists; Draw then skips only the axis lines.
        /// </summary>
        private Pipeline _axisPipeline;   // XYZ axis lines pipeline

        /// <summary>
        /// The four shader modules are owned by this instance and freed in Destroy after the
        /// pipelines.
        /// </summary>
        private ShaderModule _vertModule;
        private ShaderModule _fragModule;
        private ShaderModule _axisVertModule;
        private ShaderModule _axisFragModule;

        /// <summary>
        /// Reset to default by Destroy along with the handles.
        /// </summary>
        private RenderPass _createdForRenderPass = default;
        private long _createdForPassSerial;
        private SampleCountFlags _createdForSamples;
        private bool _disposed;
        private bool _shaderCompileFailed;

        /// <summary>
        /// Emulated GLSL for the vertex shader (used by the shader compiler service).
        /// Generates a unit quad using gl_VertexIndex with push constants for scale.
        /// </summary>
        internal const string VertexShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 uViewProj;
    vec4 uOffsetExtent; // xy = quad center (world), z = half extent, w = line width px
    vec4 uCellFade;     // x = cellBase, y = lodPx, z = fadeMax, w = axis line width px
    vec3 uCamPos;
    float uFixedVz;
    vec4 uColorMinor;
    vec4 uColorMajor;
    vec4 uColorAxisX;
    vec4 uColorAxisY;
    vec4 uColorAxisZ;
} pc;

layout(location = 0) out vec2 vWorldPos;

void main()
{
    // Unit quad vertices at [-0.5, 0.5] range (matches GL TriangleFan quad)
    vec2 positions[6] = vec2[](
        vec2(-0.5, -0.5),
        vec2( 0.5, -0.5),
        vec2( 0.5,  0.5),
        vec2( 0.5,  0.5),
        vec2(-0.5,  0.5),
        vec2(-0.5, -0.5)
    );
    vec2 world = positions[gl_VertexIndex] * (pc.uOffsetExtent.z * 2.0) + pc.uOffsetExtent.xy;
    vWorldPos = world;
    vec4 clip = pc.uViewProj * vec4(world, 0.0, 1.0);
    // Convert OpenGL clip space to Vulkan:
    // Y flip (Vulkan Y points down), Z remap [-w,w] -> [0,w]
    clip.y = -clip.y;
    clip.z = (clip.z + clip.w) * 0.5;
    gl_Position = clip;
}
";

        /// <summary>
        /// The grid fragment shader draws three decade levels at once. With cellBase 0.01, lodPx 10
        /// and a pixel covering 0.002 world units, pxWorld*lodPx/cellBase = 2 and ceil(log10 2) =
        /// 1, so cellA = 0.1, B = 1 and C = 10. Then cellA/pxWorld = 50 is at least 4*lodPx, so
        /// blend = 1. At 0.008 units per pixel the level stays 1, but the ratio drops to 12.5 and
        /// blend falls to about 0.02, so A nearly vanishes and B turns almost fully minor-coloured.
        /// </summary>
        internal const string FragmentShaderSourceSingleOutput = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 uViewProj;
    vec4 uOffsetExtent;
    vec4 uCellFade;
    vec3 uCamPos;
    float uFixedVz;
    vec4 uColorMinor;
    vec4 uColorMajor;
    vec4 uColorAxisX;
    vec4 uColorAxisY;
    vec4 uColorAxisZ;
} pc;

layout(location = 0) in vec2 vWorldPos;
layout(location = 0) out vec4 FragColor;

// Покрытие линий уровня cellSize с антиалиасингом на ширину lineWidthPx.
// dp — экранная производная самой мировой точки (fwidth(p)), посчитанная в main
// один раз на все уровни; делим её на клетку здесь, а не берём fwidth от готовой
// coord (почему — см. main).
float gridLineAlpha(vec2 p, vec2 dp, float cellSize, float lineWidthPx)
{
    vec2 coord = p / cellSize;
    vec2 deriv = max(dp / cellSize, vec2(1e-7));
    vec2 distPx = abs(fract(coord - 0.5) - 0.5) / deriv;
    vec2 line = clamp(vec2(0.5 * lineWidthPx + 0.5) - distPx, 0.0, 1.0);
    return max(line.x, line.y);
}

void main()
{
    vec2 p = vWorldPos;
    float lineWidthPx = pc.uOffsetExtent.w;
    float cellBase = max(pc.uCellFade.x, 1e-4);   // самый мелкий уровень (1 см)
    float lodPx    = max(pc.uCellFade.y, 0.5);    // порог смены уровня, px

    // Экранная производная мировой точки — одна на все уровни. Брать fwidth от
    // координаты, уже поделённой на клетку, нельзя: cellA выбирается ступенькой,
    // и в квадрате 2x2, попавшем на границу уровня, соседние пиксели делят на
    // разные клетки. Тогда fwidth меряет не шаг p, а скачок самого делителя,
    // вырастает на порядки, distPx схлопывается в ноль — и формула отдаёт полное
    // покрытие. По границе уровня через весь кадр шла сплошная серая полоса в два
    // пикселя, мерцавшая и ездившая при движении камеры: граница уровня на экране
    // горизонтальна, отсюда и горизонтальная полоса.
    vec2 dp = fwidth(p);

    // Мировой размер пикселя — в наименее растянутом экранном направлении: это
    // поперечник пиксельного следа, то есть ровно «расстояние / фокус». Значит
    // уровень выбирается по одному лишь подъёму луча взгляда над плоскостью:
    // границы уровней — ровные линии на экране, а не «веер» вдоль линий сетки.
    float pxWorld = max(min(length(dFdx(p)), length(dFdy(p))), 1e-7);

    // Ступенчатый LOD, как оверлейная сетка Blender: уровни идут десятками от
    // cellBase, а рисуются всегда три соседних — A (самый мелкий, чья клетка ещё
    // крупнее порога), B = A*10 и C = A*100. Линии C входят в B, а B — в A,
    // поэтому поверх мелких линий ложатся крупные.
    float lvl = ceil(log(max(pxWorld * lodPx / cellBase, 1e-8)) / log(10.0));
    lvl = clamp(lvl, 0.0, 5.0);                   // 1 см … 1 км при cellBase = 1 см
    float cellA = cellBase * pow(10.0, lvl);

    // Переход: A угасает по мере того, как его клетка сжимается с 4*lodPx до
    // lodPx экранных пикселей. На нижней границе уровень A сменяется следующим,
    // и новый приходит с клеткой в 10*lodPx, то есть уже с blend = 1 — картинка
    // при смене уровня не дёргается (это и держит верхнюю границу ниже 10*lodPx).
    // У Blender полоса перехода на всю декаду и кубическая; наши минорные линии
    // сами по себе бледные (альфа темы ~0.2), и на такой полосе мелкий уровень
    // пропадал бы почти сразу после появления.
    float blend = smoothstep(lodPx, 4.0 * lodPx, cellA / pxWorld);

    float gridA = gridLineAlpha(p, dp, cellA, lineWidthPx);
    float gridB = gridLineAlpha(p, dp, cellA * 10.0, lineWidthPx);
    float gridC = gridLineAlpha(p, dp, cellA * 100.0, lineWidthPx);

    // A — всегда тусклый и исчезает вместе с blend; B перетекает из тусклого в
    // яркий по мере появления A; C — всегда яркий. Отсюда и требуемая картина:
    // отдалились — мелкие клетки пропали, вчерашние яркие стали тусклыми, а
    // яркими стали клетки в десять раз крупнее.
    vec4 colorB = mix(pc.uColorMinor, pc.uColorMajor, blend);

    vec3  color = pc.uColorMinor.rgb;
    float alpha = pc.uColorMinor.a * gridA * blend;

    color = mix(color, colorB.rgb, gridB);
    alpha = max(alpha, colorB.a * gridB);

    color = mix(color, pc.uColorMajor.rgb, gridC);
    alpha = max(alpha, pc.uColorMajor.a * gridC);

    vec3  toCam = pc.uCamPos - vec3(p, 0.0);
    float dst   = length(toCam);

    // Дальняя отсечка — по дальности прорисовки камеры.
    float fade = smoothstep(pc.uCellFade.z, 0.0, dst);

    // Основной «туман» — как в Blender: по подъёму луча взгляда над плоскостью
    // сетки. Для точки плоскости |V.z| = высота камеры / расстояние, то есть это
    // чистая функция расстояния — туман одинаков во все стороны, сферой вокруг
    // камеры, и растёт вместе с удалением камеры от плоскости. Порог 0.35 против
    // 0.5 у Blender: сетка держится в полную силу до ~3 высот камеры и гаснет к
    // ~10, иначе на пологих ракурсах большой сцены она пропадала бы под объектом.
    // У ортокамеры луч один на весь кадр, поэтому там значение приходит готовым.
    float vz = max(pc.uFixedVz, abs(toCam.z) / max(dst, 1e-6));
    fade *= smoothstep(0.0, 0.35, vz);

    alpha *= fade;
    if (alpha < 0.004) discard;

    FragColor = vec4(color, alpha);
}
";

        /// <summary>
        /// Same grid computation as the one-output shader, but it also writes transparent black to
        /// a second colour output at location 1. It suits render passes whose subpass has two
        /// colour attachments, and the grid adds zero to that attachment's written value.
        /// </summary>
        internal const string FragmentShaderSourceDualOutput = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 uViewProj;
    vec4 uOffsetExtent;
    vec4 uCellFade;
    vec3 uCamPos;
    float uFixedVz;
    vec4 uColorMinor;
    vec4 uColorMajor;
    vec4 uColorAxisX;
    vec4 uColorAxisY;
    vec4 uColorAxisZ;
} pc;

layout(location = 0) in vec2 vWorldPos;
layout(location = 0) out vec4 FragColor;
layout(location = 1) out vec4 BrightColor;

// Покрытие линий уровня cellSize с антиалиасингом на ширину lineWidthPx.
// dp — экранная производная самой мировой точки (fwidth(p)), посчитанная в main
// один раз на все уровни; делим её на клетку здесь, а не берём fwidth от готовой
// coord (почему — см. main).
float gridLineAlpha(vec2 p, vec2 dp, float cellSize, float lineWidthPx)
{
    vec2 coord = p / cellSize;
    vec2 deriv = max(dp / cellSize, vec2(1e-7));
    vec2 distPx = abs(fract(coord - 0.5) - 0.5) / deriv;
    vec2 line = clamp(vec2(0.5 * lineWidthPx + 0.5) - distPx, 0.0, 1.0);
    return max(line.x, line.y);
}

void main()
{
    vec2 p = vWorldPos;
    float lineWidthPx = pc.uOffsetExtent.w;
    float cellBase = max(pc.uCellFade.x, 1e-4);   // самый мелкий уровень (1 см)
    float lodPx    = max(pc.uCellFade.y, 0.5);    // порог смены уровня, px

    // Экранная производная мировой точки — одна на все уровни. Брать fwidth от
    // координаты, уже поделённой на клетку, нельзя: cellA выбирается ступенькой,
    // и в квадрате 2x2, попавшем на границу уровня, соседние пиксели делят на
    // разные клетки. Тогда fwidth меряет не шаг p, а скачок самого делителя,
    // вырастает на порядки, distPx схлопывается в ноль — и формула отдаёт полное
    // покрытие. По границе уровня через весь кадр шла сплошная серая полоса в два
    // пикселя, мерцавшая и ездившая при движении камеры: граница уровня на экране
    // горизонтальна, отсюда и горизонтальная полоса.
    vec2 dp = fwidth(p);

    // Мировой размер пикселя — в наименее растянутом экранном направлении: это
    // поперечник пиксельного следа, то есть ровно «расстояние / фокус». Значит
    // уровень выбирается по одному лишь подъёму луча взгляда над плоскостью:
    // границы уровней — ровные линии на экране, а не «веер» вдоль линий сетки.
    float pxWorld = max(min(length(dFdx(p)), length(dFdy(p))), 1e-7);

    // Ступенчатый LOD, как оверлейная сетка Blender: уровни идут десятками от
    // cellBase, а рисуются всегда три соседних — A (самый мелкий, чья клетка ещё
    // крупнее порога), B = A*10 и C = A*100. Линии C входят в B, а B — в A,
    // поэтому поверх мелких линий ложатся крупные.
    float lvl = ceil(log(max(pxWorld * lodPx / cellBase, 1e-8)) / log(10.0));
    lvl = clamp(lvl, 0.0, 5.0);                   // 1 см … 1 км при cellBase = 1 см
    float cellA = cellBase * pow(10.0, lvl);

    // Переход: A угасает по мере того, как его клетка сжимается с 4*lodPx до
    // lodPx экранных пикселей. На нижней границе уровень A сменяется следующим,
    // и новый приходит с клеткой в 10*lodPx, то есть уже с blend = 1 — картинка
    // при смене уровня не дёргается (это и держит верхнюю границу ниже 10*lodPx).
    // У Blender полоса перехода на всю декаду и кубическая; наши минорные линии
    // сами по себе бледные (альфа темы ~0.2), и на такой полосе мелкий уровень
    // пропадал бы почти сразу после появления.
    float blend = smoothstep(lodPx, 4.0 * lodPx, cellA / pxWorld);

    float gridA = gridLineAlpha(p, dp, cellA, lineWidthPx);
    float gridB = gridLineAlpha(p, dp, cellA * 10.0, lineWidthPx);
    float gridC = gridLineAlpha(p, dp, cellA * 100.0, lineWidthPx);

    // A — всегда тусклый и исчезает вместе с blend; B перетекает из тусклого в
    // яркий по мере появления A; C — всегда яркий. Отсюда и требуемая картина:
    // отдалились — мелкие клетки пропали, вчерашние яркие стали тусклыми, а
    // яркими стали клетки в десять раз крупнее.
    vec4 colorB = mix(pc.uColorMinor, pc.uColorMajor, blend);

    vec3  color = pc.uColorMinor.rgb;
    float alpha = pc.uColorMinor.a * gridA * blend;

    color = mix(color, colorB.rgb, gridB);
    alpha = max(alpha, colorB.a * gridB);

    color = mix(color, pc.uColorMajor.rgb, gridC);
    alpha = max(alpha, pc.uColorMajor.a * gridC);

    vec3  toCam = pc.uCamPos - vec3(p, 0.0);
    float dst   = length(toCam);

    // Дальняя отсечка — по дальности прорисовки камеры.
    float fade = smoothstep(pc.uCellFade.z, 0.0, dst);

    // Основной «туман» — как в Blender: по подъёму луча взгляда над плоскостью
    // сетки. Для точки плоскости |V.z| = высота камеры / расстояние, то есть это
    // чистая функция расстояния — туман одинаков во все стороны, сферой вокруг
    // камеры, и растёт вместе с удалением камеры от плоскости. Порог 0.35 против
    // 0.5 у Blender: сетка держится в полную силу до ~3 высот камеры и гаснет к
    // ~10, иначе на пологих ракурсах большой сцены она пропадала бы под объектом.
    // У ортокамеры луч один на весь кадр, поэтому там значение приходит готовым.
    float vz = max(pc.uFixedVz, abs(toCam.z) / max(dst, 1e-6));
    fade *= smoothstep(0.0, 0.35, vz);

    alpha *= fade;
    if (alpha < 0.004) discard;

    FragColor   = vec4(color, alpha);
    BrightColor = vec4(0.0);
}
";

        /// <summary>
        /// Vertex shader for XYZ axis lines: 6 vertices (3 lines x 2 vertices).
        /// x: (-ext, 0.0), (ext, 0.0); y: (0.0, -ext), (0.0, ext); z: (0.0, 0.0), (0.0, ext) where ext = uCellFade.z
        /// </summary>
        internal const string AxisVertexShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 uViewProj;
    vec4 uOffsetExtent;
    vec4 uCellFade;
    vec3 uCamPos;
    float uFixedVz;
    vec4 uColorMinor;
    vec4 uColorMajor;
    vec4 uColorAxisX;
    vec4 uColorAxisY;
    vec4 uColorAxisZ;
} pc;

layout(location = 0) out vec3 vWorldPos;
layout(location = 1) flat out int vAxis;

void main()
{
    float ext = pc.uCellFade.z;
    vec3 positions[6] = vec3[](
        vec3(-ext, 0.0, 0.0), vec3(ext, 0.0, 0.0),  // X axis
        vec3(0.0, -ext, 0.0), vec3(0.0, ext, 0.0),  // Y axis
        vec3(0.0, 0.0, -ext), vec3(0.0, 0.0, ext)   // Z axis
    );
    vec3 world = positions[gl_VertexIndex];
    vWorldPos = world;
    vAxis = gl_VertexIndex / 2; // 0 = X, 1 = Y, 2 = Z

    vec4 clip = pc.uViewProj * vec4(world, 1.0);
    clip.y = -clip.y;
    clip.z = (clip.z + clip.w) * 0.5;
    gl_Position = clip;
}
";

        /// <summary>
        /// Picks the axis colour from the flat vAxis index, fades all axes by distance up to
        /// fadeMax, and applies the grid's view-elevation fog to X and Y only, floored at half
        /// strength. For example, with the camera one unit above the plane and a point ten units
        /// away, vz = 0.1, the smoothstep gives about 0.198, and the factor is mix(0.5, 1, 0.198),
        /// about 0.6.
        /// </summary>
        internal const string AxisFragmentShaderSourceSingleOutput = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 uViewProj;
    vec4 uOffsetExtent;
    vec4 uCellFade;
    vec3 uCamPos;
    float uFixedVz;
    vec4 uColorMinor;
    vec4 uColorMajor;
    vec4 uColorAxisX;
    vec4 uColorAxisY;
    vec4 uColorAxisZ;
} pc;

layout(location = 0) in vec3 vWorldPos;
layout(location = 1) flat in int vAxis;
layout(location = 0) out vec4 FragColor;

void main()
{
    vec4 axisColor = vAxis == 0 ? pc.uColorAxisX : (vAxis == 1 ? pc.uColorAxisY : pc.uColorAxisZ);

    vec3  toCam = pc.uCamPos - vWorldPos;
    float dst   = length(toCam);
    float fade  = smoothstep(pc.uCellFade.z, 0.0, dst);

    // Оси X и Y лежат в плоскости сетки — приглушаем их тем же туманом, что и
    // сетку, иначе они торчат далеко за её краем. Но НЕ ДО НУЛЯ: на пологом
    // ракурсе (камера почти в плоскости сетки) множитель тумана обращается в
    // ноль, и оси пропадали целиком — «при определённом повороте камеры».
    // Ось — единственный ориентир, когда сетки уже не видно,
    // поэтому ниже AXIS_FADE_FLOOR она не опускается. Ось Z плоскости
    // перпендикулярна, к ней этот множитель неприменим вовсе.
    if (vAxis != 2)
    {
        const float AXIS_FADE_FLOOR = 0.5;
        float vz = max(pc.uFixedVz, abs(toCam.z) / max(dst, 1e-6));
        fade *= mix(AXIS_FADE_FLOOR, 1.0, smoothstep(0.0, 0.35, vz));
    }

    float alpha = axisColor.a * fade;
    if (alpha < 0.004) discard;

    FragColor = vec4(axisColor.rgb, alpha);
}
";

        /// <summary>
        /// Axis shader for two-attachment passes: identical colouring and fading, plus a zero vec4
        /// written to location 1.
        /// </summary>
        internal const string AxisFragmentShaderSourceDualOutput = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 uViewProj;
    vec4 uOffsetExtent;
    vec4 uCellFade;
    vec3 uCamPos;
    float uFixedVz;
    vec4 uColorMinor;
    vec4 uColorMajor;
    vec4 uColorAxisX;
    vec4 uColorAxisY;
    vec4 uColorAxisZ;
} pc;

layout(location = 0) in vec3 vWorldPos;
layout(location = 1) flat in int vAxis;
layout(location = 0) out vec4 FragColor;
layout(location = 1) out vec4 BrightColor;

void main()
{
    vec4 axisColor = vAxis == 0 ? pc.uColorAxisX : (vAxis == 1 ? pc.uColorAxisY : pc.uColorAxisZ);

    vec3  toCam = pc.uCamPos - vWorldPos;
    float dst   = length(toCam);
    float fade  = smoothstep(pc.uCellFade.z, 0.0, dst);

    // Оси X и Y лежат в плоскости сетки — приглушаем их тем же туманом, что и
    // сетку, иначе они торчат далеко за её краем. Но НЕ ДО НУЛЯ: на пологом
    // ракурсе (камера почти в плоскости сетки) множитель тумана обращается в
    // ноль, и оси пропадали целиком — «при определённом повороте камеры».
    // Ось — единственный ориентир, когда сетки уже не видно,
    // поэтому ниже AXIS_FADE_FLOOR она не опускается. Ось Z плоскости
    // перпендикулярна, к ней этот множитель неприменим вовсе.
    if (vAxis != 2)
    {
        const float AXIS_FADE_FLOOR = 0.5;
        float vz = max(pc.uFixedVz, abs(toCam.z) / max(dst, 1e-6));
        fade *= mix(AXIS_FADE_FLOOR, 1.0, smoothstep(0.0, 0.35, vz));
    }

    float alpha = axisColor.a * fade;
    if (alpha < 0.004) discard;

    FragColor   = vec4(axisColor.rgb, alpha);
    BrightColor = vec4(0.0);
}
";

        /// <summary>
        /// Checks only the grid pipeline, so it can be true while the axis pipeline is absent; it
        /// turns false after Destroy.
        /// </summary>
        public bool IsValid => _pipeline.Handle != 0;

        /// <summary>
        /// Only stores the context; no Vulkan object is created here, so IsValid is false until the
        /// pipeline handles are filled in.
        /// </summary>
        public VkSceneGridPipeline(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        }

        /// <summary>
        /// Draws the scene grid using the current pipeline.
        /// Uses push constants for viewProj, offsetExtent, and cellFade.
        /// Must be called within an active render pass.
        /// Draws both the minor grid lines (1 cm step, pipeline index 0) and the XYZ axis lines (pipeline index 1).
        /// </summary>
        public unsafe void Draw(CommandBuffer cmd, IReadOnlyDictionary<string, object> uniforms)
        {
            // With no grid pipeline nothing is recorded at all, not even push constants or the
            // axis lines.
            if (_pipeline.Handle == 0)
            {
                return;
            }

            // The buffer below lives on the stack for this call only; CmdPushConstants copies its
            // bytes into the command buffer when recorded, so no lifetime extends past the call.
            var vk = _ctx.Api;

            // Build push constant data manually
            byte* pushData = stackalloc byte[(int)PushConstantSize];
            // Zeroing matters because every uniform is optional: a missing key or a value of
            // another boxed type leaves its slot at zero. The fragment shader then clamps cellBase
            // to 1e-4 and lodPx to 0.5, and a zero uFixedVz leaves the per-fragment view elevation
            // in charge.
            Unsafe.InitBlock(pushData, 0, PushConstantSize);

            // viewProj matrix
            if (uniforms.TryGetValue("uViewProj", out var vpObj) && vpObj is Matrix4 vp)
            {
                // Copies OpenTK's 16 floats raw in row order. GLSL reads them as a column-major
                // mat4, which is the transpose, so the shader's uViewProj * v matches OpenTK's
                // row-vector v * M without any conversion.
                Unsafe.CopyBlock(pushData, &vp, 64);
            }

            // Float index equals byte offset divided by four, so index 16 is byte 64
            // (uOffsetExtent), 20 is 80, 24 is 96, and so on up to 47, the last float of the 192
            // bytes.
            float* pFloats = (float*)pushData;

            // offsetExtent (vec4)
            if (uniforms.TryGetValue("uOffsetExtent", out var oeObj) && oeObj is Vector4 oe)
            {
                // xy centres the quad, z is half its side, w is the grid line width in pixels read
                // by the fragment shader.
                pFloats[16] = oe.X;
                pFloats[17] = oe.Y;
                pFloats[18] = oe.Z;
                pFloats[19] = oe.W;
            }

            // cellFade (vec4): x=cellSize, y=lodPx, z=fadeMax, w=lineWidthPx
            float lineWidthPx = 1.0f;
            // W is always copied into the block, but only a positive W replaces the 1-pixel
            // default used later for the axis line width; zero or negative W leaves that default.
            if (uniforms.TryGetValue("uCellFade", out var cfObj) && cfObj is Vector4 cf)
            {
                pFloats[20] = cf.X;
                pFloats[21] = cf.Y;
                pFloats[22] = cf.Z;
                pFloats[23] = cf.W;

                if (cf.W > 0f)
                {
                    lineWidthPx = cf.W;
                }
            }

            // camPos (vec3)
            if (uniforms.TryGetValue("uCamPos", out var camObj) && camObj is Vector3 cam)
            {
                // The vec3 occupies bytes 96–107 and uFixedVz fills the remaining four bytes of
                // the same 16-byte slot, which is how the shader block packs a vec3 followed by a
                // float.
                pFloats[24] = cam.X;
                pFloats[25] = cam.Y;
                pFloats[26] = cam.Z;
            }

            // fixedVz (float)
            if (uniforms.TryGetValue("uFixedVz", out var fVzObj) && fVzObj is float fVz)
            {
                // Matched only as a boxed float; a double or int under this key is ignored and the
                // slot stays zero.
                pFloats[27] = fVz;
            }

            // colorMinor (vec4)
            if (uniforms.TryGetValue("uColorMinor", out var colObj) && colObj is Vector4 col)
            {
                // The two grid colours sit at bytes 112 and 128: the shader fades minor lines in
                // and out with blend and always draws the largest level in the major colour.
                pFloats[28] = col.X;
                pFloats[29] = col.Y;
                pFloats[30] = col.Z;
                pFloats[31] = col.W;
            }

            // colorMajor (vec4)
            if (uniforms.TryGetValue("uColorMajor", out var majObj) && majObj is Vector4 maj)
            {
                pFloats[32] = maj.X;
                pFloats[33] = maj.Y;
                pFloats[34] = maj.Z;
                pFloats[35] = maj.W;
            }

            // colorAxisX (vec4)
            if (uniforms.TryGetValue("uColorAxisX", out var xObj) && xObj is Vector4 ax)
            {
                // Axis colours follow at bytes 144, 160 and 176; the axis fragment shader picks
                // one per line from vAxis 0, 1 or 2.
                pFloats[36] = ax.X;
                pFloats[37] = ax.Y;
                pFloats[38] = ax.Z;
                pFloats[39] = ax.W;
            }

            // colorAxisY (vec4)
            if (uniforms.TryGetValue("uColorAxisY", out var yObj) && yObj is Vector4 ay)
            {
                pFloats[40] = ay.X;
                pFloats[41] = ay.Y;
                pFloats[42] = ay.Z;
                pFloats[43] = ay.W;
            }

            // colorAxisZ (vec4)
            if (uniforms.TryGetValue("uColorAxisZ", out var zObj) && zObj is Vector4 az)
            {
                pFloats[44] = az.X;
                pFloats[45] = az.Y;
                pFloats[46] = az.Z;
                pFloats[47] = az.W;
            }

            // One push covers both stages and the full block, and it happens before either
            // pipeline is bound, so both draws read the same values.
            vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, pushData);

            // Grid quad
            vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
            // Six vertices form two triangles that the vertex shader generates from
            // gl_VertexIndex. The quad side is twice uOffsetExtent.z, so z = 50 gives a 100 by 100
            // quad around xy.
            vk.CmdDraw(cmd, 6, 1, 0, 0);

            // XYZ axis lines, drawn with the axis pipeline
            if (_axisPipeline.Handle != 0)
            {
                // Binding the second pipeline keeps the pushed constants valid only because the
                // same layout is used.
                vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _axisPipeline);
                // Vulkan permits widths other than 1.0 only when wide lines are supported, so the
                // width falls back to 1 otherwise; when supported, a width of 12 is clamped to 8
                // and 0.5 becomes 1.
                vk.CmdSetLineWidth(cmd, _ctx.WideLinesSupported ? Math.Clamp(lineWidthPx, 1.0f, 8.0f) : 1.0f);
                // Six vertices make three two-point segments, one per axis, each spanning ±fadeMax
                // along its axis.
                vk.CmdDraw(cmd, 6, 1, 0, 0);
            }
        }

        /// <summary>
        /// Can be called repeatedly: each handle is freed only if nonzero and then zeroed.
        /// Pipelines go first, then the layout and modules; nothing here waits for the GPU, so
        /// command buffers still using these objects must have finished before this call.
        /// </summary>
        public unsafe void Destroy()
        {
            if (_pipeline.Handle != 0)
            {
                _ctx.Api.DestroyPipeline(_ctx.Device, _pipeline, null);
                _pipeline = default;
            }

            if (_axisPipeline.Handle != 0)
            {
                _ctx.Api.DestroyPipeline(_ctx.Device, _axisPipeline, null);
                _axisPipeline = default;
            }

            if (_pipelineLayout.Handle != 0)
            {
                _ctx.Api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null);
                _pipelineLayout = default;
            }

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

            if (_axisVertModule.Handle != 0)
            {
                _ctx.Api.DestroyShaderModule(_ctx.Device, _axisVertModule, null);
                _axisVertModule = default;
            }

            if (_axisFragModule.Handle != 0)
            {
                _ctx.Api.DestroyShaderModule(_ctx.Device, _axisFragModule, null);
                _axisFragModule = default;
            }

            _createdForRenderPass = default;
        }

        /// <summary>
        /// The flag prevents a second Destroy from Dispose, though Destroy on zeroed handles would
        /// do nothing anyway.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Destroy();
        }
    }
}
