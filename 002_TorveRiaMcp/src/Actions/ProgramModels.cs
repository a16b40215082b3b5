using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorveRia.Mcp.Actions
{
    // Typed request bodies for the admin tools: converters, ports, channels and fixture
    // definitions. A null member means omitted.

    /// <summary>Converter create — model is required; omitted members take the model's
    /// defaults.</summary>
    public sealed class ConverterSpec
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>Converter model (fixture_converter_models lists them). REQUIRED.</summary>
        [JsonPropertyName("model")]
        public string Model { get; set; }

        /// <summary>
        /// Nullable so an omitted count takes the model's default rather than 0.
        /// </summary>
        [JsonPropertyName("port_count")]
        public int? PortCount { get; set; }

        /// <summary>Destination address (Ethernet converters).</summary>
        [JsonPropertyName("ip")]
        public string Ip { get; set; }

        /// <summary>
        /// Null means the model's default port.
        /// </summary>
        [JsonPropertyName("udp_port")]
        public int? UdpPort { get; set; }

        /// <summary>auto | unicast | broadcast | broadcast_limited (null = the model's default).</summary>
        [JsonPropertyName("send_mode")]
        public string SendMode { get; set; }

        /// <summary>ArtNet | Sacn.</summary>
        [JsonPropertyName("protocol")]
        public string Protocol { get; set; }

        /// <summary>
        /// Nullable so an omitted value takes the model's default, while 0 is a value that can be
        /// sent explicitly.
        /// </summary>
        [JsonPropertyName("start_universe")]
        public int? StartUniverse { get; set; }

        [JsonPropertyName("universes_per_port")]
        public int? UniversesPerPort { get; set; }

        [JsonPropertyName("visible")]
        public bool? Visible { get; set; }

        [JsonPropertyName("send_empty_ports")]
        public bool? SendEmptyPorts { get; set; }

        /// <summary>Network adapter by name.</summary>
        [JsonPropertyName("nic")]
        public string Nic { get; set; }
    }

    /// <summary>Port edit. Omitted members = unchanged.</summary>
    public sealed class PortSpec
    {
        [JsonPropertyName("mode")]
        public string Mode { get; set; }

        /// <summary>
        /// Setting a value here does not remove an existing override; clear_universe_override does
        /// that.
        /// </summary>
        [JsonPropertyName("universe_override")]
        public int? UniverseOverride { get; set; }

        /// <summary>true = remove the override.</summary>
        [JsonPropertyName("clear_universe_override")]
        public bool? ClearUniverseOverride { get; set; }
    }

    /// <summary>Pixel size / position; defaults to {1,1}.</summary>
    public sealed class PixelsSpec
    {
        /// <summary>
        /// The default of 1 applies when the object is present but x is omitted; an absent object
        /// stays null.
        /// </summary>
        [JsonPropertyName("x")]
        public int X { get; set; } = 1;

        [JsonPropertyName("y")]
        public int Y { get; set; } = 1;
    }

    /// <summary>A named value range of a fixed-value channel.</summary>
    public sealed class ChannelValueSpec
    {
        [JsonPropertyName("title")]
        public string Title { get; set; }

        /// <summary>
        /// Inclusive bounds of the named range on the channel's value scale.
        /// </summary>
        [JsonPropertyName("min")]
        public int? Min { get; set; }

        [JsonPropertyName("max")]
        public int? Max { get; set; }
    }

    /// <summary>A channel of a software mode.</summary>
    public sealed class ChannelSpec
    {
        /// <summary>Channel type name.</summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>Pixelmap kinds only: the mapped position.</summary>
        [JsonPropertyName("pixel")]
        public PixelsSpec Pixel { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("min")]
        public int? Min { get; set; }

        [JsonPropertyName("max")]
        public int? Max { get; set; }

        /// <summary>
        /// The channel's starting value when nothing drives it.
        /// </summary>
        [JsonPropertyName("default")]
        public int? Default { get; set; }

        /// <summary>
        /// A fixed channel uses its values list of named ranges.
        /// </summary>
        [JsonPropertyName("fixed")]
        public bool? Fixed { get; set; }

        [JsonPropertyName("values")]
        public List<ChannelValueSpec> Values { get; set; }
    }

    /// <summary>One software mode with its ordered channels.</summary>
    public sealed class FixtureModeSpec
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        /// <summary>
        /// Starts as an empty list, so a mode sent without channels deserializes to an empty list,
        /// not null. List order is the channel order.
        /// </summary>
        [JsonPropertyName("channels")]
        public List<ChannelSpec> Channels { get; set; } = new List<ChannelSpec>();
    }

    /// <summary>fixture_def_set_beam body. Omitted members leave the current beam
    /// unchanged.</summary>
    public sealed class BeamSpec
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("angle")]
        public double? Angle { get; set; }

        /// <summary>
        /// Dimensions in metres, per the _m suffix.
        /// </summary>
        [JsonPropertyName("length_m")]
        public double? LengthM { get; set; }

        [JsonPropertyName("width_m")]
        public double? WidthM { get; set; }

        [JsonPropertyName("source_radius_m")]
        public double? SourceRadiusM { get; set; }

        [JsonPropertyName("flux_lm")]
        public double? FluxLm { get; set; }

        [JsonPropertyName("color_temperature_k")]
        public double? ColorTemperatureK { get; set; }
    }

    /// <summary>fixture_def_set_pan_tilt body (degrees; omitted members leave the current
    /// span).</summary>
    public sealed class PanTiltSpec
    {
        /// <summary>
        /// Each min/max pair is in degrees; each bound is optional on its own.
        /// </summary>
        [JsonPropertyName("pan_min")]
        public double? PanMin { get; set; }

        [JsonPropertyName("pan_max")]
        public double? PanMax { get; set; }

        [JsonPropertyName("tilt_min")]
        public double? TiltMin { get; set; }

        [JsonPropertyName("tilt_max")]
        public double? TiltMax { get; set; }
    }

    /// <summary>Fixture definition body for create / replace.</summary>
    public sealed class FixtureSpec
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("manufacturer")]
        public string Manufacturer { get; set; }

        /// <summary>
        /// Null when omitted; the {1,1} default applies only when the object is sent.
        /// </summary>
        [JsonPropertyName("pixels")]
        public PixelsSpec Pixels { get; set; }

        /// <summary>
        /// Each mode carries its own ordered channel list.
        /// </summary>
        [JsonPropertyName("modes")]
        public List<FixtureModeSpec> Modes { get; set; }

        [JsonPropertyName("beam")]
        public BeamSpec Beam { get; set; }

        [JsonPropertyName("pan_tilt")]
        public PanTiltSpec PanTilt { get; set; }
    }
}
