/*
 * Computes each tube's position in metres, keyed "panel|number" like AtlasPlanner.KeyOf. X and Y
 * are measured from the smallest CAD X and Y over all panels; top and bottom Z follow the
 * configured height basis. A first pass places every tube using its own panel's geometry and flags
 * panels whose tubes land too far outside their cadBox. A second pass re-places each flagged
 * panel's tubes using the nearest unflagged panel of the same size and rotation, but only when the
 * result fits the flagged record's cadBox. The report lists re-placed records and warnings.
 */
namespace LightStreamSiteImport;

public sealed class TubeGeometry
{
    /// <summary>Координата X трубки, м, от левого края крайней панели.</summary>
    public required double X { get; init; }
    /// <summary>Координата Y трубки, м, от нижнего края крайней панели.</summary>
    public required double Y { get; init; }
    /// <summary>Верхний конец трубки, м.</summary>
    public required double TopZ { get; init; }
    /// <summary>Нижний конец трубки, м.</summary>
    public required double BottomZ { get; init; }
}

/// <summary>Край панели, хранящийся в БД отдельной записью: его трубки размещены по физической
/// панели-якорю той же геометрии.</summary>
public sealed class SliverReanchor
{
    /// <summary>
    /// Full name of the database record whose tubes were re-placed.
    /// </summary>
    public required string Panel { get; init; }
    /// <summary>
    /// Full name of the physical panel whose geometry was used to place them.
    /// </summary>
    public required string Anchor { get; init; }
    public required IReadOnlyList<int> TubeNumbers { get; init; }
    /// <summary>
    /// Straight-line displacement in metres of the record's first tube, from its own-box position
    /// to its anchor-based position.
    /// </summary>
    public required double ShiftM { get; init; }
}

/// <summary>Итоги геометрического плана: переразмещённые края панелей и предупреждения.</summary>
public sealed class GeometryPlanReport
{
    public List<SliverReanchor> Reanchored { get; } = new();
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Produces the user-facing summary: a re-placement block first, then one "ВНИМАНИЕ" line per
    /// warning. An empty string means nothing happened.
    /// </summary>
    public string Describe()
    {
        var report = new System.Text.StringBuilder();
        if (Reanchored.Count > 0)
        {
            report.Append($"Поправлены трубки на стыке ячеек сетки: {Reanchored.Sum(r => r.TubeNumbers.Count)} " +
                          $"(записей в БД: {Reanchored.Count}). Это край панели, заходящий в соседнюю ячейку: в БД такой край " +
                          "хранится отдельной записью, из-за чего его трубки вставали на ~1 м в сторону — за контур люстры. " +
                          "Теперь они размещены по своей физической панели:");
            foreach (var r in Reanchored)
                report.Append($"\n  • {r.Panel}, трубки {string.Join(", ", r.TubeNumbers)} — " +
                              $"это край панели {r.Anchor}, размещены по ней (сдвиг {r.ShiftM:F2} м)");
        }

        foreach (var warning in Warnings)
        {
            // Adds a line break only when text already precedes, so the result never starts with
            // an empty line.
            if (report.Length > 0) report.AppendLine();
            report.Append("ВНИМАНИЕ: ").Append(warning);
        }

        return report.ToString();
    }
}

public static class GeometryPlanner
{
    /// <summary>На сколько, мм, трубка записи может выйти за её cadBox, прежде чем запись
    /// считается краем соседней панели.</summary>
    private const double SliverDetectMm = 200;

    /// <summary>Наибольший выход трубок за cadBox записи, мм, при котором размещение по
    /// панели-якорю принимается.</summary>
    private const double SliverAcceptMm = 150;

    /// <summary>Геометрия трубок по ключу «панель|номер».</summary>
    public static IReadOnlyDictionary<string, TubeGeometry> Plan(SiteDatabase db, SiteImportConfig config) =>
        Plan(db, config, out _);

