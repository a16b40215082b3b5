namespace NorraNia.Enums
{
    /// <summary>
    /// How a layer's track matte source masks it: by the source's alpha or luminance, straight or inverted.
    /// </summary>
    public enum MatteMode
    {
        Alpha = 0,
        AlphaInverted = 1,
        Luma = 2,
        LumaInverted = 3,
    }
}
