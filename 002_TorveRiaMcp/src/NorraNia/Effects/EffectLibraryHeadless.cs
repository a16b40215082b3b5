using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ISFLibrary;
using TorveRia.Common;
using TorveRia.Common.Utils;

namespace NorraNia.Effects
{
    /// <summary>
    /// The ISF effect library as the Effects window shows it, without the window: the shaders of the library
    /// folder (one ISF .fs file per effect), their layer effects, and the gradient parameters with their presets.
    /// An effect's id is derived from its file name, so it stays the same from run to run.
    /// </summary>
    public static class EffectLibraryHeadless
    {
        private static readonly object Gate = new();
        private static string? _folder;
        private static List<(LibraryEffectInfo Info, ISFAttributes? Attributes)>? _cache;
        private static string? _cacheFolder;

        /// <summary>The library folder; by default "Effects" under the program's local data folder.</summary>
        public static string Folder
        {
            get => _folder ?? Path.Combine(LsAppFolders.LocalRoot, "Effects");
            set { lock (Gate) { _folder = value; _cache = null; } }
        }

        /// <summary>Every effect of the library, usable or not, sorted by title.</summary>
        public static IReadOnlyList<LibraryEffectInfo> List()
        {
            lock (Gate)
                return Load().Select(e => e.Info).ToList();
        }

        /// <summary>A new layer effect of the library effect with this id; null when there is none or it did not compile.</summary>
        public static Effect? CreateLayerEffect(Guid guid)
        {
            lock (Gate)
            {
                var entry = Load().FirstOrDefault(e => e.Info.Guid == guid);
                if (entry.Info == null || !entry.Info.Usable)
                    return null;
                return new IsfEffect(entry.Info, entry.Attributes!);
            }
        }

        public sealed record GradientInfo(string Key, string Header, IReadOnlyList<(double Pos, LSColor Color)> Stops, bool Animated);

        /// <summary>The gradient parameters of an effect, in editor order.</summary>
        public static IEnumerable<GradientInfo> Gradients(Effect effect)
            => effect.Gradients.Select(g => new GradientInfo(g.Key, g.Header, g.Stops, false)).ToList();

        /// <summary>Sets the stops of a gradient parameter; false when the effect has no gradient of that key.</summary>
        public static bool TrySetGradient(Effect effect, string key, IReadOnlyList<(double Pos, LSColor Color)> stops)
        {
            var g = effect.Gradients.FirstOrDefault(x => x.Key == key);
            if (g == null)
                return false;
            g.Stops = stops;
            return true;
        }

        private static readonly (string Key, string[] Colors)[] Presets =
        {
            ("GradientPreset_Rainbow", new[] { "FF0000", "FFFF00", "00FF00", "00FFFF", "0000FF", "FF00FF", "FF0000" }),
            ("GradientPreset_WarmFire", new[] { "000000", "FF2000", "FF8000", "FFFF80" }),
            ("GradientPreset_Ocean", new[] { "001040", "0060C0", "00C0C0", "FFFFFF" }),
            ("GradientPreset_BlackWhite", new[] { "000000", "FFFFFF" }),
        };

        /// <summary>The built-in gradient presets by their engine name.</summary>
        public static IReadOnlyList<string> GradientPresetKeys { get; } = Presets.Select(p => p.Key).ToList();

        public static IReadOnlyList<(double Pos, LSColor Color)> GradientPresetStops(int index)
        {
            TryParseGradientString(string.Join(",", Presets[index].Colors), out var stops);
            return stops;
        }

        /// <summary>
        /// Reads 'RRGGBB,RRGGBB@0.3,RRGGBB': colours ('#' optional) with an optional '@position' 0..1; colours
        /// without a position are spread evenly by their place in the list.
        /// </summary>
        public static bool TryParseGradientString(string text, out IReadOnlyList<(double Pos, LSColor Color)> stops)
        {
            stops = Array.Empty<(double, LSColor)>();
            var parts = (text ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return false;
            var list = new List<(double, LSColor)>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                var at = parts[i].Split('@', 2, StringSplitOptions.TrimEntries);
                var hex = at[0].TrimStart('#');
                if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                    return false;
                double pos = parts.Length == 1 ? 0 : (double)i / (parts.Length - 1);
                if (at.Length == 2 && (!double.TryParse(at[1], NumberStyles.Float, CultureInfo.InvariantCulture, out pos) || pos < 0 || pos > 1))
                    return false;
                list.Add((pos, LSColor.FromBytes((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)));
            }
            stops = list.OrderBy(s => s.Item1).ToList();
            return true;
        }

        private static List<(LibraryEffectInfo Info, ISFAttributes? Attributes)> Load()
        {
            var folder = Folder;
            if (_cache != null && _cacheFolder == folder)
                return _cache;
            var list = new List<(LibraryEffectInfo, ISFAttributes?)>();
            if (Directory.Exists(folder))
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*.fs", SearchOption.AllDirectories))
                {
                    var src = default(ISFDataSrc);
                    var data = default(ISFDataOut);
                    bool ok = ISFParser.Parse(file, ref src, ref data) && data?.Attributes != null;
                    var attributes = ok ? data!.Attributes : null;
                    string title = Path.GetFileNameWithoutExtension(file);
                    string localized = string.IsNullOrWhiteSpace(attributes?.LS_TITLE) ? title : IsfLocalization.Localize(attributes.LS_TITLE);
                    list.Add((new LibraryEffectInfo
                    {
                        Guid = IdOf(title),
                        Title = title,
                        LocalizedTitle = localized,
                        Categories = attributes?.CATEGORIES ?? Array.Empty<string>(),
                        Usable = ok,
                        FilePath = file,
                    }, attributes));
                }
            }
            _cache = list.OrderBy(e => e.Item1.Title, StringComparer.OrdinalIgnoreCase).ToList();
            _cacheFolder = folder;
            return _cache;
        }

        private static Guid IdOf(string title)
            => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(title.ToLowerInvariant())));
    }
}
