namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// «Проекторы окон»: GLSL-часть, которая рисует окна на поверхности мешей сцены. Окна натянуты на
/// условную поверхность проектора — боковую поверхность цилиндра, коробку или плоский лист. На входе — мировые
/// позиция и нормаль меша. Источник окон — случайный генератор (окна загораются и гаснут своим циклом), карта из
/// картинки или картинка/видео целиком. За горящим окном — комната (interior mapping): процедурная жилая или
/// офисная, картинка пользователя из атласа («Свои текстуры») или «Вечерние: лампа» — лёгкая комната с
/// лампой-подвесом или плафоном. Одинаковые комнаты рядом не стоят.
/// Параметры лежат в кадре: 48 vec4 на слот, 12 vec4 на проектор, до 4 проекторов:
/// 0–2 — строки world→local, 3 — shape (форма+1, полуось X или радиус, полуось Y, высота H), 4 — grid (окон в ряду,
/// этажи, простенок, межэтажная полоса), 5 — look (доля горящих, яркость, тип цвета, зерно), 6 — src (источник
/// 0 генератор/1 карта/2 картинка или видео; слот, −1 — нет; период смены; время), 7 — флаги (биты «Стекло»,
/// «Только наружу», «Переворот» плюс число картинок × 8; стиль; доля комнаты «Вечерних»; размер лампы),
/// 8 — room (окон в комнате, «Сплошное окно», форма лампы, длина лампы), 9 — lamp (яркость, «Поперёк окна»,
/// «К потолку», «Длина подвеса»).
/// </summary>
internal static class VkWindowProjectorGlsl
{
    /// <summary>Декларации: UBO параметров проекторов (слот кадра — как у кадрового блока освещения), сэмплеры.</summary>
    internal const string FragmentDeclarations = @"
// ── «Проекторы окон» (VkWindowProjectorGlsl) ──
layout(set = 1, binding = 21) uniform sampler2D lsWinProjTex[8];
// Параметры проекторов: свой UBO, слот кадра — тот же, что у кадрового блока освещения;
// 48 vec4 на слот, 12 на проектор.
layout(std140, set = 1, binding = 22) uniform LsWinProjFrames { vec4 v[LS_LIGHTING_FRAMES * 48]; } lsWinProjFrames;

// Первый vec4 слота кадра, который читает слот slotBase.
int lsWinProjBase(int slotBase)
{
    return clamp(int(fixtureLights.items[slotBase + 1].posRange.x + 0.5), 0, LS_LIGHTING_FRAMES - 1) * 48;
}

// Выборка картинки проектора: индекс — КОНСТАНТА в каждой ветке (массив сэмплеров без динамической индексации).
vec4 lsWinProjSample(int slot, vec2 uv)
{
    if (slot == 0) return textureLod(lsWinProjTex[0], uv, 0.0);
    if (slot == 1) return textureLod(lsWinProjTex[1], uv, 0.0);
    if (slot == 2) return textureLod(lsWinProjTex[2], uv, 0.0);
    if (slot == 3) return textureLod(lsWinProjTex[3], uv, 0.0);
    return vec4(0.0);
}

// Атлас своих комнат проектора i (место 4 + i) с явными градиентами — вызов внутри ветвления по пикселю.
vec4 lsWinProjAtlas(int i, vec2 uv, vec2 gx, vec2 gy)
{
    if (i == 0) return textureGrad(lsWinProjTex[4], uv, gx, gy);
    if (i == 1) return textureGrad(lsWinProjTex[5], uv, gx, gy);
    if (i == 2) return textureGrad(lsWinProjTex[6], uv, gx, gy);
    if (i == 3) return textureGrad(lsWinProjTex[7], uv, gx, gy);
    return vec4(0.0);
}

// Целочисленный хэш (pcg4d): клетка, зерно и номер смены не теряют точности на больших числах.
float lsWpHash(vec2 cell, float a, float b)
{
    uvec4 v = uvec4(ivec4(int(cell.x), int(cell.y), int(a), int(b)));
    v = v * 1664525u + 1013904223u;
    v.x += v.y * v.w; v.y += v.z * v.x; v.z += v.x * v.y; v.w += v.y * v.z;
    v ^= v >> 16u;
    v.x += v.y * v.w; v.y += v.z * v.x; v.z += v.x * v.y; v.w += v.y * v.z;
    return float((v.x ^ v.y ^ v.z ^ v.w) >> 8u) / 16777216.0;
}

// Горит ли окно у случайного источника: доля share. С period > 0 каждое окно живёт своим циклом
// (period · 0,5…1,5 с, свой сдвиг): в каждой смене состояние заново по хэшу, переход за 0,4 с.
float lsWinProjLit(vec2 cell, float seed, float share, float period, float time)
{
    float s0 = floor(seed);
    if (period <= 0.0)
        return lsWpHash(cell, s0, 1.0) < share ? 1.0 : 0.0;
    float per = period * (0.5 + lsWpHash(cell, s0, 2.0));
    float tt = time / per + lsWpHash(cell, s0, 3.0) * 8.0;
    float ep = floor(tt);
    float cur = lsWpHash(cell, s0 * 131.0 + 4.0, ep) < share ? 1.0 : 0.0;
    float prev = lsWpHash(cell, s0 * 131.0 + 4.0, ep - 1.0) < share ? 1.0 : 0.0;
    float k = clamp((tt - ep) * per / 0.4, 0.0, 1.0);
    return mix(prev, cur, smoothstep(0.0, 1.0, k));
}

// В кадре есть хоть один проектор (одно значение на весь вызов — условие общего потока управления).
bool lsWinProjActive(int slotBase)
{
    return lsWinProjFrames.v[lsWinProjBase(slotBase) + 3].x > 0.5;
}

// «Свои текстуры» (стиль 3): комната — ФРОНТАЛЬНАЯ картинка пользователя из атласа проектора i
// (tiles картинок, сетка ⌈√tiles⌉), плитка tile — номер картинки (без повтора у соседей, lsWpPick).
// Тот же interior mapping, что у «Интерьера за стеклом» (VkGlassInteriorGlsl): снимок из точки на глубину комнаты
// перед стеклом — задняя стена — центр картинки, ужатый вдвое, края картинки — у самого стекла. Вдали (окно мельче
// ~5 px) — средний цвет картинки; он же выбирается, только пока окно не крупное (выборка меньше). f —
// точка в комнате (y вверх), W/Hw — проём комнаты в единицах сцены, roomD — глубина комнаты (ширина ОДНОГО окна:
// комната на 2–3 окна шире, но не глубже), tang — ось окна, D — взгляд, inward — косинус взгляда внутрь.
vec3 lsWinProjCustom(int i, float tiles, float tile, vec2 f, vec3 D, float inward, float px, vec3 dpx, vec3 dpy,
                     vec3 tang, float W, float Hw, float roomD)
{
    float n = max(tiles, 1.0);
    float g = ceil(sqrt(n) - 1e-3);
    float cs = 1.0 / g;
    vec2 org = vec2(mod(tile, g), floor(tile / g + 1e-3)) * cs;

    W = max(W, 1e-4);
    Hw = max(Hw, 1e-4);
    roomD = max(roomD, 1e-4);
    float detail = 1.0 - smoothstep(0.08, 0.2, px / min(W, roomD));
    // Средний цвет плитки: градиент в целую плитку — уровень мипа, где плитка — один тексель.
    if (inward <= 1e-3 || detail <= 0.0)
        return lsWinProjAtlas(i, org + 0.5 * cs, vec2(cs, 0.0), vec2(0.0, cs)).rgb;

    // Точка в окне и луч в коробке комнаты: x вдоль окна, y ВНИЗ (как у картинки), z — в долях глубины.
    vec2 fi = vec2(f.x, 1.0 - f.y);
    vec3 d = vec3(dot(D, tang) / W, -D.z / Hw, inward / roomD);
    float tx = d.x > 1e-6 ? (1.0 - fi.x) / d.x : (d.x < -1e-6 ? -fi.x / d.x : 1e30);
    float ty = d.y > 1e-6 ? (1.0 - fi.y) / d.y : (d.y < -1e-6 ? -fi.y / d.y : 1e30);
    float t = min(1.0 / d.z, min(tx, ty));
    vec3 h = clamp(vec3(fi, 0.0) + d * t, 0.0, 1.0);
    float k = 1.0 / (1.0 + h.z);
    vec2 uvL = clamp(0.5 + (h.xy - 0.5) * k, 0.01, 0.99);
    vec2 gx = vec2(dot(dpx, tang) / W, -dpx.z / Hw) * (k * cs);
    vec2 gy = vec2(dot(dpy, tang) / W, -dpy.z / Hw) * (k * cs);
    vec3 col = lsWinProjAtlas(i, org + uvL * cs, gx, gy).rgb;
    if (detail < 1.0)
        col = mix(lsWinProjAtlas(i, org + 0.5 * cs, vec2(cs, 0.0), vec2(0.0, cs)).rgb, col, detail);
    return col;
}

// Вид комнаты без повтора у соседей: номер 0…n−1 для комнаты cell (x — первое окно комнаты, y — этаж),
// left/right — клетки соседних комнат ряда, odd — комната «нечётная» в шахматке (номер комнаты в ряду + этаж).
// Чётная берёт вид по своему хэшу; нечётная — свой хэш, сдвинутый мимо видов четырёх соседей (все они чётные и
// выбирают сами), поэтому две одинаковые рядом не стоят ни в ряду, ни над/под. Видов 2 — чистая шахматка; 3–4 —
// когда мимо всех четырёх не выходит, хотя бы мимо соседей по ряду.
float lsWpPickOwn(vec2 cell, float n, float s0, float salt)
{
    return min(floor(lsWpHash(cell, s0, salt) * n), n - 1.0);
}

float lsWpPick(vec2 cell, vec2 left, vec2 right, bool odd, float n, float s0, float salt)
{
    if (n < 1.5) return 0.0;
    if (n < 2.5) return mod(float(odd) + floor(lsWpHash(vec2(0.0), s0, salt) * 2.0), 2.0);
    float own = lsWpPickOwn(cell, n, s0, salt);
    if (!odd) return own;
    float l = lsWpPickOwn(left, n, s0, salt);
    float r = lsWpPickOwn(right, n, s0, salt);
    float dn = lsWpPickOwn(cell - vec2(0.0, 1.0), n, s0, salt);
    float up = lsWpPickOwn(cell + vec2(0.0, 1.0), n, s0, salt);
    float rowOnly = -1.0;
    for (int k = 0; k < 16; k++)
    {
        if (float(k) >= n) break;
        float t = mod(own + float(k), n);
        if (t == l || t == r) continue;
        if (rowOnly < 0.0) rowOnly = t;
        if (t != dn && t != up) return t;
    }
    return max(rowOnly, 0.0);
}

// Ближайшее сближение луча ro + rd·t (t ≥ 0) с отрезком a…b: расстояние, t луча — в tRay.
float lsWpRaySeg(vec3 ro, vec3 rd, vec3 a, vec3 b, out float tRay)
{
    vec3 u = b - a;
    float A = max(dot(rd, rd), 1e-12);
    float C = dot(u, u);
    float s = 0.0;
    if (C > 1e-12)
    {
        vec3 w = ro - a;
        float B = dot(rd, u);
        float den = A * C - B * B;
        s = den > 1e-12 ? clamp((A * dot(u, w) - B * dot(rd, w)) / den, 0.0, 1.0) : 0.0;
    }
    tRay = max(dot(rd, a + u * s - ro) / A, 0.0);
    if (C > 1e-12) s = clamp(dot(u, ro + rd * tRay - a) / C, 0.0, 1.0);
    return length(ro + rd * tRay - (a + u * s));
}

// «Вечерние: лампа» (стиль 2): комната лёгкая — видна долей roomOp поверх самой модели (стекла и его
// отражения), без метки свечения; лампа-подвес — яркий диск (или вытянутый линейный светильник) с
// ореолом в объёме комнаты (параллакс, стекло режет её краем окна), метку свечения получает только она. Вдали комната —
// ровный слабый свет, а лампа не мельче ~1,5 пикселя: стеклянная башня вечером читается рядами огоньков. Лампа
// считается ДО комнаты: под ядром лампы комнату не считают вовсе. W/Hw — проём комнаты в единицах
// сцены, roomD — глубина комнаты (ширина одного окна), tang — ось окна, D — взгляд, inward — косинус взгляда внутрь,
// px — пиксель экрана на стене, detail — доля детали окна, bulbK — размер лампы, lamp — (форма 0/1, длина — доля W,
// яркость, 0), lampX — (поворот, крепление, подвес, 0). Отдаёт ядро, в halo — ореол, в cord — шнуры.
float lsWinProjLamp(vec2 cell, vec2 f, vec3 D, float inward, float px, float detail, vec3 tang, float W, float Hw,
                    float roomD, float seed, float bulbK, vec4 lamp, vec4 lampX, out float halo, out float cord)
{
    W = max(W, 1e-4);
    Hw = max(Hw, 1e-4);
    roomD = max(roomD, 1e-4);
    // Лампа — тело в ОБЪЁМЕ комнаты: x — вдоль окна, y — вверх (потолок — Hw), z — вглубь от стекла.
    // Луч взгляда идёт от точки стекла, лампа — отрезок (у круглой — точка), ядро — по ближайшему сближению луча с
    // ним: «Поперёк окна» (поворот на 90°) — отрезок вглубь, подвес — на «Длине подвеса» под потолком, «К потолку» —
    // плоский плафон на потолке (вдали — точка не мельче пикселя), шнуры — вертикальные отрезки до потолка.
    // lampX — (поворот 0/1, крепление 0/1, длина подвеса — доля Hw, 0).
    float s0 = floor(seed);
    bool linear = lamp.x > 0.5;
    bool turned = linear && lampX.x > 0.5;
    bool ceiling = lampX.y > 0.5;
    float hx = lsWpHash(cell, s0, 11.0);
    float halfLen = linear ? 0.5 * clamp(lamp.y, 0.05, 1.0) * (turned ? 0.9 * roomD : W) : 0.0;
    float bx = (linear && !turned) ? 0.5 * W + (hx - 0.5) * max(W - 2.0 * halfLen, 0.0) * 0.8 : (0.3 + 0.4 * hx) * W;
    float bz = turned ? 0.5 * roomD : (0.25 + 0.35 * lsWpHash(cell, s0, 12.0)) * roomD;
    float rCore = max((linear ? 0.018 : 0.03) * Hw * bulbK, px * 0.8);
    float by = ceiling ? Hw * 0.995 : Hw * (1.0 - clamp(lampX.z, 0.0, 0.6)) - rCore;
    vec3 ax = turned ? vec3(0.0, 0.0, 1.0) : vec3(1.0, 0.0, 0.0);
    vec3 lc = vec3(bx, by, bz);
    vec3 la = lc - ax * halfLen;
    vec3 lb = lc + ax * halfLen;
    vec3 ro = vec3(f.x * W, f.y * Hw, 0.0);
    vec3 rd = vec3(dot(D, tang), D.z, max(inward, 0.05));
    float tRay;
    float dist = lsWpRaySeg(ro, rd, la, lb, tRay);
    // Луч, ушедший за потолок раньше лампы, её не видит.
    bool hidden = ro.y + rd.y * tRay > Hw * 1.001;
    float core = 0.0;
    halo = 0.0;
    if (bulbK > 0.0)
    {
        float rHalo = rCore * (linear ? 4.0 : 3.0);
        halo = exp(-dist * dist / (rHalo * rHalo)) * 0.55;
        if (ceiling)
        {
            // Плафон на потолке: пятно в плоскости потолка, вдали — точка, чтобы башня читалась огоньками.
            float rFlat = max((linear ? 0.03 : 0.07) * Hw * bulbK, px * 0.8);
            float flatCore = 0.0;
            if (rd.y > 1e-4 && ro.y < by)
            {
                vec3 hp = ro + rd * ((by - ro.y) / rd.y);
                vec2 q = hp.xz - lc.xz;
                float along = dot(q, ax.xz);
                float d2 = length(q - ax.xz * clamp(along, -halfLen, halfLen));
                flatCore = 1.0 - smoothstep(rFlat * 0.8, rFlat, d2);
                // Свет на потолке вокруг плафона.
                float rPool = rFlat * 3.0;
                halo = max(halo, exp(-d2 * d2 / (rPool * rPool)) * 0.45);
            }
            float far = 1.0 - smoothstep(rCore * 0.55, rCore, dist);
            core = max(flatCore, far * (1.0 - detail));
        }
        else if (!hidden)
            core = 1.0 - smoothstep(rCore * 0.55, rCore, dist);
    }
    // Шнуры подвеса (у вытянутой — два, у концов) — только вблизи; у лампы «К потолку» их нет.
    cord = 0.0;
    if (!ceiling && detail > 0.0)
    {
        float cordW = max(0.004 * Hw, px * 0.35);
        float tc;
        vec3 e0 = linear ? lc - ax * halfLen * 0.9 : lc;
        vec3 e1 = lc + ax * halfLen * 0.9;
        float dc = lsWpRaySeg(ro, rd, e0, vec3(e0.x, Hw, e0.z), tc);
        if (linear) dc = min(dc, lsWpRaySeg(ro, rd, e1, vec3(e1.x, Hw, e1.z), tc));
        cord = dc < cordW ? 0.7 * detail : 0.0;
    }

    return core;
}

// Сведение вечерней комнаты (стиль 2): room — комната (картинка или процедурная), roomA — её доля (видимость × (1 −
// ядро)), core/halo/cord — лампа, lampB — яркость лампы, gain — яркость окон, lit — горит ли окно.
float lsWinProjEvening(vec3 room, float roomA, float core, float halo, float cord, vec3 wc, float gain, float lampB,
                       float lit, out vec3 winColor, out float glowShare)
{
    winColor = vec3(0.0);
    glowShare = 0.0;
    // Яркость лампы: 1 — как раньше; ореол растёт с ней, но не больше чем в полтора раза.
    lampB = max(lampB, 0.0);
    vec3 tone = wc / max(max(max(wc.r, wc.g), wc.b), 1e-4);
    vec3 bulbC = mix(tone, vec3(1.0), 0.55) * (1.2 + 2.0 * gain) * lampB;
    vec3 haloC = tone * (0.4 + 1.2 * gain) * lampB;
    halo *= min(lampB, 1.5);
    vec3 prem = room * roomA * (1.0 - cord) + haloC * halo * (1.0 - core) + bulbC * core;
    float a = clamp(roomA + (1.0 - roomA) * max(core, halo), 0.0, 1.0);
    if (a <= 1e-3) return 0.0;
    winColor = prem / a;
    glowShare = core > 0.5 && lampB > 0.05 ? 1.0 : 0.0;
    return a * lit;
}

// Окна проекторов в точке P (мир), Nm — нормаль меша, eye — откуда смотрят, dpx/dpy — производные P (сняты на
// общем потоке управления), glassSlot — слот со «Стеклом». Отдаёт долю окна (0 — точка не в окне), цвет — в
// winColor (шкала кадра, как у горящих окон «Местности»), долю метки свечения объектов — в glowShare.
// Первый проектор, в объём которого попала точка, — её хозяин.
float lsWinProj(int slotBase, vec3 P, vec3 Nm, vec3 eye, vec3 dpx, vec3 dpy, bool glassSlot,
                out vec3 winColor, out float glowShare)
{
    winColor = vec3(0.0);
    glowShare = 0.0;
    int fb = lsWinProjBase(slotBase);
    float nlen = length(Nm);
    if (nlen < 1e-12) return 0.0;
    vec3 n = Nm / nlen;
    // Крыши, полы и карнизы — без окон.
    if (abs(n.z) > 0.8) return 0.0;
    vec4 P1 = vec4(P, 1.0);
    for (int i = 0; i < 4; i++)
    {
        int b = fb + i * 12;
        vec4 sh = lsWinProjFrames.v[b + 3];
        if (sh.x < 0.5) break;
        vec4 fl = lsWinProjFrames.v[b + 7];
        int flags = int(fl.x + 0.5);
        if ((flags & 1) != 0 && !glassSlot) continue;
        vec3 p = vec3(dot(lsWinProjFrames.v[b], P1), dot(lsWinProjFrames.v[b + 1], P1), dot(lsWinProjFrames.v[b + 2], P1));
        float H = sh.w;
        if (p.z < 0.0 || p.z > H) continue;
        int shape = int(sh.x + 0.5) - 1;
        // Строки поворота «мир → проектор» — это оси X и Y проектора в мире.
        vec3 ax = lsWinProjFrames.v[b].xyz;
        vec3 ay = lsWinProjFrames.v[b + 1].xyz;
        vec4 grid = lsWinProjFrames.v[b + 4];
        float cols = max(grid.x, 1.0);
        float uAround;   // место в ряду окон (0 … total)
        float total;     // окон в ряду всего (по кругу)
        vec3 tang;       // в мире: куда растёт номер окна
        vec3 faceN;      // в мире: нормаль фасада наружу
        float cellW;     // ширина клетки окна в мире
        float faceStart; // первое окно фасада в ряду (комната через угол коробки не переходит)
        float faceCount; // окон у фасада
        if (shape == 0)
        {
            float r = length(p.xy);
            if (r > sh.y || r < 1e-3) continue;
            vec2 rad = p.xy / r;
            faceN = ax * rad.x + ay * rad.y;
            tang = ay * rad.x - ax * rad.y;
            uAround = fract(atan(p.y, p.x) / 6.28318530718) * cols;
            total = cols;
            cellW = 6.28318530718 * r / cols;
            faceStart = 0.0;
            faceCount = cols;
        }
        else if (shape == 1)
        {
            float hx = sh.y;
            float hy = sh.z;
            if (abs(p.x) > hx || abs(p.y) > hy) continue;
            float colsY = max(1.0, floor(cols * hy / hx + 0.5));
            vec2 nl = vec2(dot(n, ax), dot(n, ay));
            // По кругу против часовой: +X (вдоль +Y), +Y (вдоль −X), −X (вдоль −Y), −Y (вдоль +X).
            float along;
            float len;
            float c;
            float off;
            if (abs(nl.x) >= abs(nl.y))
            {
                if (nl.x >= 0.0) { along = p.y + hy; len = 2.0 * hy; c = colsY; off = 0.0; faceN = ax; tang = ay; }
                else { along = hy - p.y; len = 2.0 * hy; c = colsY; off = colsY + cols; faceN = -ax; tang = -ay; }
            }
            else
            {
                if (nl.y >= 0.0) { along = hx - p.x; len = 2.0 * hx; c = cols; off = colsY; faceN = ay; tang = -ax; }
                else { along = p.x + hx; len = 2.0 * hx; c = cols; off = 2.0 * colsY + cols; faceN = -ay; tang = ax; }
            }
            uAround = off + clamp(along / len, 0.0, 0.99999) * c;
            total = 2.0 * (cols + colsY);
            cellW = len / c;
            faceStart = off;
            faceCount = c;
        }
        else
        {
            if (abs(p.x) > sh.y || abs(p.y) > sh.z) continue;
            // Плоскость: фасад смотрит на сторону −Y проектора.
            faceN = -ay;
            tang = ax;
            uAround = clamp((p.x + sh.y) / (2.0 * sh.y), 0.0, 0.99999) * cols;
            total = cols;
            cellW = 2.0 * sh.y / cols;
            faceStart = 0.0;
            faceCount = cols;
        }
        float facing = dot(n, faceN);
        if ((flags & 2) != 0)
        {
            if (facing < 0.25) continue;
        }
        else if (abs(facing) < 0.25)
            continue;
        // Внутренняя сторона грани (атриум, обратная сторона листа): комната — за ней.
        if (facing < 0.0) faceN = -faceN;

        vec4 look = lsWinProjFrames.v[b + 5];
        vec4 src = lsWinProjFrames.v[b + 6];
        int source = int(src.x + 0.5);
        int slot = int(floor(src.y + 0.5));
        bool flip = (flags & 4) != 0;
        float floors = max(grid.y, 1.0);
        float heightShare = p.z / H;

        // Картинка или видео — как есть, без сетки окон.
        if (source == 2)
        {
            if (slot < 0) return 0.0;
            vec2 uv = vec2(uAround / total, flip ? heightShare : 1.0 - heightShare);
            vec4 t = lsWinProjSample(slot, uv);
            winColor = t.rgb * look.y;
            glowShare = max(max(winColor.r, winColor.g), winColor.b) > 0.15 ? 1.0 : 0.0;
            return clamp(t.a, 0.0, 1.0);
        }

        float vF = heightShare * floors;
        float cellX = floor(uAround);
        float cellY = min(floor(vF), floors - 1.0);
        vec2 inCell = vec2(uAround - cellX, vF - cellY);
        // Комната на span окон: соседние клетки ряда — одна комната (одна картинка, одна лампа, горят
        // вместе); комната не переходит через угол коробки, последняя в ряду бывает короче. Клетка комнаты — её первое
        // окно: по ней хэш, смена и карта.
        vec4 rm = lsWinProjFrames.v[b + 8];
        float span = clamp(floor(rm.x + 0.5), 1.0, 3.0);
        float roomStart = faceStart + floor((cellX - faceStart + 0.5) / span) * span;
        // Номер комнаты в ряду (для шахматки «без повтора у соседей») и клетки соседних комнат: у кольца
        // цилиндра сосед первой — последняя.
        float roomJ = faceStart + floor((cellX - faceStart + 0.5) / span);
        float roomN = max(min(span, faceStart + faceCount - roomStart), 1.0);
        float kIn = cellX - roomStart;
        float pier = grid.z * 0.5;
        bool joined = rm.y > 0.5;
        // Сплошное окно комнаты — простенки только по её краям.
        float loX = (joined && kIn > 0.5) ? 0.0 : pier;
        float hiX = (joined && kIn < roomN - 1.5) ? 1.0 : 1.0 - pier;
        float loY = grid.w * 0.6;
        float hiY = 1.0 - grid.w * 0.4;
        // Простенок и межэтажная полоса — стена: окна нет, проектор точку не трогает.
        if (inCell.x < loX || inCell.x > hiX || inCell.y < loY || inCell.y > hiY)
            return 0.0;
        float openN = max(roomN - 2.0 * pier, 1e-4);
        // Точка в проёме КОМНАТЫ (простенки внутри неё закрывают часть картинки).
        vec2 f = vec2((kIn + inCell.x - pier) / openN, (inCell.y - loY) / max(hiY - loY, 1e-4));
        vec2 cell = vec2(roomStart, cellY);
        float leftX = roomStart - span;
        if (leftX < 0.0) leftX = floor((total - 1.0) / span) * span;
        float rightX = roomStart + span;
        if (rightX >= total) rightX = 0.0;
        bool oddRoom = mod(roomJ + cellY, 2.0) > 0.5;
        float roomW = cellW * openN;
        float roomD = cellW * max(1.0 - 2.0 * pier, 1e-4);
        float winH = H / floors * (hiY - loY);

        float seed = look.w;
        float lit;
        vec3 wc;
        if (source == 1)
        {
            // Карта из маппинга: клетка окна — середина своего участка картинки слоя.
            if (slot < 0) return 0.0;
            vec2 uv = vec2((mod(cell.x, total) + 0.5) / total, (cell.y + 0.5) / floors);
            if (!flip) uv.y = 1.0 - uv.y;
            vec4 t = lsWinProjSample(slot, uv);
            float m = max(max(t.r, t.g), t.b);
            lit = m * clamp(t.a, 0.0, 1.0);
            wc = t.rgb / max(m, 1e-4) * look.y;
        }
        else
        {
            lit = lsWinProjLit(cell, seed, look.x, src.z, src.w);
            wc = lsWindowColor(cell, seed, look.z) * lsWindowBrightness(cell, seed) * look.y;
        }
        if (lit <= 0.001) return 0.0;

        int style = int(floor(fl.y + 0.5));
        float roomTiles = floor((fl.x + 0.5) / 8.0);
        // Свои текстуры без картинок (папка пуста или атлас ещё грузится) — жилые комнаты.
        if (style == 3 && roomTiles < 0.5) style = 0;
        if (style < 0)
        {
            winColor = wc;
            glowShare = 1.0;
            return clamp(lit, 0.0, 1.0);
        }
        // Комната считается ОДНИМ вызовом на любой вид: драйвер встраивает каждый вызов целиком, и
        // прежние три вызова ядра комнаты и два — картинной комнаты раздували шейдер мешей на всей сцене.
        bool evening = style == 2;
        bool picture = roomTiles > 0.5 && (style == 3 || evening);
        float s0 = floor(seed);
        vec3 D = normalize(P - eye);
        float inward = -dot(D, faceN);
        float px = max(length(dpx), length(dpy));     // пиксель экрана на стене, единицы сцены
        // Окно мельче ~5 пикселей — плоский свет, крупнее ~12 — комната целиком (как у «Местности»).
        float detail = 1.0 - smoothstep(0.08, 0.2, px / (evening ? min(roomW, roomD) : roomW));

        // «Вечерние: лампа» (style == 2): лампа — до комнаты, под ядром лампы комнату не считаем.
        float core = 0.0;
        float halo = 0.0;
        float cord = 0.0;
        vec4 lx = lsWinProjFrames.v[b + 9];
        if (evening)
            core = lsWinProjLamp(cell, f, D, inward, px, detail, tang, roomW, winH, roomD, seed, fl.w,
                vec4(rm.z, rm.w, lx.x, 0.0), vec4(lsWinProjFrames.v[b + 9].yzw, 0.0), halo, cord);
        float roomA = evening ? clamp(fl.z, 0.0, 1.0) * (1.0 - core) : 1.0;

        vec3 room = evening ? wc * 0.5 : wc;
        if (roomA > 1e-3)
        {
            if (picture)
            {
                // Свои текстуры (style == 3) и вечерние из папки: картинка комнаты в цветах файла, «Яркость окон» и
                // тон света её подкрашивают слегка. Картинка — без повтора у соседей.
                float tile = lsWpPick(cell, vec2(leftX, cellY), vec2(rightX, cellY), oddRoom, roomTiles, s0, 21.0);
                vec3 pic = lsWinProjCustom(i, roomTiles, tile, f, D, inward, px, dpx, dpy, tang, roomW, winH, roomD);
                float level = max(max(wc.r, wc.g), wc.b);
                room = pic * mix(vec3(level), wc, 0.25);
            }
            else if (inward > 1e-3 && detail > 0.0)
            {
                // Жилые (0), офисы (1), вечерние — жилые: вид комнаты без повтора у соседей.
                bool office = style == 1;
                float kind = lsWpPick(cell, vec2(leftX, cellY), vec2(rightX, cellY), oddRoom,
                    office ? 11.0 : 14.0, s0, 22.0);
                int type = office ? (kind < 0.5 ? 1 : 14 + int(kind)) : (kind < 0.5 ? 0 : 1 + int(kind));
                float lu = 1.0 / max(roomW, 1e-4);
                float lv = 1.0 / max(winH, 1e-4);
                vec3 emit;
                vec3 r = lsRoomCore(cell, f, D, tang * lu, vec3(0.0, 0.0, lv), 1.0, inward, lu, lv,
                    seed, office ? 1.0 : 0.0, type, emit);
                vec3 inside = wc * r * LS_ROOM_GAIN + emit * look.y;
                room = evening ? mix(room, inside * 0.8, detail) : mix(wc, inside, detail);
            }
        }
        if (evening)
            return lsWinProjEvening(room, roomA, core, halo, cord, wc, look.y, lx.x, clamp(lit, 0.0, 1.0),
                winColor, glowShare);
        winColor = room;
        glowShare = 1.0;
        return clamp(lit, 0.0, 1.0);
    }
    return 0.0;
}
";
}
