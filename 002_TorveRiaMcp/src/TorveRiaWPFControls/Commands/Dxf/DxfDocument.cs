/*
 * Reads an ASCII DXF drawing into memory and offers helpers that turn its values into meters,
 * colours and arc outlines. Read first refuses binary files, then splits the text into
 * group-code/value pairs. It walks those pairs once, keeping track of the current section and of
 * the list that new entities go to: the ENTITIES list, a block's own list, or none. Each code-0
 * record is read by ReadHeader, Record or ReadEntity from the pairs that follow it. Point, Get,
 * Num and Int turn those values into numbers with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using OpenTK.Mathematics;

namespace TorveRiaWPFControls.Commands
{
    /// <summary>One entity of an ASCII DXF drawing, in drawing units.</summary>
    public sealed class DxfEntity
    {
        /// <summary>
        /// The code-0 value that started the entity, for example LINE or INSERT.
        /// </summary>
        public string Type { get; set; }
        public string Layer { get; set; } = "0";
        /// <summary>LINE: start, end; polylines: vertices; POINT, CIRCLE, ARC, TEXT, INSERT: the insertion point.</summary>
        public List<Vector3d> Points { get; } = new();
        /// <summary>
        /// Set from bit 1 of code 70 for polylines and always true for a 3DFACE.
        /// DxfDialuxImportManager then adds an edge from the last point back to the first.
        /// </summary>
        public bool Closed { get; set; }
        /// <summary>
        /// Code 40 of the point-like entities; for a circle or arc, the radius that Arc uses.
        /// </summary>
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        /// <summary>
        /// Defaults to 360 so that an entity without angles, such as a circle, gives a full turn in
        /// Arc.
        /// </summary>
        public double EndAngle { get; set; } = 360;
        public string Text { get; set; }
        /// <summary>
        /// Used by INSERT only: the block name, a key of Blocks.
        /// </summary>
        public string Block { get; set; }
        /// <summary>
        /// Used by INSERT only: codes 41, 42 and 43, each 1 when missing.
        /// </summary>
        public Vector3d Scale { get; set; } = new Vector3d(1, 1, 1);
        /// <summary>
        /// Code 50 in degrees for every point-like type except ARC, whose code 50 is its start
        /// angle instead.
        /// </summary>
        public double Rotation { get; set; }
    }

    /// <summary>
    /// An ASCII DXF drawing read as group-code/value pairs: $INSUNITS, the layer table (colour, off,
    /// frozen), block definitions and the entities (LINE, LWPOLYLINE, POLYLINE/VERTEX, POINT, CIRCLE,
    /// ARC, TEXT, MTEXT, INSERT, 3DFACE).
    /// </summary>
    public sealed class DxfDocument
    {
        /// <summary>
        /// IsBinary compares the file's first bytes, read as ASCII, with this text.
        /// </summary>
        public const string BinarySentinel = "AutoCAD Binary DXF";

        /// <summary>$INSUNITS: 0 unitless, 1 inches, 2 feet, 4 mm, 5 cm, 6 m.</summary>
        public int InsUnits { get; set; }
        /// <summary>
        /// Keyed by layer name, ignoring case. Hidden is true when the layer's colour is negative
        /// (the layer is off) or the layer is frozen; Color always holds the absolute value.
        /// </summary>
        public Dictionary<string, (int Color, bool Hidden)> Layers { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a block name to its base point and the entities between BLOCK and ENDBLK. A
        /// repeated name replaces the earlier block.
        /// </summary>
        public Dictionary<string, (Vector3d Base, List<DxfEntity> Entities)> Blocks { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds entities of the ENTITIES section only; entities inside block definitions stay in
        /// Blocks.
        /// </summary>
        public List<DxfEntity> Entities { get; } = new();

        /// <summary>Meters per drawing unit from $INSUNITS; millimetres when it is absent or unitless.</summary>
        public double MetersPerUnit => InsUnits switch
        {
            1 => 0.0254,
            2 => 0.3048,
            5 => 0.01,
            6 => 1,
            _ => 0.001
        };

        public static bool IsBinary(string file)
        {
            using var stream = File.OpenRead(file);
            var head = new byte[BinarySentinel.Length];
            int read = stream.Read(head, 0, head.Length);
            // A file shorter than the sentinel returns fewer bytes and therefore counts as text.
            return read == head.Length && System.Text.Encoding.ASCII.GetString(head) == BinarySentinel;
        }

        /// <summary>Reads an ASCII DXF; throws InvalidDataException for a binary one or a broken pair list.</summary>
        public static DxfDocument Read(string file)
        {
            // Checked before splitting lines, so a binary file gets this message rather than the
            // group code error below.
            if (IsBinary(file)) throw new InvalidDataException("A binary DXF cannot be read. Save the drawing as ASCII DXF.");

            var lines = File.ReadAllLines(file);
            // Lines alternate between a group code and its value. A last odd line without a value
            // is dropped by the loop bound.
            var pairs = new List<(int Code, string Value)>(lines.Length / 2);
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), out int code))
                    throw new InvalidDataException($"Not a DXF file: line {i + 1} is no group code.");
                // Values are trimmed, so leading or trailing spaces inside text values are lost as
                // well.
                pairs.Add((code, lines[i + 1].Trim()));
            }

            var doc = new DxfDocument();
            // section and target carry state across pairs. target is the list the next entity is
            // added to, and null means the entity is skipped.
            string section = null;
            List<DxfEntity> target = null;
            for (int i = 0; i < pairs.Count; i++)
            {
                var (code, value) = pairs[i];
                // Only code-0 pairs start records; the remaining pairs are read through Record,
                // starting from the record's first pair.
                if (code != 0) continue;

                // A section opens only when SECTION is followed by its name under code 2. i is
                // advanced past that name.
                if (value == "SECTION" && i + 1 < pairs.Count && pairs[i + 1].Code == 2)
                {
                    section = pairs[++i].Value;
                    target = section == "ENTITIES" ? doc.Entities : null;
                    if (section == "HEADER") ReadHeader(doc, pairs, i + 1);
                    continue;
                }

                // Closes both the section and any open target, so entities after ENDSEC are
                // dropped until the next section sets a target.
                if (value == "ENDSEC") { section = null; target = null; continue; }

                if (section == "TABLES" && value == "LAYER")
                {
                    // Example: a LAYER record with 2 Walls, 62 -3 and 70 0 gives Layers["Walls"] =
                    // (3, true), because a negative colour marks the layer as off.
                    var record = Record(pairs, i + 1);
                    if (record.TryGetValue(2, out var name))
                    {
                        // Colour 7 is used when the record has no code 62.
                        int color = record.TryGetValue(62, out var c) ? Int(c[0]) : 7;
                        bool frozen = record.TryGetValue(70, out var f) && (Int(f[0]) & 1) != 0;
                        doc.Layers[name[0]] = (Math.Abs(color), color < 0 || frozen);
                    }
                    continue;
                }

                if (section == "BLOCKS")
                {
                    // A BLOCK record's own pairs hold its name and base point. The entities after
                    // it, up to ENDBLK, go into its list.
                    if (value == "BLOCK")
                    {
                        var record = Record(pairs, i + 1);
                        // A block without code 2 is stored under the empty name.
                        var name = record.TryGetValue(2, out var n) ? n[0] : "";
                        var entities = new List<DxfEntity>();
                        doc.Blocks[name] = (Point(record, 10, 0), entities);
                        target = entities;
                        continue;
                    }

                    // Returns to no target, so anything between ENDBLK and the next BLOCK is
                    // ignored.
                    if (value == "ENDBLK") { target = null; continue; }
                }

                // Skips records in HEADER, in TABLES (other than layers), in other sections and
                // outside any section.
                if (target is null) continue;

                // A POLYLINE entity has no points of its own. Each following VERTEX adds its
                // 10/20/30 point to the last POLYLINE in the current list, and SEQEND only ends
                // the run.
                if (value == "VERTEX" || value == "SEQEND")
                {
                    // A VERTEX with no earlier POLYLINE in this list is dropped.
                    var polyline = target.LastOrDefault(e => e.Type == "POLYLINE");
                    if (value == "VERTEX" && polyline is not null) polyline.Points.Add(Point(Record(pairs, i + 1), 10, 0));
                    continue;
                }

                // Unknown entity types come back null and are not added.
                var entity = ReadEntity(value, pairs, i + 1);
                if (entity is not null) target.Add(entity);
            }

            return doc;
        }

        private static void ReadHeader(DxfDocument doc, List<(int Code, string Value)> pairs, int start)
        {
            // Stops at ENDSEC and reads only $INSUNITS, taking its value from the pair after the
            // code 9 name.
            for (int i = start; i < pairs.Count && !(pairs[i].Code == 0 && pairs[i].Value == "ENDSEC"); i++)
                if (pairs[i].Code == 9 && pairs[i].Value == "$INSUNITS" && i + 1 < pairs.Count)
                    doc.InsUnits = Int(pairs[i + 1].Value);
        }

        /// <summary>The pairs of one record (up to the next code 0), each code with its values in order.</summary>
        private static Dictionary<int, List<string>> Record(List<(int Code, string Value)> pairs, int start)
        {
            var record = new Dictionary<int, List<string>>();
            // Repeated codes keep every value in order; this is how an LWPOLYLINE gets all of its
            // 10/20 vertex values.
            for (int i = start; i < pairs.Count && pairs[i].Code != 0; i++)
            {
                if (!record.TryGetValue(pairs[i].Code, out var list)) record[pairs[i].Code] = list = new List<string>();
                list.Add(pairs[i].Value);
            }

            return record;
        }

        private static DxfEntity ReadEntity(string type, List<(int Code, string Value)> pairs, int start)
        {
            var record = Record(pairs, start);
            var e = new DxfEntity { Type = type, Layer = record.TryGetValue(8, out var layer) ? layer[0] : "0" };
            switch (type)
            {
                case "LINE":
                    e.Points.Add(Point(record, 10, 0));
                    e.Points.Add(Point(record, 11, 0));
                    break;
                case "LWPOLYLINE":
                    // An LWPOLYLINE is flat, with one elevation (code 38) for all vertices; the
                    // elevation is 0 when missing.
                    double elevation = record.TryGetValue(38, out var el) ? Num(el[0]) : 0;
                    var xs = record.TryGetValue(10, out var x) ? x : new List<string>();
                    var ys = record.TryGetValue(20, out var y) ? y : new List<string>();
                    // The k-th x is paired with the k-th y; extra values in the longer list are
                    // ignored.
                    for (int k = 0; k < Math.Min(xs.Count, ys.Count); k++) e.Points.Add(new Vector3d(Num(xs[k]), Num(ys[k]), elevation));
                    // Bit 1 of code 70 marks the polyline as closed: flags 1 or 129 close it,
                    // while 128 does not.
                    e.Closed = record.TryGetValue(70, out var lf) && (Int(lf[0]) & 1) != 0;
                    break;
                case "POLYLINE":
                    e.Closed = record.TryGetValue(70, out var pf) && (Int(pf[0]) & 1) != 0;
                    break;
                case "3DFACE":
                    // The corners use codes 10 to 13, with Y and Z at +10 and +20 (11/21/31 and so
                    // on). A missing corner becomes the origin.
                    for (int k = 0; k < 4; k++) e.Points.Add(Point(record, 10 + k, 0));
                    e.Closed = true;
                    break;
                case "POINT":
                case "CIRCLE":
                case "ARC":
                case "TEXT":
                case "MTEXT":
                case "INSERT":
                    e.Points.Add(Point(record, 10, 0));
                    // Code 40 is read for every type in this group; for a circle or arc it is the
                    // radius.
                    e.Radius = record.TryGetValue(40, out var r) ? Num(r[0]) : 0;
                    if (type == "ARC")
                    {
                        e.StartAngle = record.TryGetValue(50, out var a0) ? Num(a0[0]) : 0;
                        // Missing angles give a full sweep from 0 to 360.
                        e.EndAngle = record.TryGetValue(51, out var a1) ? Num(a1[0]) : 360;
                    }
                    else if (record.TryGetValue(50, out var rot))
                    {
                        e.Rotation = Num(rot[0]);
                    }

                    // All code-1 values are joined, in order, into the text.
                    if (record.TryGetValue(1, out var text)) e.Text = string.Join("", text);
                    if (type == "INSERT")
                    {
                        e.Block = record.TryGetValue(2, out var b) ? b[0] : "";
                        // Missing scale factors stay at 1.
                        e.Scale = new Vector3d(Get(record, 41, 1), Get(record, 42, 1), Get(record, 43, 1));
                    }
                    break;
                default:
                    return null;
            }

            return e;
        }

        private static double Get(Dictionary<int, List<string>> record, int code, double fallback) =>
            record.TryGetValue(code, out var v) ? Num(v[0]) : fallback;

        /// <summary>
        /// X, Y and Z come from code, code+10 and code+20, so Point(record, 10, 0) reads codes 10,
        /// 20 and 30. A missing code or index gives 0 for that axis.
        /// </summary>
        private static Vector3d Point(Dictionary<int, List<string>> record, int code, int index) => new Vector3d(
            record.TryGetValue(code, out var x) && x.Count > index ? Num(x[index]) : 0,
            record.TryGetValue(code + 10, out var y) && y.Count > index ? Num(y[index]) : 0,
            record.TryGetValue(code + 20, out var z) && z.Count > index ? Num(z[index]) : 0);

        /// <summary>
        /// The invariant culture expects a dot as the decimal separator whatever the machine's
        /// culture; a non-numeric value throws FormatException.
        /// </summary>
        private static double Num(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Used for flags, colour numbers and $INSUNITS, parsed with the same invariant culture.
        /// </summary>
        private static int Int(string text) => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);

        /// <summary>The RGB (0..1) of an AutoCAD colour index for the basic colours; null for the others.</summary>
        public static Vector3? AciColor(int aci) => aci switch
        {
            1 => new Vector3(1, 0, 0),
            2 => new Vector3(1, 1, 0),
            3 => new Vector3(0, 1, 0),
            4 => new Vector3(0, 1, 1),
            5 => new Vector3(0, 0, 1),
            6 => new Vector3(1, 0, 1),
            7 => new Vector3(1, 1, 1),
            8 => new Vector3(0.5f, 0.5f, 0.5f),
            9 => new Vector3(0.75f, 0.75f, 0.75f),
            _ => null
        };

        /// <summary>The outline of a circle or arc as a polyline (one point every 10 degrees at most).</summary>
        public static List<Vector3d> Arc(DxfEntity e)
        {
            // An end angle before the start wraps past 360: start 350 and end 10 give end 370, a
            // 20 degree sweep.
            double end = e.EndAngle < e.StartAngle ? e.EndAngle + 360 : e.EndAngle;
            // At least 4 segments: the 20 degree sweep above gives max(4, 2) = 4 steps, while a
            // full circle gives 36 steps.
            int steps = Math.Max(4, (int)Math.Ceiling((end - e.StartAngle) / 10));
            var c = e.Points[0];
            // steps + 1 points include both ends of the arc; for a full circle the last point
            // repeats the first.
            return Enumerable.Range(0, steps + 1).Select(k =>
            {
                double a = MathHelper.DegreesToRadians(e.StartAngle + (end - e.StartAngle) * k / steps);
                // The outline lies in a plane of constant Z at the centre's height.
                return new Vector3d(c.X + e.Radius * Math.Cos(a), c.Y + e.Radius * Math.Sin(a), c.Z);
            }).ToList();
        }
    }
}
