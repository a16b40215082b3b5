/*
 * Describes a render target to be created: its size, color format and filtering, and which extras
 * it needs, such as a depth buffer, a second color attachment, or a second color texture for
 * ping-pong use.
 */
namespace TorveRia.Common.Enums.Graphics
{
    public struct RenderTargetDesc
    {
        public int Width;
        public int Height;
        public TextureFormat ColorFormat;  // RGBA8 or RGBA32F typically
        public TextureFilter Filter;       // Nearest / Linear
        public bool HasDepth;
        public bool HasSecondColor;        // extra color attachment
        public bool PingPong;              // double-buffered RT (two color textures)
        public int Samples;                // MSAA samples (1 = none)

        /// <summary>
        /// Only width and height are required. The rest default to one linear-filtered RGBA8 color
        /// attachment with no depth and a single sample.
        /// </summary>
        public RenderTargetDesc(int width, int height,
            TextureFormat colorFormat = TextureFormat.RGBA8,
            TextureFilter filter = TextureFilter.Linear,
            bool hasDepth = false, bool hasSecondColor = false, bool pingPong = false, int samples = 1)
        {
            Width = width; Height = height; ColorFormat = colorFormat;
            Filter = filter; HasDepth = hasDepth; HasSecondColor = hasSecondColor;
            PingPong = pingPong; Samples = samples;
        }
    }
}
