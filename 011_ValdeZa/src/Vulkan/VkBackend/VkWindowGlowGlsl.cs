/*
 * Supplies GLSL that lights facade windows procedurally, shared by frame and reflection shading so
 * a window looks identical in both. It derives a cell index from tile coordinates and a per-cell
 * seeded hash, then draws brightness and color from that hash.
 */
namespace ValdeZa.Vulkan.VkBackend;

internal static class VkWindowGlowGlsl
{
    /// <summary>
    /// Each window value hashes the cell and seed with different offsets, so brightness, tint
    /// jitter and color class vary separately per window. The +1e-4 lifts a coordinate a hair below
    /// a boundary, such as 0.2499999×4, into the next cell. Example: warmth 0.5 gives a mix factor
    /// of 0.42…0.58. A hash below 0.2 blends 55 % toward blue, and 0.2…0.3 blends 50 % toward pink.
    /// </summary>
    public const string Functions = @"
// Клетка окна фасада «Местности»: плитка фасада — 4 окна × 4 этажа,
// координаты карты в плитках, поэтому окно — floor(tc × 4). Общая для кадра и для луча
// отражения: окно обязано гореть в отражении ровно так же, как в кадре.
vec2 lsWindowCell(vec2 tc) { return floor(tc * 4.0 + 1e-4); }

float lsWindowHash(vec2 cell, float seed)
{
    vec3 p = fract(vec3(cell.x, cell.y, seed + 0.5) * vec3(0.1031, 0.1030, 0.0973));
    p += dot(p, p.yzx + 33.33);
    return fract((p.x + p.y) * p.z);
}

// Яркость окна 0.85…1.15 от силы света слота (яркость дома 10…30 %).
float lsWindowBrightness(vec2 cell, float seed)
{
    return 0.85 + 0.3 * lsWindowHash(cell + vec2(57.0, 113.0), seed + 1931.0);
}

// Цвет света окна: основной тон слота (warmth 0 — тёплый, 1 — холодный) с
// небольшим разбросом у каждого окна (±0.08 по шкале тона), и часть окон заметно отходит от
// основного — около 2 из 10 голубее, около 1 из 10 ближе к розовому. Общая для кадра и луча.
vec3 lsWindowColor(vec2 cell, float seed, float warmth)
{
    vec3 warm = vec3(1.0, 0.74, 0.42);
    vec3 cool = vec3(0.86, 0.93, 1.0);
    float jitter = (lsWindowHash(cell + vec2(19.0, 271.0), seed + 97.0) - 0.5) * 0.16;
    vec3 c = mix(warm, cool, clamp(warmth + jitter, 0.0, 1.0));
    float h = lsWindowHash(cell + vec2(211.0, 37.0), seed + 733.0);
    if (h < 0.2) c = mix(c, vec3(0.68, 0.80, 1.0), 0.55);
    else if (h < 0.3) c = mix(c, vec3(1.0, 0.68, 0.76), 0.5);
    return c;
}
";
}
