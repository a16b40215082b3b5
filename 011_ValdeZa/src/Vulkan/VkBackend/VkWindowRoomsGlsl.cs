/*
 * Holds a GLSL fragment-shader fragment as a C# string constant; the shader draws a furnished room
 * seen through a lit window by casting the view ray into a box behind the glass. windowRoom turns
 * the facade's screen derivatives into world gradients of the window coordinates, fades detail out
 * as the window shrinks on screen, then hands the cell, in-window point and ray to lsRoomCore.
 * lsRoomCore hashes the cell into room type, depth, colours and mirroring, finds the wall, floor
 * or ceiling the ray hits first, and shades it with the per-type helpers. It then lets a flat
 * furniture plane cover that surface, applies lamp falloff and adds curtains, blinds or frosted
 * film. The two constants match lsRoomType: style 0 yields types 0 and 2…14 (14 kinds), and style
 * 1 yields type 1 and 15…24 (11 kinds).
 */
namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Комнаты, видимые сквозь горящие окна, и их мебель: вместо серого фона — прямая
/// видимость ВНУТРЬ дома или офиса, со своими стенами, полом, потолком, светильниками и мебелью; на
/// комнату — случайные размер, стены, ткань, свет и вид: квартира, офис, гостиная, спальня, кухня,
/// детская, кабинет с книгами, столовая, ванная, прихожая, мастерская, комната с растениями,
/// подростковая, гостиная с камином, музыкальная, опен-спейс, переговорная, серверная, ресепшн,
/// кабинет руководителя, офисная кухня, лифтовый холл, кубиклы, лаунж или архив. Окно в каждом доме
/// и офисе видит СВОЮ комнату; когда смотришь под углом, мебель закрывает стену позади.
/// </summary>
internal static class VkWindowRoomsGlsl
{
    /// <summary>Число видов жилых комнат.</summary>
    internal const int HouseRoomTypes = 14;
    /// <summary>Число видов офисных комнат.</summary>
    internal const int OfficeRoomTypes = 11;

