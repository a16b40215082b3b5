/*
 * Reads a workflow's installation database from two JavaScript data files, builds a SiteDatabase
 * from the panel geometry (panels and their tubes), and adds the LSHU document (LSHUs,
 * controllers, port segments). Read finds the data folder, parses both files as JSON after
 * stripping the assignment wrapper, and hands the two roots to Build. The JsonDocuments are
 * disposed as soon as Build returns, so Build copies every value into plain objects and keeps no
 * JsonElement. Missing or non-numeric numeric fields become 0, while a missing required property
 * or object makes GetProperty throw.
 */
using System.Text.Json;

namespace LightStreamSiteImport;

/// <summary>Монтажная БД активного рабочего процесса: raw-документы БД плюс геометрия панелей.</summary>
public static class WorkflowDataReader
{
    /// <summary>Разбирает raw-документы монтажной БД и геометрии панелей активного рабочего процесса.</summary>
    /// <param name="appOrDataFolder">Папка рабочего процесса (data/) либо папка над ней —
    /// подпапку data находим по наличию lshu-data.js.</param>
    public static SiteDatabase Read(string appOrDataFolder)
    {
        var dataDir = ResolveDataDir(appOrDataFolder);
        // The using declarations keep both documents alive only until Read returns, so their
        // elements must not outlive Build.
        using var lshuDoc = ParseJsFile(Path.Combine(dataDir, "lshu-data.js"));
        using var layoutDoc = ParseJsFile(Path.Combine(dataDir, "panel-layout-data.js"));
        return Build(lshuDoc.RootElement, layoutDoc.RootElement);
    }

    private static string ResolveDataDir(string folder)
    {
        // The given folder is checked before its data subfolder, so a folder that holds
        // lshu-data.js itself always wins. Both files must sit in the same resolved folder.
        if (File.Exists(Path.Combine(folder, "lshu-data.js"))) return folder;
        var sub = Path.Combine(folder, "data");
        if (File.Exists(Path.Combine(sub, "lshu-data.js"))) return sub;
        throw new FileNotFoundException($"Не найден lshu-data.js ни в «{folder}», ни в «{sub}»");
    }

    /// <summary>
    /// Файл имеет вид «window.NAME = {...};»: JSON — всё после первого '=' без завершающей ';'.
    /// </summary>
    private static JsonDocument ParseJsFile(string path)
    {
        var text = File.ReadAllText(path);
        // Only the first '=' is used: for "window.X = {"a":1};" the JSON becomes {"a":1}. An '='
        // inside the JSON is therefore harmless, but one before it would break parsing.
        var eq = text.IndexOf('=');
        if (eq < 0) throw new InvalidDataException($"«{path}»: ожидался формат window.NAME = {{...}};");
        // Trim runs first so trailing whitespace or a newline after the ';' does not stop TrimEnd
        // from removing it.
        var json = text[(eq + 1)..].Trim().TrimEnd(';');
        return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
    }

