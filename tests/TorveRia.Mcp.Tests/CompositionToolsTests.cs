/*
 * Drives CompositionTools, EffectsTools, HistoryTools and PlaylistTools against the MediaTestHost
 * host, checking both their JSON replies and the underlying Composition objects. Each reply is
 * turned into a JsonElement and read by property name, so the tests also pin the reply field
 * names. The tests cover layer order, parameters, keyframes and functions with one undo step per
 * call, and an ISF effect loaded from a temporary library folder. They also cover refusals that
 * must leave the undo stack unchanged, and a round trip of library and playlists through one saved
 * XML document.
 */
using NorraNia.LightStream.MediaItems;
using TorveRia.Common.PropertyValues;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Tools;
using Xunit;
using static TorveRia.Mcp.Tests.MediaTestHost;

namespace TorveRia.Mcp.Tests;

[Collection("McpContainer")]
public class CompositionToolsTests
{
    [Fact]
    public void Composition_with_layers_params_keyframes_and_functions_undoes_step_by_step()
    {
        var host = Start();
        var tools = new CompositionTools();
        int id = Json(tools.Add("Show")).GetProperty("id").GetInt32();
        string colorId = Json(tools.AddEffect(id, "Color")).GetProperty("effectId").GetString()!;
        string strobeId = Json(tools.AddEffect(id, "strobe")).GetProperty("effectId").GetString()!;

        // Only the strobe id is listed; the reply puts it first and the unlisted Color layer after
        // it.
        var layers = Json(tools.ReorderLayers(id, new[] { strobeId })).GetProperty("layers");
        Assert.Equal(new[] { strobeId, colorId }, layers.EnumerateArray().Select(l => l.GetProperty("id").GetString()));

        Assert.Equal(12.5, Json(tools.SetEffectParam(strobeId, "frequency", 12.5)).GetProperty("value").GetDouble());
        // A keyframe at 2 s with value 20 makes the parameter animated. The later SetFunction
        // switches the mode to IsFunction, but the keyframe list is kept, as the Single check
        // below shows.
        Assert.True(Json(tools.AddKeyframe(strobeId, "frequency", 2, 20.0)).GetProperty("animated").GetBoolean());
        var fn = Json(tools.SetFunction(strobeId, "frequency", new FunctionSpec { Type = "pulse", PeriodSec = 2, Max = 30 }));
        Assert.Equal("IsFunction", fn.GetProperty("mode").GetString());
        Assert.Equal("pulse", fn.GetProperty("function").GetProperty("type").GetString());
        var layer = Json(tools.SetLayer(colorId, new LayerSpec { OpacityPercent = 50, BlendMode = "add", Name = "Wash" }));
        Assert.Equal(50, layer.GetProperty("opacityPercent").GetDouble());
        Assert.Equal("add", layer.GetProperty("blendMode").GetString());

        // Reads the live model behind the tool replies; because of the reorder above, the first
        // timeline effect is the strobe.
        var composition = (Composition)host.Library.FindMediaItem(id)!.Composition;
        var strobe = composition.GetAllTimelineEffects().First().Effect!;
        var frequency = (DoublePropertyValue)strobe.PropertyManager.Get("frequency")!;
        Assert.Single(frequency.SplineBase!.KeyFrames);

        // One undo step per tool call: the layer settings (one batch), then the function, the keyframe with its mode.
        var history = new HistoryTools();
        Assert.Equal("Wash", composition.GetAllTimelineEffects().Last().Header);
        // Undo(1) reverts the whole SetLayer batch, so the layer header goes back from Wash to
        // Color.
        history.Undo(1);
        Assert.Equal("Color", composition.GetAllTimelineEffects().Last().Header);
        // Two more steps revert the function and then the keyframe, leaving the parameter in
        // Normal mode with no keyframes.
        history.Undo(2);
        Assert.Equal(PropertyValueMode.Normal, frequency.Mode);
        Assert.Empty(frequency.SplineBase!.KeyFrames);
        // Redo(1) reapplies only the keyframe step, so the mode becomes IsSpline rather than
        // IsFunction.
        history.Redo(1);
        Assert.Equal(PropertyValueMode.IsSpline, frequency.Mode);
        // Three steps were undone and one redone, so two remain to redo and two entries in the
        // history window are marked undone.
        var listed = Json(history.List(30));
        Assert.Equal(2, listed.GetProperty("redo_available").GetInt32());
        Assert.Equal(2, listed.GetProperty("history_window").EnumerateArray().Count(e => e.GetProperty("undone").GetBoolean()));
    }

