/*
 * GLSL fragment-shader text that fakes a room behind glass. A point on the glass is turned into
 * window coordinates, a ray is cast into a box of set depth, and the hit is looked up in one
 * interior image. The result is blended toward that image's average colour as windows get small on
 * screen.
 */
namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// The declarations read pc.glass1 from a push-constant block named pc and sample set 3,
    /// binding 0, so the shader that takes them in must declare both.
    /// </summary>
    internal static class VkGlassInteriorGlsl
    {
        /// <summary>
        /// glass1.y below -0.5 turns the effect on. v = -y - 1 holds flags in floor(v/4) and depth
        /// in the remainder, clamped to 0.05..3: y = -6.5 gives v = 5.5, flags 1 (emissive) and
        /// depth 1.5. Flag 2 picks the world-size projection with glass1.z as window width;
        /// otherwise glass1.z packs tiles as tu*256+tv, so 770 gives 3×2 windows. A degenerate
        /// normal, a grazing view or a zero gradient returns the mip-12 average. The ray stops at
        /// the nearest side wall or at the back wall (z = 1). detail is 1 at 0.08 and 0 at 0.2
        /// window widths per pixel.
        /// </summary>
        internal const string FragmentDeclarations = @"
// ── Интерьер за стеклом (см. VkGlassInteriorGlsl) ──
layout(set = 3, binding = 0) uniform sampler2D interiorTexture;

bool lsInteriorOn() { return pc.glass1.y < -0.5; }

int lsInteriorFlags()
{
    float v = -pc.glass1.y - 1.0;
    return int(floor(v / 4.0 + 1e-4));
}

float lsInteriorDepth()
{
    float v = -pc.glass1.y - 1.0;
    return clamp(v - float(lsInteriorFlags()) * 4.0, 0.05, 3.0);
}

bool lsInteriorEmissive() { return (lsInteriorFlags() & 1) != 0; }

// Цвет интерьера в точке P стекла (кодировка картинки — как у карты слота, sRGB).
// Производные снимает main на общем потоке управления. detail — 0 у окна мельче ~5 px
// (плоская выборка средней яркости картинки), 1 у окна крупнее ~12 px.
vec3 glassInterior(vec2 tc, vec3 P, vec3 eye, vec3 dpx, vec3 dpy, vec2 dtx, vec2 dty)
{
    vec3 flatColor = textureLod(interiorTexture, vec2(0.5), 12.0).rgb;

    vec3 D = normalize(P - eye);
    vec3 N = cross(dpx, dpy);
    float nl = length(N);
    if (nl < 1e-20) return flatColor;
    N /= nl;
    if (dot(N, D) > 0.0) N = -N;
    float inward = -dot(D, N);
    if (inward < 1e-3) return flatColor;

    int flags = lsInteriorFlags();
    float depth = lsInteriorDepth();

    // Координаты окна w (целая часть — номер окна, дробная — точка в окне; y вниз, как у
    // картинки) и их градиенты по миру.
    vec2 w;
    vec3 gU;
    vec3 gV;
    if ((flags & 2) != 0)
    {
        // По размеру: планарная проекция по плоскости грани, верх — к мировой Z.
        float size = max(pc.glass1.z, 1e-3);
        vec3 U = cross(vec3(0.0, 0.0, 1.0), N);
        if (dot(U, U) < 1e-6) U = vec3(1.0, 0.0, 0.0);
        U = normalize(U - N * dot(U, N));
        vec3 V = cross(N, U);
        gU = U / size;
        gV = -V / size;
        w = vec2(dot(P, gU), dot(P, gV));
    }
    else
    {
        // По развёртке: окно — квадрат UV, тайлы U×V. Градиенты — решением 2×2 по
        // производным позиции и координат (грань плоская), как у комнат «Местности».
        float tu = floor(pc.glass1.z / 256.0 + 1e-4);
        float tv = pc.glass1.z - tu * 256.0;
        vec2 tiles = vec2(max(tu, 1.0), max(tv, 1.0));
        vec3 c2 = cross(dpy, N);
        vec3 c1 = cross(N, dpx);
        float det = dot(dpx, c2);
        if (abs(det) < 1e-20) return flatColor;
        gU = (dtx.x * c2 + dty.x * c1) * (tiles.x / det);
        gV = (dtx.y * c2 + dty.y * c1) * (tiles.y / det);
        w = tc * tiles;
    }

    float lu = length(gU);
    float lv = length(gV);
    if (lu < 1e-12 || lv < 1e-12) return flatColor;

    // Окно на экране мельче ~5 пикселей — плоская средняя картинка, крупнее ~12 — комната.
    vec2 wdx = vec2(dot(dpx, gU), dot(dpx, gV));
    vec2 wdy = vec2(dot(dpy, gU), dot(dpy, gV));
    float footprint = max(length(wdx), length(wdy));
    float detail = 1.0 - smoothstep(0.08, 0.2, footprint);
    if (detail <= 0.0) return flatColor;

    vec2 f = clamp(w - floor(w), 0.0, 1.0);
    // Луч в коробке: x, y — в долях окна, z — в долях глубины комнаты (глубина = depth ширин окна).
    vec3 d = vec3(dot(D, gU), dot(D, gV), inward * lu / depth);

    float tx = d.x > 1e-6 ? (1.0 - f.x) / d.x : (d.x < -1e-6 ? -f.x / d.x : 1e30);
    float ty = d.y > 1e-6 ? (1.0 - f.y) / d.y : (d.y < -1e-6 ? -f.y / d.y : 1e30);
    float tz = 1.0 / d.z;
    float t = min(tz, min(tx, ty));
    vec3 h = clamp(vec3(f, 0.0) + d * t, 0.0, 1.0);

    // Перспектива снимка: точка на глубине z видна из точки на одну ширину окна перед
    // стеклом ужатой в 1 / (1 + z·depth) к центру; задняя стена — центральный прямоугольник.
    float k = 1.0 / (1.0 + h.z * depth);
    vec2 uv = 0.5 + (h.xy - 0.5) * k;
    vec3 col = textureGrad(interiorTexture, uv, wdx * k, wdy * k).rgb;
    return mix(flatColor, col, detail);
}
";
    }
}
