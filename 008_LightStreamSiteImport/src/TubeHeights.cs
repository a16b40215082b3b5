using System.Globalization;
using System.Text;

namespace LightStreamSiteImport;

/// <summary>
/// Итог применения CSV высот «Нити».
/// </summary>
public sealed class TubeHeightsCsvReport
{
    /// <summary>Строк в файле.</summary>
    public int RowCount { get; set; }
    /// <summary>Строк, записанных под своей панелью в БД.</summary>
    public int AppliedByKey { get; set; }
    /// <summary>
    /// Строк, записанных на стыке панелей под соседней панелью с другим номером,
    /// найденных по совпадению длины трубки, троса и типоразмера.
    /// </summary>
    public int RescuedBySignature { get; set; }
    /// <summary>
    /// Трубок, у которых актуальная отметка из CSV отличается от БД больше чем на 6 см;
    /// отметку низа взяли из CSV.
    /// </summary>
    public int MovedTubes { get; set; }
    /// <summary>У скольких строк старая отметка (кол. 7) расходится с БД — чужие ревизии.</summary>
    public int RevisionMismatches { get; set; }
    /// <summary>Отметка низа самой нижней трубки после применения, м.</summary>
    public double MinHeightM { get; set; }
    /// <summary>Отметка низа самой верхней, м.</summary>
    public double MaxHeightM { get; set; }
    /// <summary>CSV-строки, не нашедшие трубку в БД.</summary>
    public List<string> UnmatchedCsvRows { get; } = [];
    /// <summary>Трубки БД без строки в CSV — высота остаётся из БД.</summary>
    public List<string> TubesWithoutHeight { get; } = [];

    /// <summary>
    /// Builds the report text; each optional warning line appears only when its count is non-zero,
    /// and the unmatched lists show at most five entries followed by an ellipsis.
    /// </summary>
    public string Describe()
    {
        var sb = new StringBuilder();
        sb.Append($"Высоты из CSV «Нити» (актуальные отметки низа трубок от отм. +0.000), строк в файле: {RowCount}");
        sb.Append($"\n  • {AppliedByKey} трубкам высота найдена по ключу «панель + номер светильника»");
        if (RescuedBySignature > 0)
            sb.Append($"\n  • {RescuedBySignature} приграничных трубок на стыке панелей (в CSV записаны под соседней панелью " +
                      "с другим номером) найдены по совпадению длины трубки, троса и типоразмера");
        if (MovedTubes > 0)
            sb.Append($"\n  • {MovedTubes} трубок висят не там, где в монтажной БД (разница больше 6 см) — " +
                      "люстру перевесили после выпуска БД, взята актуальная отметка из CSV");
        sb.Append($"\n  • низ трубок после применения: от {MinHeightM:F2} до {MaxHeightM:F2} м");
        if (RevisionMismatches > 0)
            sb.Append($"\nВНИМАНИЕ: у {RevisionMismatches} строк «старая» отметка (кол. 7) расходится с высотой из монтажной БД — " +
                      "похоже, CSV выпущен для другой ревизии БД");
        if (UnmatchedCsvRows.Count > 0)
            sb.Append($"\nВНИМАНИЕ: {UnmatchedCsvRows.Count} строк CSV не нашли свою трубку в БД, высота не применена: " +
                      string.Join(", ", UnmatchedCsvRows.Take(5)) + "…");
        if (TubesWithoutHeight.Count > 0)
            sb.Append($"\nВНИМАНИЕ: {TubesWithoutHeight.Count} трубок не нашли строку в CSV — высота осталась из монтажной БД: " +
                      string.Join(", ", TubesWithoutHeight.Take(5)) + "…");
        return sb.ToString();
    }
}

/// <summary>
/// CSV «Нити»: высота низа каждой трубки от абсолютной отметки пола ±0.000.
/// </summary>
public static class TubeHeightsCsv
{
    /// <summary>Радиус трубки по типоразмеру, мм — для сверки при поиске по совпадению.</summary>
    private static readonly Dictionary<string, double> RadiusByType = new()
    {
        ["в40"] = 25.5, ["н40"] = 25.5, ["в60"] = 35.5, ["у"] = 17.0,
    };