    [Fact]
    public void Effect_catalogue_and_library_effect_with_gradient()
    {
        var host = Start();
        // The shader is an ISF source. The JSON header in its leading comment declares a Generator
        // category, a float input "speed" with range 0 to 4 and default 1, and a gradient input
        // "ramp".
        var folder = Directory.CreateTempSubdirectory("mcp2-isf").FullName;
        File.WriteAllText(Path.Combine(folder, "Waves.fs"),
            "/*{\"CATEGORIES\":[\"Generator\"],\"INPUTS\":[{\"NAME\":\"speed\",\"TYPE\":\"float\",\"MIN\":0,\"MAX\":4,\"DEFAULT\":1}," +
            "{\"NAME\":\"ramp\",\"TYPE\":\"gradient\"}]}*/\nvoid main(){ gl_FragColor = vec4(1.0); }\n");
        // The headless effect library folder and the engine are process-wide statics. Both are
        // reset in finally so that later tests in the collection don't see this folder or grid.
        NorraNia.Effects.EffectLibraryHeadless.Folder = folder;
        NorraNia.LSEngine.Instance = new NorraNia.LSEngine
        {
            Grid = Fake<TorveRia.Common.Interfaces.IGrid>.Create(new() { ["get_SizeXY"] = _ => new System.Drawing.Size(64, 32) })
        };
        try
        {
            // The category filter "generator" is lower case against the header's "Generator", and
            // must still return exactly this one library effect, whose code is then used to add
            // it.
            var catalog = Json(new EffectsTools().ListCategories(null, "generator"));
            var code = catalog.GetProperty("library").EnumerateArray().Single().GetProperty("code").GetString()!;
            var tools = new CompositionTools();
            int id = Json(tools.Add(null)).GetProperty("id").GetInt32();
            string effectId = Json(tools.AddEffect(id, code)).GetProperty("effectId").GetString()!;
            // A gradient parameter accepts a preset name; here the reply value is an array of four
            // entries.
            var ramp = Json(tools.SetEffectParam(effectId, "ramp", "ocean")).GetProperty("value");
            Assert.Equal(4, ramp.GetArrayLength());
            var speed = Json(tools.GetEffectParams(effectId)).GetProperty("parameters").EnumerateArray()
                .Single(p => p.GetProperty("key").GetString() == "speed");
            Assert.Equal(1, speed.GetProperty("value").GetDouble());
            // The transform size parameter reports the grid size set on the engine above, 64 by
            // 32.
            Assert.Equal(new[] { 64, 32 }, Json(tools.GetEffectParams(effectId)).GetProperty("parameters").EnumerateArray()
                .Single(p => p.GetProperty("key").GetString() == "transform.size").GetProperty("value").EnumerateArray().Select(v => v.GetInt32()));
            // Both calls must throw: a gradient parameter cannot be keyframed, and an isf: code
            // with a fresh GUID matches no library effect.
            Assert.Throws<McpToolException>(() => tools.AddKeyframe(effectId, "ramp", 1, 0.5));
            Assert.Throws<McpToolException>(() => tools.AddEffect(id, "isf:" + Guid.NewGuid()));
        }
        finally
        {
            // Points the library at a "none" folder under temp, which this test never creates.
            NorraNia.Effects.EffectLibraryHeadless.Folder = Path.Combine(Path.GetTempPath(), "none");
            NorraNia.LSEngine.Instance = null;
        }
    }

