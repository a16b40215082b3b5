/*
 * Describes a 2D texture to be created: its size, pixel format, separate minification and
 * magnification filters, wrap modes for the two texture axes, and mip level count.
 */
namespace TorveRia.Common.Enums.Graphics
{
    public struct TextureDesc
    {
        public int Width;
        public int Height;
        public TextureFormat Format;
        public TextureFilter MinFilter;
        public TextureFilter MagFilter;
        public TextureWrap WrapS;
        public TextureWrap WrapT;
        public int MipLevels; // 1 = no mipmaps (typical for 2D)

        /// <summary>
        /// Only the size is required. The defaults give an RGBA8 texture with linear filtering both
        /// ways, repeat wrapping on both axes and a single mip level.
        /// </summary>
        public TextureDesc(int width, int height,
            TextureFormat format = TextureFormat.RGBA8,
            TextureFilter minFilter = TextureFilter.Linear,
            TextureFilter magFilter = TextureFilter.Linear,
            TextureWrap wrapS = TextureWrap.Repeat,
            TextureWrap wrapT = TextureWrap.Repeat,
            int mipLevels = 1)
        {
            Width = width;
            Height = height;
            Format = format;
            MinFilter = minFilter;
            MagFilter = magFilter;
            WrapS = wrapS;
            WrapT = wrapT;
            MipLevels = mipLevels;
        }
    }
}
