namespace NorraNia.Effects
{
    /// <summary>
    /// The built-in effects. The names are stored in project files and used as effect keys by the MCP tools.
    /// </summary>
    public enum EffectCodes
    {
        Mirror = 0,
        Color = 1,
        Gradient = 2,
        Text = 3,
        Strobe = 4,
        Noise = 5,
        Oscilloscope = 6,
    }
}