    [Fact]
    public void Refusals_leave_the_history_untouched()
    {
        Start();
        var tools = new CompositionTools();
        int id = Json(tools.Add(null)).GetProperty("id").GetInt32();
        string a = Json(tools.AddEffect(id, "Color")).GetProperty("effectId").GetString()!;
        string b = Json(tools.AddEffect(id, "Text")).GetProperty("effectId").GetString()!;
        // Undo stack depth after the two valid adds; each refusal below must throw without pushing
        // a command.
        int before = TorveRia.Common.GlobalCommands.CommandsManager.UndoStack.Count;

        // Refused in turn: an unknown effect name, an unknown parameter, a layer as its own matte,
        // a function on the text parameter, a start time after the end time, a repeated id in a
        // reorder, and a size with zero width.
        Assert.Throws<McpToolException>(() => tools.AddEffect(id, "Sparkle"));
        Assert.Throws<McpToolException>(() => tools.SetEffectParam(a, "nothing", 1));
        Assert.Throws<McpToolException>(() => tools.SetTrackMatte(a, a, "alpha"));
        Assert.Throws<McpToolException>(() => tools.SetFunction(b, "text", new FunctionSpec { Type = "sin" }));
        Assert.Throws<McpToolException>(() => tools.SetLayer(a, new LayerSpec { TimeStartSec = 5, TimeEndSec = 1 }));
        Assert.Throws<McpToolException>(() => tools.ReorderLayers(id, new[] { a, a }));
        Assert.Throws<McpToolException>(() => tools.SetEffectParam(a, "transform.size", new[] { 0, 10 }));
        Assert.Equal(before, TorveRia.Common.GlobalCommands.CommandsManager.UndoStack.Count);

        // After the refusals, the same tools still succeed when given valid input.
        var matte = Json(tools.SetTrackMatte(a, b, "luma_inverted"));
        Assert.Equal(b, matte.GetProperty("matteSourceId").GetString());
        Assert.Single(Json(tools.Duplicate(a, 1)).GetProperty("created").EnumerateArray());
        tools.RemoveEffect(b);
        // The count is two because a and its one duplicate remain after b is removed.
        Assert.Equal(2, Json(tools.Get(id)).GetProperty("effects").GetProperty("count").GetInt32());
    }

    [Fact]
    public void Library_and_playlists_load_back_from_the_project_file()
    {
        var host = Start();
        var tools = new CompositionTools();
        int id = Json(tools.Add("Show")).GetProperty("id").GetInt32();
        string strobe = Json(tools.AddEffect(id, "Strobe")).GetProperty("effectId").GetString()!;
        string gradient = Json(tools.AddEffect(id, "Gradient")).GetProperty("effectId").GetString()!;
        tools.AddKeyframe(strobe, "frequency", 1.5, 7.0);
        tools.SetEffectParam(gradient, "gradient", "FF0000,0000FF@0.8");
        tools.SetTrackMatte(strobe, gradient, "luma");
        tools.SetLayer(gradient, new LayerSpec { BlendMode = "screen", TimeEndSec = 30 });
        int playlist = Json(new PlaylistTools().Create("Loop")).GetProperty("playlistId").GetInt32();
        new PlaylistTools().AddItems(playlist, new[] { id });

        // Library and playlists are written into one shared document under a "project" root. The
        // playlist load is given the reloaded library so that its items can bind to that library's
        // media items.
        var doc = new System.Xml.XmlDocument();
        doc.AppendChild(doc.CreateElement("project"));
        host.Library.SaveToXml(doc, new TorveRia.Common.SaveOptions());
        host.Playlists.SaveToXml(doc);
        var library = new ProjectMediaLibrary();
        library.LoadFromXml(doc, null!);
        var playlists = new NorraNia.Manager.PlaylistService();
        playlists.LoadFromXml(doc, library);

        // The composition is looked up by its name "Show". The gradient stop position checked
        // below is the 0.8 parsed from the "@0.8" suffix in the gradient string set earlier.
        var layers = ((Composition)library.FindMediaItem("Show")!.Composition).GetAllTimelineEffects().ToList();
        Assert.Equal(new[] { strobe, gradient }, layers.Select(l => l.Effect!.Id));
        var frequency = (DoublePropertyValue)layers[0].Effect!.PropertyManager.Get("frequency")!;
        Assert.Equal(PropertyValueMode.IsSpline, frequency.Mode);
        Assert.Equal(TimeSpan.FromSeconds(1.5), frequency.SplineBase!.KeyFrames.Single().Time);
        // Assert.Same requires the matte source to resolve to the reloaded gradient effect
        // instance, not merely to a matching id.
        Assert.Same(layers[1].Effect, layers[0].TrackMatteSource);
        Assert.Equal(NorraNia.Enums.MatteMode.Luma, layers[0].TrackMatteMode);
        Assert.Equal(TorveRia.Common.BlendModes.Screen, layers[1].BlendMode);
        Assert.Equal(TimeSpan.FromSeconds(30), layers[1].TimeEnd);
        Assert.Equal(0.8, layers[1].Effect!.Gradients.Single().Stops[1].Pos);
        // The playlist item must point at the same media item instance that the reloaded library
        // returns for the id.
        Assert.Same(library.FindMediaItem(id), playlists.Playlists.Single(p => p.ID == playlist).PlayListItems.Single().MediaItem);
    }
}
