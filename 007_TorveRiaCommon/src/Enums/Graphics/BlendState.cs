/*
 * Holds one blend configuration as plain fields: separate source and destination factors for color
 * and alpha, plus the equation that combines each pair. Both equations default to Add when the
 * constructor is given only the four factors.
 */
namespace TorveRia.Common.Enums.Graphics
{
    public struct BlendState
    {
        public BlendFactor SrcColor;
        public BlendFactor DstColor;
        public BlendFactor SrcAlpha;
        public BlendFactor DstAlpha;
        public BlendEquation ColorEquation;
        public BlendEquation AlphaEquation;
        
        public BlendState(
            BlendFactor srcColor, 
            BlendFactor dstColor,
            BlendFactor srcAlpha, 
            BlendFactor dstAlpha,
            BlendEquation colorEquation = BlendEquation.Add,
            BlendEquation alphaEquation = BlendEquation.Add)
        {
            SrcColor = srcColor;
            DstColor = dstColor;
            SrcAlpha = srcAlpha;
            DstAlpha = dstAlpha;
            ColorEquation = colorEquation;
            AlphaEquation = alphaEquation;
        }
    }
}
