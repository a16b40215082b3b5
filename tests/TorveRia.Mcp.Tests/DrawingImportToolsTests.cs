/*
 * Runs DrawingImportTools over a small DXF file written to the temp folder. It covers the layer
 * listing, import into the mapping patch as a spline with a fixture, import as a locked scene
 * underlay, and the DIALux import path with its refusals. The file is deleted and the engine
 * instance cleared in finally.
 */
using System.Text.Json;
using NorraNia;
using NorraNia.Patch;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using Xunit;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class DrawingImportToolsTests
{
    /// <summary>
    /// Serializes a tool's reply so the test reads it by the same field names a client sees.
    /// </summary>
    private static JsonElement Json(object o) => JsonSerializer.SerializeToElement(o);

    /// <summary>Two layers: two lines meeting end to end with a circle on their joint, and a lone point.</summary>
    private static string WriteDxf()
    {
        // Each call writes a new, uniquely named file; the caller deletes it.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dxf");
        // Written as DXF group-code/value pairs. $INSUNITS 6 sets metres, colour 1 makes Strips
        // red, and the negative colour -3 marks Spots as turned off. The lines run (0,0)-(10,0)
        // and (10,10)-(10,0), a circle of radius 0.5 sits at (10,0), and Spots holds a point and a
        // text entity.
        File.WriteAllText(file, string.Join("\n",
            "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "6", "0", "ENDSEC",
            "0", "SECTION", "2", "TABLES", "0", "TABLE", "2", "LAYER",
            "0", "LAYER", "2", "Strips", "62", "1", "70", "0",
            "0", "LAYER", "2", "Spots", "62", "-3", "70", "0", "0", "ENDTAB", "0", "ENDSEC",
            "0", "SECTION", "2", "ENTITIES",
            "0", "LINE", "8", "Strips", "10", "0", "20", "0", "30", "0", "11", "10", "21", "0", "31", "0",
            "0", "LINE", "8", "Strips", "10", "10", "20", "10", "30", "0", "11", "10", "21", "0", "31", "0",
            "0", "CIRCLE", "8", "Strips", "10", "10", "20", "0", "30", "0", "40", "0.5",
            "0", "POINT", "8", "Spots", "10", "5", "20", "5", "30", "0",
            "0", "TEXT", "8", "Spots", "10", "1", "20", "1", "30", "0", "40", "1", "1", "Stage",
            "0", "ENDSEC", "0", "EOF") + "\n");
        return file;
    }

    [Fact]
    public async Task Dxf_layers_mapping_import_and_underlay()
    {
        var (patch, scene) = SceneTestHost.Start();
        // The import needs an engine grid, set here to 100 by 50 and cleared in finally.
        LSEngine.Instance = new LSEngine { Grid = new Grid { SizeXY = new System.Drawing.Size(100, 50) } };
        var file = WriteDxf();
        try
        {
            var tools = new DrawingImportTools();
            var layers = Json(await tools.DxfLayers(file)).GetProperty("layers").EnumerateArray().ToList();
            var strips = layers.Single(l => l.GetProperty("name").GetString() == "Strips");
            // Strips holds two LINE entities; colour index 1 is reported as #FF0000, and the
            // negative colour on Spots as hidden.
            Assert.Equal(2, strips.GetProperty("lines").GetInt32());
            Assert.Equal("#FF0000", strips.GetProperty("colorHex").GetString());
            Assert.True(layers.Single(l => l.GetProperty("name").GetString() == "Spots").GetProperty("hidden").GetBoolean());

            var imported = Json(await tools.ImportDxfToMapping(file));
            // The two lines share the point (10,0), so they join into one spline of three points:
            // (0,0), (10,0) and (10,10). The single fixture is the one patch on that spline.
            Assert.Equal(1, imported.GetProperty("splines").GetInt32());
            Assert.Equal(1, imported.GetProperty("fixtures").GetInt32());
            var spline = patch.TreeViewManager.Root.Nodes.Select(n => n.Tag).OfType<FixturePatchSpline>().Single();
            Assert.Equal(3, spline.Spline.SplinePointsList.Count);
            Assert.Single(spline.FixturePatches);

            await tools.ImportDxfUnderlay(file, new[] { "Strips" });
            var folder = scene.TreeViewManager.Root.Nodes.Single();
            Assert.Equal("DXF — " + Path.GetFileNameWithoutExtension(file), folder.Header);
            var lines = (SceneMeshItem)folder.Nodes.Single().Tag!;
            Assert.True(lines.Locked);
            // The 10.5 is the line end at x = 10 plus the circle's 0.5 radius around (10,0).
            Assert.Equal(10500, lines.BoundingBox.Vec1.X, 6); // 10.5 m of drawing ($INSUNITS 6) in scene millimetres

            // Passing the DXF through the DIALux import finds no luminaires and reports one
            // object.
            var dialux = Json(await tools.ImportDialux(file, 1));
            Assert.Equal(0, dialux.GetProperty("luminaires").GetInt32());
            Assert.Equal(1, dialux.GetProperty("objects").GetInt32());

            var ifc = Path.ChangeExtension(file, ".ifc");
            File.WriteAllText(ifc, "ISO-10303-21;");
            // A file holding only an ISO-10303-21 header is refused, and so is a mapping import
            // limited to a layer name the drawing lacks.
            await Assert.ThrowsAsync<McpToolException>(() => tools.ImportDialux(ifc));
            File.Delete(ifc);
            await Assert.ThrowsAsync<McpToolException>(() => tools.ImportDxfToMapping(file, new[] { "Nothing" }));
        }
        finally
        {
            File.Delete(file);
            LSEngine.Instance = null;
        }
    }
}
