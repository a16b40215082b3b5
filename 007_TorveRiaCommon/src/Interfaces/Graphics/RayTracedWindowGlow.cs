namespace TorveRia.Common.Interfaces.Graphics;

// Window glow packed into the instance flags, bit 3 marks it.
//   bits 8 to 15:  Share     fraction that is lit
//   bits 16 to 23: Glow      strength stepped by 1/63.75, 0 to 4
//   bits 24 to 31: Warmth    0 cool white, 1 deep amber
// Fractions are stepped by 1/255, it is seen through a percent slider.
public static class RayTracedWindowGlow
{
    public static RayTracedInstanceFlags Pack(float share, float glow, float warmth)
    {
        // Share 0.5 gives 128, and anything outside 0 to 1 clamps to the ends of the byte.
        uint s = (uint)Math.Clamp((int)Math.Round(share  * 255), 0, 255);
        // Glow 4 gives 255, so glow is capped at 4; glow 1 gives 64.
        uint g = (uint)Math.Clamp((int)Math.Round(glow   *  63.75f), 0, 255);
        uint w = (uint)Math.Clamp((int)Math.Round(warmth * 255), 0, 255);

        // Either of them zero leaves nothing lit, so that is no part at all.
        if (s == 0 || g == 0) return RayTracedInstanceFlags.None;

        const uint bit = 1u << 3;

        // Each field owns one byte above the marker bit, so no field can spill into another after
        // the clamp.
        return (RayTracedInstanceFlags)(bit | (s << 8) | (g << 16) | (w << 24));
    }
}
