/*
 * Reads the project catalog JSON and maps each LSHU id to an SHU zone number taken from a shuId of
 * the form ШУ<N>. ReadShuZones rejects a missing file, a missing lshu.lshus array, and a catalog
 * where any entry lacks a valid shuId, instead of skipping those entries. The result also carries
 * the largest zone number and optional revision and workbook strings.
 */
using System.Text.Json;

namespace LightStreamSiteImport;

/// <summary>Зоны ШУ из каталога проекта: номер ШУ для каждого ЛШУ.</summary>
public sealed class ShuZones
{
    /// <summary>
    /// Keys are LSHU ids; values are the N parsed from ШУ&lt;N&gt;, always 1 or more.
    /// </summary>
    public required IReadOnlyDictionary<string, int> ShuByLshuId { get; init; }
    /// <summary>
    /// This is the largest N in the map.
    /// </summary>
    public required int MaxShuNumber { get; init; }
    public string Revision { get; init; } = "";
    public string SourceWorkbook { get; init; } = "";
}

/// <summary>
/// Читает .lightstream-project.json и достаёт зоны ШУ: у каждого ЛШУ — shuId вида ШУ&lt;N&gt;.
/// Секция lshu.lshus = {id, shuId, …}, ревизия и книга — в lshu.source.shuMapping.
/// Валидируем форму и полноту: без этого зоны ШУ не различить.
/// </summary>
public static class ProjectCatalogReader
{
    public static ShuZones ReadShuZones(string path)
    {
        if (!File.Exists(path))
            throw new SitePlanValidationException($"Каталог проекта не найден: «{path}»");

        // The whole file is read into memory; the using declaration disposes the JsonDocument when
        // the method returns.
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        if (!doc.RootElement.TryGetProperty("lshu", out var project)
            || !project.TryGetProperty("lshus", out var lshus)
            || lshus.ValueKind != JsonValueKind.Array)
            throw new SitePlanValidationException($"«{Path.GetFileName(path)}»: нет секции lshu.lshus — это каталог проекта (lightstream-workflow-project-update)?");

        var map = new Dictionary<string, int>();
        int max = 0;
        var bad = new List<string>();
        foreach (var item in lshus.EnumerateArray())
        {
            // A missing id or shuId becomes an empty string, which then fails validation.
            string id = item.TryGetProperty("id", out var vi) ? vi.GetString() ?? "" : "";
            string shu = item.TryGetProperty("shuId", out var vs) ? vs.GetString() ?? "" : "";
            // Валидно: shuId вида ШУ<N>, N ≥ 1.
            if (id.Length > 0 && shu.StartsWith("ШУ")
                && int.TryParse(shu[2..], out int n) && n >= 1)
            {
                // A repeated id overwrites the earlier value, so the last entry wins. Example:
                // "ШУ12" stores 12, while "ШУ0" goes to the bad list.
                map[id] = n;
                max = Math.Max(max, n);
            }
            else bad.Add((id.Length > 0 ? id : "<без id>") + $" («{shu}»)");
        }

        // This check comes first, so a catalog with no valid entry gets the no-shuId message
        // rather than the list of bad entries.
        if (map.Count == 0)
            throw new SitePlanValidationException($"«{Path.GetFileName(path)}»: ни у одного ЛШУ нет shuId — зоны ШУ в каталоге отсутствуют");
        if (bad.Count > 0)
            throw new SitePlanValidationException(
                $"Каталог проекта: у {bad.Count} ЛШУ нет валидного shuId: {string.Join(", ", bad.Take(5))}…");

        string revision = "", workbook = "";
        // The source.shuMapping section is optional; without it, revision and workbook stay empty.
        if (project.TryGetProperty("source", out var src)
            && src.TryGetProperty("shuMapping", out var mapping))
        {
            revision = mapping.TryGetProperty("revisionId", out var vr) ? vr.GetString() ?? "" : "";
            workbook = mapping.TryGetProperty("workbook", out var vw) ? vw.GetString() ?? "" : "";
        }
        return new ShuZones { ShuByLshuId = map, MaxShuNumber = max, Revision = revision, SourceWorkbook = workbook };
    }
}