    private static SiteDatabase Build(JsonElement lshuRoot, JsonElement layoutRoot)
    {
        var panels = new List<SitePanel>();
        foreach (var p in layoutRoot.GetProperty("panels").EnumerateArray())
        {
            var cad = p.GetProperty("cadBox");
            var tubes = new List<SiteTube>();
            var fullPanel = p.GetProperty("fullPanel").GetString()!;
            foreach (var f in p.GetProperty("fixtures").EnumerateArray())
                tubes.Add(new SiteTube
                {
                    PanelFullName = fullPanel,
                    Number = GetInt(f, "number"),
                    LengthM = GetDouble(f, "lengthM"),
                    CableLengthMm = GetDouble(f, "cableLengthMm"),
                    HeightM = GetDouble(f, "heightM"),
                    RadiusMm = GetDouble(f, "radiusMm"),
                    LocalXMm = GetDouble(f, "xMm"),
                    LocalYMm = GetDouble(f, "yMm"),
                });
            // Tubes are sorted by fixture number, so each panel's list is in numeric order
            // whatever order the file uses.
            tubes.Sort((a, b) => a.Number.CompareTo(b.Number));     // по номеру светильника
            panels.Add(new SitePanel
            {
                FullName = fullPanel,
                Axes = p.GetProperty("axes").GetString()!,
                Rows = p.GetProperty("rows").GetString()!,
                Coordinate = p.GetProperty("coordinate").GetString()!,
                WidthMm = GetDouble(p, "widthMm"),
                HeightMm = GetDouble(p, "heightMm"),
                RotationDeg = GetDouble(p, "rotationDeg"),
                CadMinX = cad.GetProperty("minX").GetDouble(),
                CadMinY = cad.GetProperty("minY").GetDouble(),
                CadMaxX = cad.GetProperty("maxX").GetDouble(),
                CadMaxY = cad.GetProperty("maxY").GetDouble(),
                Tubes = tubes,
            });
        }

        var lshus = new List<SiteLshu>();
        foreach (var l in lshuRoot.GetProperty("lshus").EnumerateArray())
        {
            var controllers = new List<SiteController>();
            foreach (var c in l.GetProperty("controllers").EnumerateArray())
            {
                var segments = new List<SiteSegment>();
                foreach (var s in c.GetProperty("segments").EnumerateArray())
                {
                    // A segment's panel is stored as the name plus a key joined as
                    // axes|rows|coordinate. PanelSegment uses ToString, so it accepts a number or
                    // a string and gives "" when absent.
                    var pan = s.GetProperty("panel");
                    segments.Add(new SiteSegment
                    {
                        PanelFullName = pan.GetProperty("fullPanel").GetString()!,
                        PanelKey = $"{pan.GetProperty("axes").GetString()}|{pan.GetProperty("rows").GetString()}|{pan.GetProperty("coordinate").GetString()}",
                        PortStart = GetInt(s, "portStart"),
                        PortEnd = GetInt(s, "portEnd"),
                        Mode = s.GetProperty("mode").GetString() ?? "",
                        PanelSegment = s.TryGetProperty("panelSegment", out var ps) ? ps.ToString() : "",
                        PanelFixtureCount = GetInt(pan, "fixtureCount"),
                        PanelTotalLengthM = GetDouble(pan, "totalLengthM"),
                    });
                }
                controllers.Add(new SiteController { Id = c.GetProperty("id").GetString()!, Number = GetInt(c, "number"), Segments = segments });
            }
            var pos = l.GetProperty("planPosition");
            // rBlock and cBlock are optional; a missing property or a JSON null both give "".
            lshus.Add(new SiteLshu
            {
                Id = l.GetProperty("id").GetString()!,
                FullName = l.GetProperty("fullName").GetString()!,
                RBlock = l.TryGetProperty("rBlock", out var rb) ? rb.GetString() ?? "" : "",
                CBlock = l.TryGetProperty("cBlock", out var cb) ? cb.GetString() ?? "" : "",
                PlanX = GetDouble(pos, "x"),
                PlanY = GetDouble(pos, "y"),
                SourceRow = GetInt(l, "sourceRow"),
                Controllers = controllers,
            });
        }

        var source = lshuRoot.GetProperty("source");
        // PanelsByKey is built with ToDictionary, which throws if two panels share the same Key.
        return new SiteDatabase
        {
            Lshus = lshus,
            Panels = panels,
            DeclaredFixtureCount = GetInt(source, "sourceFixtures"),
            DeclaredOccupiedPorts = GetInt(source, "occupiedPorts"),
            PanelsByKey = panels.ToDictionary(p => p.Key),
        };
    }

    /// <summary>
    /// A property that is missing, null or a string yields 0, so callers cannot tell an absent
    /// value from a real zero.
    /// </summary>
    private static double GetDouble(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    /// <summary>
    /// Same rule as GetDouble, except that GetInt32 throws when the number has a fractional part or
    /// exceeds the Int32 range.
    /// </summary>
    private static int GetInt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}
