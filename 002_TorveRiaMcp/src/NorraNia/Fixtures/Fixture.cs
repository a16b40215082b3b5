/*
 * Models a fixture type as the library files store it and as Json.NET reads and writes it: a pixel
 * grid, a list of DMX modes whose channels give the footprint, pan/tilt parameters, beam settings
 * and free-form extra data. Identity is the guid alone, so Equals, GetHashCode, the library's Add
 * and Clone all treat two objects with one guid as the same type. Properties marked JsonIgnore are
 * derived when read and never stored. CreateRgbPixel builds the fallback type with a constant
 * guid, so every fixture it returns equals every other one it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using NorraNia.Enums;
using TorveRia.Common.Interfaces;

namespace NorraNia.Fixtures
{
    /// <summary>
    /// A fixture type of the library: its pixel grid (x by y), DMX modes, pan/tilt parameters and
    /// beam. The lower-case fields are the names the library files store.
    /// </summary>
    public partial class Fixture : IFixture
    {
        /// <summary>
        /// Each new instance gets a fresh guid; JSON loading overwrites it with the stored value,
        /// which keeps identity across save and load.
        /// </summary>
        public Guid guid { get; set; } = Guid.NewGuid();

        public string title { get; set; } = string.Empty;

        public int? manufacturer { get; set; }

        public DateTime datetime { get; set; } = DateTime.Now;

        /// <summary>Pixel columns.</summary>
        public int x { get; set; } = 1;

        /// <summary>Pixel rows.</summary>
        public int y { get; set; } = 1;

        public List<FixtureMode> Modes { get; set; } = new List<FixtureMode>();

        public List<FixtureParameter> parameters { get; set; } = new List<FixtureParameter>();

        public BeamSettings BeamSettings { get; set; } = new BeamSettings();

        public Dictionary<string, string> AdditionalData { get; set; } = new Dictionary<string, string>();

        /// <summary>Index of the mode the patch uses.</summary>
        public int SelectedMode { get; set; }

        /// <summary>
        /// Uses the same key string as GdtfFixtureIdentity.Key, which Stamp writes; a null
        /// AdditionalData counts as no GDTF data.
        /// </summary>
        [JsonIgnore]
        public bool HasGdtfData => AdditionalData != null && AdditionalData.ContainsKey("gdtfFixtureTypeId");

        [JsonIgnore]
        public string Header
        {
            get => title;
            set => title = value;
        }

        /// <summary>
        /// Clamps an out-of-range SelectedMode instead of throwing: with two modes, 5 picks
        /// Modes[1] and -1 picks Modes[0]; a null or empty list gives null.
        /// </summary>
        [JsonIgnore]
        public FixtureMode CurrentMode => Modes == null || Modes.Count == 0 ? null : Modes[Math.Clamp(SelectedMode, 0, Modes.Count - 1)];

        /// <summary>DMX channels of the current mode (1 when the fixture has no mode).</summary>
        [JsonIgnore]
        public int ChannelCount => Math.Max(1, CurrentMode?.Footprint ?? 1);

        /// <summary>
        /// Deep copy by JSON round trip: lists, modes, channels and AdditionalData become new
        /// objects while the guid stays, so the copy Equals its source.
        /// </summary>
        public object Clone()
        {
            string json = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<Fixture>(json);
        }

        public bool Equals(IFixture other) => other != null && other.guid == guid;

        public override bool Equals(object obj) => obj is IFixture f && Equals(f);

        public override int GetHashCode() => guid.GetHashCode();

        public override string ToString() => title;

        public string ToJson() => JsonConvert.SerializeObject(this);

        public static Fixture FromJson(string json) => JsonConvert.DeserializeObject<Fixture>(json);

        /// <summary>A plain RGB pixel: the type a patch gets when its own type is not in any library.</summary>
        public static Fixture CreateRgbPixel() => new Fixture
        {
            guid = new Guid("5f1d3c3e-0000-4000-8000-000000000001"),
            title = "RGB Pixel",
            Modes = new List<FixtureMode>
            {
                new FixtureMode
                {
                    // Three channels make this mode's Footprint 3, so the ChannelCount of the RGB
                    // pixel is 3.
                    Id = "rgb", Title = "RGB",
                    Channels = new[]
                    {
                        new Channel { id = ChannelType.Red, title = "Red" },
                        new Channel { id = ChannelType.Green, title = "Green" },
                        new Channel { id = ChannelType.Blue, title = "Blue" },
                    }
                }
            },
            BeamSettings = new BeamSettings { RenderObjectType = RenderObjectType.Pixel },
        };
    }

    public partial class FixtureMode
    {
        public string Id { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public Channel[] Channels { get; set; } = Array.Empty<Channel>();

        /// <summary>
        /// A null Channels array counts as zero channels; ChannelCount then raises that to 1.
        /// </summary>
        [JsonIgnore]
        public int Footprint => Channels?.Length ?? 0;
    }

    public partial class Channel
    {
        public ChannelType id { get; set; }

        public string title { get; set; } = string.Empty;

        /// <summary>Pixel (1-based column/row) the channel belongs to.</summary>
        public int x { get; set; } = 1;

        public int y { get; set; } = 1;

        public int min { get; set; }

        public int max { get; set; } = 255;

        public int def { get; set; }

        public bool fix { get; set; }

        public List<ChannelValue> values { get; set; } = new List<ChannelValue>();
    }

    public partial class ChannelValue
    {
        public string title { get; set; } = string.Empty;

        /// <summary>
        /// The bounds of a named value are kept as strings, unlike the integer min and max of
        /// Channel.
        /// </summary>
        public string min { get; set; } = "0";

        public string max { get; set; } = "255";
    }

    /// <summary>
    /// Keys of FixtureParameter; the matching limit is kept as text in FixtureParameter.Value.
    /// </summary>
    public enum ParametersType
    {
        rangeOfPannMin,
        rangeOfPannMax,
        rangeOfTiltMin,
        rangeOfTiltMax,
    }

    public partial class FixtureParameter
    {
        public ParametersType id { get; set; }

        public string Value { get; set; } = string.Empty;
    }

    /// <summary>How a fixture's light is drawn: a pixel, a wall-washer strip, a spot/beam light, or a GDTF model.</summary>
    public enum RenderObjectType
    {
        Pixel = 0,
        Strip = 1,
        Light = 2,
        Gdtf = 3,
    }

    /// <summary>The beam of a fixture type (lengths in scene units, angle in degrees).</summary>
    public partial class BeamSettings : IBeamSettings
    {
        public RenderObjectType RenderObjectType { get; set; } = RenderObjectType.Pixel;

        public decimal Angle { get; set; } = 25;

        public decimal Height { get; set; }

        public decimal Depth { get; set; }

        public decimal Length { get; set; }

        public decimal GdtfBeamLength { get; set; }

        public decimal SourceRadius { get; set; }

        public decimal SourceWidth { get; set; }

        public decimal LuminousFlux { get; set; }

        public bool LuminousFluxOff { get; set; } = true;

        public decimal ColorTemperature { get; set; }

        /// <summary>
        /// MemberwiseClone gives a fully independent copy here because every property is a value
        /// type (enum, decimal or bool).
        /// </summary>
        public BeamSettings Clone() => (BeamSettings)MemberwiseClone();
    }

    public partial class Manufacturer : IManufacturer
    {
        public int id { get; set; }

        public string title { get; set; } = string.Empty;

        public string image { get; set; } = string.Empty;

        [JsonIgnore]
        public string Header
        {
            get => title;
            set => title = value;
        }

        /// <summary>
        /// Manufacturers compare by numeric id only; title and image play no part.
        /// </summary>
        public bool Equals(IManufacturer other) => other != null && other.id == id;
    }
}
