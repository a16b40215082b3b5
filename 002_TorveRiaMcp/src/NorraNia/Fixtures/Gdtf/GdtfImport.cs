/*
 * Reads GDTF fixture files and turns them into library types. GdtfImportService opens the zip
 * through GdtfFixtureIdentity.ReadDescription, walks each DMXMode's channels into an
 * offset-ordered list of attribute names and appends the resulting GdtfFixture to the user
 * library. GdtfFixtureMapper converts such a GdtfFixture into a Fixture, mapping attribute names
 * to channel types with TypeOf and matching the maker by name across all libraries.
 * GdtfFixtureIdentity ties a Fixture to its FixtureTypeID through AdditionalData, finds a fixture
 * by that id, replaces one by guid and picks an unused name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using NorraNia.Enums;
using TorveRia.Common.Interfaces;

namespace NorraNia.Fixtures.Gdtf
{
    /// <summary>
    /// A fixture type as a GDTF file describes it (description.xml inside the .gdtf zip): its name,
    /// maker, FixtureTypeID and DMX modes with their channels' attributes.
    /// </summary>
    public sealed class GdtfFixture : IFixture
    {
        public Guid guid { get; set; } = Guid.NewGuid();

        public int? manufacturer { get; set; }

        public string Header { get; set; } = string.Empty;

        public string ManufacturerName { get; set; } = string.Empty;

        public string FixtureTypeId { get; set; } = string.Empty;

        /// <summary>Mode name and, per DMX channel in order, the attribute it drives.</summary>
        public List<(string Name, List<string> Channels)> Modes { get; } = new();

        /// <summary>
        /// Shallow copy: the clone shares the Modes list and its channel lists with the source.
        /// </summary>
        public object Clone() => MemberwiseClone();

        public bool Equals(IFixture other) => other != null && other.guid == guid;
    }

    public interface IGdtfImportService
    {
        /// <summary>Reads a .gdtf file and adds its raw fixture to the user library; null when the file cannot be read.</summary>
        IFixture Import(string path);
    }

    public interface IGdtfFixtureMapper
    {
        /// <summary>The library's fixture type for a GDTF fixture.</summary>
        Fixture ToFixture(GdtfFixture gdtf, string path);
    }

    public sealed class GdtfImportService : IGdtfImportService
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
        private readonly IOfflineLibrary _library;

        public GdtfImportService(IOfflineLibrary library)
        {
            _library = library;
        }

        /// <summary>
        /// Read failures of the listed kinds are logged and give null; any other exception reaches
        /// the caller.
        /// </summary>
        public IFixture Import(string path)
        {
            try
            {
                XmlElement type = GdtfFixtureIdentity.ReadDescription(path)?.SelectSingleNode("/GDTF/FixtureType") as XmlElement;
                // A description without /GDTF/FixtureType returns null and adds nothing.
                if (type == null) return null;
                GdtfFixture fixture = new GdtfFixture
                {
                    Header = type.GetAttribute("Name"),
                    ManufacturerName = type.GetAttribute("Manufacturer"),
                    FixtureTypeId = type.GetAttribute("FixtureTypeID"),
                };
                foreach (XmlElement mode in type.SelectNodes("DMXModes/DMXMode").OfType<XmlElement>())
                {
                    // Gathers (offset, attribute) pairs so they can be sorted by DMX offset after
                    // every channel of the mode is read.
                    List<(int Offset, string Attribute)> channels = new();
                    foreach (XmlElement ch in mode.SelectNodes("DMXChannels/DMXChannel").OfType<XmlElement>())
                    {
                        // Only the first LogicalChannel's Attribute is used; a channel without one
                        // gets an empty name, which TypeOf maps to Empty.
                        string attribute = (ch.SelectSingleNode("LogicalChannel") as XmlElement)?.GetAttribute("Attribute") ?? string.Empty;
                        // "1,2" is a 16-bit channel: coarse at 1, fine at 2.
                        string[] offsets = ch.GetAttribute("Offset").Split(',', StringSplitOptions.RemoveEmptyEntries);
                        // Each offset becomes one slot: "1,2" with Pan gives (1, Pan) and (2,
                        // PanFine); a channel with no Offset adds nothing and unparsable parts are
                        // skipped. With three offsets the second and third both get the Fine
                        // suffix.
                        for (int i = 0; i < offsets.Length; i++)
                            if (int.TryParse(offsets[i], out int offset)) channels.Add((offset, i == 0 ? attribute : attribute + "Fine"));
                    }
                    // Sorting by offset puts the names in channel order; OrderBy is stable, so
                    // equal offsets keep document order.
                    fixture.Modes.Add((mode.GetAttribute("Name"), channels.OrderBy(c => c.Offset).Select(c => c.Attribute).ToList()));
                }
                // The list gets the GdtfFixture itself, not a Fixture, so FixtureLibrary.ToJson
                // does not write it.
                _library.UserFixtureLibrary.fixtures.Add(fixture);
                return fixture;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException or UnauthorizedAccessException)
            {
                Log.Warn(ex, "GDTF import failed: {0}", path);
                return null;
            }
        }
    }

    public sealed class GdtfFixtureMapper : IGdtfFixtureMapper
    {
        private readonly IOfflineLibrary _library;

        public GdtfFixtureMapper(IOfflineLibrary library)
        {
            _library = library;
        }

        /// <summary>The fixture type; its maker is the library's manufacturer of the same name, when there is one.</summary>
        public Fixture ToFixture(GdtfFixture gdtf, string path)
        {
            // The Fixture keeps the GDTF guid, so it Equals the raw entry and a guid-based Add or
            // ReplaceSameGuid puts it in that entry's place. The maker is the first manufacturer,
            // in user, public, LED order, whose trimmed title matches ignoring case; no match, or
            // a library that is not an OfflineLibrary, leaves it null. The FixtureTypeID is not
            // stamped here.
            Fixture fixture = new Fixture
            {
                guid = gdtf.guid,
                manufacturer = (_library as OfflineLibrary)?.AllLibraries.SelectMany(l => l.manufacturers).OfType<Manufacturer>()
                    .FirstOrDefault(m => string.Equals(m.title?.Trim(), gdtf.ManufacturerName?.Trim(), StringComparison.OrdinalIgnoreCase))?.id,
                title = string.IsNullOrWhiteSpace(gdtf.Header) ? Path.GetFileNameWithoutExtension(path) : gdtf.Header,
                datetime = DateTime.Now,
                BeamSettings = new BeamSettings { RenderObjectType = RenderObjectType.Gdtf },
            };
            // Mode ids run mode1, mode2 and on in GDTF order; a blank mode name becomes "Mode n"
            // with the same number.
            int n = 1;
            foreach (var (name, channels) in gdtf.Modes)
            {
                fixture.Modes.Add(new FixtureMode
                {
                    Id = "mode" + n,
                    Title = string.IsNullOrWhiteSpace(name) ? "Mode " + n : name,
                    Channels = channels.Select(a => new Channel { id = TypeOf(a), title = a }).ToArray(),
                });
                n++;
            }
            return fixture;
        }

        /// <summary>The channel type of a GDTF attribute name.</summary>
        public static ChannelType TypeOf(string attribute)
        {
            // A trailing "Fine" is stripped before matching: "PanFine" gives PanFine, while
            // "DimmerFine" gives Intensity because only Pan, Tilt, Zoom and Focus have fine types.
            // A null attribute, or a bare "Fine", reduces to empty and gives Empty; names not
            // listed give Other.
            string a = attribute ?? string.Empty;
            bool fine = a.EndsWith("Fine", StringComparison.Ordinal);
            string core = fine ? a[..^4] : a;
            return core switch
            {
                "Dimmer" => ChannelType.Intensity,
                "ColorAdd_R" or "ColorRGB_Red" => ChannelType.Red,
                "ColorAdd_G" or "ColorRGB_Green" => ChannelType.Green,
                "ColorAdd_B" or "ColorRGB_Blue" => ChannelType.Blue,
                "ColorAdd_W" => ChannelType.White,
                "ColorAdd_WW" => ChannelType.WarmWhite,
                "ColorAdd_CW" => ChannelType.CoolWhite,
                "ColorAdd_A" => ChannelType.Amber,
                "ColorAdd_UV" => ChannelType.Ultraviolet,
                "ColorAdd_Lime" => ChannelType.Lime,
                "ColorSub_C" => ChannelType.Cyan,
                "ColorSub_M" => ChannelType.Magenta,
                "ColorSub_Y" => ChannelType.Yellow,
                "CTO" or "CTC" or "CTB" => ChannelType.ColourTemperature,
                "Color1" => ChannelType.ColourWheel,
                "Pan" => fine ? ChannelType.PanFine : ChannelType.Pan,
                "Tilt" => fine ? ChannelType.TiltFine : ChannelType.Tilt,
                "Shutter1" => ChannelType.Shutter,
                "Shutter1Strobe" => ChannelType.Strobe,
                "Zoom" => fine ? ChannelType.ZoomFine : ChannelType.Zoom,
                "Focus1" => fine ? ChannelType.FocusFine : ChannelType.Focus,
                "Iris" => ChannelType.Iris,
                "Frost1" => ChannelType.Frost,
                "Gobo1" => ChannelType.Gobo,
                "Gobo1Pos" or "Gobo1PosRotate" => ChannelType.GoboRot,
                "Prism1" => ChannelType.Prism,
                "Prism1PosRotate" => ChannelType.PrismRot,
                "Control1" => ChannelType.Control,
                "NoFeature" or "" => ChannelType.Empty,
                _ => ChannelType.Other,
            };
        }
    }

    /// <summary>The GDTF FixtureTypeID that ties a library fixture to its GDTF file (stored in the fixture's AdditionalData).</summary>
    public static class GdtfFixtureIdentity
    {
        /// <summary>
        /// Same literal that Fixture.HasGdtfData looks for, so stamped fixtures report GDTF data.
        /// </summary>
        public const string Key = "gdtfFixtureTypeId";

        /// <summary>
        /// Throws InvalidDataException when the archive has no description.xml and passes zip and
        /// XML errors on to the caller. With XmlResolver null, no external DTD or entity is fetched
        /// while loading. The document is fully loaded before the archive is disposed, so it stays
        /// usable afterwards.
        /// </summary>
        internal static XmlDocument ReadDescription(string path)
        {
            using ZipArchive zip = ZipFile.OpenRead(path);
            ZipArchiveEntry entry = zip.GetEntry("description.xml") ?? throw new InvalidDataException("description.xml is missing");
            using Stream stream = entry.Open();
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.Load(stream);
            return doc;
        }

        /// <summary>The FixtureTypeID of a .gdtf file; empty when the file has none or cannot be read.</summary>
        public static string ReadFromFile(string path)
        {
            try
            {
                // A readable archive without a FixtureType element also yields empty.
                return (ReadDescription(path).SelectSingleNode("/GDTF/FixtureType") as XmlElement)?.GetAttribute("FixtureTypeID") ?? string.Empty;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An empty id gives null without enumerating the list; otherwise the first fixture whose
        /// stored id matches ignoring case, or null.
        /// </summary>
        public static Fixture FindSame(string fixtureTypeId, IEnumerable<Fixture> fixtures) =>
            string.IsNullOrEmpty(fixtureTypeId)
                ? null
                : fixtures.FirstOrDefault(f => f.AdditionalData != null && f.AdditionalData.TryGetValue(Key, out string id)
                                               && string.Equals(id, fixtureTypeId, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// No-op for an empty id; otherwise creates AdditionalData when it is null and overwrites
        /// any earlier id.
        /// </summary>
        public static void Stamp(Fixture fixture, string fixtureTypeId)
        {
            if (string.IsNullOrEmpty(fixtureTypeId)) return;
            fixture.AdditionalData ??= new Dictionary<string, string>();
            fixture.AdditionalData[Key] = fixtureTypeId;
        }

        /// <summary>Replaces the fixture with the same guid in the list; false when the list has none.</summary>
        public static bool ReplaceSameGuid(List<IFixture> fixtures, Fixture fixture)
        {
            // Only the first entry with that guid is replaced; later duplicates stay.
            int i = fixtures.FindIndex(f => f.guid == fixture.guid);
            if (i < 0) return false;
            fixtures[i] = fixture;
            return true;
        }

        /// <summary>The name, or the name with the lowest free " (n)" suffix when it is taken.</summary>
        public static string NextFreeName(string name, IEnumerable<string> taken)
        {
            // Case-insensitive: with "Spot" and "spot (2)" taken, "Spot" returns "Spot (3)".
            // Suffixes start at 2, and the loop ends because a finite set cannot hold every
            // number.
            HashSet<string> used = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
            if (!used.Contains(name)) return name;
            for (int n = 2; ; n++)
                if (!used.Contains($"{name} ({n})")) return $"{name} ({n})";
        }
    }
}
