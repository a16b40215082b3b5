// Example host of ISFLibrary: what a renderer and its knob panel do with an ISF shader file.
// Usage: dotnet run --project examples/ISFLibrary.Example [shader.fs] [output folder]
using System.Globalization;
using ISFLibrary;

var shader = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "shaders", "pulse.fs");
var outDir = args.Length > 1 ? args[1] : Directory.CreateTempSubdirectory("isf-example").FullName;

ISFDataSrc src = null;
ISFDataOut output = null;
if (!ISFParser.Parse(shader, ref src, ref output))
{
    Console.Error.WriteLine($"Not an ISF shader: {shader}");
    return 1;
}

var attrs = output.Attributes;
var ui = CultureInfo.GetCultureInfo("en-US");
Console.WriteLine($"{Path.GetFileName(shader)}: {attrs.DESCRIPTION}");
Console.WriteLine($"  categories: {string.Join(", ", attrs.GetCategories())}; audio: {attrs.GetAudioMode()}; output: {attrs.GetOutputMode()}");

// The knob panel: folders from LS_GROUP, options of long/flags knobs, knobs that only act with sound.
void Print(IEnumerable<IsfKnobNode> nodes, string indent)
{
    foreach (var node in nodes)
    {
        if (node.Folder != null)
        {
            var open = attrs.LsGroups.TryGetValue(node.Folder.Key, out var g) && g.Open;
            Console.WriteLine($"{indent}[{node.Folder.Title(ui)}]{(open ? " (open)" : "")}");
            Print(node.Folder.Children, indent + "  ");
            continue;
        }
        var knob = node.Input;
        var label = IsfLocalization.LocalizeNonEmpty(knob.LABEL, ui, knob.NAME);
        var options = string.Join(", ", knob.GetOptions().Select(o => o.Label(ui)));
        Console.WriteLine($"{indent}{label} ({knob.TYPE}){(options.Length > 0 ? ": " + options : "")}" +
                          $"{(knob.SoundByCode ? " — acts only with sound" : "")}" +
                          $"{(knob.LsEnableIf != null ? " — enabled if " + knob.LsEnableIf.ToString(Newtonsoft.Json.Formatting.None) : "")}");
    }
}
Print(IsfKnobTree.Build(attrs.INPUTS).Root, "  ");

// The loop period at the knobs' defaults, and one thumbnail card per option of the first long knob.
double Default(string name) =>
    attrs.INPUTS.FirstOrDefault(i => i.NAME == name) is { } k
        ? double.Parse(k.DEFAULT?.FirstOrDefault() ?? k.GetOptions().FirstOrDefault()?.Id ?? "0", CultureInfo.InvariantCulture)
        : 0;
if (attrs.LsLoop is { } loop)
    Console.WriteLine($"  loop period at defaults: {loop.Period(Default):0.##} s");
if (attrs.INPUTS.FirstOrDefault(i => i.TYPE == "long") is { } cards)
    foreach (var option in cards.GetOptions())
    {
        var recipe = IsfThumbRecipe.Build(attrs, cards, option);
        Console.WriteLine($"  thumb '{option.Label(ui)}': {recipe.RenderWidth}x{recipe.RenderHeight} px at t={recipe.Time}, {cards.NAME}={recipe.Values[cards.NAME]}");
    }

var fragPath = Path.Combine(outDir, Path.GetFileNameWithoutExtension(shader) + ".frag");
var vertPath = Path.Combine(outDir, Path.GetFileNameWithoutExtension(shader) + ".vert");
File.WriteAllText(fragPath, output.FragmentShaderOut);
File.WriteAllText(vertPath, output.VertexShaderOut);
Console.WriteLine($"  final shaders: {fragPath} ({output.FragmentShaderOut.Split('\n').Length} lines), {vertPath}");
return 0;
