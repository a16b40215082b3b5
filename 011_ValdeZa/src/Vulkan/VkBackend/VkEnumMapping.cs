/*
 * Translates the engine's graphics enums and sample counts into their Silk.NET Vulkan equivalents
 * through stateless switch expressions, so other backend code never handles Vulkan enum types
 * directly. Every mapping returns a fallback value for an unlisted input instead of throwing, so
 * an unknown value becomes a common Vulkan setting. BytesPerPixel sizes texels separately from
 * ToVkFormat, and GetAspectFlags relies on IsDepthFormat to pick image aspects. No state is
 * shared, so call order does not matter.
 */
using TorveRia.Common.Enums.Graphics;
using Silk.NET.Vulkan;
using PrimitiveTopology = TorveRia.Common.Enums.Graphics.PrimitiveTopology;
using BlendFactor = TorveRia.Common.Enums.Graphics.BlendFactor;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// ES engine enum → Vulkan enum mappings.
/// Centralizes the translation so Renderer and other backend code
/// work with ES enums only.
/// </summary>
internal static class VkEnumMapping
{
    /// <summary>
    /// Unlisted formats fall back to R8G8B8A8Unorm. Bgr8 maps to the same four-channel format as
    /// Rgba8, and BytesPerPixel gives both 4 bytes, so the two methods agree on its size. For
    /// example, Rgb10A2 becomes the packed 32-bit A2B10G10R10 layout, which is also 4 bytes per
    /// texel.
    /// </summary>
    public static Format ToVkFormat(TextureFormat fmt) => fmt switch
    {
        TextureFormat.Rgba8 => Format.R8G8B8A8Unorm,
        TextureFormat.Bgra8 => Format.B8G8R8A8Unorm,
        TextureFormat.Bgr8 => Format.R8G8B8A8Unorm,
        TextureFormat.Rgba16F => Format.R16G16B16A16Sfloat,
        TextureFormat.Rgba32F => Format.R32G32B32A32Sfloat,
        TextureFormat.Rgb8 => Format.R8G8B8Unorm,
        TextureFormat.R8 => Format.R8Unorm,
        TextureFormat.R16 => Format.R16Unorm,
        TextureFormat.R32F => Format.R32Sfloat,
        TextureFormat.Rg32F => Format.R32G32Sfloat,
        TextureFormat.Rgb32F => Format.R32G32B32Sfloat,
        TextureFormat.Depth24Stencil8 => Format.D24UnormS8Uint,
        TextureFormat.Rgba16 => Format.R16G16B16A16Unorm,
        TextureFormat.Rgb10A2 => Format.A2B10G10R10UnormPack32,
        _ => Format.R8G8B8A8Unorm
    };

    /// <summary>
    /// Any value other than Nearest falls back to Linear.
    /// </summary>
    public static Filter ToVkFilter(TextureFilter f) => f switch
    {
        TextureFilter.Nearest => Filter.Nearest,
        TextureFilter.Linear => Filter.Linear,
        _ => Filter.Linear
    };

    /// <summary>
    /// Any unlisted wrap mode becomes Repeat.
    /// </summary>
    public static SamplerAddressMode ToVkAddressMode(TextureWrap w) => w switch
    {
        TextureWrap.Repeat => SamplerAddressMode.Repeat,
        TextureWrap.ClampToEdge => SamplerAddressMode.ClampToEdge,
        TextureWrap.MirroredRepeat => SamplerAddressMode.MirroredRepeat,
        _ => SamplerAddressMode.Repeat
    };

