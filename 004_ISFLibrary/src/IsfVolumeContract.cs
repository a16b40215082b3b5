using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SmartAssembly.Attributes;

namespace ISFLibrary
{
    /// Контракт трёхмерного шейдера `LS_3D` (Task 5011): контрольный признак шейдера и фрагментный
    /// хост, превращающий фрагмент с `vec4 sample3D(vec3)` в обычный слой LightStream.
    public static class IsfVolumeContract
    {
        /// Ключ 3D-контракта в сыром разборе JSON.
        public const string HeaderKey = "LS_3D";

        /// Причины, по которым шейдер не считается LS_3D.
        public const string ReasonPasses = "passes";
        /// <summary>
        /// Reason strings are returned from Validate as they stand, so any code comparing them
        /// depends on these exact values.
        /// </summary>
        public const string ReasonNoSample3D = "noSample3D";
        public const string ReasonNoEmit = "noLsEmit";
        public const string ReasonNoMain = "noMain";

        /// Имя глобальной функции, наружу которой переходит главное `main` фрагмента.
        public const string FlatMainName = "_ls_main2D";

        /// Семплеры и униформы хоста (имена фиксированы, чтобы рантайм подключал тексель точки и куб):
        /// * LS_POSITIONS       — фикстура, экранные XYZ в RGB;
        /// * LS_WORLD_TO_VOLUME — мир родительского слоя → локальные координаты куба;
        /// * LS_VOLUME_SIZE     — ширина, глубина куба, высота и наибольший размер;
        /// * LS_VOLUME_SHAPE    — форма слоя (x), признак двустороннего z (y), смещение по z (z)
        ///   и порог непрозрачности среза (w).
        public const string PositionsSampler = "LS_POSITIONS";
        /// <summary>
        /// These names appear verbatim in HostCommon; renaming a constant without editing the
        /// shader text breaks the binding.
        /// </summary>
        public const string WorldToVolume = "LS_WORLD_TO_VOLUME";
        public const string VolumeSize = "LS_VOLUME_SIZE";
        public const string VolumeShape = "LS_VOLUME_SHAPE";

        // Task 5017. LS_VOLUME_SLICES = (grid.x, grid.y, n, axis+2): при w > 0.5 шейдер строит
        // предпросмотр среза и ставит точку среза из номера плитки; иначе точка читается из LS_POSITIONS.
        public const string VolumeSlices = "LS_VOLUME_SLICES";

        // ---------------------------------------------------------------- анализ исходника

        /// Задекларирован ли контракт `LS_3D`: либо `true`, либо объект параметров по ключу `LS_3D`.
        public static bool IsDeclared(ISFAttributes attr)
        {
            // A missing key, null attributes or any other token type counts as undeclared; an
            // explicit false also stays undeclared.
            var tok = IsfJson.Get(attr?.Extra, HeaderKey);
            return tok?.Type switch
            {
                JTokenType.Boolean => tok.Value<bool>(),
                JTokenType.Object => true,
                _ => false
            };
        }

        /// <summary>Соответствует ли фрагмент контракту `LS_3D` (требования Task 5011).</summary>
        /// <param name="attr">Разобранный заголовок; можно <see langword="null"/>.</param>
        /// <param name="fragmentSource">Исходный текст фрагмента до подмены оболочки.</param>
        /// <returns>
        /// <see langword="null"/>, если шейдер годится; иначе одна из причин
        /// (<see cref="ReasonPasses"/>, <see cref="ReasonNoSample3D"/>, <see cref="ReasonNoEmit"/>, <see cref="ReasonNoMain"/>).
        /// Допускается не более одного прохода, и тот без цели и без сохранения буфера (Task 5017).
        /// Хост и `sample3D` синтаксически
        /// подставляются в любой ISF-фрагмент, поэтому отличить LS_3D-файл от обычного можно только
        /// по задекларированной вершине `LS_3D` и телу `main`: `LS_POSITIONS` и `object_to_world` не
        /// присутствуют в каждом позиционном LS_3D-слое и потому не входят в контроль (5017).
        /// </returns>
        public static string Validate(ISFAttributes attr, string fragmentSource)
        {
            // Один проход без цели и без сохранения буфера (task 5017) допускается.
            var passes = attr?.PASSES;
            if (passes != null && passes.Length > 1)
                return ReasonPasses;
            // A single pass is allowed only with no TARGET and not PERSISTENT; either one would
            // need a buffer that the volume host does not provide.
            if (passes != null && passes.Length == 1 && (!string.IsNullOrWhiteSpace(passes[0]?.TARGET)
                || passes[0]?.PERSISTENT == true))
                return ReasonPasses;

            // Comments are blanked first so a commented-out sample3D, lsEmit or main neither
            // satisfies nor breaks the checks; null source is treated as empty and fails with
            // ReasonNoSample3D.
            var src = BlankComments(fragmentSource ?? string.Empty);

            if (!Sample3DRegex.IsMatch(src))
                return ReasonNoSample3D;

            // lsEmit is only required when the header asks for the two-target output; the default
            // mode writes sample3D straight to gl_FragColor.
            if (attr?.GetOutputMode() == LsOutputMode.RgbWww && !EmitRegex.IsMatch(src))
                return ReasonNoEmit;

            // Zero or several main signatures are both rejected, because BuildFragment renames
            // exactly the first match and a second main would stay beside the host main.
            if (MainRegex.Matches(src).Count != 1)
                return ReasonNoMain;

            return null;
        }