    /// <summary>
    /// In lsRoomCore, d.z = inward·lu/depthK measures box depth per unit of window-width travel,
    /// and the nearest of tx, ty and tz picks the surface. Worked example: f = (0.5, 0.5) and d =
    /// (0.2, 0, 0.5) give tx = 2.5, ty = 1e30 and tz = 2, so the back wall is hit at (0.9, 0.5).
    /// For type 0 the furniture plane sits at zm = 0.62, so tm = 1.24 &lt; 2 and the sofa test runs
    /// at q = (0.748, 0.5). In windowRoom, detail is 1 when footprint ≤ 0.08 and 0 when footprint ≥
    /// 0.2. In lsRoomType, h = 0.5 gives type 8 with style 0 and type 19 with style 1.
    /// </summary>
    internal const string FragmentDeclarations = @"
// ── Комнаты за горящими окнами (см. VkWindowRoomsGlsl) ──
//
// Виды: 0 квартира, 1 офис, 2 гостиная, 3 спальня, 4 кухня,
// жилые 5 детская, 6 кабинет с книгами, 7 столовая, 8 ванная, 9 прихожая, 10 мастерская,
//       11 комната с растениями, 12 подростковая, 13 гостиная с камином, 14 музыкальная;
// офисные 15 опен-спейс, 16 переговорная, 17 серверная, 18 ресепшн, 19 кабинет руководителя,
//       20 офисная кухня, 21 лифтовый холл, 22 кубиклы, 23 лаунж, 24 архив.

float lsRoomRnd(vec2 cell, float seed, float k)
{
    return lsWindowHash(cell + vec2(k * 13.0, k * 7.0), seed + k * 97.0);
}

float lsRect(vec2 p, vec2 lo, vec2 hi)
{
    return step(lo.x, p.x) * step(p.x, hi.x) * step(lo.y, p.y) * step(p.y, hi.y);
}

float lsDisc(vec2 p, vec2 c, float r)
{
    return 1.0 - step(r, length(p - c));
}

bool lsRoomIsOffice(int type)
{
    return type == 1 || type >= 15;
}

// Вид комнаты по стилю окна: 0 — жилые вперемешку, 1 — только офисы.
int lsRoomType(float h, float style)
{
    if (style > 0.5)
    {
        int n = int(floor(h * 11.0));
        return n <= 0 ? 1 : 14 + min(n, 10);
    }
    int m = int(floor(h * 14.0));
    return m <= 0 ? 0 : 1 + min(m, 13);
}

vec3 lsRoomWallColor(float h)
{
    float i = floor(h * 5.0);
    if (i < 1.0) return vec3(0.86, 0.80, 0.68);   // бежевый
    if (i < 2.0) return vec3(0.76, 0.82, 0.86);   // серо-голубой
    if (i < 3.0) return vec3(0.88, 0.76, 0.74);   // пудровый
    if (i < 4.0) return vec3(0.74, 0.80, 0.66);   // оливковый
    return vec3(0.90, 0.88, 0.84);                // белый
}

vec3 lsRoomFabric(float h)
{
    float i = floor(h * 6.0);
    if (i < 1.0) return vec3(0.58, 0.18, 0.16);   // бордо
    if (i < 2.0) return vec3(0.20, 0.30, 0.52);   // синий
    if (i < 3.0) return vec3(0.34, 0.44, 0.24);   // зелёный
    if (i < 4.0) return vec3(0.66, 0.52, 0.30);   // горчичный
    if (i < 5.0) return vec3(0.32, 0.32, 0.36);   // графит
    return vec3(0.80, 0.74, 0.62);                // лён
}

vec3 lsRoomBright(float h)
{
    float i = floor(h * 5.0);
    if (i < 1.0) return vec3(0.95, 0.35, 0.30);
    if (i < 2.0) return vec3(0.30, 0.70, 0.95);
    if (i < 3.0) return vec3(0.98, 0.82, 0.25);
    if (i < 4.0) return vec3(0.45, 0.85, 0.45);
    return vec3(0.85, 0.45, 0.90);
}

// Доски пола вдоль глубины комнаты: p.x — поперёк, p.y — вглубь.
vec3 lsRoomWood(vec2 p, float h)
{
    float plank = floor(p.x * 7.0);
    float row = floor(p.y * 2.0 + lsWindowHash(vec2(plank, 3.0), h * 31.0) * 2.0);
    float tone = lsWindowHash(vec2(plank, row), h * 17.0 + 5.0);
    vec3 base = mix(vec3(0.40, 0.25, 0.14), vec3(0.64, 0.46, 0.27), h);
    float seam = step(0.05, fract(p.x * 7.0));
    return base * (0.8 + 0.3 * tone) * (0.72 + 0.28 * seam);
}

vec3 lsRoomTiles(vec2 p, float n, vec3 a, vec3 b)
{
    vec2 g = floor(p * n);
    vec3 c = mod(g.x + g.y, 2.0) < 1.0 ? a : b;
    vec2 f = fract(p * n);
    float grout = step(0.06, f.x) * step(0.06, f.y);
    return c * (0.75 + 0.25 * grout);
}

// Полки с корешками книг (папок): в прямоугольнике lo..hi, rows рядов.
vec3 lsRoomShelves(vec3 col, vec2 p, vec2 lo, vec2 hi, float rows, float seed, vec3 wood)
{
    if (lsRect(p, lo, hi) < 0.5) return col;
    vec2 q = (p - lo) / (hi - lo);
    float r = floor(q.y * rows);
    float fy = fract(q.y * rows);
    if (fy < 0.10) return wood * 0.8;                     // полка
    float spine = floor(q.x * 22.0 + lsWindowHash(vec2(r, 1.0), seed) * 3.0);
    float hb = lsWindowHash(vec2(spine, r), seed + 3.0);
    if (fy > 0.70 + 0.25 * hb) return wood * 0.45;        // пустота над книгой
    return lsRoomFabric(hb) * (0.75 + 0.35 * lsWindowHash(vec2(spine, r + 9.0), seed));
}

// Задняя стена: x поперёк, y вверх. em — то, что светит само.
vec3 lsRoomBack(int type, vec2 p, vec3 wall, vec3 fabric, float hv, float seed, out vec3 em)
{
    em = vec3(0.0);
    vec3 col = wall;
    if (type == 0)
    {
        // Картина в раме.
        float frame = lsRect(p, vec2(0.34, 0.48), vec2(0.66, 0.74));
        float inner = lsRect(p, vec2(0.36, 0.50), vec2(0.64, 0.72));
        vec3 art = mix(lsRoomFabric(hv), vec3(0.9, 0.8, 0.5), step(0.5, fract(p.x * 3.0 + p.y * 2.0)));
        col = mix(col, vec3(0.18, 0.13, 0.09), frame);
        col = mix(col, art, inner);
    }
    else if (type == 1)
    {
        // Белая доска и дверь.
        col = mix(col, vec3(0.94), lsRect(p, vec2(0.12, 0.42), vec2(0.55, 0.72)));
        col = mix(col, vec3(0.45, 0.47, 0.50), lsRect(p, vec2(0.68, 0.0), vec2(0.88, 0.72)));
    }
    else if (type == 2)
    {
        // Телевизор на тумбе: экран светит сам.
        float tv = lsRect(p, vec2(0.30, 0.34), vec2(0.70, 0.60));
        float screen = lsRect(p, vec2(0.315, 0.355), vec2(0.685, 0.585));
        vec3 picture = mix(vec3(0.25, 0.45, 0.9), vec3(0.9, 0.55, 0.3), step(0.5, hv)) *
            (0.7 + 0.3 * step(0.5, fract(p.y * 9.0 + hv)));
        col = mix(col, vec3(0.03), tv);
        em = picture * screen * 1.4;
        col = mix(col, vec3(0.24, 0.16, 0.10), lsRect(p, vec2(0.24, 0.0), vec2(0.76, 0.16)));
    }
    else if (type == 3)
    {
        // Изголовье кровати и два ночника.
        col = mix(col, fabric * 0.8, lsRect(p, vec2(0.2, 0.0), vec2(0.8, 0.38)));
        float lamps = min(lsRect(p, vec2(0.07, 0.30), vec2(0.15, 0.40)) + lsRect(p, vec2(0.85, 0.30), vec2(0.93, 0.40)), 1.0);
        col = mix(col, vec3(0.95, 0.85, 0.6), lamps);
        em = vec3(1.0, 0.75, 0.4) * lamps * 1.2;
    }
    else if (type == 4)
    {
        // Кухня: нижние и верхние шкафы, столешница, плитка между ними.
        vec3 doors = mix(vec3(0.85, 0.85, 0.82), fabric, step(0.5, hv));
        float seams = step(0.04, fract(p.x * 4.0));
        col = lsRoomTiles(p, 10.0, vec3(0.92), vec3(0.86, 0.9, 0.92));
        col = mix(col, doors * (0.8 + 0.2 * seams), lsRect(p, vec2(0.0, 0.0), vec2(1.0, 0.30)));
        col = mix(col, vec3(0.15), lsRect(p, vec2(0.0, 0.30), vec2(1.0, 0.34)));
        col = mix(col, doors * (0.8 + 0.2 * seams), lsRect(p, vec2(0.0, 0.60), vec2(1.0, 0.86)));
    }
    else if (type == 5)
    {
        // Детская: обои в горошек, полка с игрушками, звёзды-наклейки светятся.
        vec2 g = fract(p * vec2(9.0, 7.0)) - 0.5;
        col = mix(col, lsRoomBright(hv) * 0.9, step(length(g), 0.12) * 0.6);
        col = mix(col, vec3(0.75, 0.55, 0.35), lsRect(p, vec2(0.15, 0.52), vec2(0.85, 0.55)));
        for (int i = 0; i < 4; i++)
        {
            float x = 0.22 + 0.17 * float(i);
            col = mix(col, lsRoomBright(fract(hv + 0.23 * float(i))), lsRect(p, vec2(x, 0.55), vec2(x + 0.09, 0.64)));
        }
        float stars = lsDisc(p, vec2(0.25, 0.85), 0.025) + lsDisc(p, vec2(0.55, 0.92), 0.02) + lsDisc(p, vec2(0.78, 0.82), 0.025);
        em = vec3(0.9, 1.0, 0.6) * min(stars, 1.0) * 0.8;
    }
    else if (type == 6)
    {
        // Кабинет: книжные стеллажи во всю стену.
        col = lsRoomShelves(col, p, vec2(0.04, 0.0), vec2(0.96, 0.92), 5.0, seed, vec3(0.42, 0.27, 0.15));
    }
    else if (type == 7)
    {
        // Столовая: буфет и картина над ним.
        col = mix(col, vec3(0.36, 0.22, 0.12), lsRect(p, vec2(0.18, 0.0), vec2(0.82, 0.34)));
        col = mix(col, vec3(0.80, 0.86, 0.90), lsRect(p, vec2(0.22, 0.20), vec2(0.78, 0.32)) * step(0.06, fract(p.x * 5.0)));
        col = mix(col, vec3(0.20, 0.14, 0.08), lsRect(p, vec2(0.30, 0.48), vec2(0.70, 0.76)));
        col = mix(col, mix(vec3(0.3, 0.5, 0.35), vec3(0.85, 0.75, 0.45), p.y), lsRect(p, vec2(0.32, 0.50), vec2(0.68, 0.74)));
    }
    else if (type == 8)
    {
        // Ванная: плитка, зеркало с подсветкой, раковина.
        col = lsRoomTiles(p, 8.0, vec3(0.92, 0.94, 0.96), mix(vec3(0.72, 0.84, 0.88), fabric, 0.3));
        col = mix(col, vec3(0.70, 0.76, 0.80) + 0.15 * step(0.5, fract((p.x + p.y) * 6.0)), lsRect(p, vec2(0.30, 0.45), vec2(0.70, 0.80)));
        float strip = lsRect(p, vec2(0.30, 0.82), vec2(0.70, 0.85));
        col = mix(col, vec3(1.0), strip);
        em = vec3(1.0, 0.95, 0.9) * strip * 1.6;
        col = mix(col, vec3(0.96), lsRect(p, vec2(0.35, 0.28), vec2(0.65, 0.36)));
    }
    else if (type == 9)
    {
        // Прихожая: входная дверь, вешалка, бра.
        col = mix(col, vec3(0.30, 0.20, 0.12), lsRect(p, vec2(0.36, 0.0), vec2(0.64, 0.78)));
        col = mix(col, vec3(0.8, 0.7, 0.3), lsDisc(p, vec2(0.60, 0.38), 0.015));
        col = mix(col, vec3(0.25), lsRect(p, vec2(0.06, 0.62), vec2(0.30, 0.64)));
        col = mix(col, fabric, lsRect(p, vec2(0.10, 0.30), vec2(0.17, 0.62)));
        col = mix(col, lsRoomFabric(fract(hv + 0.5)), lsRect(p, vec2(0.20, 0.36), vec2(0.27, 0.62)));
        float sconce = lsRect(p, vec2(0.76, 0.56), vec2(0.84, 0.64));
        col = mix(col, vec3(1.0, 0.85, 0.6), sconce);
        em = vec3(1.0, 0.8, 0.5) * sconce * 1.4;
    }
    else if (type == 10)
    {
        // Мастерская: холсты у стены.
        for (int i = 0; i < 3; i++)
        {
            float x = 0.08 + 0.30 * float(i);
            float hh = 0.40 + 0.25 * lsWindowHash(vec2(float(i), 2.0), seed);
            col = mix(col, vec3(0.55, 0.42, 0.28), lsRect(p, vec2(x, 0.0), vec2(x + 0.26, hh)));
            col = mix(col, mix(lsRoomBright(fract(hv + 0.3 * float(i))), vec3(0.95), step(0.5, fract(p.y * 3.0 + p.x * 4.0))),
                lsRect(p, vec2(x + 0.02, 0.02), vec2(x + 0.24, hh - 0.02)));
        }
    }
    else if (type == 11)
    {
        // Комната с растениями: зелёная стена из листьев.
        float leaf = lsWindowHash(floor(p * vec2(18.0, 14.0)), seed);
        col = mix(wall, mix(vec3(0.16, 0.36, 0.14), vec3(0.36, 0.60, 0.22), leaf), step(0.25, leaf) * step(p.y, 0.85));
    }
    else if (type == 12)
    {
        // Подростковая: постеры и светодиодная лента под потолком.
        col = mix(wall, vec3(0.22, 0.22, 0.30), 0.6);
        col = mix(col, lsRoomBright(hv), lsRect(p, vec2(0.12, 0.45), vec2(0.36, 0.80)));
        col = mix(col, lsRoomBright(fract(hv + 0.4)), lsRect(p, vec2(0.62, 0.40), vec2(0.86, 0.72)));
        float strip = step(0.94, p.y);
        vec3 led = mix(vec3(0.9, 0.2, 1.0), vec3(0.2, 0.9, 1.0), 0.5 + 0.5 * sin(p.x * 9.0 + hv * 6.0));
        col = mix(col, led, strip);
        em = led * strip * 1.6;
    }
    else if (type == 13)
    {
        // Камин: огонь светит сам.
        col = mix(col, vec3(0.62, 0.58, 0.54), lsRect(p, vec2(0.26, 0.0), vec2(0.74, 0.46)));
        col = mix(col, vec3(0.30, 0.18, 0.10), lsRect(p, vec2(0.22, 0.46), vec2(0.78, 0.50)));
        float hole = lsRect(p, vec2(0.34, 0.04), vec2(0.66, 0.34));
        col = mix(col, vec3(0.05), hole);
        float flame = hole * smoothstep(0.30, 0.04, p.y) * (0.6 + 0.4 * sin(p.x * 40.0 + hv * 9.0));
        em = vec3(1.0, 0.45, 0.12) * max(flame, 0.0) * 2.4;
        col = mix(col, vec3(0.20, 0.14, 0.09), lsRect(p, vec2(0.40, 0.58), vec2(0.60, 0.74)));
    }
    else if (type == 14)
    {
        // Музыкальная: гитара на стене и полки с пластинками.
        col = mix(col, vec3(0.62, 0.38, 0.16), lsDisc(p, vec2(0.30, 0.42), 0.08) + lsDisc(p, vec2(0.30, 0.55), 0.06));
        col = mix(col, vec3(0.15), lsDisc(p, vec2(0.30, 0.45), 0.02));
        col = mix(col, vec3(0.25, 0.15, 0.08), lsRect(p, vec2(0.29, 0.55), vec2(0.31, 0.80)));
        col = lsRoomShelves(col, p, vec2(0.55, 0.30), vec2(0.92, 0.80), 3.0, seed + 4.0, vec3(0.20, 0.20, 0.22));
    }
    else if (type == 15)
    {
        // Опен-спейс: стеклянная перегородка с переплётом, за ней коридор.
        col = mix(vec3(0.70, 0.78, 0.82), wall, step(0.75, p.y));
        col = mix(col, vec3(0.35), step(fract(p.x * 4.0), 0.03));
        col = mix(col, vec3(0.35), lsRect(p, vec2(0.0, 0.10), vec2(1.0, 0.12)));
    }
    else if (type == 16)
    {
        // Переговорная: большой экран с презентацией.
        float scr = lsRect(p, vec2(0.18, 0.30), vec2(0.82, 0.76));
        float img = lsRect(p, vec2(0.20, 0.32), vec2(0.80, 0.74));
        col = mix(col, vec3(0.04), scr);
        vec3 slide = vec3(0.92);
        slide = mix(slide, lsRoomBright(hv), lsRect(p, vec2(0.24, 0.62), vec2(0.60, 0.68)));
        for (int i = 0; i < 4; i++)
        {
            float hh = 0.36 + 0.18 * lsWindowHash(vec2(float(i), 5.0), seed);
            slide = mix(slide, lsRoomBright(fract(hv + 0.2 * float(i))), lsRect(p, vec2(0.48 + 0.07 * float(i), 0.36), vec2(0.53 + 0.07 * float(i), hh)));
        }
        em = slide * img * 1.3;
    }
    else if (type == 17)
    {
        // Серверная: стойки с мигающими огоньками.
        col = vec3(0.10, 0.11, 0.13);
        float rack = floor(p.x * 5.0);
        float fx = fract(p.x * 5.0);
        if (fx > 0.08 && fx < 0.92 && p.y < 0.90)
        {
            col = vec3(0.05, 0.05, 0.06) + 0.04 * step(0.5, fract(p.y * 24.0));
            vec2 led = vec2(floor(fx * 6.0), floor(p.y * 24.0));
            float on = step(0.6, lsWindowHash(led + rack * 17.0, seed)) * step(0.4, fract(fx * 6.0)) * step(fract(fx * 6.0), 0.7)
                * step(0.4, fract(p.y * 24.0)) * step(fract(p.y * 24.0), 0.7);
            vec3 c = lsWindowHash(led, seed + 7.0) < 0.7 ? vec3(0.2, 1.0, 0.4) : vec3(0.3, 0.6, 1.0);
            col = mix(col, c, on);
            em = c * on * 1.8;
        }
    }
    else if (type == 18)
    {
        // Ресепшн: стена с подсвеченным логотипом.
        col = vec3(0.20, 0.22, 0.26);
        float ring = lsDisc(p, vec2(0.5, 0.58), 0.13) - lsDisc(p, vec2(0.5, 0.58), 0.09);
        float bar = lsRect(p, vec2(0.30, 0.38), vec2(0.70, 0.41));
        float logo = min(max(ring, 0.0) + bar, 1.0);
        vec3 lc = mix(vec3(1.0, 0.6, 0.2), vec3(0.3, 0.8, 1.0), step(0.5, hv));
        col = mix(col, lc, logo);
        em = lc * logo * 1.8;
    }
    else if (type == 19)
    {
        // Кабинет руководителя: деревянные панели, картина.
        vec3 wood = vec3(0.40, 0.25, 0.14) * (0.85 + 0.25 * lsWindowHash(vec2(floor(p.x * 6.0), 1.0), seed));
        col = mix(wood, wood * 0.7, step(fract(p.x * 6.0), 0.04));
        col = mix(col, vec3(0.18, 0.13, 0.08), lsRect(p, vec2(0.34, 0.50), vec2(0.66, 0.78)));
        col = mix(col, mix(vec3(0.75, 0.62, 0.40), vec3(0.30, 0.38, 0.45), p.y), lsRect(p, vec2(0.36, 0.52), vec2(0.64, 0.76)));
    }
    else if (type == 20)
    {
        // Офисная кухня: шкафы, холодильник, кофемашина с огоньком.
        col = mix(col, vec3(0.82, 0.83, 0.85), lsRect(p, vec2(0.0, 0.0), vec2(0.72, 0.30)));
        col = mix(col, vec3(0.20), lsRect(p, vec2(0.0, 0.30), vec2(0.72, 0.33)));
        col = mix(col, vec3(0.82, 0.83, 0.85), lsRect(p, vec2(0.0, 0.62), vec2(0.72, 0.86)));
        col = mix(col, vec3(0.70, 0.72, 0.75), lsRect(p, vec2(0.76, 0.0), vec2(0.98, 0.86)));
        col = mix(col, vec3(0.08), lsRect(p, vec2(0.30, 0.33), vec2(0.42, 0.48)));
        float led = lsDisc(p, vec2(0.36, 0.45), 0.012);
        em = vec3(0.3, 0.7, 1.0) * led * 2.0;
    }
    else if (type == 21)
    {
        // Лифтовый холл: двери лифтов и табло.
        col = vec3(0.62, 0.60, 0.56);
        for (int i = 0; i < 2; i++)
        {
            float x = 0.12 + 0.44 * float(i);
            col = mix(col, vec3(0.72, 0.74, 0.76) * (0.9 + 0.1 * step(0.5, fract(p.x * 60.0))), lsRect(p, vec2(x, 0.0), vec2(x + 0.32, 0.72)));
            col = mix(col, vec3(0.3), lsRect(p, vec2(x + 0.155, 0.0), vec2(x + 0.165, 0.72)));
            float board = lsRect(p, vec2(x + 0.10, 0.78), vec2(x + 0.22, 0.84));
            col = mix(col, vec3(0.05), board);
            em += vec3(1.0, 0.35, 0.1) * board * step(0.5, fract((p.x - x) * 25.0)) * 1.6;
        }
    }
    else if (type == 22)
    {
        // Кубиклы: стена с доской объявлений.
        col = mix(col, vec3(0.70, 0.55, 0.38), lsRect(p, vec2(0.25, 0.50), vec2(0.75, 0.78)));
        for (int i = 0; i < 5; i++)
        {
            vec2 c = vec2(0.30 + 0.09 * float(i), 0.56 + 0.12 * lsWindowHash(vec2(float(i), 3.0), seed));
            col = mix(col, lsRoomBright(fract(hv + 0.17 * float(i))) * 0.4 + 0.6, lsRect(p, c, c + vec2(0.07, 0.08)));
        }
    }
    else if (type == 23)
    {
        // Лаунж: стена из живых растений и неоновая надпись.
        float leaf = lsWindowHash(floor(p * vec2(20.0, 16.0)), seed);
        col = mix(vec3(0.14, 0.32, 0.12), vec3(0.34, 0.58, 0.20), leaf);
        float neon = lsRect(p, vec2(0.30, 0.66), vec2(0.70, 0.69)) + lsRect(p, vec2(0.30, 0.72), vec2(0.58, 0.75));
        vec3 nc = mix(vec3(1.0, 0.3, 0.7), vec3(1.0, 0.85, 0.4), step(0.5, hv));
        col = mix(col, nc, min(neon, 1.0));
        em = nc * min(neon, 1.0) * 1.8;
    }
    else
    {
        // Архив: стеллажи с папками.
        col = lsRoomShelves(col, p, vec2(0.0, 0.0), vec2(1.0, 0.90), 6.0, seed, vec3(0.55, 0.57, 0.60));
    }
    return col;
}

// Боковая стена: x — вглубь, y — вверх.
vec3 lsRoomSide(int type, vec2 p, vec3 wall, vec3 fabric, float depthK, float seed)
{
    vec3 col = wall * 0.93;
    if (type == 4 || type == 8)
        col = mix(col, lsRoomTiles(p * vec2(depthK, 1.0), type == 8 ? 8.0 : 10.0, vec3(0.92), vec3(0.86, 0.9, 0.92)),
            type == 8 ? 1.0 : step(p.y, 0.55));
    if (type == 6 || type == 24)
        col = lsRoomShelves(col, p, vec2(0.15, 0.0), vec2(0.95, 0.9), type == 6 ? 5.0 : 6.0, seed + 11.0,
            type == 6 ? vec3(0.42, 0.27, 0.15) : vec3(0.55, 0.57, 0.60));
    if (type == 17)
        col = vec3(0.12, 0.13, 0.15);
    if (type == 19)
        col = vec3(0.36, 0.22, 0.12) * (0.85 + 0.2 * step(0.5, fract(p.x * 4.0)));
    if (type == 11 || type == 23)
        col = mix(col, vec3(0.20, 0.42, 0.16), lsRect(p, vec2(0.30, 0.0), vec2(0.55, 0.40)) * step(0.3, lsWindowHash(floor(p * 14.0), seed)));
    if (type == 15 || type == 16 || type == 21)
        col = mix(col, vec3(0.70, 0.78, 0.82), lsRect(p, vec2(0.2, 0.1), vec2(0.9, 0.75)) * 0.6);
    col = mix(col, col * 0.45, step(p.y, 0.03));      // плинтус
    if (type == 0 || type == 3 || type == 5)
        col = mix(col, fabric * 0.7, lsRect(p, vec2(0.25, 0.0), vec2(0.6, 0.45)));   // шкаф у стены
    return col;
}

// Пол: x поперёк, y — вглубь (в долях ширины окна).
vec3 lsRoomFloor(int type, vec2 p, vec3 fabric, float hv, float depthK, float seed)
{
    vec3 col;
    if (type == 4 || type == 8 || type == 9)
        col = lsRoomTiles(p, type == 8 ? 6.0 : 4.0, vec3(0.80, 0.78, 0.74), type == 8 ? vec3(0.70, 0.74, 0.78) : vec3(0.32, 0.32, 0.34));
    else if (type == 17)
        col = lsRoomTiles(p, 3.0, vec3(0.56, 0.58, 0.60), vec3(0.50, 0.52, 0.55));
    else if (type == 10)
        col = vec3(0.55, 0.55, 0.53) + 0.25 * lsRoomBright(hv) * step(0.93, lsWindowHash(floor(p * 9.0), seed));
    else if (type == 21 || type == 18)
        col = mix(vec3(0.82, 0.80, 0.76), vec3(0.20), step(0.5, mod(floor(p.x * 3.0) + floor(p.y * 3.0), 2.0)) * 0.4);
    else if (type == 19)
        col = vec3(0.30, 0.10, 0.10) * (0.9 + 0.2 * lsWindowHash(floor(p * 8.0), seed));
    else if (lsRoomIsOffice(type))
        col = vec3(0.30, 0.33, 0.38) * (0.9 + 0.2 * lsWindowHash(floor(p * 6.0), seed));
    else
        col = lsRoomWood(p, hv);
    if (type == 2 || type == 3 || type == 5 || type == 13 || type == 23)
        col = mix(col, (type == 5 ? lsRoomBright(hv) : fabric) * 0.9,
            lsRect(p, vec2(0.18, 0.35 * depthK), vec2(0.82, 0.8 * depthK)));     // ковёр
    return col;
}

// Потолок; светильники светят сами.
vec3 lsRoomCeiling(int type, vec2 p, float depthK, out vec3 em)
{
    vec3 col = vec3(0.88, 0.88, 0.86);
    em = vec3(0.0);
    if (lsRoomIsOffice(type) && type != 19 && type != 23)
    {
        // Армстронг с панелями света.
        col = mix(col, col * 0.8, step(fract(p.x * 4.0), 0.03) + step(fract(p.y * 4.0 / depthK), 0.03));
        float panels = lsRect(p, vec2(0.2, 0.22 * depthK), vec2(0.8, 0.32 * depthK))
                     + lsRect(p, vec2(0.2, 0.62 * depthK), vec2(0.8, 0.72 * depthK));
        vec3 tint = type == 17 ? vec3(0.6, 0.8, 1.0) : vec3(1.0);
        em = tint * min(panels, 1.0) * 1.6;
    }
    else if (type == 7)
    {
        // Люстра — кольцо огоньков.
        vec2 q = p - vec2(0.5, 0.5 * depthK);
        float ring = 0.0;
        for (int i = 0; i < 6; i++)
        {
            float a = float(i) * 1.0472;
            ring += lsDisc(q, vec2(cos(a), sin(a)) * 0.14, 0.03);
        }
        em = vec3(1.0, 0.85, 0.6) * min(ring, 1.0) * 2.2;
    }
    else if (type == 8 || type == 9 || type == 19 || type == 23)
    {
        // Точечные светильники.
        float spots = 0.0;
        for (int i = 0; i < 3; i++)
            spots += lsDisc(p, vec2(0.5, (0.25 + 0.25 * float(i)) * depthK), 0.035);
        em = vec3(1.0, 0.9, 0.75) * min(spots, 1.0) * 2.2;
    }
    else if (type == 12)
    {
        em = vec3(0.6, 0.3, 1.0) * lsDisc(p, vec2(0.5, 0.5 * depthK), 0.08) * 1.4;
    }
    else
    {
        vec2 q = p - vec2(0.5, 0.5 * depthK);
        em = vec3(1.0, 0.9, 0.75) * (1.0 - smoothstep(0.06, 0.09, length(q))) * 2.2;
    }
    return col;
}

// Глубина слоя мебели в долях глубины комнаты; больше 1 — мебели нет.
float lsRoomFurnitureDepth(int type)
{
    if (type == 0) return 0.62;
    if (type == 1) return 0.42;
    if (type == 2) return 0.30;
    if (type == 3) return 0.78;
    if (type == 5) return 0.55;
    if (type == 6) return 0.45;
    if (type == 7) return 0.50;
    if (type == 8) return 0.80;
    if (type == 10) return 0.40;
    if (type == 11) return 0.35;
    if (type == 12) return 0.50;
    if (type == 13) return 0.30;
    if (type == 14) return 0.55;
    if (type == 15) return 0.40;
    if (type == 16) return 0.45;
    if (type == 17) return 2.0;
    if (type == 18) return 0.50;
    if (type == 19) return 0.45;
    if (type == 20) return 0.50;
    if (type == 22) return 0.38;
    if (type == 23) return 0.40;
    if (type == 24) return 0.50;
    return 2.0;
}

// Слой мебели: отдаёт покрытие (0 — луч проходит мимо), цвет и то, что светит само.
float lsRoomFurniture(int type, vec2 q, vec3 fabric, float hv, float seed, out vec3 mc, out vec3 em)
{
    mc = fabric;
    em = vec3(0.0);
    float m = 0.0;
    if (type == 0)
    {
        // Диван: сиденье, спинка, подлокотники.
        m = max(lsRect(q, vec2(0.16, 0.0), vec2(0.84, 0.17)), lsRect(q, vec2(0.2, 0.0), vec2(0.8, 0.30)));
        m = max(m, min(lsRect(q, vec2(0.13, 0.0), vec2(0.21, 0.22)) + lsRect(q, vec2(0.79, 0.0), vec2(0.87, 0.22)), 1.0));
        mc = fabric * (0.85 + 0.15 * step(0.17, q.y));
    }
    else if (type == 1)
    {
        // Стол с монитором, экран светит сам.
        float desk = lsRect(q, vec2(0.08, 0.24), vec2(0.92, 0.27))
                   + lsRect(q, vec2(0.10, 0.0), vec2(0.13, 0.24)) + lsRect(q, vec2(0.87, 0.0), vec2(0.90, 0.24));
        float mon = lsRect(q, vec2(0.38, 0.30), vec2(0.62, 0.47)) + lsRect(q, vec2(0.48, 0.27), vec2(0.52, 0.30));
        m = min(desk + mon, 1.0);
        mc = mix(vec3(0.55, 0.50, 0.44), vec3(0.06), min(mon, 1.0));
        em = vec3(0.45, 0.65, 1.0) * 1.1 * lsRect(q, vec2(0.39, 0.315), vec2(0.61, 0.46));
    }
    else if (type == 2)
    {
        // Спинка кресла у окна.
        m = lsRect(q, vec2(0.55, 0.0), vec2(0.88, 0.26));
        mc = fabric * 0.8;
    }
    else if (type == 3)
    {
        // Кровать у дальней стены.
        m = lsRect(q, vec2(0.2, 0.0), vec2(0.8, 0.16));
        mc = mix(vec3(0.92, 0.9, 0.86), fabric, step(0.11, q.y));
    }
    else if (type == 5)
    {
        // Двухъярусная кровать и ящик с игрушками.
        float frame = lsRect(q, vec2(0.10, 0.0), vec2(0.13, 0.62)) + lsRect(q, vec2(0.52, 0.0), vec2(0.55, 0.62));
        float beds = lsRect(q, vec2(0.10, 0.10), vec2(0.55, 0.18)) + lsRect(q, vec2(0.10, 0.44), vec2(0.55, 0.52));
        float box = lsRect(q, vec2(0.66, 0.0), vec2(0.86, 0.14));
        m = min(frame + beds + box, 1.0);
        mc = box > 0.5 ? lsRoomBright(fract(hv + 0.5)) : (frame > 0.5 ? vec3(0.85, 0.75, 0.55) : lsRoomBright(hv));
    }
    else if (type == 6)
    {
        // Письменный стол с зелёной лампой.
        float desk = lsRect(q, vec2(0.15, 0.22), vec2(0.85, 0.26)) + lsRect(q, vec2(0.17, 0.0), vec2(0.21, 0.22))
                   + lsRect(q, vec2(0.79, 0.0), vec2(0.83, 0.22));
        float lamp = lsRect(q, vec2(0.62, 0.32), vec2(0.74, 0.36));
        float stem = lsRect(q, vec2(0.675, 0.26), vec2(0.685, 0.32));
        m = min(desk + lamp + stem, 1.0);
        mc = lamp > 0.5 ? vec3(0.10, 0.45, 0.20) : vec3(0.34, 0.20, 0.10);
        em = vec3(1.0, 0.85, 0.5) * lsRect(q, vec2(0.63, 0.31), vec2(0.73, 0.32)) * 2.0;
    }
    else if (type == 7)
    {
        // Обеденный стол со стульями.
        float table = lsRect(q, vec2(0.18, 0.22), vec2(0.82, 0.26)) + lsRect(q, vec2(0.22, 0.0), vec2(0.25, 0.22))
                    + lsRect(q, vec2(0.75, 0.0), vec2(0.78, 0.22));
        float chairs = lsRect(q, vec2(0.30, 0.0), vec2(0.40, 0.36)) * step(0.15, q.y) + lsRect(q, vec2(0.60, 0.0), vec2(0.70, 0.36)) * step(0.15, q.y);
        m = min(table + chairs, 1.0);
        mc = chairs > 0.5 ? fabric * 0.8 : vec3(0.40, 0.25, 0.13);
    }
    else if (type == 8)
    {
        // Ванна.
        m = lsRect(q, vec2(0.12, 0.0), vec2(0.88, 0.18));
        mc = vec3(0.95, 0.96, 0.97) * (0.9 + 0.1 * step(0.15, q.y));
    }
    else if (type == 10)
    {
        // Мольберт с холстом.
        float legs = lsRect(q, vec2(0.40, 0.0), vec2(0.42, 0.62)) + lsRect(q, vec2(0.58, 0.0), vec2(0.60, 0.62));
        float canvas = lsRect(q, vec2(0.36, 0.28), vec2(0.64, 0.58));
        m = min(legs + canvas, 1.0);
        mc = canvas > 0.5 ? mix(vec3(0.95), lsRoomBright(hv), step(0.5, fract(q.x * 7.0 + q.y * 5.0))) : vec3(0.55, 0.40, 0.25);
    }
    else if (type == 11)
    {
        // Кадки с большими растениями.
        float pots = lsRect(q, vec2(0.08, 0.0), vec2(0.22, 0.12)) + lsRect(q, vec2(0.78, 0.0), vec2(0.92, 0.12));
        float leaves = lsDisc(q, vec2(0.15, 0.30), 0.16) + lsDisc(q, vec2(0.85, 0.34), 0.18) + lsDisc(q, vec2(0.22, 0.45), 0.10);
        float hole = step(lsWindowHash(floor(q * 26.0), seed), 0.25);
        float lv = min(leaves, 1.0) * (1.0 - hole) * step(0.10, q.y);
        m = min(pots + lv, 1.0);
        mc = pots > 0.5 ? vec3(0.62, 0.36, 0.22) : mix(vec3(0.12, 0.34, 0.10), vec3(0.30, 0.55, 0.18), lsWindowHash(floor(q * 26.0), seed + 1.0));
    }
    else if (type == 12)
    {
        // Игровой стол с монитором, подсветка экрана.
        float desk = lsRect(q, vec2(0.12, 0.22), vec2(0.88, 0.25)) + lsRect(q, vec2(0.14, 0.0), vec2(0.17, 0.22))
                   + lsRect(q, vec2(0.83, 0.0), vec2(0.86, 0.22));
        float mon = lsRect(q, vec2(0.30, 0.28), vec2(0.70, 0.50));
        m = min(desk + mon, 1.0);
        mc = mon > 0.5 ? vec3(0.04) : vec3(0.10, 0.10, 0.12);
        vec3 game = mix(vec3(0.9, 0.2, 0.6), vec3(0.2, 0.8, 1.0), step(0.5, fract(q.x * 6.0 + hv)));
        em = game * lsRect(q, vec2(0.31, 0.29), vec2(0.69, 0.49)) * 1.4
           + vec3(0.6, 0.2, 1.0) * lsRect(q, vec2(0.12, 0.25), vec2(0.88, 0.26)) * 1.8;
    }
    else if (type == 13)
    {
        // Два кресла у камина.
        m = min(lsRect(q, vec2(0.05, 0.0), vec2(0.30, 0.30)) + lsRect(q, vec2(0.70, 0.0), vec2(0.95, 0.30)), 1.0);
        mc = fabric * (0.75 + 0.15 * step(0.18, q.y));
    }
    else if (type == 14)
    {
        // Пианино.
        float body = lsRect(q, vec2(0.15, 0.0), vec2(0.70, 0.42));
        float keys = lsRect(q, vec2(0.15, 0.22), vec2(0.70, 0.26));
        m = body;
        mc = keys > 0.5 ? mix(vec3(0.95), vec3(0.05), step(0.7, fract(q.x * 40.0))) : vec3(0.05, 0.04, 0.04);
    }
    else if (type == 15)
    {
        // Ряд столов, на каждом по два монитора.
        float desk = lsRect(q, vec2(0.0, 0.24), vec2(1.0, 0.27)) + step(fract(q.x * 3.0), 0.03) * step(q.y, 0.24);
        float cell = fract(q.x * 3.0);
        float mon = lsRect(vec2(cell, q.y), vec2(0.15, 0.30), vec2(0.45, 0.44)) + lsRect(vec2(cell, q.y), vec2(0.55, 0.30), vec2(0.85, 0.44));
        float scr = lsRect(vec2(cell, q.y), vec2(0.17, 0.315), vec2(0.43, 0.43)) + lsRect(vec2(cell, q.y), vec2(0.57, 0.315), vec2(0.83, 0.43));
        m = min(desk + mon, 1.0);
        mc = mon > 0.5 ? vec3(0.06) : vec3(0.85, 0.85, 0.82);
        float on = step(0.3, lsWindowHash(vec2(floor(q.x * 6.0), 1.0), seed));
        em = vec3(0.50, 0.70, 1.0) * min(scr, 1.0) * on * 1.1;
    }
    else if (type == 16)
    {
        // Длинный стол и спинки кресел.
        float table = lsRect(q, vec2(0.05, 0.20), vec2(0.95, 0.24));
        float chairs = step(0.5, fract(q.x * 5.0)) * lsRect(q, vec2(0.05, 0.24), vec2(0.95, 0.36));
        m = min(table + chairs, 1.0);
        mc = chairs > 0.5 ? vec3(0.12) : vec3(0.85, 0.85, 0.85);
    }
    else if (type == 18)
    {
        // Стойка ресепшн с подсветкой.
        m = lsRect(q, vec2(0.15, 0.0), vec2(0.85, 0.30));
        mc = vec3(0.92) * (0.85 + 0.15 * step(0.25, q.y));
        em = vec3(1.0, 0.9, 0.7) * lsRect(q, vec2(0.15, 0.0), vec2(0.85, 0.02)) * 1.8;
    }
    else if (type == 19)
    {
        // Большой стол и кожаное кресло за ним.
        float chair = lsRect(q, vec2(0.40, 0.20), vec2(0.60, 0.48));
        float desk = lsRect(q, vec2(0.10, 0.0), vec2(0.90, 0.26));
        m = min(chair + desk, 1.0);
        mc = desk > 0.5 ? vec3(0.30, 0.17, 0.08) : vec3(0.08, 0.06, 0.05);
    }
    else if (type == 20)
    {
        // Высокий стол и барные стулья.
        float table = lsRect(q, vec2(0.20, 0.34), vec2(0.80, 0.37)) + lsRect(q, vec2(0.48, 0.0), vec2(0.52, 0.34));
        float stools = lsRect(q, vec2(0.25, 0.22), vec2(0.35, 0.25)) + lsRect(q, vec2(0.65, 0.22), vec2(0.75, 0.25))
                     + lsRect(q, vec2(0.295, 0.0), vec2(0.305, 0.22)) + lsRect(q, vec2(0.695, 0.0), vec2(0.705, 0.22));
        m = min(table + stools, 1.0);
        mc = stools > 0.5 ? lsRoomBright(hv) * 0.8 : vec3(0.92);
    }
    else if (type == 22)
    {
        // Перегородки кубиклов с мониторами над ними.
        float wall = lsRect(q, vec2(0.0, 0.0), vec2(1.0, 0.32));
        float mon = step(0.5, fract(q.x * 4.0)) * step(fract(q.x * 4.0), 0.85) * lsRect(q, vec2(0.0, 0.33), vec2(1.0, 0.43));
        m = min(wall + mon, 1.0);
        mc = mon > 0.5 ? vec3(0.06) : vec3(0.40, 0.46, 0.55) * (0.9 + 0.1 * step(0.03, fract(q.x * 4.0)));
        em = vec3(0.5, 0.7, 1.0) * mon * 1.0;
    }
    else if (type == 23)
    {
        // Диван и кадка с растением.
        float sofa = max(lsRect(q, vec2(0.10, 0.0), vec2(0.62, 0.16)), lsRect(q, vec2(0.12, 0.0), vec2(0.60, 0.28)));
        float plant = lsDisc(q, vec2(0.82, 0.32), 0.14) * step(0.10, q.y) + lsRect(q, vec2(0.76, 0.0), vec2(0.88, 0.10));
        m = min(sofa + plant, 1.0);
        mc = sofa > 0.5 ? fabric : (q.y < 0.10 ? vec3(0.30) : vec3(0.18, 0.42, 0.14));
    }
    else if (type == 24)
    {
        // Передний стеллаж с коробками.
        float frame = lsRect(q, vec2(0.05, 0.0), vec2(0.95, 0.75));
        float gap = step(0.85, fract(q.y * 4.0));
        float box = lsWindowHash(vec2(floor(q.x * 6.0), floor(q.y * 4.0)), seed);
        m = frame * step(0.25, box);
        mc = mix(vec3(0.70, 0.58, 0.40), vec3(0.85, 0.86, 0.88), step(0.6, box)) * (1.0 - 0.5 * gap);
    }
    return m;
}

// Свет лампы под потолком: ярче рядом с ней, к углам темнее.
float lsRoomLight(int type, float dist)
{
    if (type == 17) return 0.35 + 0.35 / (1.0 + 2.0 * dist * dist);
    if (type == 2 || type == 12 || type == 13) return 0.25 + 0.55 / (1.0 + 3.0 * dist * dist);
    if (lsRoomIsOffice(type)) return 0.62 + 0.5 / (1.0 + 2.0 * dist * dist);
    return 0.32 + 0.9 / (1.0 + 3.0 * dist * dist);
}

// Ядро комнаты (его зовут и «Проекторы окон», VkWindowProjectorGlsl): cell — клетка окна,
// f — точка в окне 0…1, D — направление взгляда, gU/gV — градиенты координат окна по миру (|gU| = 1 / ширина окна),
// upV — знак верха по gV, inward — косинус взгляда внутрь, lu/lv — |gU|/|gV|, forcedType — вид комнаты (−1 — по хэшу).
vec3 lsRoomCore(vec2 cell, vec2 f, vec3 D, vec3 gU, vec3 gV, float upV, float inward, float lu, float lv,
                float seed, float style, int forcedType, out vec3 emit)
{
    emit = vec3(0.0);
    vec3 d = vec3(dot(D, gU), dot(D, gV), 0.0);
    if (upV < 0.0) { f.y = 1.0 - f.y; d.y = -d.y; }
    if (lsRoomRnd(cell, seed, 3.0) < 0.5) { f.x = 1.0 - f.x; d.x = -d.x; }

    // forcedType ≥ 0 — вид выбран снаружи («Проекторы окон»: без повтора у соседей).
    int type = forcedType >= 0 ? forcedType : lsRoomType(lsRoomRnd(cell, seed, 1.0), style);
    bool office = lsRoomIsOffice(type);

    float hr = lu / lv;                                   // высота окна к его ширине
    float hDepth = lsRoomRnd(cell, seed, 2.0);
    float depthK = hDepth < 0.45 ? 1.16 : (hDepth < 0.8 ? 1.56 : 1.9);   // коробки S / M / L
    if (type == 9 || type == 21) depthK = 1.9;            // коридоры — глубокие
    d.z = inward * lu / depthK;                           // доли глубины комнаты на единицу пути

    float tx = d.x > 1e-6 ? (1.0 - f.x) / d.x : (d.x < -1e-6 ? -f.x / d.x : 1e30);
    float ty = d.y > 1e-6 ? (1.0 - f.y) / d.y : (d.y < -1e-6 ? -f.y / d.y : 1e30);
    float tz = 1.0 / d.z;
    float t = min(tz, min(tx, ty));
    vec3 h = clamp(vec3(f, 0.0) + d * t, 0.0, 1.0);

    vec3 wall = lsRoomWallColor(lsRoomRnd(cell, seed, 4.0));
    vec3 fabric = lsRoomFabric(lsRoomRnd(cell, seed, 5.0));
    float hv = lsRoomRnd(cell, seed, 6.0);
    if (office) wall = vec3(0.78, 0.79, 0.81);
    if (type == 2) wall *= 0.72;
    if (type == 5) wall = mix(wall, vec3(0.95, 0.90, 0.60), 0.5);

    vec3 col;
    vec3 hitEmit = vec3(0.0);
    if (t == tz)
        col = lsRoomBack(type, h.xy, wall, fabric, hv, seed, hitEmit);
    else if (t == tx)
        col = lsRoomSide(type, vec2(h.z, h.y), wall, fabric, depthK, seed);
    else if (h.y < 0.5)
        col = lsRoomFloor(type, vec2(h.x, h.z * depthK), fabric, hv, depthK, seed);
    else
        col = lsRoomCeiling(type, vec2(h.x, h.z * depthK), depthK, hitEmit);

    // Слой мебели на своей глубине (как furniture у wParallax): плоский силуэт, который луч
    // пересекает раньше стены.
    float zm = lsRoomFurnitureDepth(type);
    float tm = zm / d.z;
    vec3 point = vec3(h.x, h.y * hr, h.z * depthK);
    if (zm < 1.0 && tm < t)
    {
        vec2 q = f + d.xy * tm;
        if (q.x >= 0.0 && q.x <= 1.0 && q.y >= 0.0 && q.y <= 1.0)
        {
            vec3 mc;
            vec3 me;
            float m = lsRoomFurniture(type, q, fabric, hv, seed, mc, me);
            if (m > 0.0)
            {
                col = mc;
                point = vec3(q.x, q.y * hr, zm * depthK);
                // Мебель закрывает собой стену: светит только её собственное.
                hitEmit = me;
            }
        }
    }

    vec3 lamp = vec3(0.5, 0.95 * hr, 0.5 * depthK);
    float dist = length(point - lamp);
    vec3 lit = col * lsRoomLight(type, dist);
    if (type == 17) lit *= vec3(0.75, 0.88, 1.0);
    emit = hitEmit;

    // У самого стекла: шторы по бокам или офисные жалюзи сверху. Светятся на просвет.
    float c = lsRoomRnd(cell, seed, 7.0);
    if (office)
    {
        float b = 0.1 + 0.4 * c;
        if (f.y > 1.0 - b && fract(f.y * 28.0) < 0.72)
        {
            lit = mix(lit, vec3(0.82, 0.83, 0.84) * 0.85, 0.9);
            emit = vec3(0.0);
        }
    }
    else if (type == 8)
    {
        // Ванная: матовая плёнка на нижней половине стекла.
        if (f.y < 0.55)
        {
            lit = mix(lit, vec3(0.86, 0.88, 0.90) * 0.9, 0.85);
            emit *= 0.2;
        }
    }
    else if (c > 0.2)
    {
        float wl = 0.06 + 0.22 * lsRoomRnd(cell, seed, 8.0);
        float wr = 0.06 + 0.22 * lsRoomRnd(cell, seed, 9.0);
        if (f.x < wl || f.x > 1.0 - wr)
        {
            vec3 curtain = lsRoomFabric(lsRoomRnd(cell, seed, 10.0)) * (0.78 + 0.22 * sin(f.x * 90.0));
            lit = mix(lit, curtain * 0.85, 0.88);
            emit = vec3(0.0);
        }
    }
    return lit;
}

// Комната за окном. tc — координаты карты фасада (окно — клетка floor(tc·4)), P — точка
// фасада, eye — откуда смотрят, dpx/dpy и dtx/dty — производные P и tc по экрану, seed —
// зерно части, style — 0 жилые комнаты, 1 офисы. Отдаёт освещённую лампой комнату (альбедо ×
// свет; её домножают на цвет и силу света окна), в emit — то, что светит само (лампа, экраны),
// и в detail — долю детали: окно на экране мельче нескольких пикселей рисуется плоским светом,
// иначе комната рябит.
vec3 windowRoom(vec2 tc, vec3 P, vec3 eye, vec3 dpx, vec3 dpy, vec2 dtx, vec2 dty,
                float seed, float style, out vec3 emit, out float detail)
{
    emit = vec3(0.0);
    detail = 0.0;

    vec3 D = normalize(P - eye);
    // Нормаль — по самой грани, к зрителю: задние грани отсекаются, видна лицевая сторона.
    vec3 N = cross(dpx, dpy);
    float nl = length(N);
    if (nl < 1e-20) return vec3(1.0);
    N /= nl;
    if (dot(N, D) > 0.0) N = -N;
    float inward = -dot(D, N);
    if (inward < 1e-3) return vec3(1.0);

    // Градиенты координат окна w = tc·4 по миру: стена плоская, решение 2×2 по производным.
    vec3 c2 = cross(dpy, N);
    vec3 c1 = cross(N, dpx);
    float det = dot(dpx, c2);
    if (abs(det) < 1e-20) return vec3(1.0);
    vec3 gU = (dtx.x * c2 + dty.x * c1) * (4.0 / det);
    vec3 gV = (dtx.y * c2 + dty.y * c1) * (4.0 / det);
    float lu = length(gU);
    float lv = length(gV);
    if (lu < 1e-12 || lv < 1e-12) return vec3(1.0);

    // Верх комнаты — мировая ось Z. У горизонтальной грани комнаты нет.
    float upV = gV.z / lv;
    if (abs(upV) < 0.5) return vec3(1.0);

    // Окно на экране мельче ~5 пикселей — плоский свет, крупнее ~12 — комната целиком.
    float footprint = max(length(dtx), length(dty)) * 4.0;
    detail = 1.0 - smoothstep(0.08, 0.2, footprint);
    if (detail <= 0.0) return vec3(1.0);

    vec2 cell = lsWindowCell(tc);
    vec2 f = clamp(tc * 4.0 - cell, 0.0, 1.0);
    return lsRoomCore(cell, f, D, gU, gV, upV, inward, lu, lv, seed, style, -1, emit);
}
";
}