    /// <summary>
    /// One parsed CSV row; columns 2, 3 and 9 of the ten are read but not kept.
    /// </summary>
    private sealed record CsvRow(
        /// <summary>Название панели из файла, как в нём записано.</summary>
        string PanelCsv,
        /// <summary>Нормализованное имя панели — ключ сопоставления.</summary>
        string Panel,
        /// <summary>Номер светильника.</summary>
        int Number,
        /// <summary>Длина кабеля, мм.</summary>
        double CableMm,
        /// <summary>Длина трубки, м.</summary>
        double LengthM,
        /// <summary>Старая высота, мм.</summary>
        double OldMm,
        /// <summary>Актуальная высота низа трубки, мм.</summary>
        double ActualMm,
        /// <summary>Типоразмер.</summary>
        string Type);

    /// <summary>
    /// Проставляет трубкам БД точную высоту из CSV. Строки сопоставляются по ключу
    /// «нормализованная панель + номер». Приграничные трубки на стыках панелей записаны
    /// в CSV под соседней панелью с другим номером — их находим по совпадению длины трубки,
    /// длины троса и типоразмера.
    /// </summary>
    public static TubeHeightsCsvReport Apply(SiteDatabase db, string csvPath)
    {
        // A missing file is a validation error rather than a file exception, so it surfaces to the
        // user the same way as bad content.
        if (!File.Exists(csvPath))
            throw new SitePlanValidationException($"CSV высот не найден: «{csvPath}»");
        var rows = ReadRows(csvPath);
        var report = new TubeHeightsCsvReport { RowCount = rows.Count };

        // Key is panel full name plus tube number; a later tube with the same pair overwrites the
        // earlier one here.
        var dbTubes = new Dictionary<(string Panel, int Number), SiteTube>();
        foreach (var panel in db.Panels)
        foreach (var t in panel.Tubes)
            dbTubes[(panel.FullName, t.Number)] = t;

        var covered = new HashSet<SiteTube>();
        var unmatched = new List<CsvRow>();
        foreach (var row in rows)
        {
            if (dbTubes.TryGetValue((row.Panel, row.Number), out var tube))
                ApplyRow(tube, row, report, covered);
            else unmatched.Add(row);
        }

        // Only tubes not yet matched by key may be rescued, so a tube that got a keyed row is
        // never given a second one by signature.
        var leftTubes = dbTubes.Values.Where(t => !covered.Contains(t)).ToList();
        // Iterates over a copy because matched rows are removed from the list inside the loop.
        foreach (var row in unmatched.ToList())
        {
            // A rescue needs equal tube length within 1 mm, a CSV cable 0 to 10 mm longer than the
            // database one, and a matching radius unless the type is unknown or the tube radius is
            // zero. For example, a tube of 1.200 m with a 3000 mm cable matches a row of 1.2 m and
            // 3006 mm.
            var candidates = leftTubes.Where(t =>
                Math.Abs(t.LengthM - row.LengthM) < 0.001
                && (row.CableMm - t.CableLengthMm) is >= 0 and <= 10
                && (!RadiusByType.TryGetValue(row.Type, out var r) || t.RadiusMm == 0 || Math.Abs(t.RadiusMm - r) < 0.01)).ToList();
            // Ambiguous signatures with two or more candidates are left unmatched rather than
            // guessed.
            if (candidates.Count == 1)
            {
                ApplyRow(candidates[0], row, report, covered);
                report.RescuedBySignature++;
                // ApplyRow always counts the row as keyed, so this undoes that and keeps the two
                // counters disjoint.
                report.AppliedByKey--;          // строка уже учтена в RescuedBySignature
                // Removing the tube stops a later unmatched row from claiming it again.
                leftTubes.Remove(candidates[0]);
                unmatched.Remove(row);
            }
        }
        foreach (var u in unmatched)
            report.UnmatchedCsvRows.Add($"{u.PanelCsv};{u.Number}");
        foreach (var t in leftTubes)
            report.TubesWithoutHeight.Add($"{t.PanelFullName}|{t.Number}");

        // Zero matches means the file probably belongs to another site; this also guarantees that
        // covered is non-empty before Min and Max below.
        if (report.AppliedByKey + report.RescuedBySignature == 0)
            throw new SitePlanValidationException(
                $"CSV высот «{Path.GetFileName(csvPath)}» не совпал с БД ни одной строкой из {report.RowCount} — это файл этого объекта?");
        var heights = covered.Select(t => t.HeightM).ToList();
        report.MinHeightM = heights.Min();
        report.MaxHeightM = heights.Max();
        return report;
    }