        // ------------------------------------------------------- сборка фрагментного хоста

        /// Оболочка из Task 5011 (дословный текст совместно с рантаймом объёмных слоёв): экранная
        /// позиция или точка среза переводится в объём куба; точки вне куба отбрасываются.
        private const string HostCommon = @"
// ---- LS_3D host entry (task 5011): fixture XYZ or preview slice -> sample3D(local XYZ) ----
uniform sampler2D LS_POSITIONS;
uniform mat4 LS_WORLD_TO_VOLUME;
uniform vec4 LS_VOLUME_SIZE;
uniform vec4 LS_VOLUME_SHAPE;
uniform vec4 LS_VOLUME_SLICES;

vec2 _lsVolZRange()
{
    float th = max(LS_VOLUME_SIZE.z, 1e-4);
    bool twoSided = LS_VOLUME_SHAPE.y > 0.5 && LS_VOLUME_SHAPE.x < 1.5;
    return twoSided ? vec2(-th, th) : vec2(0.0, th);
}

bool _lsVolInside(vec3 q)
{
    float hw = max(LS_VOLUME_SIZE.x * 0.5, 1e-4);
    float hl = max(LS_VOLUME_SIZE.y * 0.5, 1e-4);
    float th = max(LS_VOLUME_SIZE.z, 1e-4);
    float shape = LS_VOLUME_SHAPE.x;
    if (shape > 1.5)
    {
        if (q.z < 0.0 || q.z > th) return false;
        vec2 r = q.xy / vec2(hw, hl);
        return shape < 2.5 ? dot(r, r) <= 1.0 : max(abs(r.x), abs(r.y)) <= 1.0;
    }
    float d = LS_VOLUME_SHAPE.y > 0.5 ? abs(q.z) : q.z;
    if (d < 0.0 || d > th) return false;
    float k = shape < 0.5 ? d / th : 1.0;
    return abs(q.x) <= hw * k && abs(q.y) <= hl * k;
}

bool _lsVolSlicePoint(vec2 fc, out vec3 q)
{
    vec2 grid = max(LS_VOLUME_SLICES.xy, vec2(1.0));
    float n = max(LS_VOLUME_SLICES.z, 1.0);
    vec2 tile = RENDERSIZE / grid;
    vec2 cell = floor(fc / tile);
    // Центр первого тексела плитки — край объёма, центр последнего — другой край (task 5017): вершины
    // срезов берут UV с отступом в полтексела, и точка картинки совпадает с точкой среза.
    vec2 t = clamp((fc - cell * tile - 0.5) / max(tile - 1.0, vec2(1.0)), 0.0, 1.0);
    float index = cell.y * grid.x + cell.x;
    // В атласе одна стопка (task 5017): w = 2, 3, 4 — срезы вдоль оси X, Y, Z; плитка k — срез k.
    float axis = clamp(LS_VOLUME_SLICES.w - 2.0, 0.0, 2.0);
    float k = index;
    if (k > n - 0.5) { q = vec3(0.0); return false; }
    float s = (k + 0.5) / n;
    vec2 zr = _lsVolZRange();
    vec3 lo = vec3(-LS_VOLUME_SIZE.x * 0.5, -LS_VOLUME_SIZE.y * 0.5, zr.x);
    vec3 hi = vec3( LS_VOLUME_SIZE.x * 0.5,  LS_VOLUME_SIZE.y * 0.5, zr.y);
    vec3 f = axis < 0.5 ? vec3(s, t.x, t.y) : (axis < 1.5 ? vec3(t.x, s, t.y) : vec3(t.x, t.y, s));
    q = mix(lo, hi, f);
    return true;
}

bool _lsVolPoint(out vec3 p)
{
    vec3 q;
    p = vec3(0.0);
    if (LS_VOLUME_SLICES.w > 0.5)
    {
        if (!_lsVolSlicePoint(gl_FragCoord.xy, q)) return false;
    }
    else
    {
        vec4 P = texture(LS_POSITIONS, gl_FragCoord.xy / vec2(textureSize(LS_POSITIONS, 0)));
        if (P.w < 0.5) return false;
        q = (LS_WORLD_TO_VOLUME * vec4(P.xyz, 1.0)).xyz;
    }
    if (!_lsVolInside(q)) return false;
    p = (q - vec3(0.0, 0.0, LS_VOLUME_SHAPE.z)) / max(LS_VOLUME_SIZE.w, 1e-6);
    return true;
}

float _lsVolSliceAlpha(vec3 rgb)
{
    return max(rgb.r, max(rgb.g, rgb.b)) >= LS_VOLUME_SHAPE.w ? 1.0 : 0.0;
}
";

