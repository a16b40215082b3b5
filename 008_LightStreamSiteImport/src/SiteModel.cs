/*
 * Holds in-memory panels from the database together with their tubes. A panel owns its tube list,
 * and each tube points back to its panel only by the PanelFullName string.
 */
namespace LightStreamSiteImport;

/// <summary>Монтажный объект (панель) из БД.</summary>
public sealed class SitePanel
{
    public required string FullName { get; init; }
    public required string Axes { get; init; }
    public required string Rows { get; init; }
    public required string Coordinate { get; init; }
    public double WidthMm { get; init; }
    public double HeightMm { get; init; }
    public double RotationDeg { get; init; }
    /// <summary>Границы объекта в координатах CAD.</summary>
    public double CadMinX { get; init; }
    public double CadMinY { get; init; }
    public double CadMaxX { get; init; }
    public double CadMaxY { get; init; }
    public required IReadOnlyList<SiteTube> Tubes { get; init; }

    /// <summary>
    /// Key joins Axes, Rows and Coordinate with "|", so two panels with equal values for all three
    /// get the same key.
    /// </summary>
    public string Key => $"{Axes}|{Rows}|{Coordinate}";
}

/// <summary>Трубка монтажного объекта.</summary>
public sealed class SiteTube
{
    public required string PanelFullName { get; init; }
    public required int Number { get; init; }
    public required double LengthM { get; init; }
    public double CableLengthMm { get; init; }
    /// <summary>Высота установки трубки, м.</summary>
    public double HeightM { get; set; }
    public double RadiusMm { get; init; }
    /// <summary>Смещения трубки в плане объекта, мм</summary>
    public double LocalXMm { get; init; }
    public double LocalYMm { get; init; }

    /// <summary>
    /// This gives the panel name and tube number joined by "-", as used in error messages.
    /// </summary>
    public string DisplayName => $"{PanelFullName}-{Number}";
}
