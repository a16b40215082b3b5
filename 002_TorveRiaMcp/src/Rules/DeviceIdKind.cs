using SmartAssembly.Attributes;

namespace TorveRia.Mcp.Rules
{
    /// <summary>
    /// Which identifier a device id given with a properties command resolves to. The parser never picks
    /// one: the same number stands for different things at each place, so the caller names the kind and
    /// the parser checks that the id is plausible for it.
    /// </summary>
    [DoNotObfuscateType]
    public enum DeviceIdKind
    {
        /// <summary>
        /// Default value; names no kind, so the parser cannot check an id against it.
        /// </summary>
        Unknown,

        PlayerUid,

        PlayerIndex,

        ConverterUid,

        /// <summary>
        /// Port kinds need their own entries because the same number means something else as a uid
        /// or index.
        /// </summary>
        ConverterPort,

        PlayerFlatPort,

        UsbDmxPort,

        Unlink,

        /// <summary>
        /// Unlink and Root name targets other than a concrete player, converter or port.
        /// </summary>
        Root,
    }
}