    /// <summary>
    /// Records the row's heights against the tube and marks it covered; a tube reached twice, by
    /// key or by rescue, aborts the whole import.
    /// </summary>
    private static void ApplyRow(SiteTube tube, CsvRow row, TubeHeightsCsvReport report, HashSet<SiteTube> covered)
    {
        if (!covered.Add(tube))
            throw new SitePlanValidationException($"CSV высот: трубка {row.Panel}|{row.Number} встречается дважды");
        // Both comparisons use the database height before it is overwritten on the next line, so
        // their order matters. The revision threshold is 55.1 mm and the moved-tube threshold is
        // 60 mm.
        if (Math.Abs(row.OldMm / 1000.0 - tube.HeightM) > 0.0551)
            report.RevisionMismatches++;
        if (Math.Abs(row.ActualMm / 1000.0 - tube.HeightM) > 0.060)
            report.MovedTubes++;
        // CSV heights are in millimetres; for example, 2450 becomes 2.45 m.
        tube.HeightM = row.ActualMm / 1000.0;
        report.AppliedByKey++;
    }

    private static List<CsvRow> ReadRows(string csvPath)
    {
        string text;
        try
        {
            // Strict UTF-8 turns invalid bytes into a DecoderFallbackException instead of silent
            // replacement characters. A byte-order mark, if present, still selects its own
            // encoding.
            using var reader = new StreamReader(csvPath, new UTF8Encoding(false, throwOnInvalidBytes: true), detectEncodingFromByteOrderMarks: true);
            text = reader.ReadToEnd();
        }
        catch (DecoderFallbackException)
        {
            throw new SitePlanValidationException($"CSV высот «{Path.GetFileName(csvPath)}» не в UTF-8 — пересохраните файл в UTF-8");
        }
        var rows = new List<CsvRow>();
        var lineNumber = 0;
        // Splits on LF and strips a trailing CR, so both LF and CRLF files parse; blank lines are
        // skipped but still counted for error line numbers.
        foreach (var raw in text.Split('\n'))
        {
            lineNumber++;
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0) continue;
            var f = line.Split(';');
            // Every non-blank line, including any header, must have exactly ten fields; a header
            // with non-numeric values fails the parse below.
            if (f.Length != 10)
                throw new SitePlanValidationException($"CSV высот, строка {lineNumber}: ожидалось 10 колонок через «;», получено {f.Length}");
            try
            {
                // Numbers are parsed with the invariant culture, so the decimal separator must be
                // a dot.
                rows.Add(new CsvRow(
                    PanelCsv: f[0],
                    Panel: NormalizePanelName(f[0]),
                    Number: int.Parse(f[1], CultureInfo.InvariantCulture),
                    CableMm: double.Parse(f[4], CultureInfo.InvariantCulture),
                    LengthM: double.Parse(f[5], CultureInfo.InvariantCulture),
                    OldMm: double.Parse(f[6], CultureInfo.InvariantCulture),
                    ActualMm: double.Parse(f[7], CultureInfo.InvariantCulture),
                    Type: f[8].Trim()));
            }
            catch (FormatException e)
            {
                throw new SitePlanValidationException($"CSV высот, строка {lineNumber}: «{line}» — {e.Message}");
            }
        }
        return rows;
    }

    /// <summary>
    /// Приводит имя панели из CSV к виду БД: ведущие цифры последнего сегмента
    /// переносятся в его конец.
    /// </summary>
    public static string NormalizePanelName(string csvPanel)
    {
        // Only the last segment changes; for example, "A/12B" becomes "A/B12". An all-digit or
        // digit-free segment stays as is.
        var parts = csvPanel.Split('/');
        var last = parts[^1];
        var i = 0;
        while (i < last.Length && char.IsDigit(last[i])) i++;
        if (i > 0 && i < last.Length)
            parts[^1] = last[i..] + last[..i];
        return string.Join('/', parts);
    }
}