    /// <summary>
    /// Vulkan has no line-loop topology, so LineLoop becomes LineStrip. A loop drawn this way stays
    /// open unless the vertex data repeats the first vertex. Unknown topologies become
    /// TriangleList.
    /// </summary>
    public static Silk.NET.Vulkan.PrimitiveTopology ToVkTopology(PrimitiveTopology t) => t switch
    {
        PrimitiveTopology.TriangleList => Silk.NET.Vulkan.PrimitiveTopology.TriangleList,
        PrimitiveTopology.TriangleStrip => Silk.NET.Vulkan.PrimitiveTopology.TriangleStrip,
        PrimitiveTopology.TriangleFan => Silk.NET.Vulkan.PrimitiveTopology.TriangleFan,
        PrimitiveTopology.LineList => Silk.NET.Vulkan.PrimitiveTopology.LineList,
        PrimitiveTopology.LineStrip => Silk.NET.Vulkan.PrimitiveTopology.LineStrip,
        PrimitiveTopology.LineLoop => Silk.NET.Vulkan.PrimitiveTopology.LineStrip,
        PrimitiveTopology.Points => Silk.NET.Vulkan.PrimitiveTopology.PointList,
        _ => Silk.NET.Vulkan.PrimitiveTopology.TriangleList
    };

    /// <summary>
    /// The format is chosen by type and then by component count. For example, Float with 3
    /// components gives R32G32B32Sfloat, which is 12 bytes. Byte and UnsignedByte accept only 1 or
    /// 4 components, and Short and UnsignedShort accept only 1 or 2. Any other pair, such as Byte
    /// with 2 or Int with 5, falls to the four-float R32G32B32A32Sfloat, whatever the original
    /// type. The Sint and Uint formats are not normalized, so shaders read them as integers.
    /// </summary>
    public static Format ToVkVertexFormat(VertexAttribType type, int components) => type switch
    {
        VertexAttribType.Float => components switch
        {
            1 => Format.R32Sfloat,
            2 => Format.R32G32Sfloat,
            3 => Format.R32G32B32Sfloat,
            4 => Format.R32G32B32A32Sfloat,
            _ => Format.R32G32B32A32Sfloat
        },
        VertexAttribType.Int => components switch
        {
            1 => Format.R32Sint,
            2 => Format.R32G32Sint,
            3 => Format.R32G32B32Sint,
            4 => Format.R32G32B32A32Sint,
            _ => Format.R32G32B32A32Sfloat
        },
        VertexAttribType.Byte => components switch
        {
            1 => Format.R8Sint,
            4 => Format.R8G8B8A8Sint,
            _ => Format.R32G32B32A32Sfloat
        },
        VertexAttribType.UnsignedByte => components switch
        {
            1 => Format.R8Uint,
            4 => Format.R8G8B8A8Uint,
            _ => Format.R32G32B32A32Sfloat
        },
        VertexAttribType.Short => components switch
        {
            1 => Format.R16Sint,
            2 => Format.R16G16Sint,
            _ => Format.R32G32B32A32Sfloat
        },
        VertexAttribType.UnsignedShort => components switch
        {
            1 => Format.R16Uint,
            2 => Format.R16G16Uint,
            _ => Format.R32G32B32A32Sfloat
        },
        _ => Format.R32G32B32A32Sfloat
    };

    /// <summary>
    /// The listed factors map one-to-one, and any other value maps to One.
    /// </summary>
    public static Silk.NET.Vulkan.BlendFactor ToVkBlendFactor(BlendFactor f) => f switch
    {
        BlendFactor.Zero => Silk.NET.Vulkan.BlendFactor.Zero,
        BlendFactor.One => Silk.NET.Vulkan.BlendFactor.One,
        BlendFactor.SrcColor => Silk.NET.Vulkan.BlendFactor.SrcColor,
        BlendFactor.OneMinusSrcColor => Silk.NET.Vulkan.BlendFactor.OneMinusSrcColor,
        BlendFactor.DstColor => Silk.NET.Vulkan.BlendFactor.DstColor,
        BlendFactor.OneMinusDstColor => Silk.NET.Vulkan.BlendFactor.OneMinusDstColor,
        BlendFactor.SrcAlpha => Silk.NET.Vulkan.BlendFactor.SrcAlpha,
        BlendFactor.OneMinusSrcAlpha => Silk.NET.Vulkan.BlendFactor.OneMinusSrcAlpha,
        BlendFactor.DstAlpha => Silk.NET.Vulkan.BlendFactor.DstAlpha,
        BlendFactor.OneMinusDstAlpha => Silk.NET.Vulkan.BlendFactor.OneMinusDstAlpha,
        BlendFactor.ConstantAlpha => Silk.NET.Vulkan.BlendFactor.ConstantAlpha,
        BlendFactor.OneMinusConstantAlpha => Silk.NET.Vulkan.BlendFactor.OneMinusConstantAlpha,
        _ => Silk.NET.Vulkan.BlendFactor.One
    };