    /// <param name="report">Заполняется переразмещёнными краями панелей и предупреждениями.</param>
    public static IReadOnlyDictionary<string, TubeGeometry> Plan(SiteDatabase db, SiteImportConfig config,
        out GeometryPlanReport report)
    {
        // Checked before any work, so a missing common anchor height fails without producing a
        // partial plan.
        if (config.HeightBasis == TubeHeightBasis.CommonAnchor && config.AnchorHeightM <= 0)
            throw new SitePlanValidationException("База «общая отметка»: укажите отметку крепления тросов (м) в параметрах импорта");

        report = new GeometryPlanReport();

        // Min throws on an empty panel list, so at least one panel is required.
        var originX = db.Panels.Min(p => p.CadMinX);
        var originY = db.Panels.Min(p => p.CadMinY);
        var positions = new Dictionary<SiteTube, (double X, double Y)>(db.DeclaredFixtureCount);
        var sliverPanels = new List<SitePanel>();
        foreach (var panel in db.Panels)
        {
            var sliverMeters = 0.0;
            foreach (var tube in panel.Tubes)
            {
                var pos = Place(panel, tube, config);
                positions[tube] = pos;
                // Keeps the worst overshoot among the panel's tubes. The value is in CAD units,
                // which are divided by 1000 to get metres elsewhere.
                sliverMeters = Math.Max(sliverMeters, DistanceOutsideCadBox(panel, pos));
            }

            // Panels without tubes are never flagged, so every flagged panel has at least one
            // tube.
            if (panel.Tubes.Count > 0 && sliverMeters > SliverDetectMm)
                sliverPanels.Add(panel);
        }

        // Flagged panels cannot serve as anchors for one another.
        var sliverSet = sliverPanels.ToHashSet();
        foreach (var piece in sliverPanels)
        {
            // An anchor must match within 0.5 in width and height and 0.05° in rotation. Among the
            // matches, the one with the nearest cadBox centre wins.
            var anchor = db.Panels
                .Where(q => q != piece && !sliverSet.Contains(q) && q.Tubes.Count > 0 &&
                            Math.Abs(q.WidthMm - piece.WidthMm) < 0.5 && Math.Abs(q.HeightMm - piece.HeightMm) < 0.5 &&
                            Math.Abs(q.RotationDeg - piece.RotationDeg) < 0.05)
                .OrderBy(q => CenterDistanceSquared(q, piece)).FirstOrDefault();
            if (anchor is null)
            {
                report.Warnings.Add($"{piece.FullName}: трубки этой записи улетают от её cadBox (край панели на стыке ячеек?), " +
                                    $"но физическая панель той же геометрии не нашлась — {piece.Tubes.Count} трубок размещены " +
                                    "по центру собственного cadBox, позиции сомнительны");
                continue;
            }
            // Keeps each tube's own local coordinates but uses the anchor's centre, size and
            // rotation.
            var relocated = piece.Tubes.Select(t => (Tube: t, Position: Place(anchor, t, config))).ToList();
            // Judged against the flagged record's own cadBox: the re-placement is accepted only if
            // its worst overshoot is at most SliverAcceptMm.
            var worstOutside = relocated.Max(m => DistanceOutsideCadBox(piece, m.Position));
            if (worstOutside > SliverAcceptMm)
            {
                report.Warnings.Add($"{piece.FullName}: размещение трубок по физической панели {anchor.FullName} не совпало " +
                                    $"с cadBox записи (промах {worstOutside / 1000.0:F2} м) — оставлено размещение по центру собственного cadBox");
                continue;
            }

            // Measured on the first tube only. This is safe to index because flagged panels always
            // have tubes.
            var typical = Math.Sqrt(Math.Pow(relocated[0].Position.X - positions[relocated[0].Tube].X, 2) +
                                    Math.Pow(relocated[0].Position.Y - positions[relocated[0].Tube].Y, 2));
            foreach (var m in relocated)
                positions[m.Tube] = m.Position;
            report.Reanchored.Add(new SliverReanchor
            {
                Panel = piece.FullName,
                Anchor = anchor.FullName,
                TubeNumbers = piece.Tubes.Select(t => t.Number).ToList(),
                ShiftM = typical / 1000.0
            });
        }

        var placements = new Dictionary<string, TubeGeometry>(db.DeclaredFixtureCount);
        foreach (var panel in db.Panels)
        foreach (var tube in panel.Tubes)
        {
            var (x, y) = positions[tube];
            double topZ;
            switch (config.HeightBasis)
            {
                // CableAnchor treats HeightM as the cable anchor point and hangs the tube below
                // its cable. TubeBottom treats HeightM as the bottom, so HeightM 3.0 with length
                // 1.2 gives top 4.2 and bottom 3.0. The default case treats HeightM as the top.
                case TubeHeightBasis.CableAnchor: topZ = tube.HeightM - tube.CableLengthMm / 1000.0; break;
                case TubeHeightBasis.TubeBottom: topZ = tube.HeightM + tube.LengthM; break;
                case TubeHeightBasis.CommonAnchor: topZ = config.AnchorHeightM - tube.CableLengthMm / 1000.0; break;
                default: topZ = tube.HeightM; break;
            }

            placements[$"{tube.PanelFullName}|{tube.Number}"] = new TubeGeometry
            {
                X = (x - originX) / 1000.0,
                Y = (y - originY) / 1000.0,
                TopZ = topZ,
                BottomZ = topZ - tube.LengthM
            };
        }

        return placements;
    }

