using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ISFLibrary {
    /// <summary>
    /// The two Parse overloads repeat the same steps line for line, differing only in where the
    /// fragment and vertex sources come from. A change to one must be copied into the other, or a
    /// reparse from stored sources will build different GLSL from a first parse of the file.
    /// </summary>
    public class ISFParser {
        // Layer masks of LS_MASKS shaders. Row m of MASK_PATHS: texel 0 is the header
        // (point count, length, closed, vertex count), then the polyline points (.z = distance along the path),
        // then the triangulation vertices.
        public const string MaskDeclarations = @"
// [LS MASKS] Added by host: masks of this layer (LS_MASKS / TYPE mask)
uniform sampler2D MASK_PATHS;
uniform int MASK_COUNT;
vec4 MASK_INFO(int m) { return texelFetch(MASK_PATHS, ivec2(0, m), 0); }
int MASK_POINT_COUNT(int m) { return int(MASK_INFO(m).x); }
int MASK_VERTEX_COUNT(int m) { return int(MASK_INFO(m).w); }
float MASK_LENGTH(int m) { return MASK_INFO(m).y; }
bool MASK_CLOSED(int m) { return MASK_INFO(m).z > 0.5; }
vec4 MASK_POINT(int m, int k) { return texelFetch(MASK_PATHS, ivec2(1 + k, m), 0); }
vec4 MASK_VERTEX(int m, int k) { return texelFetch(MASK_PATHS, ivec2(1 + MASK_POINT_COUNT(m) + k, m), 0); }
vec2 MASK_POINT_AT(int m, float s) {
  int n = MASK_POINT_COUNT(m);
  if (n <= 0) return vec2(-1e6);
  if (n == 1) return MASK_POINT(m, 0).xy;
  s = clamp(s, 0.0, MASK_LENGTH(m));
  int lo = 0; int hi = n - 1;
  for (int it = 0; it < 13 && hi - lo > 1; ++it) {
    int mid = (lo + hi) / 2;
    if (MASK_POINT(m, mid).z <= s) lo = mid; else hi = mid;
  }
  vec4 a = MASK_POINT(m, lo); vec4 b = MASK_POINT(m, hi);
  float d = b.z - a.z;
  return d > 1e-6 ? mix(a.xy, b.xy, (s - a.z) / d) : a.xy;
}


";
        // Hits of the track for LS_HITS shaders.
        public const string HitsDeclarations = @"
// [LS HITS] Added by host: hits of the track (LS_HITS)
uniform sampler2D LS_HITS;
uniform vec3 LS_HIT_N;
uniform vec2 LS_HIT_N2;

";
        /// <summary>
        /// Builds the uniform declarations prepended to both stages, in this order: the shader's
        /// inputs, the audio block, the RgbWww white weights, the standard uniforms, the masks
        /// block and the hits block. The later Strip methods rely on exactly these names being
        /// declared here.
        /// </summary>
        static string CreateVaryingText(
            ISFInput[] inputs,
            LsAudioMode audioMode,
            LsOutputMode outputMode,
            bool masks = false,
            bool hits = false) {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // A null INPUTS array is treated as empty, so the result then starts with the audio or
            // standard declarations.
            foreach (var input in inputs ?? Array.Empty<ISFInput>()) {
                string glslType = IsfInputTypes.GlslType(input?.TYPE);
                // An input whose type has no GLSL mapping, or whose name is blank, leaves a
                // comment line in place of a declaration, and the remaining inputs are still
                // declared.
                if (glslType == null || string.IsNullOrWhiteSpace(input.NAME)) {
                    builder.Append("// [ISF] input of unknown type skipped\n");
                    continue;
                }

                // Writes one line per input, e.g. an input named speed whose type maps to float
                // gives "uniform float speed;".
                builder.Append("uniform ").Append(glslType).Append(' ').Append(input.NAME).Append(";\n");
            }

            // Added by LightStream: the host provides these only when LS_AUDIO is set in the JSON.
            if (audioMode != LsAudioMode.None) {
                // Every audio mode other than None gets the same full set of audio uniforms plus
                // the AudioFeatures block.
                builder.Append("\n// [AUTO AUDIO] Added by host because LS_AUDIO is set in ISF JSON\n");
                builder.Append("uniform bool HAS_AUDIO;\n");
                builder.Append("uniform sampler2D audioSpectrum;\n");
                builder.Append("uniform sampler2D audioWave;\n");
                builder.Append("uniform float SAMPLE_RATE;\n");
                builder.Append("uniform float GAIN;\n");
                builder.Append("uniform float FFT_MIN_DB;\n");
                builder.Append("uniform float FFT_MAX_DB;\n");
                builder.Append("uniform bool HAS_AUDIO_BANDS;\n");
                builder.Append("uniform sampler2D audioBands;\n");
                builder.Append("uniform int BANDS;\n");
                // Macro-features provided by the host
                builder.Append("layout(std140) uniform AudioFeatures { float RMS; float PEAK; float BEAT; float BPM; };\n\n");
            }

            if (outputMode == LsOutputMode.RgbWww) {
                builder.Append("// [RGBWWW] Extra uniforms for white-channel weights\n");
                // Only inputs whose TYPE is exactly "color" get a companion weight, e.g. an input
                // named tint adds "uniform vec3 tint_W;".
                foreach (var input in inputs ?? Array.Empty<ISFInput>()) {
                    if (input.TYPE == "color") {
                        builder.Append("uniform vec3 ").Append(input.NAME).Append("_W;\n");
                    }
                }
                builder.Append('\n');
            }

            // The standard uniforms are declared for every shader, whatever the flags, which is
            // why StripStandardDeclarations runs on every shader body.
            foreach ((string type, string name) in StandardUniforms) {
                builder.Append("uniform ").Append(type).Append(' ').Append(name).Append(";\n");
            }

            // The masks text is appended verbatim. Its MASK_POINT_AT binary search runs at most 13
            // halvings, which brings lo and hi together for paths of up to 8193 points.
            if (masks) {
                builder.Append(MaskDeclarations);
            }

            if (hits) {
                builder.Append(HitsDeclarations);
            }

            return builder.ToString();
        }

        // Replaces the shader's own declarations of the host-declared LS_HITS uniforms, matched by name.
        public static string StripHitsDeclarations(string source) {
            // Null or empty source is returned unchanged, so the caller's null check still
            // applies.
            if (string.IsNullOrEmpty(source)) return source;
            return HitsDeclarationRegex.Replace(source,
                m => "/* [ISF] " + m.Groups["name"].Value + " declared by host */");
        }

        // Removes ISF's own standard uniforms where the shader declares them itself.
        // Otherwise the source carries two declarations of the same name, and the compile fails.
        static string StripHostDeclarations(string source, bool hits) {
            // Standard uniforms are always stripped because CreateVaryingText always declares
            // them. Hits uniforms are stripped only when the hits block is also injected;
            // otherwise the shader's own declaration is the only one and must stay.
            source = StripStandardDeclarations(source);
            return hits ? StripHitsDeclarations(source) : source;
        }

        // Replaces a `uniform <type> <name>;` declaration line for each standard uniform the shader declares itself.
        public static string StripStandardDeclarations(string source) {
            if (string.IsNullOrEmpty(source)) return source;
            // Only the form "uniform [precision] type NAME;" at the start of a line is matched, so
            // a declaration with a list of names or an initializer is left as written.
            return StandardDeclarationRegex.Replace(source,
                m => "/* [ISF] " + m.Groups["name"].Value + " declared by host */");
        }

        /// <summary>
        /// Plain substring replacement, so any identifier that merely contains these names is
        /// rewritten too. It runs on the fragment body before the header is inserted; otherwise the
        /// gl_FragCoord inside the _ls_fragCoord macro would be renamed and the macro would refer
        /// to itself.
        /// </summary>
        static string RenameVariablesFragment(string src) {
            src = src.Replace("vv_FragNormCoord", "isf_FragNormCoord");
            // Routes every fragment-coordinate read through _ls_fragCoord, which
            // ISF_FragCoordCompat defines as layer-local under VULKAN_BACKEND and as gl_FragCoord
            // otherwise.
            src = src.Replace("gl_FragCoord", "_ls_fragCoord");
            return src;
        }

        /// <summary>
        /// Lets a vertex shader written with the ISF name vv_vertShaderInit call the
        /// isf_vertShaderInit function that the generated header defines.
        /// </summary>
        static string RenameVariablesVertex(string src) {
            src = src.Replace("vv_vertShaderInit", "isf_vertShaderInit");

            return src;
        }

        /// <summary>
        /// On success both refs are assigned and true is returned. A missing file, or any exception
        /// before the final assignments, returns false and leaves the refs as they were.
        /// </summary>
        public static bool Parse(string filename, ref ISFDataSrc isfDataSrc, ref ISFDataOut isfDataOut) {
            if (File.Exists(filename)) {
                try {
                    string filestring = File.ReadAllText(filename);

                    int start_of_json = filestring.IndexOf("/*") + 2;
                    int end_of_json = filestring.IndexOf("*/");
                    int length_of_json = end_of_json - start_of_json;
                    string json = filestring.Substring(start_of_json, length_of_json);

                    // Null JSON values and keys that ISFAttributes has no member for are skipped
                    // rather than failing the parse.
                    JsonSerializerSettings jsonSettings = new JsonSerializerSettings {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore,
                    };
                    ISFAttributes attribs = JsonConvert.DeserializeObject<ISFAttributes>(json, jsonSettings);
                    attribs?.NormalizeAudioTag();
                    attribs?.NormalizeOutputTag();
                    // Mark receives the raw GLSL after the JSON block, before any stripping or
                    // header insertion.
                    IsfSoundKnobAnalysis.Mark(attribs, filestring.Substring(end_of_json + 2));

                    string original_body = filestring.Substring(end_of_json + 2);
                    // The original_body text is never changed. Every later step works on this
                    // stripped copy.
                    string body = StripHostDeclarations(original_body, attribs?.UsesHits() ?? false);

                    LsAudioMode parsedAudioMode = attribs?.GetAudioMode() ?? LsAudioMode.None;
                    LsOutputMode parsedOutputMode = attribs?.GetOutputMode() ?? LsOutputMode.Default;
                    // in_vars is built once and reused in the vertex header, so both stages
                    // declare identical uniforms.
                    string in_vars = CreateVaryingText(attribs.INPUTS, parsedAudioMode, parsedOutputMode, attribs?.UsesMasks() ?? false, attribs?.UsesHits() ?? false);
                    // Each Insert(0, ...) lands before the previous one. The final fragment order
                    // is therefore frag_header, the isf_FragNormCoord input, in_vars, then the
                    // shader body.
                    body = body.Insert(0, in_vars);

                    // This input matches the "out vec2 isf_FragNormCoord" in both vertex header
                    // variants, which links the two stages.
                    body = body.Insert(0, "in vec2 isf_FragNormCoord;" + Environment.NewLine);

                    // The vertex source is looked for beside the shader under the same name, e.g.
                    // "shaders/wave.fs" gives "shaders/wave.vs".
                    string src_vert = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".vs");
                    // Stays empty when there is no .vs file. ISFDataSrc stores it that way, so the
                    // source overload later builds the generated main.
                    string body_vert = "";


                    string final_vertexShader = "";
                    // With a .vs file, the user code provides main, and the header supplies the
                    // VERTEXDATA input, the varying and the isf_vertShaderInit definition for it
                    // to call.
                    if (File.Exists(src_vert)) {
                        body_vert = File.ReadAllText(src_vert);
                        string useHeader = "#version 400" + Environment.NewLine + Environment.NewLine +
                                "precision highp float;" + Environment.NewLine +
                                "precision highp int;" + Environment.NewLine +
                                "in vec4 VERTEXDATA;" + Environment.NewLine +
                                "void isf_vertShaderInit();" + Environment.NewLine +
                                "out vec2 isf_FragNormCoord;" + Environment.NewLine + Environment.NewLine +
                                in_vars + Environment.NewLine +
                                ISFVertInitFunc;

                        // The .vs body is stripped of the host uniforms as well, because in_vars
                        // in the header declares them again.
                        final_vertexShader = StripHostDeclarations(body_vert, attribs?.UsesHits() ?? false).Insert(0, useHeader);
                    } else {
                        // Without a .vs file, mainInitFunc supplies a main that only runs
                        // isf_vertShaderInit.
                        final_vertexShader = "#version 400" + Environment.NewLine + Environment.NewLine +
                                "precision highp float;" + Environment.NewLine +
                                "precision highp int;" + Environment.NewLine +
                                "in vec4 VERTEXDATA;" + Environment.NewLine +
                                "void isf_vertShaderInit();	" + Environment.NewLine +
                                "out vec2 isf_FragNormCoord;" + Environment.NewLine +
                                in_vars + Environment.NewLine +
                                ISFVertInitFunc + Environment.NewLine +
                                mainInitFunc;
                    }

                    body = RenameVariablesFragment(body);
                    // In RgbWww mode no output is declared here and gl_FragColor is not
                    // redirected. In every other mode the macro makes "out vec4 gl_FragColor"
                    // declare isf_FragColor, and each gl_FragColor write goes there.
                    string header = parsedOutputMode == LsOutputMode.RgbWww
                        ? string.Empty
                        : "#define gl_FragColor isf_FragColor" + Environment.NewLine +
                            "out vec4 gl_FragColor;" + Environment.NewLine + Environment.NewLine;

                    // The fragment header is built from the version line, the output header, the
                    // _ls_fragCoord macro and the texture sampling helpers, in that order.
                    string frag_header = "#version 400" + Environment.NewLine + Environment.NewLine +
                            header +
                            ISF_FragCoordCompat + Environment.NewLine + ISF_IMAGE_Functions + Environment.NewLine;

                    body = body.Insert(0, frag_header);

                    // The rename runs on the complete vertex source, header included, so user
                    // calls to vv_vertShaderInit resolve to the header's function.
                    final_vertexShader = RenameVariablesVertex(final_vertexShader);

                    // Keeps the unprocessed file text and .vs text with a new Guid, so the source
                    // overload can rebuild the same output later. Each call creates a fresh Guid.
                    isfDataSrc = new ISFDataSrc(filestring, body_vert, Guid.NewGuid());
                    isfDataOut = new ISFDataOut(body, final_vertexShader, attribs);

                    return true;
                } catch {
                }
            }

            return false;
        }

        /// <summary>
        /// Reruns the file pipeline from stored sources without touching the disk. A null src, or
        /// any exception, yields null.
        /// </summary>
        public static ISFDataOut Parse(ISFDataSrc src) {
            if (src == null) {
                return null;
            }

            try {
                string filestring = src.FragmentShaderSrc;

                // A null FragmentShaderSrc throws here, and the catch returns null.
                int start_of_json = filestring.IndexOf("/*") + 2;
                int end_of_json = filestring.IndexOf("*/");
                int length_of_json = end_of_json - start_of_json;
                string json = filestring.Substring(start_of_json, length_of_json);

                JsonSerializerSettings jsonSettings = new JsonSerializerSettings {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                };
                ISFAttributes attribs = JsonConvert.DeserializeObject<ISFAttributes>(json, jsonSettings);
                attribs?.NormalizeAudioTag();
                attribs?.NormalizeOutputTag();
                IsfSoundKnobAnalysis.Mark(attribs, filestring.Substring(end_of_json + 2));

                string original_body = filestring.Substring(end_of_json + 2);
                string body = StripHostDeclarations(original_body, attribs?.UsesHits() ?? false);

                LsAudioMode parsedAudioMode = attribs?.GetAudioMode() ?? LsAudioMode.None;
                LsOutputMode parsedOutputMode = attribs?.GetOutputMode() ?? LsOutputMode.Default;
                string in_vars = CreateVaryingText(attribs.INPUTS, parsedAudioMode, parsedOutputMode, attribs?.UsesMasks() ?? false, attribs?.UsesHits() ?? false);
                body = body.Insert(0, in_vars);

                body = body.Insert(0, "in vec2 isf_FragNormCoord;" + Environment.NewLine);

                string vertexSrc = src.VertexShaderSrc;


                string final_vertexShader = "";
                // An empty or null VertexShaderSrc takes the generated-main branch, like a missing
                // .vs file in the file overload.
                if (!string.IsNullOrEmpty(vertexSrc)) {
                    string useHeader = "#version 400" + Environment.NewLine + Environment.NewLine +
                            "precision highp float;" + Environment.NewLine +
                            "precision highp int;" + Environment.NewLine +
                            "in vec4 VERTEXDATA;" + Environment.NewLine +
                            "void isf_vertShaderInit();" + Environment.NewLine +
                            "out vec2 isf_FragNormCoord;" + Environment.NewLine + Environment.NewLine +
                            in_vars + Environment.NewLine +
                            ISFVertInitFunc;

                    final_vertexShader = StripHostDeclarations(vertexSrc, attribs?.UsesHits() ?? false).Insert(0, useHeader);
                } else {
                    final_vertexShader = "#version 400" + Environment.NewLine + Environment.NewLine +
                            "precision highp float;" + Environment.NewLine +
                            "precision highp int;" + Environment.NewLine +
                            "in vec4 VERTEXDATA;" + Environment.NewLine +
                            "void isf_vertShaderInit();	" + Environment.NewLine +
                            "out vec2 isf_FragNormCoord;" + Environment.NewLine +
                            in_vars + Environment.NewLine +
                            ISFVertInitFunc + Environment.NewLine +
                            mainInitFunc;
                }

                body = RenameVariablesFragment(body);

                string header = parsedOutputMode == LsOutputMode.RgbWww
                    ? string.Empty
                    : "#define gl_FragColor isf_FragColor" + Environment.NewLine +
                        "out vec4 gl_FragColor;" + Environment.NewLine + Environment.NewLine;

                string frag_header = "#version 400" + Environment.NewLine + Environment.NewLine +
                        header +
                        ISF_FragCoordCompat + Environment.NewLine + ISF_IMAGE_Functions + Environment.NewLine;

                body = body.Insert(0, frag_header);

                final_vertexShader = RenameVariablesVertex(final_vertexShader);

                // Unlike the file overload, no ISFDataSrc is produced; the caller keeps the src it
                // passed in.
                return new ISFDataOut(body, final_vertexShader, attribs);
            } catch {
            }

            return null;
        }

        /// <summary>
        /// Concatenates the four helper sets into one text with no separator added, so each set
        /// must end in a way that lets the next declaration follow.
        /// </summary>
        static string ISF_IMAGE_Functions {
            get {
                return ISFGLMacro2D_GL3 + ISFGLMacro2DBias_GL3 + ISFGLMacro2DRect_GL3 + ISFGLMacro2DRectBias_GL3;
            }
        }

        /// <summary>
        /// Maps pixel-space vertices to clip space with the column-major matrix, giving x' = 2x/w -
        /// 1. For example, RENDERSIZE 1920x1080 and vertex x=960 give 0, so isf_FragNormCoord.x =
        /// 0.5. In preview with a 1920x1080 comp, layer offset (100,50) and RENDERSIZE 400x300,
        /// comp pixel (300,200) maps back to (200,150)/(400,300) = (0.5,0.5).
        /// </summary>
        readonly static string ISFVertInitFunc =
            "void isf_vertShaderInit(void){" + Environment.NewLine + Environment.NewLine +
            "//\tgl_Position should be equal to gl_ProjectionMatrix * gl_ModelViewMatrix * gl_Vertex	" + Environment.NewLine +
            // Added by LightStream: in Preview Mode the projection maps onto the comp viewport
            // (LS_FRAGXFORM.wz = the comp canvas size) and isf_FragNormCoord is mapped back to the layer.
            // With LS_PREVIEW false the original math is kept.
            "vec2 _lsVSize = LS_PREVIEW ? LS_FRAGXFORM.wz : RENDERSIZE;" + Environment.NewLine +
            "mat4 projectionMatrix = mat4(2./ _lsVSize.x, 0., 0., -1., " + Environment.NewLine +
            "0., 2./ _lsVSize.y, 0., -1.,  " + Environment.NewLine +
            "0., 0., -1., 0.,    " + Environment.NewLine +
            "0., 0., 0., 1.);" + Environment.NewLine +
            "gl_Position = VERTEXDATA* projectionMatrix;" + Environment.NewLine +
            "isf_FragNormCoord = vec2((gl_Position.x+1.0)/2.0, (gl_Position.y+1.0)/2.0);" + Environment.NewLine +
            "#ifdef VULKAN_BACKEND" + Environment.NewLine +
            "isf_FragNormCoord.y = 1.0 - isf_FragNormCoord.y;" + Environment.NewLine +
            "#endif" + Environment.NewLine +
            "if (LS_PREVIEW) isf_FragNormCoord = (isf_FragNormCoord * _lsVSize - LS_FRAGXFORM.xy) / RENDERSIZE;" + Environment.NewLine +
            "vec2 isf_fragCoord = floor(isf_FragNormCoord * RENDERSIZE);" + Environment.NewLine +
            "}" + Environment.NewLine + Environment.NewLine;

        /// <summary>
        /// Used only when there is no separate vertex source; a user .vs must provide its own main.
        /// </summary>
        readonly static string mainInitFunc =
            "void main(void) {" + Environment.NewLine +
            "isf_vertShaderInit();" + Environment.NewLine +
            "}" + Environment.NewLine;

        /// <summary>
        /// The array order sets the declaration order. StandardDeclarationRegex lists the same
        /// eight names, so a uniform added here must be added there too, or a shader that declares
        /// it gets a duplicate declaration.
        /// </summary>
        public static readonly (string type, string name)[] StandardUniforms = {
            ("int", "PASSINDEX"),
            ("vec2", "RENDERSIZE"),
            ("float", "TIME"),
            ("float", "TIMEDELTA"),
            ("vec4", "DATE"),
            ("int", "FRAMEINDEX"),
            // Added by LightStream: layer-position mode, always declared because the ISF vertex init
            // and _ls_fragCoord reference them.
            ("bool", "LS_PREVIEW"),
            ("vec4", "LS_FRAGXFORM"),
        };

        /// <summary>
        /// Multiline lets ^ match at every line start. The pattern accepts an optional precision
        /// qualifier and any type word, and captures the name for the replacement comment.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex HitsDeclarationRegex =
            new System.Text.RegularExpressions.Regex(
                @"^[ \t]*uniform\s+(?:(?:lowp|mediump|highp)\s+)?\w+\s+(?<name>LS_HITS|LS_HIT_N2|LS_HIT_N)\s*;",
                System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Matches the same eight names as StandardUniforms, with the same line form as
        /// HitsDeclarationRegex.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex StandardDeclarationRegex =
            new System.Text.RegularExpressions.Regex(
                @"^[ \t]*uniform\s+(?:(?:lowp|mediump|highp)\s+)?\w+\s+(?<name>PASSINDEX|RENDERSIZE|TIME|TIMEDELTA|DATE|FRAMEINDEX|LS_PREVIEW|LS_FRAGXFORM)\s*;",
                System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);

        // Added by LightStream: gl_FragCoord under the Vulkan backend, made layer-local through LS_FRAGXFORM
        // with y flipped against the comp height (preview) or RENDERSIZE.y; z and w pass through.
        static readonly string ISF_FragCoordCompat =
            "#ifdef VULKAN_BACKEND" + Environment.NewLine +
            "#define _ls_fragCoord vec4(gl_FragCoord.x - LS_FRAGXFORM.x, (LS_PREVIEW ? LS_FRAGXFORM.z : RENDERSIZE.y) - gl_FragCoord.y - LS_FRAGXFORM.y, gl_FragCoord.z, gl_FragCoord.w)" + Environment.NewLine +
            "#else" + Environment.NewLine +
            "#define _ls_fragCoord gl_FragCoord" + Environment.NewLine +
            "#endif" + Environment.NewLine;

        /// <summary>
        /// samplerImgRect.xy is an offset and .zw a scale applied to loc/samplerImgSize. For
        /// example, loc (50,25), size (100,100) and rect (0,0,1,1) sample (0.5,0.25), or (0.5,0.75)
        /// with samplerFlip set, since y becomes rect.w - 0.25.
        /// </summary>
        readonly static string ISFGLMacro2D_GL3 =
            "vec4 VVSAMPLER_2DBYPIXEL(sampler2D sampler, vec4 samplerImgRect, vec2 samplerImgSize, bool samplerFlip, vec2 loc)" + Environment.NewLine +
            "{	" + Environment.NewLine +
            " return (samplerFlip)  " + Environment.NewLine +
            "? texture(sampler, vec2(((loc.x / samplerImgSize.x * samplerImgRect.z) + samplerImgRect.x), (samplerImgRect.w - (loc.y / samplerImgSize.y * samplerImgRect.w) + samplerImgRect.y)))" + Environment.NewLine +
            ": texture(sampler, vec2(((loc.x / samplerImgSize.x * samplerImgRect.z) + samplerImgRect.x), ((loc.y / samplerImgSize.y * samplerImgRect.w) + samplerImgRect.y)));" + Environment.NewLine +
            "}	" +
            "vec4 VVSAMPLER_2DBYNORM(sampler2D sampler, vec4 samplerImgRect, vec2 samplerImgSize, bool samplerFlip, vec2 normLoc)" + Environment.NewLine +
            "{	" + Environment.NewLine +
            "vec4 returnMe = VVSAMPLER_2DBYPIXEL(sampler, samplerImgRect, samplerImgSize, samplerFlip, vec2(normLoc.x * samplerImgSize.x, normLoc.y * samplerImgSize.y));" + Environment.NewLine +
            "return returnMe;	" + Environment.NewLine +
            "}	";

        /// <summary>
        /// Same mapping as the plain 2D pair, with bias passed on to texture().
        /// </summary>
        readonly static string ISFGLMacro2DBias_GL3 =
            "vec4 VVSAMPLER_2DBYPIXEL(sampler2D sampler, vec4 samplerImgRect, vec2 samplerImgSize, bool samplerFlip, vec2 loc, float bias)" + Environment.NewLine +
            "{	" + Environment.NewLine +
            "return (samplerFlip)    " + Environment.NewLine +
            "? texture(sampler, vec2(((loc.x / samplerImgSize.x * samplerImgRect.z) + samplerImgRect.x), (samplerImgRect.w - (loc.y / samplerImgSize.y * samplerImgRect.w) + samplerImgRect.y)), bias)   " + Environment.NewLine +
            ": texture(sampler, vec2(((loc.x / samplerImgSize.x * samplerImgRect.z) + samplerImgRect.x), ((loc.y / samplerImgSize.y * samplerImgRect.w) + samplerImgRect.y)), bias);	" + Environment.NewLine +
            "}	" + Environment.NewLine +
            "vec4 VVSAMPLER_2DBYNORM(sampler2D sampler, vec4 samplerImgRect, vec2 samplerImgSize, bool samplerFlip, vec2 normLoc, float bias)" + Environment.NewLine +
            "{	" + Environment.NewLine +
            "vec4 returnMe = VVSAMPLER_2DBYPIXEL(sampler, samplerImgRect, samplerImgSize, samplerFlip, vec2(normLoc.x * samplerImgSize.x, normLoc.y * samplerImgSize.y), bias);	" + Environment.NewLine +
            "return returnMe;	" + Environment.NewLine +
            "}	" + Environment.NewLine;

        /// <summary>
        /// Unlike the 2D pair, BYNORM scales normLoc by samplerImgRect.zw rather than
        /// samplerImgSize before handing it to BYPIXEL.
        /// </summary>
        readonly static string ISFGLMacro2DRect_GL3 =
            Environment.NewLine +
            "vec4 VVSAMPLER_2DRECTBYPIXEL(sampler2DRect sampler, vec4 samplerImgRect, vec2 samplerImgSize, bool samplerFlip, vec2 loc)" + Environment.NewLine +
            "{	" + Environment.NewLine +
            "return (samplerFlip)    " + Environment.NewLine +
            "? texture(sampler, vec2(((loc.x / samplerImgSize.x * samplerImgRect.z) + samplerImgRect.x), (samplerImgRect.w - (loc.y / samplerImgSize.y * samplerImgRect.w) + samplerImgRect.y))) " + Environment.NewLine +
            ": texture(sampler, vec2(((loc.x / samplerImgSize.x * samplerImgRect.z) + samplerImgRect.x), ((loc.y / samplerImgSize.y * samplerImgRect.w) + samplerImgRect.y)));	" + Environment.NewLine +
            "}	" + Environment.NewLine +
            "vec4 VVSAMPLER_2DRECTBYNORM(sampler2DRect sampler, vec4 samplerImgRect, vec2 samplerImgSize, bool samplerFlip, vec2 normLoc)" + Environment.NewLine +
            "{	" + Environment.NewLine +
            "vec4 returnMe = VVSAMPLER_2DRECTBYPIXEL(sampler, samplerImgRect, samplerImgSize, samplerFlip, vec2(normLoc.x * samplerImgRect.z, normLoc.y * samplerImgRect.w));	" + Environment.NewLine +
            "return returnMe;	" + Environment.NewLine +
            "}	" + Environment.NewLine;

        /// <summary>
        /// Adds the overloads that take a trailing float, so calls written with a bias argument
        /// resolve against sampler2DRect.
        /// </summary>
        readonly static string ISFGLMacro2DRectBias_GL3 =
            Environment.NewLine +
            "vec4 VVSAMPLER_2DRECTBYPIXEL(sampler2DRect sampler, vec4 samplerImgRect, vec2 samplerImgSize, bool samplerFlip, vec2 loc, float bias)" + Environment.NewLine +
            "{	" + Environment.NewLine +
            "return (samplerFlip)    " + Environment.NewLine +
            "? texture(sampler, vec2(((loc.x / samplerImgSize.x * samplerImgRect.z) + samplerImgRect.x), (samplerImgRect.w - (loc.y / samplerImgSize.y * samplerImgRect.w) + samplerImgRect.y))) " + Environment.NewLine +
            ": texture(sampler, vec2(((loc.x / samplerImgSize.x * samplerImgRect.z) + samplerImgRect.x), ((loc.y / samplerImgSize.y * samplerImgRect.w) + samplerImgRect.y)));	" + Environment.NewLine +
            "}" + Environment.NewLine +
            "vec4 VVSAMPLER_2DRECTBYNORM(sampler2DRect sampler, vec4 samplerImgRect, vec2 samplerImgSize, bool samplerFlip, vec2 normLoc, float bias)" + Environment.NewLine +
            "{	" + Environment.NewLine +
            "vec4 returnMe = VVSAMPLER_2DRECTBYPIXEL(sampler, samplerImgRect, samplerImgSize, samplerFlip, vec2(normLoc.x * samplerImgRect.z, normLoc.y * samplerImgRect.w), bias);	" + Environment.NewLine +
            "return returnMe;	" + Environment.NewLine +
            "}" + Environment.NewLine;
    }

    /// <summary>
    /// Holds one pass entry. WIDTH and HEIGHT are kept as strings rather than numbers.
    /// </summary>
    public class ISFPass {
        public string TARGET { get; set; }
        public bool PERSISTENT { get; set; }
        public bool FLOAT { get; set; }
        public string WIDTH { get; set; }
        public string HEIGHT { get; set; }
        public string DESCRIPTION { get; set; }
    }
}
