// Stand-ins for GLSL libraries whose text is lost: the deferred-light fragment template, the fixture-light
// geometry functions and the reflection-probe and glass bake libraries. They contribute no GLSL, so the
// shaders built from them fail to compile and their pipelines report themselves unavailable (the features
// are off). VkShaderPrecompiler lists those stages as failed.
namespace ValdeZa.Vulkan.VkBackend;

internal static class VkFragmentTemplate
{
    public const string SceneUniforms = "";
    public const string SpotTermsGlsl = "";
    public const string RayQueryDefine = "";

    /// <summary>The given parts in order; the shared lighting functions that went between them are lost.</summary>
    public static string Shared(string defines, string pushConstants, string declarations, string extra) =>
        defines + pushConstants + declarations + extra;
}

internal static class VkFixtureLightGeometry
{
    public const string ShaderFunctions = "";
    public const string VisualizerLightShaderBlock = "";
}

internal static class VkGlassBakeShader
{
    public const string Protocol = "";
}

internal static class ShadowOnlyGlass
{
    public const string Source = "";
}

internal static class FixtureLightsTable
{
    public const string Declarations = "";
}

internal static class SceneReflectionTable
{
    public const string Declarations = "";
}

internal static class VkGlassLightFeed
{
    public const string BakeFrag = "";
}

internal static class VkReflectionProbeBakeCore
{
    public const string Core = "";
    public const string ProbePointsBlock = "";
}

/// <summary>Stand-in: the cloud noise volume's generator is lost; there is no volume, so the clouds stay off.</summary>
internal static class CloudNoiseVolume
{
    /// <summary>The 64³ RGBA8 noise, or null; here always null.</summary>
    public static byte[]? GetBlocking() => null;
    public static byte[]? GetOrStart() => null;
}