    /// <summary>Разместить трубку по геометрии панели <paramref name="frame"/>: локальное смещение
    /// от центра панели, повёрнутое на угол панели, от центра её cadBox.</summary>
    private static (double X, double Y) Place(SitePanel frame, SiteTube tube, SiteImportConfig config)
    {
        // Example: a 1000×500 panel, tube local (750, 250), rotated 90° counter-clockwise. The
        // offset (250, 0) turns into (0, 250) from the cadBox centre.
        var angle = frame.RotationDeg * Math.PI / 180.0;
        // The clockwise convention reverses the sign, so the same angle turns the other way.
        if (config.PanelRotation == PanelRotationConvention.Clockwise)
            angle = -angle;

        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        var rx = tube.LocalXMm - frame.WidthMm / 2.0;
        var ry = tube.LocalYMm - frame.HeightMm / 2.0;
        var centerX = (frame.CadMinX + frame.CadMaxX) / 2.0;
        var centerY = (frame.CadMinY + frame.CadMaxY) / 2.0;
        return (centerX + rx * cos - ry * sin, centerY + rx * sin + ry * cos);
    }

    /// <summary>Насколько размещённая точка вышла за cadBox записи (0 — внутри).</summary>
    private static double DistanceOutsideCadBox(SitePanel panel, (double X, double Y) pos)
    {
        // Overshoot per axis, zero inside the box. Example: a box spanning X 0..1000 with a point
        // at X 1300 gives 300. The larger axis overshoot is returned.
        var dx = Math.Max(Math.Max(panel.CadMinX - pos.X, pos.X - panel.CadMaxX), 0.0);
        var dy = Math.Max(Math.Max(panel.CadMinY - pos.Y, pos.Y - panel.CadMaxY), 0.0);
        return Math.Max(dx, dy);
    }

    /// <summary>
    /// Squared distance is enough for ordering and avoids a square root.
    /// </summary>
    private static double CenterDistanceSquared(SitePanel a, SitePanel b)
    {
        var dx = (a.CadMinX + a.CadMaxX) / 2.0 - (b.CadMinX + b.CadMaxX) / 2.0;
        var dy = (a.CadMinY + a.CadMaxY) / 2.0 - (b.CadMinY + b.CadMaxY) / 2.0;
        return dx * dx + dy * dy;
    }
}