    /// <summary>
    /// Unknown equations become Add.
    /// </summary>
    public static BlendOp ToVkBlendOp(BlendEquation e) => e switch
    {
        BlendEquation.Add => Silk.NET.Vulkan.BlendOp.Add,
        BlendEquation.Subtract => Silk.NET.Vulkan.BlendOp.Subtract,
        BlendEquation.ReverseSubtract => Silk.NET.Vulkan.BlendOp.ReverseSubtract,
        BlendEquation.Min => Silk.NET.Vulkan.BlendOp.Min,
        BlendEquation.Max => Silk.NET.Vulkan.BlendOp.Max,
        _ => Silk.NET.Vulkan.BlendOp.Add
    };

    /// <summary>
    /// Gives the byte size of one texel. For example, Rgb32F is 3 × 4 = 12 bytes, and
    /// Depth24Stencil8 packs 24 depth bits and 8 stencil bits into 4 bytes. Unlisted formats give
    /// 4, which matches the four-byte R8G8B8A8Unorm that ToVkFormat falls back to.
    /// </summary>
    public static int BytesPerPixel(TextureFormat f) => f switch
    {
        TextureFormat.R8 => 1,
        TextureFormat.R16 => 2,
        TextureFormat.R32F => 4,
        TextureFormat.Rg32F => 8,
        TextureFormat.Rgb32F => 12,
        TextureFormat.Rgb8 => 3,
        TextureFormat.Rgba8 or TextureFormat.Bgra8 or TextureFormat.Bgr8 => 4,
        TextureFormat.Rgba16F => 8,
        TextureFormat.Rgba32F => 16,
        TextureFormat.Depth24Stencil8 => 4,
        TextureFormat.Rgba16 => 8,
        TextureFormat.Rgb10A2 => 4,
        _ => 4
    };

    /// <summary>
    /// Only Depth24Stencil8 counts as a depth format. Any new depth format must be added here, or
    /// GetAspectFlags will treat it as color.
    /// </summary>
    public static bool IsDepthFormat(TextureFormat f) => f == TextureFormat.Depth24Stencil8;

    /// <summary>
    /// The depth format gets DepthBit and StencilBit together because it stores both. Every other
    /// format gets ColorBit.
    /// </summary>
    public static ImageAspectFlags GetAspectFlags(TextureFormat f)
        => IsDepthFormat(f) ? ImageAspectFlags.DepthBit | ImageAspectFlags.StencilBit : ImageAspectFlags.ColorBit;

    /// <summary>
    /// Only the powers of two from 1 to 64 map to a matching bit. Any other count, such as 0 or 3,
    /// becomes single-sample without an error.
    /// </summary>
    public static SampleCountFlags ToVkSampleCount(int samples) => samples switch
    {
        1 => SampleCountFlags.Count1Bit,
        2 => SampleCountFlags.Count2Bit,
        4 => SampleCountFlags.Count4Bit,
        8 => SampleCountFlags.Count8Bit,
        16 => SampleCountFlags.Count16Bit,
        32 => SampleCountFlags.Count32Bit,
        64 => SampleCountFlags.Count64Bit,
        _ => SampleCountFlags.Count1Bit
    };
}
