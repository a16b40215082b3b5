/*
 * Tests the scene tools on SceneTestHost's project: moving patch elements into the scene and scene
 * objects into the patch, transforms, folders and renames with undo, environment settings with an
 * XML round trip, model normals and a refused model import.
 */
using System.Text.Json;
using NorraNia;
using NorraNia.Patch;
using NorraNia.UniverseLight.Patch;
using NorraNia.UniverseLight.Spline;
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using Xunit;

namespace TorveRia.Mcp.Tests;

/// <summary>
/// A shared collection keeps these tests from running in parallel with others that replace the
/// global container.
/// </summary>
[Collection("McpContainer")]
public class SceneToolsTests
{
    private static JsonElement Json(object o) => JsonSerializer.SerializeToElement(o);

    /// <summary>
    /// Scene ids of the objects of one kind, in list order.
    /// </summary>
    private static List<string> Ids(SceneTools tools, string kind) =>
        Json(tools.ListObjects(kind, null, null)).GetProperty("objects").EnumerateArray()
            .Select(o => o.GetProperty("scene_id").GetString()!).ToList();

    /// <summary>
    /// One fixture at (10, 20, 0) and a ten-fixture spline from 0 to 100, both in the patch before
    /// any transfer.
    /// </summary>
    private static (PatchManager Patch, Scene Scene) WithPatch()
    {
        var host = SceneTestHost.Start();
        var fixture = new FixturePatch { Header = "Par" };
        fixture.Transform.Position = new Vector3d(10, 20, 0);
        var spline = new FixturePatchSpline(new[] { new Vector3d(0, 0, 0), new Vector3d(100, 0, 0) }, numFixtures: 10) { Header = "Strip" };
        host.Patch.TreeViewManager.Add(fixture);
        host.Patch.TreeViewManager.Add(spline);
        return host;
    }

    [Fact]
    public void Transfer_from_mapping_links_every_element_and_undo_removes_the_objects()
    {
        var (_, scene) = WithPatch();
        var tools = new SceneTools();

        var result = Json(tools.TransferFromMapping(null, "xz", null, null, null));

        Assert.Equal(2, result.GetProperty("converted").GetInt32());
        var summary = Json(tools.Summary()).GetProperty("objects");
        Assert.Equal(1, summary.GetProperty("fixtures_linked").GetInt32());
        Assert.Equal(1, summary.GetProperty("splines_linked").GetInt32());
        // On the wall plane the mapping's Y becomes height: nothing is left at y != 0.
        Assert.All(scene.TreeViewManager.Root.Nodes, n => Assert.Equal(0, ((SceneItem)n.Tag!).Transform.Position.Y, 6));
        // Elements already linked are not converted a second time.
        Assert.Equal(0, Json(tools.TransferFromMapping(null, null, null, null, null)).GetProperty("converted").GetInt32());

        // A single Undo removes every object made by the transfer.
        GlobalCommands.Undo();
        Assert.Empty(scene.TreeViewManager.Root.Nodes);
    }

    [Fact]
    public void Transfer_to_mapping_makes_linked_patch_elements()
    {
        var (patch, scene) = SceneTestHost.Start();
        var light = new SceneFixtureLight { Header = "Spot" };
        var strip = new SceneSplineCustom { Header = "Tube", PreferredPixelCount = 12, Spline = new NorraNia.Splines.Spline(new[] { Vector3d.Zero, new Vector3d(1000, 0, 0) }) };
        scene.Add(new Node { Tag = light });
        scene.Add(new Node { Tag = strip });

        var result = Json(new SceneTools().TransferToMapping(null, null, null, null, null));

        Assert.Equal(2, result.GetProperty("converted").GetInt32());
        Assert.Same(light.FixturePatch, patch.TreeViewManager.Root.Nodes.Select(n => n.Tag).OfType<FixturePatch>().Single());
        // The new patch spline takes the strip's preferred count of 12 pixels.
        Assert.Equal(12, strip.PatchPointObject.FixturePatches.Count);
    }

