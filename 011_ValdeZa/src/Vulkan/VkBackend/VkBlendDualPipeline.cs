/*
 * Composites one layer (the top) onto an accumulator (the bottom) in two colour targets at once,
 * through one Vulkan graphics pipeline whose GLSL sources are embedded as string constants. Create
 * compiles both shaders and builds the descriptor set layout, descriptor pool, pipeline layout and
 * pipeline for a given render pass. Draw then binds a descriptor set holding four textures (top
 * RGB, bottom RGB, top W, bottom W), pushes 32 bytes of mode, opacity, target rectangle and colour
 * flags, and draws six vertices. Descriptor sets are cached under the four texture ids, and the
 * context's texture-eviction callback removes any cached set that uses an evicted id. Create must
 * succeed before Draw does anything, and Destroy releases everything so that Create can run again.
 */
using System;
using System.Runtime.CompilerServices;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Pipeline for DualScene blend passes.
    /// Blends the top layer onto the bottom accumulator in two targets at once: the RGB slot and the W slot.
    /// Textures hold premultiplied colour; each blend mode works on straight colour internally and writes premultiplied colour.
    /// Uses the same blend modes as VkBlendPipeline.
    /// </summary>
    internal sealed class VkBlendDualPipeline : IDisposable
    {
        /// <summary>
        /// Eight 4-byte slots that match the shader's PushConstants block: blendMode, opacity, four
        /// rectangle edges, colorFlags and one padding float. Draw writes exactly this many bytes,
        /// so the C# layout and both GLSL blocks must change together.
        /// </summary>
        private const uint PushConstantSize = 32;
        /// <summary>
        /// Caps how many distinct four-id combinations can hold a cached descriptor set at the same
        /// time. The pool is sized to this many sets times four combined image samplers, so the
        /// 257th live combination fails to allocate.
        /// </summary>
        private const int MaxDescriptorSets = 256;

        /// <summary>
        /// Supplies the Vulkan API and device, the shader compiler and module factory, the pipeline
        /// cache, and the eviction, deferred-free and diagnostics hooks used below.
        /// </summary>
        private readonly VkContext _ctx;
        /// <summary>
        /// Every Vulkan handle field below is zero until Create builds it, and Destroy resets each
        /// one to default after destroying it, so a second Destroy skips them all.
        /// </summary>
        private Silk.NET.Vulkan.PipelineLayout _pipelineLayout;
        /// <summary>
        /// A non-zero handle here is the only thing IsValid checks and the only thing Draw's first
        /// guard checks. A failed shader compile in Create leaves it at zero.
        /// </summary>
        private Silk.NET.Vulkan.Pipeline _pipeline;
        private Silk.NET.Vulkan.ShaderModule _vertModule;
        private Silk.NET.Vulkan.ShaderModule _fragModule;
        private DescriptorSetLayout _descriptorSetLayout;
        /// <summary>
        /// Created with FreeDescriptorSetBit so that single sets can be handed back one by one when
        /// a texture is evicted, instead of only by resetting the whole pool.
        /// </summary>
        private Silk.NET.Vulkan.DescriptorPool _descriptorPool;
        /// <summary>
        /// Set only by Dispose. Calling Destroy on its own does not set it, which is why Create can
        /// be called again after a Destroy.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The key order is topRgbId, botRgbId, topWId, botWId, so swapping top and bottom gives a
        /// different entry. Each value holds the views and samplers that were passed on the first
        /// Draw with that key. Because it is a ConcurrentDictionary, the enumeration in
        /// EvictDescriptorSet does not throw if entries are added or removed during it.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(int topRgbId, int botRgbId, int topWId, int botWId), Silk.NET.Vulkan.DescriptorSet> _descriptorCache =
            new System.Collections.Concurrent.ConcurrentDictionary<(int, int, int, int), Silk.NET.Vulkan.DescriptorSet>();

        /// <summary>
        /// The delegate is created once in the constructor, so the same instance is passed to every
        /// RegisterTextureEviction and UnregisterTextureEviction call.
        /// </summary>
        private readonly System.Action<int> _evictionCallback;

        // =====================================================================
        //  SHADER SOURCES (#version 450 for shaderc)
        //  Статические строки вместо File.ReadAllText: runtime-чтение с неверного
        //  пути в публикации возвращало "" → shader compile failed → смешивание
        //  рисовало «Нормальный» (RenderCounter=0).
        // =====================================================================

        // ── Vertex shader (blend_dual_vertex.glsl) ──
        internal const string VertexShaderSource = """
#version 450

layout(push_constant) uniform PushConstants
{
    int   blendMode;
    float opacity;
    float rectLeft;
    float rectTop;
    float rectRight;
    float rectBottom;
    int   colorFlags;   // 1 — верх из sRGB в линейный, 2 — итог в sRGB
    float _pad1;
} pc;

layout(location = 0) out vec2 fragTopUV;
layout(location = 1) out vec2 fragBotUV;

void main()
{
    vec2 uvs[6] = vec2[](
        vec2(0.0, 0.0),
        vec2(1.0, 0.0),
        vec2(1.0, 1.0),
        vec2(1.0, 1.0),
        vec2(0.0, 1.0),
        vec2(0.0, 0.0)
    );

    vec2 uv = uvs[gl_VertexIndex];

    float x = mix(pc.rectLeft, pc.rectRight, uv.x);
    float y = mix(pc.rectTop, pc.rectBottom, uv.y);

    gl_Position = vec4(x * 2.0 - 1.0, y * 2.0 - 1.0, 0.0, 1.0);

    fragTopUV = uv;
    fragBotUV = vec2(x, y);
}

""";

        // ── Fragment shader (blend_dual_fragment.glsl) ──
        // Модифицирован для RenderPassDual: слой смешивается с накопителем сразу в двух
        // выходах — RGB и W (цвет премультиплицирован). Копия из VkBlendPipeline.Shaders.cs с адаптацией.
        internal const string FragmentShaderSource = """
#version 450

layout(push_constant) uniform PushConstants
{
    int   blendMode;
    float opacity;
    float rectLeft;
    float rectTop;
    float rectRight;
    float rectBottom;
    int   colorFlags;   // 1 — верх из sRGB в линейный, 2 — итог в sRGB
    float _pad1;
} pc;

layout(set = 0, binding = 0) uniform sampler2D inputTextureTopRgb;
layout(set = 0, binding = 1) uniform sampler2D inputTextureBotRgb;
layout(set = 0, binding = 2) uniform sampler2D inputTextureTopW;
layout(set = 0, binding = 3) uniform sampler2D inputTextureBotW;

layout(location = 0) in vec2 fragTopUV;
layout(location = 1) in vec2 fragBotUV;
layout(location = 0) out vec4 FragColorRgb;
layout(location = 1) out vec4 FragColorW;

// ── Constants & helpers ──

const float kEps = 1e-6;

vec3 toStraight(vec4 p) {
    return (p.a > kEps) ? max(p.rgb / p.a, 0.0) : vec3(0.0);
}

vec4 applyFactor(vec4 p, float f) { return vec4(p.rgb * f, p.a * f); }

float alphaOver(float As, float Ad) { return As + Ad * (1.0 - As); }

// ── Blend mode functions (mirrors VkBlendPipeline.Shaders.cs) ──

vec4 Normal(vec4 base, vec4 blend, float opacity)
{
    if (base.a <= kEps)
        return blend * opacity;

    blend *= opacity;
    return blend + base * (1.0 - blend.a);
}

vec4 Multiply(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = Cs * Cd;
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float overlay1(float base, float blend)
{
    return (base < 0.5)
           ? (2.0 * base * blend)
           : (1.0 - 2.0 * (1.0 - base) * (1.0 - blend));
}

vec4 Overlay(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F;
    F.r = (Cd.r < 0.5) ? 2.0 * Cd.r * Cs.r : 1.0 - 2.0 * (1.0 - Cd.r) * (1.0 - Cs.r);
    F.g = (Cd.g < 0.5) ? 2.0 * Cd.g * Cs.g : 1.0 - 2.0 * (1.0 - Cd.g) * (1.0 - Cs.g);
    F.b = (Cd.b < 0.5) ? 2.0 * Cd.b * Cs.b : 1.0 - 2.0 * (1.0 - Cd.b) * (1.0 - Cs.b);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendDifference(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = abs(Cd - Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float screen1(float Cd, float Cs) { return 1.0 - (1.0 - Cd) * (1.0 - Cs); }
vec3 screenVec3(vec3 Cd, vec3 Cs)
{
    return vec3(screen1(Cd.r, Cs.r), screen1(Cd.g, Cs.g), screen1(Cd.b, Cs.b));
}

vec4 blendScreen(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = screenVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendLighten(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = max(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float colorDodge1(float Cd, float Cs)
{
    if (Cs >= 1.0 - kEps) return (Cd <= kEps) ? 0.0 : 1.0;
    return clamp(Cd / (1.0 - Cs), 0.0, 1.0);
}
vec3 colorDodgeVec3(vec3 Cd, vec3 Cs)
{
    return vec3(colorDodge1(Cd.r, Cs.r), colorDodge1(Cd.g, Cs.g), colorDodge1(Cd.b, Cs.b));
}

float colorBurn1(float Cd, float Cs)
{
    if (Cs <= kEps) return (Cd >= 1.0 - kEps) ? 1.0 : 0.0;
    return clamp(1.0 - (1.0 - Cd) / Cs, 0.0, 1.0);
}
vec3 colorBurnVec3(vec3 Cd, vec3 Cs)
{
    return vec3(colorBurn1(Cd.r, Cs.r), colorBurn1(Cd.g, Cs.g), colorBurn1(Cd.b, Cs.b));
}

vec4 blendColorDodge(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = colorDodgeVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendColorBurn(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = colorBurnVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float vividLight1(float Cd, float Cs)
{
    if (Cs <= kEps) return colorBurn1(Cd, 0.0);
    if (Cs >= 1.0 - kEps) return colorDodge1(Cd, 1.0);
    return (Cs < 0.5) ? colorBurn1(Cd, 2.0 * Cs) : colorDodge1(Cd, 2.0 * (Cs - 0.5));
}
vec3 vividLightVec(vec3 Cd, vec3 Cs)
{
    return vec3(vividLight1(Cd.r, Cs.r), vividLight1(Cd.g, Cs.g), vividLight1(Cd.b, Cs.b));
}

vec4 blendVividLight(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = vividLightVec(Cd, Cs);
    F.r = (Cs.r <= kEps) ? 0.0 : (Cs.r >= 1.0 - kEps) ? 1.0 : F.r;
    F.g = (Cs.g <= kEps) ? 0.0 : (Cs.g >= 1.0 - kEps) ? 1.0 : F.g;
    F.b = (Cs.b <= kEps) ? 0.0 : (Cs.b >= 1.0 - kEps) ? 1.0 : F.b;
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float linearBurn1(float Cd, float Cs) { return max(Cd + Cs - 1.0, 0.0); }
vec3 linearBurnVec3(vec3 Cd, vec3 Cs) { return max(Cd + Cs - vec3(1.0), vec3(0.0)); }

vec4 blendLinearBurn(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = linearBurnVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float linearDodge1(float Cd, float Cs) { return min(Cd + Cs, 1.0); }
vec3 linearDodgeVec3(vec3 Cd, vec3 Cs) { return min(Cd + Cs, vec3(1.0)); }

vec4 blendLinearDodge(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = linearDodgeVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float linearLight1(float Cd, float Cs)
{
    return (Cs < 0.5) ? linearBurn1(Cd, 2.0 * Cs) : linearDodge1(Cd, 2.0 * (Cs - 0.5));
}
vec3 linearLightVec3(vec3 Cd, vec3 Cs)
{
    return vec3(linearLight1(Cd.r, Cs.r), linearLight1(Cd.g, Cs.g), linearLight1(Cd.b, Cs.b));
}

vec4 blendLinearLight(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = linearLightVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendHardMix(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 vivid = vividLightVec(Cd, Cs);
    vec3 F = step(vec3(0.5), vivid);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 Mask(vec4 base, vec4 blend, float opacity)
{
    float f = mix(1.0, blend.a, opacity);
    return applyFactor(base, f);
}

vec4 MaskInverse(vec4 base, vec4 blend, float opacity)
{
    float f = mix(1.0, 1.0 - blend.a, opacity);
    return applyFactor(base, f);
}

float lumaStraight(vec4 premul)
{
    return (premul.a > kEps) ? dot(premul.rgb / premul.a, vec3(0.299, 0.587, 0.114)) : 0.0;
}

vec4 LumaMask(vec4 base, vec4 blend, float opacity)
{
    float lum = lumaStraight(blend);
    float mask = lum * blend.a;
    float f = mix(1.0, mask, opacity);
    return vec4(base.rgb * f, base.a * f);
}

vec4 LumaMaskInverse(vec4 base, vec4 blend, float opacity)
{
    float lum = lumaStraight(blend);
    float mask = lum * blend.a;
    float f = mix(1.0, 1.0 - mask, opacity);
    return vec4(base.rgb * f, base.a * f);
}

vec4 srcOver(vec4 dst, vec4 src)
{
    return src + dst * (1.0 - src.a);
}

float rand01(vec2 p)
{
    vec3 x = fract(vec3(p.xy, p.x + p.y) * 0.1031);
    x += dot(x, x.yzx + 33.33);
    return fract((x.x + x.y) * x.z);
}

vec4 blendDissolve(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;

    float thresh = blend.a * opacity;
    float r = rand01(gl_FragCoord.xy);
    return (r < thresh) ? srcOver(base, blend) : base;
}

vec4 blendDarken(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = min(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendDarkerColor(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    float lumB = dot(Cd, vec3(0.299, 0.587, 0.114));
    float lumS = dot(Cs, vec3(0.299, 0.587, 0.114));
    vec3 F = (lumS < lumB) ? Cs : Cd;
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec3 addPremult(vec3 Dp, vec3 Sp, float Ap)
{
    return min(Dp + Sp, vec3(Ap));
}

vec4 blendAdd(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 Sp = Cs * As;
    vec3 Dp = Cd * Ad;
    float Ap = As + Ad - As * Ad;
    vec3 Cp = addPremult(Dp, Sp, Ap);
    return vec4(Cp, Ap);
}

float softLight1(float Cd, float Cs)
{
    return (Cs < 0.5)
         ? (2.0 * Cd * Cs + Cd * Cd * (1.0 - 2.0 * Cs))
         : (sqrt(Cd) * (2.0 * Cs - 1.0) + 2.0 * Cd * (1.0 - Cs));
}
vec3 softLightVec3(vec3 Cd, vec3 Cs)
{
    return vec3(softLight1(Cd.r, Cs.r), softLight1(Cd.g, Cs.g), softLight1(Cd.b, Cs.b));
}

vec4 blendSoftLight(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = softLightVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float overlayHard(float base, float blend) { return overlay1(blend, base); }
vec3 hardLightVec3(vec3 Cd, vec3 Cs)
{
    return vec3(overlayHard(Cd.r, Cs.r), overlayHard(Cd.g, Cs.g), overlayHard(Cd.b, Cs.b));
}

vec4 blendHardLight(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = hardLightVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

float pinLight1(float Cd, float Cs)
{
    return (Cs < 0.5) ? min(Cd, 2.0 * Cs) : max(Cd, 2.0 * (Cs - 0.5));
}
vec3 pinLightVec3(vec3 Cd, vec3 Cs)
{
    return vec3(pinLight1(Cd.r, Cs.r), pinLight1(Cd.g, Cs.g), pinLight1(Cd.b, Cs.b));
}

vec4 blendPinLight(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = pinLightVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec3 exclusionVec3(vec3 Cd, vec3 Cs) { return Cd + Cs - 2.0 * Cd * Cs; }

vec4 blendExclusion(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = exclusionVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec3 subtractVec3(vec3 Cd, vec3 Cs) { return max(Cd - Cs, vec3(0.0)); }

vec4 blendSubtract(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = subtractVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec3 divideVec3(vec3 Cd, vec3 Cs) { return clamp(Cd / max(Cs, vec3(kEps)), 0.0, 1.0); }

vec4 blendDivide(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = divideVec3(Cd, Cs);
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

// ── HSL blend modes ──

float HueToRGB(float f1, float f2, float hue)
{
    if (hue < 0.0) hue += 1.0;
    else if (hue > 1.0) hue -= 1.0;
    float res;
    if ((6.0 * hue) < 1.0)
        res = f1 + (f2 - f1) * 6.0 * hue;
    else if ((2.0 * hue) < 1.0)
        res = f2;
    else if ((3.0 * hue) < 2.0)
        res = f1 + (f2 - f1) * ((2.0 / 3.0) - hue) * 6.0;
    else
        res = f1;
    return res;
}

vec3 RGBToHSL(vec3 color)
{
    vec3 hsl;
    float fmin = min(min(color.r, color.g), color.b);
    float fmax = max(max(color.r, color.g), color.b);
    float delta = fmax - fmin;
    hsl.z = (fmax + fmin) / 2.0;
    if (delta == 0.0)
    {
        hsl.x = 0.0;
        hsl.y = 0.0;
    }
    else
    {
        if (hsl.z < 0.5) hsl.y = delta / (fmax + fmin);
        else hsl.y = delta / (2.0 - fmax - fmin);
        float deltaR = (((fmax - color.r) / 6.0) + (delta / 2.0)) / delta;
        float deltaG = (((fmax - color.g) / 6.0) + (delta / 2.0)) / delta;
        float deltaB = (((fmax - color.b) / 6.0) + (delta / 2.0)) / delta;
        if (color.r == fmax) hsl.x = deltaB - deltaG;
        else if (color.g == fmax) hsl.x = (1.0 / 3.0) + deltaR - deltaB;
        else if (color.b == fmax) hsl.x = (2.0 / 3.0) + deltaG - deltaR;
        if (hsl.x < 0.0) hsl.x += 1.0;
        else if (hsl.x > 1.0) hsl.x -= 1.0;
    }
    return hsl;
}

vec3 HSLToRGB(vec3 hsl)
{
    vec3 rgb;
    if (hsl.y == 0.0)
    {
        rgb = vec3(hsl.z);
    }
    else
    {
        float f2;
        if (hsl.z < 0.5) f2 = hsl.z * (1.0 + hsl.y);
        else f2 = (hsl.z + hsl.y) - (hsl.y * hsl.z);
        float f1 = 2.0 * hsl.z - f2;
        rgb.r = HueToRGB(f1, f2, hsl.x + (1.0 / 3.0));
        rgb.g = HueToRGB(f1, f2, hsl.x);
        rgb.b = HueToRGB(f1, f2, hsl.x - (1.0 / 3.0));
    }
    return rgb;
}

vec3 BlendHue(vec3 base, vec3 blend)
{
    vec3 baseHSL = RGBToHSL(base);
    return HSLToRGB(vec3(RGBToHSL(blend).r, baseHSL.g, baseHSL.b));
}

float lum(vec3 c) { return dot(c, vec3(0.299, 0.587, 0.114)); }
float satHSL(vec3 c) { return max(c.r, max(c.g, c.b)) - min(c.r, min(c.g, c.b)); }

vec3 clipColor(vec3 c)
{
    float L = lum(c);
    float n = min(min(c.r, c.g), c.b);
    float x = max(max(c.r, c.g), c.b);
    if (n < 0.0) c = L + (c - L) * L / (L - n);
    if (x > 1.0) c = L + (c - L) * (1.0 - L) / (x - L);
    return clamp(c, 0.0, 1.0);
}

vec3 setLum(vec3 c, float Ldst) { return clipColor(c + (Ldst - lum(c))); }

vec3 setSat(vec3 c, float Snew)
{
    float cmin = min(c.r, min(c.g, c.b));
    float cmax = max(c.r, max(c.g, c.b));
    if (cmax - cmin <= kEps) return c;
    float cmid = c.r + c.g + c.b - cmin - cmax;
    float scale = Snew / (cmax - cmin);
    float newMax = Snew;
    float newMin = 0.0;
    float newMid = (cmid - cmin) * scale;
    vec3 res;
    res.r = (c.r == cmax) ? newMax : (c.r == cmin) ? newMin : newMid;
    res.g = (c.g == cmax) ? newMax : (c.g == cmin) ? newMin : newMid;
    res.b = (c.b == cmax) ? newMax : (c.b == cmin) ? newMin : newMid;
    return clipColor(res);
}

vec4 blendHue(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 Ch = BlendHue(Cd, Cs);
    Ch = setLum(Ch, lum(Cd));
    vec3 Sp = Ch * As;
    vec3 Dp = Cd * Ad;
    float Ar = As + Ad - As * Ad;
    vec3 Cr = (1.0 - As) * Dp + Sp;
    return vec4(Cr, Ar);
}

vec4 blendSaturation(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 Csat = setLum(setSat(Cd, satHSL(Cs)), lum(Cd));
    vec3 Sp = Csat * As;
    vec3 Dp = Cd * Ad;
    float Ar = As + Ad - As * Ad;
    vec3 Cr = (1.0 - As) * Dp + Sp;
    return vec4(Cr, Ar);
}

vec4 blendColor(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 F = setLum(Cs, lum(Cd));
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

vec4 blendLuminosity(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    vec3 Cl = setLum(Cd, lum(Cs));
    vec3 Sp = Cl * As;
    vec3 Dp = Cd * Ad;
    float Ar = As + Ad - As * Ad;
    vec3 Cr = (1.0 - As) * Dp + Sp;
    return vec4(Cr, Ar);
}

vec4 blendLighterColor(vec4 base, vec4 blend, float opacity)
{
    if (opacity <= 0.0 || blend.a <= kEps) return base;
    if (base.a <= kEps) return blend * opacity;

    float As = blend.a * opacity;
    float Ad = base.a;
    vec3 Cs = toStraight(blend);
    vec3 Cd = toStraight(base);
    float lumB = dot(Cd, vec3(0.299, 0.587, 0.114));
    float lumS = dot(Cs, vec3(0.299, 0.587, 0.114));
    vec3 F = (lumS > lumB) ? Cs : Cd;
    vec3 Dp = Cd * Ad;
    vec3 Sp = Cs * As;
    vec3 Cp = (1.0 - As) * Dp + (1.0 - Ad) * Sp + (As * Ad) * F;
    float Ap = As + Ad - As * Ad;
    return vec4(Cp, Ap);
}

// ── Blend mode dispatch (mirrors main() switch in VkBlendPipeline.Shaders.cs) ──

vec4 applyBlend(vec4 base, vec4 blend, float opacity, int blendMode)
{
    vec4 result = vec4(0.0);
    switch (blendMode)
    {
        case 0:   result = Normal(base, blend, opacity); break;
        case 10:  result = Multiply(base, blend, opacity); break;
        case 20:  result = Overlay(base, blend, opacity); break;
        case 31:  result = blendDifference(base, blend, opacity); break;
        case 32:  result = blendScreen(base, blend, opacity); break;
        case 33:  result = blendLighten(base, blend, opacity); break;
        case 34:  result = blendColorBurn(base, blend, opacity); break;
        case 35:  result = blendColorDodge(base, blend, opacity); break;
        case 36:  result = blendVividLight(base, blend, opacity); break;
        case 37:  result = blendLinearLight(base, blend, opacity); break;
        case 38:  result = blendLinearBurn(base, blend, opacity); break;
        case 39:  result = blendLinearDodge(base, blend, opacity); break;
        case 40:  result = blendHardMix(base, blend, opacity); break;
        case 50:  result = Mask(base, blend, opacity); break;
        case 60:  result = MaskInverse(base, blend, opacity); break;
        case 70:  result = LumaMask(base, blend, opacity); break;
        case 80:  result = LumaMaskInverse(base, blend, opacity); break;
        case 100: result = blendDissolve(base, blend, opacity); break;
        case 101: result = blendDarken(base, blend, opacity); break;
        case 102: result = blendDarkerColor(base, blend, opacity); break;
        case 103: result = blendAdd(base, blend, opacity); break;
        case 104: result = blendSoftLight(base, blend, opacity); break;
        case 105: result = blendHardLight(base, blend, opacity); break;
        case 106: result = blendPinLight(base, blend, opacity); break;
        case 107: result = blendExclusion(base, blend, opacity); break;
        case 108: result = blendSubtract(base, blend, opacity); break;
        case 109: result = blendDivide(base, blend, opacity); break;
        case 110: result = blendHue(base, blend, opacity); break;
        case 111: result = blendSaturation(base, blend, opacity); break;
        case 112: result = blendColor(base, blend, opacity); break;
        case 113: result = blendLuminosity(base, blend, opacity); break;
        case 114: result = blendLighterColor(base, blend, opacity); break;
        case -1:  result = blend * opacity; break;
        default:  result = Normal(base, blend, opacity); break;
    }
    return result;
}

// ── Main ──

// ── Смешивание в линейном свете ──
// Цвет в текстурах премультиплицирован: переводится ЧИСТЫЙ цвет (rgb / a), альфа
// остаётся, и одиночный цвет туда-обратно не меняется. Каждый канал упирается в 100 %.

vec3 srgbToLinear(vec3 c)
{
    c = clamp(c, 0.0, 1.0);
    return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
}

vec3 linearToSrgb(vec3 c)
{
    c = clamp(c, 0.0, 1.0);
    return mix(c * 12.92, 1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), c));
}

vec4 premulToLinear(vec4 p)
{
    return (p.a > kEps) ? vec4(srgbToLinear(p.rgb / p.a) * p.a, p.a) : vec4(0.0);
}

vec4 premulToSrgb(vec4 p)
{
    return (p.a > kEps) ? vec4(linearToSrgb(p.rgb / p.a) * p.a, p.a) : vec4(0.0);
}

// ── Main ──

void main()
{
    vec4 blendRgb = texture(inputTextureTopRgb, fragTopUV);
    vec4 baseRgb  = texture(inputTextureBotRgb, fragBotUV);
    vec4 blendW   = texture(inputTextureTopW, fragTopUV);
    vec4 baseW    = texture(inputTextureBotW, fragBotUV);

    float opacity = pc.opacity;
    int mode = pc.blendMode;

    // 1: выход эффекта (числа экрана) переводится в линейный свет; накопитель —
    // уже линейный (RGBA16F). W — уровень канала, а не цвет: не переводится.
    if ((pc.colorFlags & 1) != 0)
        blendRgb = premulToLinear(blendRgb);

    // Слой в «Нормальном» режиме закрывает нижние слои во ВСЕХ каналах, и в
    // белом тоже. Картинка, гифка, видео белого не пишут — их W
    // пуст, альфа 0, — и сведение W по его собственной альфе пропускало сквозь
    // них белый нижних слоёв («Цвет» с W, «Биодинамический»). Маппинг рисует
    // RGB + W, а превью сцены только RGB, поэтому нижний слой «вылезал» поверх
    // только на маппинге. Покрытие W берём не меньше покрытия RGB: значение W
    // слоя остаётся своим (премультиплицированное — пустой W даёт чёрный),
    // а закрывает он столько же, сколько его картинка. Остальные режимы не
    // трогаем: для них пустой W — «ничего не делать», а не «закрыть».
    if (mode == 0)
        blendW.a = max(blendW.a, blendRgb.a);

    vec4 rgb = applyBlend(baseRgb, blendRgb, opacity, mode);

    // 2: готовый кадр из линейного накопителя — обратно в sRGB.
    if ((pc.colorFlags & 2) != 0)
        rgb = premulToSrgb(rgb);

    FragColorRgb = rgb;
    FragColorW   = applyBlend(baseW,   blendW,   opacity, mode);
}

""";

        // =====================================================================
        //  PUBLIC API
        // =====================================================================

        public bool IsValid => _pipeline.Handle != 0;

        /// <summary>Кол-во закешированных дескрипторных наборов.</summary>
        public int DescriptorCacheCount => _descriptorCache.Count;

        /// <summary>
        /// Registers for texture eviction right away, before any pool exists. Until Create
        /// succeeds, EvictDescriptorSet returns at its pool-handle check.
        /// </summary>
        public VkBlendDualPipeline(VkContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            // The stored delegate is bound to this instance's EvictDescriptorSet, so each instance
            // removes only its own cached sets.
            _evictionCallback = EvictDescriptorSet;
            _ctx.RegisterTextureEviction(_evictionCallback);
        }

        /// <summary>
        /// The render pass must have two colour attachments in subpass 0: location 0 receives the
        /// blended RGB and location 1 receives the blended W. Its sample count is read through the
        /// context.
        /// </summary>
        public unsafe void Create(Silk.NET.Vulkan.RenderPass renderPass)
        {
            // Releases any objects from an earlier Create first, so calling Create again with a
            // different render pass replaces the old pipeline and pool instead of leaking them.
            // This also empties the descriptor cache.
            Destroy();
            // Destroy has just unregistered the eviction callback, so it is registered again here.
            // The registration is restored even when a shader compile below fails and the method
            // returns early.
            _ctx.RegisterTextureEviction(_evictionCallback);

            var compiler = _ctx.ShaderCompiler;
            // Compiles with no defines and a target string of "vulkan1.3". The last argument is a
            // debug name for the compiled module.
            var vertResult = compiler.Compile(VertexShaderSource, TorveRia.Common.Enums.Graphics.ShaderStageType.Vertex, Array.Empty<string>(), "vulkan1.3", "blend_dual_vert");
            // A compile failure is logged, not thrown. Because Destroy already ran, the object is
            // left with no pipeline, IsValid becomes false, and every Draw returns immediately
            // until Create is called again.
            if (!vertResult.Success)
            {
                Logger.Error("VkBlendDualPipeline: vertex shader compile failed: {Error}", vertResult.Error);
                return;
            }

            // The fragment source holds all the blend-mode functions and writes to two outputs. It
            // is compiled only after the vertex stage succeeds.
            var fragResult = compiler.Compile(FragmentShaderSource, TorveRia.Common.Enums.Graphics.ShaderStageType.Fragment, Array.Empty<string>(), "vulkan1.3", "blend_dual_frag");
            if (!fragResult.Success)
            {
                Logger.Error("VkBlendDualPipeline: fragment shader compile failed: {Error}", fragResult.Error);
                return;
            }

            // Modules stay alive in fields until Destroy. If a later step in Create throws, they
            // are still released by the next Destroy or Dispose.
            _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
            _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

            // Descriptor set layout: sampler2D topRgb (0), botRgb (1), topW (2), botW (3)
            var bindings = stackalloc DescriptorSetLayoutBinding[4];
            // Bindings 0 to 3 are, in order, top RGB, bottom RGB, top W and bottom W. The order
            // must match the shader's set 0 bindings and the imageInfos order in
            // GetOrCreateDescriptorSet.
            for (int i = 0; i < 4; i++)
            {
                bindings[i] = new DescriptorSetLayoutBinding
                {
                    Binding = (uint)i,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    StageFlags = ShaderStageFlags.FragmentBit
                };
            }
            // Four bindings, all sampled only by the fragment stage. The vertex shader reads only
            // push constants.
            var layoutInfo = new DescriptorSetLayoutCreateInfo
            {
                SType = StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = 4,
                PBindings = bindings
            };
            // The field lives inside a heap object, so it is pinned while Vulkan writes the new
            // handle straight into it.
            fixed (DescriptorSetLayout* layoutPtr = &_descriptorSetLayout)
            {
                var result = _ctx.Api.CreateDescriptorSetLayout(_ctx.Device, &layoutInfo, null, layoutPtr);
                // Failures from this point on throw instead of logging, unlike the shader-compile
                // failures above.
                if (result != Result.Success)
                    throw new InvalidOperationException($"Failed to create blend-dual descriptor set layout: {result}");
            }

            // Descriptor pool: MaxDescriptorSets(256) * 4 bindings = 1024
            var poolSize = new DescriptorPoolSize
            {
                Type = DescriptorType.CombinedImageSampler,
                DescriptorCount = MaxDescriptorSets * 4
            };
            // MaxSets limits how many sets can exist at once, and the single pool size of 1024
            // descriptors gives each set its four samplers.
            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                MaxSets = MaxDescriptorSets,
                PoolSizeCount = 1,
                PPoolSizes = &poolSize
            };
            fixed (DescriptorPool* poolPtr = &_descriptorPool)
            {
                var result = _ctx.Api.CreateDescriptorPool(_ctx.Device, &poolInfo, null, poolPtr);
                if (result != Result.Success)
                    throw new InvalidOperationException($"Failed to create blend-dual descriptor pool: {result}");
            }

            // Allocates an unmanaged, null-terminated ANSI copy of "main" for both stage infos.
            // The finally block frees it after pipeline creation, even if a create call throws.
            var entryPoint = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi("main");

            try
            {
                // Both stages name the same entry point. The vertex stage places the quad and the
                // fragment stage does all the blending.
                var blendShaderStages = stackalloc PipelineShaderStageCreateInfo[]
                {
                    new()
                    {
                        SType = StructureType.PipelineShaderStageCreateInfo,
                        Stage = ShaderStageFlags.VertexBit,
                        Module = _vertModule,
                        PName = (byte*)entryPoint
                    },
                    new()
                    {
                        SType = StructureType.PipelineShaderStageCreateInfo,
                        Stage = ShaderStageFlags.FragmentBit,
                        Module = _fragModule,
                        PName = (byte*)entryPoint
                    }
                };

                // Declares no vertex bindings or attributes. The vertex shader takes each corner
                // from a constant array indexed by gl_VertexIndex, so Draw needs no vertex buffer.
                var vertexInputInfo = new PipelineVertexInputStateCreateInfo
                {
                    SType = StructureType.PipelineVertexInputStateCreateInfo
                };
                // Six vertices as a triangle list make two triangles, (0,0)-(1,0)-(1,1) and
                // (1,1)-(0,1)-(0,0), which together cover the unit square.
                var inputAssembly = new PipelineInputAssemblyStateCreateInfo
                {
                    SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                    Topology = PrimitiveTopology.TriangleList,
                    PrimitiveRestartEnable = false
                };
                // The 1x1 viewport and scissor are placeholders, because both are dynamic states.
                // The command buffer must set the real viewport and scissor before Draw records
                // its draw.
                var viewport = new Viewport { Width = 1, Height = 1, MaxDepth = 1 };
                var scissor = new Rect2D { Extent = new Extent2D(1, 1) };
                var viewportState = new PipelineViewportStateCreateInfo
                {
                    SType = StructureType.PipelineViewportStateCreateInfo,
                    ViewportCount = 1,
                    PViewports = &viewport,
                    ScissorCount = 1,
                    PScissors = &scissor
                };
                // With culling off, the quad is drawn whatever its winding turns out to be after
                // the rectangle mapping and the viewport.
                var rasterizer = new PipelineRasterizationStateCreateInfo
                {
                    SType = StructureType.PipelineRasterizationStateCreateInfo,
                    PolygonMode = PolygonMode.Fill,
                    LineWidth = 1f,
                    CullMode = CullModeFlags.None,
                    FrontFace = FrontFace.CounterClockwise
                };
                // The sample count is taken from the render pass so that it matches its
                // attachments, as Vulkan requires for a pipeline used in that pass.
                var multisampling = new PipelineMultisampleStateCreateInfo
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    RasterizationSamples = _ctx.RenderPassSamples(renderPass)
                };

                // Render pass has 2 color attachments (RGB slot, W slot) — need blend state for both
                var blendAttachment = new PipelineColorBlendAttachmentState
                {
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                    BlendEnable = false
                };
                // One state per colour attachment, both with fixed-function blending off and all
                // four channels written. The shader computes the whole composite from the sampled
                // bottom textures, and its output replaces the attachment contents inside the
                // drawn rectangle.
                var blendAttachments = stackalloc PipelineColorBlendAttachmentState[] { blendAttachment, blendAttachment };
                // The count of 2 must equal the number of colour attachments in subpass 0 of the
                // render pass passed to Create.
                var colorBlending = new PipelineColorBlendStateCreateInfo
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                    AttachmentCount = 2,
                    PAttachments = blendAttachments
                };

                // Makes the viewport and scissor dynamic, so one pipeline serves targets of any
                // size.
                var dynamicStates = stackalloc DynamicState[] { DynamicState.Viewport, DynamicState.Scissor };
                var dynamicState = new PipelineDynamicStateCreateInfo
                {
                    SType = StructureType.PipelineDynamicStateCreateInfo,
                    DynamicStateCount = 2,
                    PDynamicStates = dynamicStates
                };
                // Covers both stages because both read the block. The vertex stage uses the
                // rectangle, and the fragment stage uses the mode, opacity and colour flags. Draw
                // pushes with the same stage flags and size.
                var pcRange = new PushConstantRange
                {
                    StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                    Offset = 0,
                    Size = PushConstantSize
                };

                // One descriptor set layout (set 0) plus the push-constant range. The same
                // pipeline layout is used for binding the set and for pushing constants in Draw.
                fixed (DescriptorSetLayout* layoutsPtr = &_descriptorSetLayout)
                {
                    var pipelineLayoutInfo = new PipelineLayoutCreateInfo
                    {
                        SType = StructureType.PipelineLayoutCreateInfo,
                        SetLayoutCount = 1,
                        PSetLayouts = layoutsPtr,
                        PushConstantRangeCount = 1,
                        PPushConstantRanges = &pcRange
                    };
                    fixed (Silk.NET.Vulkan.PipelineLayout* layoutPtr = &_pipelineLayout)
                    {
                        var result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &pipelineLayoutInfo, null, layoutPtr);
                        if (result != Result.Success)
                            throw new InvalidOperationException($"Failed to create blend-dual pipeline layout: {result}");
                    }
                }

                // Depth testing and writing are both off, so the quad is drawn whatever depth
                // attachment the render pass has.
                var depthStencilState = new PipelineDepthStencilStateCreateInfo
                {
                    SType = StructureType.PipelineDepthStencilStateCreateInfo,
                    DepthTestEnable = false,
                    DepthWriteEnable = false
                };

                // Built for subpass 0 of the given render pass. Draw must be recorded inside a
                // compatible render pass instance.
                var pipelineInfo = new GraphicsPipelineCreateInfo
                {
                    SType = StructureType.GraphicsPipelineCreateInfo,
                    StageCount = 2,
                    PStages = blendShaderStages,
                    PVertexInputState = &vertexInputInfo,
                    PInputAssemblyState = &inputAssembly,
                    PViewportState = &viewportState,
                    PRasterizationState = &rasterizer,
                    PMultisampleState = &multisampling,
                    PColorBlendState = &colorBlending,
                    PDepthStencilState = &depthStencilState,
                    PDynamicState = &dynamicState,
                    Layout = _pipelineLayout,
                    RenderPass = renderPass,
                    Subpass = 0
                };

                fixed (Silk.NET.Vulkan.Pipeline* pipelinePtr = &_pipeline)
                {
                    // Goes through the context's shared pipeline cache, so repeated Create calls
                    // can reuse compiled state.
                    var result = _ctx.Api.CreateGraphicsPipelines(_ctx.Device, _ctx.PipelineCache, 1, &pipelineInfo, null, pipelinePtr);
                    if (result != Result.Success)
                        throw new InvalidOperationException($"Failed to create blend-dual pipeline: {result}");
                }

                // This point is reached only when every create call above has succeeded, which is
                // exactly when IsValid turns true.
                Logger.Info("VkBlendDualPipeline: created successfully");
            }
            finally
            {
                // Freed only after vkCreateGraphicsPipelines has returned, because the stage infos
                // point into this memory until then.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(entryPoint);
            }
        }

        /// <summary>
        /// Records one blend draw into cmd, which must be inside the render pass given to Create,
        /// with viewport and scissor already set. The four ids form the cache key, and the views
        /// and samplers are used only when a set is first allocated for that key. The rectangle is
        /// in 0..1 target coordinates, and its defaults cover the whole target.
        /// </summary>
        public unsafe void Draw(CommandBuffer cmd,
            int blendMode,
            float opacity,
            int colorFlags,
            int topRgbId, ImageView topRgbView, Sampler topRgbSampler,
            int botRgbId, ImageView botRgbView, Sampler botRgbSampler,
            int topWId, ImageView topWView, Sampler topWSampler,
            int botWId, ImageView botWView, Sampler botWSampler,
            float rectLeft = 0f, float rectTop = 0f,
            float rectRight = 1f, float rectBottom = 1f)
        {
            // No pipeline exists before Create or after a failed compile, and in that case the
            // call records nothing.
            if (_pipeline.Handle == 0) return;

            var vk = _ctx.Api;

            // Returns the cached set for this id combination if there is one. Otherwise it
            // allocates and writes a new set.
            var dsSet = GetOrCreateDescriptorSet(
                topRgbId, topRgbView, topRgbSampler,
                botRgbId, botRgbView, botRgbSampler,
                topWId, topWView, topWSampler,
                botWId, botWView, botWSampler);
            // A failed allocation has already been logged as a warning inside the helper, and the
            // draw is skipped without binding anything.
            if (dsSet.Handle == 0) return;

            vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, _pipeline);
            // Binds to set 0, the only set in the pipeline layout, with no dynamic offsets.
            vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Graphics, _pipelineLayout, 0, 1, &dsSet, 0, null);

            byte* pcData = stackalloc byte[(int)PushConstantSize];
            // Zeroing the buffer makes the padding slot at byte 28 zero instead of leftover stack
            // data.
            Unsafe.InitBlock(pcData, 0, PushConstantSize);

            // Two typed views over the same 32 bytes. Index i in either view is byte offset 4*i,
            // which matches the shader block's member order.
            int* iData = (int*)pcData;
            float* fData = (float*)pcData;
            // Mode codes the shader handles are 0, 10, 20, 31-40, 50, 60, 70, 80 and 100-114, plus
            // -1, which writes top times opacity. Any other code falls back to Normal. Most
            // separable modes use Cp = (1-As)*Dp + (1-Ad)*Sp + As*Ad*F and Ap = As + Ad - As*Ad.
            // For Multiply with bottom straight 0.5 at alpha 1, top straight 0.8 at alpha 0.5 and
            // opacity 1, F = 0.4 and Cp = 0.25 + 0 + 0.2 = 0.45, with alpha 1.
            iData[0] = blendMode;
            // Opacity scales the top alpha (As = top.a * opacity). For most modes, an opacity at
            // or below zero or a fully transparent top returns the bottom unchanged. The mask
            // modes instead mix their factor from 1 toward the mask value.
            fData[1] = opacity;
            // The vertex shader maps the unit quad into this rectangle and sends x*2-1, y*2-1 to
            // clip space. With 0.25, 0.25, 0.75, 0.75, corner (1,0) lands at clip (0.5,-0.5). That
            // pixel samples the top at (1,0) and the bottom at (0.75,0.25), so the whole top
            // texture is stretched into the rectangle while the bottom is read at the pixel's own
            // position.
            fData[2] = rectLeft;
            fData[3] = rectTop;
            fData[4] = rectRight;
            fData[5] = rectBottom;
            // Bit 1 converts the top RGB from sRGB to linear before blending, and bit 2 converts
            // the blended RGB back to sRGB. Both conversions unpremultiply, convert and
            // premultiply again. The W textures are never converted. In mode 0 only, the top W
            // alpha is first raised to at least the top RGB alpha, so the layer covers W as much
            // as it covers RGB.
            iData[6] = colorFlags;

            // All 32 bytes are pushed at offset 0 to both stages, matching the range declared in
            // the pipeline layout.
            vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, pcData);

            // Image view names are looked up only to label the checkpoint below, together with the
            // hex handles.
            string topRgbName = _ctx.GetImageViewName(topRgbView.Handle);
            string topWName = _ctx.GetImageViewName(topWView.Handle);
            string botRgbName = _ctx.GetImageViewName(botRgbView.Handle);
            string botWName = _ctx.GetImageViewName(botWView.Handle);
            // The PRE and POST checkpoints bracket the draw, so a device fault can be traced to
            // this blend and to its four views.
            _ctx.SetCheckpoint(cmd,
                $"BlendDualPipeline mode={blendMode} " +
                $"topRgb=0x{topRgbView.Handle:X}[{topRgbName}] " +
                $"topW=0x{topWView.Handle:X}[{topWName}] " +
                $"botRgb=0x{botRgbView.Handle:X}[{botRgbName}] " +
                $"botW=0x{botWView.Handle:X}[{botWName}] PRE");
            // Six vertices in one instance, the two triangles of the quad, with no vertex buffer
            // bound.
            vk.CmdDraw(cmd, 6, 1, 0, 0);
            // Reports the same vertex and instance counts as the recorded draw to the context's
            // statistics.
            _ctx.TrackDrawCall(6, 1);
            _ctx.SetCheckpoint(cmd, $"BlendDualPipeline mode={blendMode} POST");
        }

        /// <summary>
        /// Looks up or builds the descriptor set for one combination of four texture ids. A
        /// returned default set (handle 0) means allocation failed.
        /// </summary>
        private unsafe DescriptorSet GetOrCreateDescriptorSet(
            int topRgbId, ImageView topRgbView, Sampler topRgbSampler,
            int botRgbId, ImageView botRgbView, Sampler botRgbSampler,
            int topWId, ImageView topWView, Sampler topWSampler,
            int botWId, ImageView botWView, Sampler botWSampler)
        {
            // Only the ids make up the key. A later call with the same ids but other views or
            // samplers gets the set written on the first call, so the ids must keep naming the
            // same views until they are evicted.
            var key = (topRgbId, botRgbId, topWId, botWId);
            // A cache hit returns at once, without any Vulkan call or log line.
            if (_descriptorCache.TryGetValue(key, out var cached)) return cached;

            fixed (DescriptorSetLayout* layoutPtr = &_descriptorSetLayout)
            {
                var allocInfo = new DescriptorSetAllocateInfo
                {
                    SType = StructureType.DescriptorSetAllocateInfo,
                    DescriptorPool = _descriptorPool,
                    DescriptorSetCount = 1,
                    PSetLayouts = layoutPtr
                };
                DescriptorSet newSet;
                // Takes one set from this pipeline's own pool. This fails once MaxDescriptorSets
                // sets are live, for example after 256 distinct id combinations with no evictions.
                var result = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &allocInfo, &newSet);
                if (result != Result.Success)
                {
                    Logger.Warn("VkBlendDualPipeline: failed to allocate descriptor set: {Result}", result);
                    // The default set has handle 0, which Draw checks so that it skips the draw.
                    // Nothing is cached, so the next Draw with these ids tries to allocate again.
                    return default;
                }

                // Entry i goes to binding i, in the same top RGB, bottom RGB, top W, bottom W
                // order as the layout. Each image must be in ShaderReadOnlyOptimal layout when the
                // recorded draw runs.
                var imageInfos = stackalloc DescriptorImageInfo[]
                {
                    new() { Sampler = topRgbSampler, ImageView = topRgbView, ImageLayout = ImageLayout.ShaderReadOnlyOptimal },
                    new() { Sampler = botRgbSampler, ImageView = botRgbView, ImageLayout = ImageLayout.ShaderReadOnlyOptimal },
                    new() { Sampler = topWSampler,   ImageView = topWView,   ImageLayout = ImageLayout.ShaderReadOnlyOptimal },
                    new() { Sampler = botWSampler,   ImageView = botWView,   ImageLayout = ImageLayout.ShaderReadOnlyOptimal }
                };

                var writes = stackalloc WriteDescriptorSet[4];
                // One write per binding, each with a single combined image sampler, pointing at
                // the matching entry in imageInfos.
                for (int i = 0; i < 4; i++)
                {
                    writes[i] = new WriteDescriptorSet
                    {
                        SType = StructureType.WriteDescriptorSet,
                        DstSet = newSet,
                        DstBinding = (uint)i,
                        DstArrayElement = 0,
                        DescriptorType = DescriptorType.CombinedImageSampler,
                        DescriptorCount = 1,
                        PImageInfo = &imageInfos[i]
                    };
                }

                // Logs every new set with its four view handles and the managed thread id. This
                // happens only on a cache miss, so repeated draws with the same ids log nothing.
                Logger.Info(
                    "[DS_UPDATE] pipeline=BlendDual set=0x{Set:X} topRgb=0x{TR:X} botRgb=0x{BR:X} topW=0x{TW:X} botW=0x{BW:X} thread={Tid}",
                    newSet.Handle, topRgbView.Handle, botRgbView.Handle, topWView.Handle, botWView.Handle,
                    Environment.CurrentManagedThreadId);
                // Adds the update to the context's record of GPU operations. Only the set and the
                // two RGB views are included in that record.
                _ctx.RecordGpuOp($"DS_UPDATE BlendDual set=0x{newSet.Handle:X} topRgb=0x{topRgbView.Handle:X} botRgb=0x{botRgbView.Handle:X}");

                // Writes all four bindings in one call, with no descriptor copies. The set must be
                // fully written before it is stored and bound.
                _ctx.Api.UpdateDescriptorSets(_ctx.Device, 4, writes, 0, null);

                // Stored only after a successful allocation and update, so the cache never holds a
                // failed or half-written set.
                _descriptorCache[key] = newSet;
                // Reports the cache size under the "BlendDual" label after each insertion.
                _ctx.ReportDescriptorCacheSize("BlendDual", _descriptorCache.Count);
                return newSet;
            }
        }

        /// <summary>
        /// Called through the context's eviction callback with a texture id. It removes every
        /// cached set that uses that id in any of its four slots, so the key (5, 7, 5, 9) is
        /// removed when 5 is evicted.
        /// </summary>
        public void EvictDescriptorSet(int textureId)
        {
            // Before Create or after Destroy there is no pool to return sets to, and Destroy has
            // already cleared the cache.
            if (_descriptorPool.Handle == 0) return;
            // Matching keys are collected first and removed in a second loop, so the dictionary is
            // not changed while it is being enumerated.
            var keysToRemove = new System.Collections.Generic.List<(int, int, int, int)>();
            foreach (var kvp in _descriptorCache)
            {
                if (kvp.Key.topRgbId == textureId || kvp.Key.botRgbId == textureId ||
                    kvp.Key.topWId == textureId || kvp.Key.botWId == textureId)
                    keysToRemove.Add(kvp.Key);
            }
            foreach (var key in keysToRemove)
            {
                // TryRemove returns false when the key is already gone, so each set is handed to
                // the deferred free only once. Sets are passed to the context's deferred free
                // together with their pool rather than being freed here.
                if (_descriptorCache.TryRemove(key, out var ds) && ds.Handle != 0)
                    _ctx.DeferFreeDescriptorSet(_descriptorPool, ds);
            }
        }

        /// <summary>
        /// Releases every Vulkan object this class created and clears the cache. It can be called
        /// repeatedly and is called by Create itself. It does not set _disposed.
        /// </summary>
        public unsafe void Destroy()
        {
            // Unregistered first, so no eviction can reach the cache or the pool while they are
            // being torn down.
            _ctx.UnregisterTextureEviction(_evictionCallback);
            // Cleared before the pool goes away. Destroying the pool releases all of its sets at
            // once, so the cached handles must not be freed or bound afterwards.
            _descriptorCache.Clear();
            if (_descriptorPool.Handle != 0)
            {
                // Uses the context's immediate pool destroy rather than the deferred per-set free
                // used for evictions.
                _ctx.DestroyDescriptorPoolNow(_descriptorPool);
                _descriptorPool = default;
            }
            if (_descriptorSetLayout.Handle != 0)
            {
                _ctx.Api.DestroyDescriptorSetLayout(_ctx.Device, _descriptorSetLayout, null);
                _descriptorSetLayout = default;
            }
            // The pipeline is destroyed before its pipeline layout and shader modules, and each
            // step is skipped when its handle is already zero.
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

        /// <summary>
        /// The first call runs Destroy and every later call does nothing. After Dispose, the
        /// instance should not be used for Create again.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Destroy();
        }

        /// <summary>
        /// One static NLog logger, shared by all instances, for compile failures, creation,
        /// allocation warnings and descriptor-update logs.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