        /// <summary>
        /// This variant clears both targets on discarded points, so Frag0 and Frag1 must be the
        /// outputs the prepared fragment declares in this mode.
        /// </summary>
        private const string HostEntryRgbWww = HostCommon + @"
void main()
{
    vec3 p;
    if (!_lsVolPoint(p)) { Frag0 = vec4(0.0); Frag1 = vec4(0.0); return; }
    lsEmit(sample3D(p));
    if (LS_VOLUME_SLICES.w > 0.5) Frag0.a = _lsVolSliceAlpha(Frag0.rgb);
}
";

        /// <summary>
        /// In slice preview the alpha is forced to 0 or 1 by comparing the brightest channel with
        /// LS_VOLUME_SHAPE.w, so dim voxels vanish from the preview.
        /// </summary>
        private const string HostEntryRgb = HostCommon + @"
void main()
{
    vec3 p;
    if (!_lsVolPoint(p)) { gl_FragColor = vec4(0.0); return; }
    gl_FragColor = sample3D(p);
    if (LS_VOLUME_SLICES.w > 0.5) gl_FragColor.a = _lsVolSliceAlpha(gl_FragColor.rgb);
}
";

        /// <summary>Собирает фрагментный хост LS_3D: главное тело переименовывается в
        /// <see cref="FlatMainName"/> (обработка одного фрагмента), добавляются семплеры матрицы и
        /// куба, и добавляется тонкое <c>main</c>, вызывающее <c>sample3D</c> в геометрии слоя.</summary>
        /// <param name="flatFragment">Текст подготовленного фрагмента.</param>
        /// <param name="rgbwww">Эмит в две цели (актуальный выход <see cref="LsOutputMode.RgbWww"/>).</param>
        public static string BuildFragment(string flatFragment, bool rgbwww)
        {
            if (flatFragment == null)
                throw new ArgumentNullException(nameof(flatFragment));

            var src = BlankComments(flatFragment);
            var main = MainRegex.Match(src);
            if (!main.Success)
                throw new InvalidOperationException("ISF fragment has no main()");

            var sb = new StringBuilder(flatFragment.Length + 4096);
            // Offsets from the blanked text are valid in the original, because blanking keeps
            // every character position; that is why the match runs on the blanked copy but the
            // splice copies the original.
            sb.Append(flatFragment, 0, main.Index);
            sb.Append("void ").Append(FlatMainName).Append("()");
            // The rest of the original text after the matched signature is copied back, so the old
            // main body becomes the body of the renamed function and the new host main is appended
            // after it.
            sb.Append(flatFragment, main.Index + main.Length, flatFragment.Length - main.Index - main.Length);
            sb.Append('\n').Append(rgbwww ? HostEntryRgbWww : HostEntryRgb);
            return sb.ToString();
        }

        // ---- вспомогательные функции текста (без общих зависимостей)

        /// Текст фрагмента без комментариев: каждый блок заменяется пробелами той же длины, так что
        /// отступы сохраняются и проверки по ним указывают на ту же строку, что и в исходнике.
        internal static string BlankComments(string src)
        {
            var o = src.ToCharArray();
            for (int i = 0; i < o.Length;)
            {
                if (o[i] == '/' && i + 1 < o.Length && o[i + 1] == '/')
                {
                    while (i < o.Length && o[i] != '\n') o[i++] = ' ';
                }
                else if (o[i] == '/' && i + 1 < o.Length && o[i + 1] == '*')
                {
                    // A block comment is blanked including its delimiters, but newlines inside it
                    // are kept, so line numbers in later diagnostics still match the source.
                    o[i++] = ' '; o[i++] = ' ';
                    while (i < o.Length && !(o[i] == '*' && i + 1 < o.Length && o[i + 1] == '/'))
                    {
                        if (o[i] != '\n') o[i] = ' ';
                        i++;
                    }
                    // An unterminated block comment blanks to the end of the text; the guard keeps
                    // a lone trailing '*' from indexing past the array.
                    if (i < o.Length) { o[i++] = ' '; if (i < o.Length) o[i++] = ' '; }
                }
                else i++;
            }
            return new string(o);
        }

        /// <summary>
        /// The parameter may carry in or const qualifiers, but out, inout or a return type other
        /// than vec4 does not match.
        /// </summary>
        private static readonly Regex Sample3DRegex = new Regex(
            @"\bvec4\s+sample3D\s*\(\s*(?:in\s+|const\s+)*vec3\s+\w+\s*\)",
            RegexOptions.CultureInvariant);

        private static readonly Regex EmitRegex = new Regex(
            @"\bvoid\s+lsEmit\s*\(\s*(?:in\s+|const\s+)*vec4\s+\w+\s*\)",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches main() and main(void); a main that takes parameters is not counted.
        /// </summary>
        private static readonly Regex MainRegex = new Regex(
            @"\bvoid\s+main\s*\(\s*(?:void)?\s*\)",
            RegexOptions.CultureInvariant);
    }

    [DoNotObfuscateType]
    public enum LsOutputMode
    {
        Default,
        RgbWww
    }

    public enum LsAudioMode
    {
        None, Optional, Required
    }

    [DoNotObfuscateType]
    public enum IsfKnobValueKind
    {
        Bool,
        Number,
        Flags
    }
}