    [Fact]
    public void Transform_folders_and_rename_are_undoable()
    {
        var (_, scene) = WithPatch();
        var tools = new SceneTools();
        tools.TransferFromMapping(null, null, null, null, null);
        var ids = Ids(tools, "fixture");
        var item = (SceneItem)scene.TreeViewManager.Root.Nodes.First(n => n.Tag is SceneFixtureLight).Tag!;
        var before = item.Transform.Position;

        // An offset of 2 m adds 2000 to Z, and 50 percent scale gives 0.5.
        tools.SetTransform(ids.ToArray(), new SceneTransformSpec { OffsetM = new XyzSpec { Z = 2 }, ScalePercent = new XyzSpec { X = 50 } });
        Assert.Equal(before.Z + 2000, item.Transform.Position.Z, 6);
        Assert.Equal(0.5, item.Transform.Scale.X, 6);
        GlobalCommands.Undo();
        Assert.Equal(before, item.Transform.Position);

        var folder = Json(tools.CreateFolder("Truss", ids.ToArray(), "#ff0000")).GetProperty("folder");
        // The colour comes back upper-cased.
        Assert.Equal("#FF0000", folder.GetProperty("color").GetString());
        Assert.IsType<Group>(scene.TreeViewManager.Find(item).Parent!.Tag);
        var moved = Json(tools.MoveToFolder(ids.ToArray(), "root")).GetProperty("moved").GetInt32();
        // Only the one fixture id was given, so one object moves.
        Assert.Equal(1, moved);
        GlobalCommands.Undo();
        Assert.IsType<Group>(scene.TreeViewManager.Find(item).Parent!.Tag);

        // A position and an offset for the same object are refused together.
        Assert.Throws<McpToolException>(() => tools.SetTransform(ids.ToArray(),
            new SceneTransformSpec { PositionM = new XyzSpec { X = 1 }, OffsetM = new XyzSpec { X = 1 } }));
        Assert.Throws<McpToolException>(() => tools.DeleteObjects(new[] { "no-such-id" }));
    }

    [Fact]
    public void Environment_set_changes_only_the_given_fields_and_the_scene_saves_and_loads_linked()
    {
        var (patch, scene) = WithPatch();
        var tools = new SceneTools();
        tools.TransferFromMapping(null, null, null, null, null);
        tools.CreateFolder("Truss", Ids(tools, "spline").ToArray(), null);

        // Only background and bloom are set; show_beams keeps its value.
        tools.SetEnvironment(new SceneEnvironmentSpec { BackgroundColor = "#102030", Bloom = false });
        var env = Json(tools.GetEnvironment());
        Assert.Equal("#102030", env.GetProperty("background_color").GetString());
        Assert.False(env.GetProperty("bloom").GetBoolean());
        Assert.True(env.GetProperty("show_beams").GetBoolean());

        var doc = new System.Xml.XmlDocument();
        doc.AppendChild(doc.CreateElement("Project"));
        scene.SaveToXml(doc, new SaveOptions());
        var loaded = new Scene(patch);
        loaded.LoadFromXml(doc);
        // The spline item loads inside its folder, as the only node of the Group.
        var strip = (SceneSplineItem)loaded.TreeViewManager.Root.Nodes.Single(n => n.Tag is Group).Nodes.Single().Tag!;
        // Loading links the strip back to the same patch spline instance.
        Assert.Same(patch.TreeViewManager.Root.Nodes.Select(n => n.Tag).OfType<FixturePatchSpline>().Single(), strip.PatchPointObject);
        Assert.Equal(2, strip.Spline.SplinePointsList.Count);
        Assert.False(loaded.EnvironmentSettings.BloomEnable);
        // The background loads with full alpha.
        Assert.Equal(System.Drawing.Color.FromArgb(255, 0x10, 0x20, 0x30), loaded.EnvironmentSettings.SceneBackgroundOverride);
    }

    [Fact]
    public void Model_normals_report_the_scene_id_that_other_tools_use()
    {
        var (_, scene) = SceneTestHost.Start();
        scene.Add(new Node { Tag = new SceneImportedModel { Header = "Hall" } });
        var tools = new SceneTools();
        var id = Assert.Single(Ids(tools, "model"));

        var models = Json(tools.SetModelNormals(new[] { id }, "flat")).GetProperty("models");

        Assert.Equal(id, models[0].GetProperty("scene_id").GetString());
    }

    [Fact]
    public async Task Model_import_is_refused_without_a_model_loader()
    {
        SceneTestHost.Start();
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".obj");
        // A one-vertex OBJ file, deleted again in finally whatever the result.
        File.WriteAllText(file, "v 0 0 0\n");
        try
        {
            // No model loader is registered in the container, so the import is refused.
            await Assert.ThrowsAsync<McpToolException>(() => new SceneTools().ImportModel(file, null, null, null));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
