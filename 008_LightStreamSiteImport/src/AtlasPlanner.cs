namespace LightStreamSiteImport;

public sealed class AtlasSlot
{
    /// <summary>Колонка слота в атласе.</summary>
    public required int Column { get; init; }
    /// <summary>Верхний ряд слота (px.y).</summary>
    public required int RowTop { get; init; }
    /// <summary>
    /// Height in pixels, derived from the tube length.
    /// </summary>
    public required int Height { get; init; }
}

public sealed class AtlasPlan
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>Ключ «панель|номер трубки» → слот.</summary>
    public required IReadOnlyDictionary<string, AtlasSlot> Slots { get; init; }
}

public static class AtlasPlanner
{
    /// <summary>«панель|номер» — стабильный ключ трубки для всех частей импорта.</summary>
    public static string KeyOf(TubeAssignment a) => $"{a.Tube.PanelFullName}|{a.Tube.Number}";

    /// <summary>Не более AtlasWidth трубок в ряд; каждый следующий ряд начинается ниже на высоту
    /// самой высокой трубки предыдущего ряда.</summary>
    public static AtlasPlan Plan(IReadOnlyList<TubeAssignment> ordered, SiteImportConfig config)
    {
        var slots = new Dictionary<string, AtlasSlot>(ordered.Count);
        var atlasWidth = config.AtlasWidth;
        var currentColumn = 0;
        var currentRow = 0;
        var rowHeight = 0;

        foreach (var assignment in ordered)
        {
            var height = config.PixelsOf(assignment.Tube.LengthM);
            // The wrap is checked before placing, so a row holds exactly AtlasWidth tubes and no
            // empty row is ever opened at the end.
            if (currentColumn >= atlasWidth)
            {
                currentRow += rowHeight;
                currentColumn = 0;
                rowHeight = 0;
            }

            // A duplicate panel|number key overwrites the earlier slot, though that slot's row
            // height has already counted.
            slots[KeyOf(assignment)] = new AtlasSlot { Column = currentColumn, RowTop = currentRow, Height = height };
            rowHeight = Math.Max(rowHeight, height);
            currentColumn++;
        }

        // Высота атласа включает последний ряд по его самой высокой трубке.
        currentRow += rowHeight;
        return new AtlasPlan { Width = atlasWidth, Height = currentRow, Slots = slots };
    }
}
