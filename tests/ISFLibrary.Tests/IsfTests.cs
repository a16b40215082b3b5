/*
 * Tests ISFLibrary's parser and helpers on one shader whose JSON header comment mixes standard ISF
 * keys with LS_ keys for groups, audio mode, loop period, thumbnails, warnings, flag options and
 * enable conditions. WriteShader writes Header plus a body to a fresh temporary folder as x.fs,
 * with an optional sibling x.vs. Parse turns that file into final fragment and vertex shaders plus
 * parsed attributes. Other tests skip the GLSL: they deserialize header JSON through Attributes,
 * or call the static helpers (localization, conditions, loop formulas, flags, sound-knob analysis,
 * volume contract, thumb recipes) on small inputs.
 */
using System.Globalization;
using ISFLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ISFLibrary.Tests;

public class IsfTests
{
    /// <summary>
    /// Input order matters to the tests: INPUTS[0] is speed, [1] gain, [2] mode, [3] parts. speed's
    /// group Motion/Fine nests under gain's Motion, mode's first label carries texts for several
    /// languages, and the second LS_WARN entry has only blank text, which the parsed attributes
    /// drop.
    /// </summary>
    const string Header = """
        /*{ "DESCRIPTION":"test", "CATEGORIES":["Generator"],
          "INPUTS":[ {"NAME":"speed","TYPE":"float","DEFAULT":0.5,"MIN":0,"MAX":1,"LS_GROUP":"Motion/Fine"},
                     {"NAME":"gain","TYPE":"float","DEFAULT":1,"LS_GROUP":"Motion"},
                     {"NAME":"mode","TYPE":"long","VALUES":[0,1],"LABELS":["@en=Soft|ru=Мягко","Hard"],"LS_THUMB":{"SIZE":[96,48]}},
                     {"NAME":"parts","TYPE":"flags","LS_OPTIONS":[{"ID":"a"},{"ID":"b","THUMB":{"SET":{"speed":0.9}}},{"ID":"c"}],"DEFAULT":["a"],
                      "LS_ENABLE_IF":{"mode":1}} ],
          "LS_AUDIO":" optional ", "LS_GROUPS":{"Motion":{"OPEN":true},"Off":{"OPEN":"true"}},
          "LS_LOOP":"4/speed", "LS_THUMB":{"TIME":2,"SET":{"gain":0.25}},
          "LS_WARN":[{"TEXT":"needs sound","IF":{"$masks":1}},{"TEXT":" "}] }*/
        """;

    /// <summary>
    /// gain appears only as a factor of RMS, the value the LS_AUDIO block provides, while speed
    /// reaches the output on its own; the sound-knob test relies on this.
    /// </summary>
    const string Body = """

        uniform float TIME;
        void main(){ gl_FragColor = vec4(speed + gain*RMS, float(mode), TIME, 1.0); }
        """;

    /// <summary>
    /// Each call makes a new temporary folder, so a .vs written for one shader never sits beside
    /// another.
    /// </summary>
    static string WriteShader(string body, string vertex = null)
    {
        var dir = Directory.CreateTempSubdirectory("isf").FullName;
        File.WriteAllText(Path.Combine(dir, "x.fs"), Header + body);
        if (vertex != null) File.WriteAllText(Path.Combine(dir, "x.vs"), vertex);
        return Path.Combine(dir, "x.fs");
    }

    /// <summary>
    /// Reads header JSON straight into attributes, for tests that need no GLSL.
    /// </summary>
    static ISFAttributes Attributes(string json) => JsonConvert.DeserializeObject<ISFAttributes>(json);

    [Fact]
    public void Parse_TurnsIsfFileIntoFinalShaders()
    {
        ISFDataSrc src = null; ISFDataOut output = null;
        // Parse fills src with the stored source and output with the built shaders; src is reused
        // below to rebuild without reading the file.
        Assert.True(ISFParser.Parse(WriteShader(Body), ref src, ref output));

        var frag = output.FragmentShaderOut;
        Assert.StartsWith("#version 400", frag);
        Assert.Contains("uniform float speed;", frag);
        Assert.Contains("uniform int mode;", frag);
        Assert.Contains("uniform AudioFeatures { float RMS;", frag);   // LS_AUDIO host block
        // The body already declares TIME, and the final shader must still hold exactly one such
        // declaration at the start of a line.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(frag, @"^uniform float TIME;", System.Text.RegularExpressions.RegexOptions.Multiline));
        Assert.Contains("void main(void) {", output.VertexShaderOut);
        Assert.Equal(LsAudioMode.Optional, output.Attributes.GetAudioMode());
        Assert.True(output.Attributes.HasCategory("generator"));

        // The stored source rebuilds the same output without disk.
        Assert.Equal(frag, ISFParser.Parse(src).FragmentShaderOut);

        // A sibling .vs supplies main itself and gets only the header.
        Assert.True(ISFParser.Parse(WriteShader(Body, "void main(){ isf_vertShaderInit(); }"), ref src, ref output));
        Assert.Contains("void main(){ isf_vertShaderInit(); }", output.VertexShaderOut);
        Assert.DoesNotContain("void main(void) {", output.VertexShaderOut);
    }

    [Fact]
    public void Parse_FailsWithoutFileOrHeaderComment()
    {
        ISFDataSrc src = null; ISFDataOut output = null;
        // A missing file, a file without the leading JSON comment, and a source without a header
        // all fail: the path overload returns false, the source overload null.
        Assert.False(ISFParser.Parse(Path.Combine(Path.GetTempPath(), "missing-isf.fs"), ref src, ref output));
        var dir = Directory.CreateTempSubdirectory("isf").FullName;
        File.WriteAllText(Path.Combine(dir, "y.fs"), "void main(){}");
        Assert.False(ISFParser.Parse(Path.Combine(dir, "y.fs"), ref src, ref output));
        Assert.Null(ISFParser.Parse(new ISFDataSrc("void main(){}", "", Guid.NewGuid())));
    }

    [Fact]
    public void Attributes_GroupsWarningsOptionsAndKnobTree()
    {
        ISFDataSrc src = null; ISFDataOut output = null;
        ISFParser.Parse(WriteShader(Body), ref src, ref output);
        var a = output.Attributes;

        // Only a JSON boolean opens a group.
        Assert.True(a.LsGroups["Motion"].Open);
        Assert.False(a.LsGroups["Off"].Open);
        var warn = Assert.Single(a.LsWarn);
        // The remaining warning's IF tests $masks, so UsesFact reports that fact.
        Assert.True(IsfCondition.UsesFact(warn.Condition, IsfCondition.MasksFact));

        var mode = a.INPUTS[2];
        // A long input's option ids are its VALUES as strings; the first label's per-language text
        // gives the ru entry for ru-RU.
        Assert.Equal(new[] { "0", "1" }, mode.GetOptions().Select(o => o.Id));
        Assert.Equal("Мягко", mode.GetOptions()[0].Label(new CultureInfo("ru-RU")));

        // mode and parts have no LS_GROUP, so Motion is the only folder node at the root; it holds
        // Motion/Fine, and AllInputs includes the subfolder's speed as well as gain.
        var tree = IsfKnobTree.Build(a.INPUTS);
        var motion = Assert.Single(tree.Root, n => n.Folder != null).Folder;
        Assert.Equal(new[] { "Motion", "Motion/Fine" }, motion.AllFolders().Select(f => string.Join("/", f.PrimarySegments)));
        Assert.Equal(new[] { "speed", "gain" }, motion.AllInputs().Select(i => i.NAME));
        Assert.Null(a.FindUnknownInput());
        // matrix is not a type the library knows, so FindUnknownInput returns that input; every
        // type in the main header is known, hence null.
        Assert.Equal("x", Attributes("""{"INPUTS":[{"NAME":"x","TYPE":"matrix"}]}""").FindUnknownInput().NAME);
    }

    [Fact]
    public void Flags_NormalizeAndMaskFollowOptionOrder()
    {
        // Trimming the comment marks leaves the header's bare JSON; INPUTS[3] is the flags input
        // with options a, b and c.
        var parts = Attributes(Header.Trim('/', '*', ' ', '\n', '\r')).INPUTS[3];
        var options = parts.GetOptions();
        // ParseIds splits on commas and semicolons, trims, and keeps each id once: " b;a ,b "
        // gives b then a, reversed a, b.
        Assert.Equal(new[] { "a", "b" }, IsfFlags.ParseIds(" b;a ,b ").Reverse());
        // Normalize drops the unknown zz and orders the rest as the options are: "c,zz,a" becomes
        // "a,c".
        Assert.Equal("a,c", IsfFlags.Normalize(options, "c,zz,a"));
        // ToMask sets bit i for option i: a is bit 0 and c bit 2, so 0b101 whatever the order in
        // the text.
        Assert.Equal(0b101, IsfFlags.ToMask(options, "c;a"));
        // Format trims each id and skips empty ones.
        Assert.Equal("a,b", IsfFlags.Format(new[] { " a", "", "b " }));
    }

    [Fact]
    public void Localization_PicksCultureThenEnglishThenFirst()
    {
        const string raw = "@de=Tempo|en=Speed|ru=Скорость";
        // de-AT matches the de entry; fr-FR has none and falls back to en; with no en, the first
        // entry wins.
        Assert.Equal("Tempo", IsfLocalization.Localize(raw, new CultureInfo("de-AT")));
        Assert.Equal("Speed", IsfLocalization.Localize(raw, new CultureInfo("fr-FR")));
        Assert.Equal("A", IsfLocalization.Localize("@de=A|ru=B", new CultureInfo("fr-FR")));
        // Text without a leading @ is one plain string, trimmed.
        Assert.Equal("plain", IsfLocalization.Localize(" plain ", CultureInfo.InvariantCulture));
        Assert.Equal("Tempo", IsfLocalization.Primary(raw));
        Assert.Equal("Скорость", IsfLocalization.Exact(raw, "ru"));
        Assert.Equal(3, IsfLocalization.Entries(raw).Count);
        // When the localized text is blank, LocalizeNonEmpty returns the given fallback.
        Assert.Equal("fallback", IsfLocalization.LocalizeNonEmpty("  ", CultureInfo.InvariantCulture, "fallback"));
    }

    [Fact]
    public void Localization_DecodesEscapesOnce()
    {
        // A backslash escapes = inside a language key, so the key is a=b; a doubled backslash
        // becomes one, decoded only once.
        Assert.Equal("x", IsfLocalization.Exact(@"@a\=b=x", "a=b"));
        Assert.Equal(@"C:\dir", IsfLocalization.Primary(@"@en=C:\\dir"));
    }

    [Fact]
    public void Condition_EnableIfLanguage()
    {
        var values = new Dictionary<string, IsfKnobValue>
        {
            ["mode"] = IsfKnobValue.FromNumber(2),
            ["on"] = IsfKnobValue.FromBool(true),
            ["parts"] = IsfKnobValue.FromFlags(new[] { "a", "b" }),
        };
        // Knobs come from values, with null for a name not there; the fact lookup gives 1 for
        // $masks and 0 for anything else.
        bool Eval(string json) => IsfCondition.Evaluate(JToken.Parse(json),
            k => values.TryGetValue(k, out var v) ? v : null, f => f == "$masks" ? 1 : 0);

        // An array matches when the knob equals any element: mode 2 is in [1,2].
        Assert.True(Eval("""{"mode":[1,2]}"""));
        Assert.False(Eval("""{"mode":2,"on":false}"""));                 // AND
        Assert.True(Eval("""{"ANY":[{"mode":5},{"on":true}]}"""));       // OR
        Assert.False(Eval("""{"NONE":["on","missing"]}"""));
        // All comparisons in one object must hold: 2 >= 2 and 2 != 3.
        Assert.True(Eval("""{"mode":{">=":2,"!=":3}}"""));
        // For a flags knob a string asks whether that flag is set; the numeric comparison also
        // holds with a and b set.
        Assert.True(Eval("""{"parts":"b"}""") && Eval("""{"parts":{">":1}}"""));
        // Keys starting with $ are facts: $masks is 1 from the lookup, so asking for 0 fails.
        Assert.False(Eval("""{"$masks":0}"""));
        Assert.True(Eval("""{"removedKnob":1}"""));                      // unknown knob passes
        // Knob names are collected from every level, including inside ANY and a bare NONE string,
        // while $ facts are left out.
        Assert.Equal(new[] { "mode", "on", "x" },
            IsfCondition.ReferencedKnobs(JToken.Parse("""{"mode":1,"ANY":[{"on":1}],"NONE":"x","$masks":1}""")));
    }

    [Fact]
    public void LoopFormula_PeriodFromKnobs()
    {
        // Knobs are read by name when Period runs: speed 0.5 gives max(4/0.5, 2) = 8; speed 0
        // takes the ternary's 1.
        var f = IsfLoopFormula.Compile("speed > 0 ? max(4/speed, 2) : 1");
        Assert.Equal(8, f.Period(k => 0.5));
        Assert.Equal(1, f.Period(k => 0));
        Assert.Equal(0, IsfLoopFormula.Compile("4/speed").Period(k => 0));   // division by zero: no period
        // lcm works on fractions: 1.5 × 4 = 2 × 3 = 6, and a formula with no knobs yields a
        // Constant.
        Assert.Equal(6, IsfLoopFormula.Compile("lcm(1.5, 2)").Constant);
        Assert.Equal(6, IsfLoopFormula.Lcm(1.5, 2));
        // Malformed text and the JSON number 0 both compile to null.
        Assert.Null(IsfLoopFormula.Compile("4/("));
        Assert.Null(IsfLoopFormula.Compile(JToken.Parse("0")));
        Assert.Equal(new[] { "speed" }, IsfLoopFormula.Compile("speed*4").ReferencedKnobs);
    }

    [Fact]
    public void SoundKnobAnalysis_MarksKnobsInertWithoutAudio()
    {
        ISFDataSrc src = null; ISFDataOut output = null;
        ISFParser.Parse(WriteShader(Body), ref src, ref output);
        var inputs = output.Attributes.INPUTS;
        Assert.True(inputs[1].SoundByCode);     // gain only scales RMS
        Assert.False(inputs[0].SoundByCode);    // speed reaches the output on its own

        // A later analysis with no code still clears the earlier flags.
        IsfSoundKnobAnalysis.Mark(output.Attributes, "");
        Assert.False(inputs[1].SoundByCode);

        var noAudio = Attributes("""{"INPUTS":[{"NAME":"gain","TYPE":"float"}]}""");
        // With no LS_AUDIO in the header, Analyze returns null instead of marking knobs.
        Assert.Null(IsfSoundKnobAnalysis.Analyze(noAudio, "void main(){ gl_FragColor = vec4(gain); }"));
    }

    [Fact]
    public void VolumeContract_ValidatesAndBuildsHostFragment()
    {
        // LS_3D true declares a volume shader; false does not.
        var attr = Attributes("""{"LS_3D":true}""");
        Assert.True(IsfVolumeContract.IsDeclared(attr));
        Assert.False(IsfVolumeContract.IsDeclared(Attributes("""{"LS_3D":false}""")));

        const string frag = "vec4 sample3D(vec3 p){ return vec4(p,1.0); }\nvoid main(){ gl_FragColor = vec4(0.0); }";
        Assert.Null(IsfVolumeContract.Validate(attr, frag));
        // A sample3D that exists only inside a comment does not count, and a sample3D without main
        // fails on its own reason.
        Assert.Equal(IsfVolumeContract.ReasonNoSample3D, IsfVolumeContract.Validate(attr, "// vec4 sample3D(vec3 p)\nvoid main(){}"));
        Assert.Equal(IsfVolumeContract.ReasonNoMain, IsfVolumeContract.Validate(attr, "vec4 sample3D(vec3 p){ return vec4(0.0); }"));
        // Multiple PASSES and an rgbwww LS_OUTPUT are each refused with their own reason constant.
        Assert.Equal(IsfVolumeContract.ReasonPasses,
            IsfVolumeContract.Validate(Attributes("""{"PASSES":[{"TARGET":"buf"}]}"""), frag));
        Assert.Equal(IsfVolumeContract.ReasonNoEmit, IsfVolumeContract.Validate(Attributes("""{"LS_OUTPUT":"rgbwww"}"""), frag));

        // The host fragment defines a function named FlatMainName and declares the
        // PositionsSampler uniform; code with no main throws.
        var host = IsfVolumeContract.BuildFragment(frag, rgbwww: false);
        Assert.Contains("void " + IsfVolumeContract.FlatMainName + "()", host);
        Assert.Contains("uniform sampler2D " + IsfVolumeContract.PositionsSampler, host);
        Assert.Throws<InvalidOperationException>(() => IsfVolumeContract.BuildFragment("float f;", false));
    }

    [Fact]
    public void ThumbRecipe_LayersEffectKnobAndOption()
    {
        var a = Attributes(Header.Trim('/', '*', ' ', '\n', '\r'));
        var mode = a.INPUTS[2];
        // Builds the thumbnail recipe for the card of mode's second option.
        var recipe = IsfThumbRecipe.Build(a, mode, mode.GetOptions()[1]);
        Assert.Equal((96, 48), (recipe.Width, recipe.Height));           // knob SIZE over the default
        // The recipe renders at twice its width: 96 × 2 = 192.
        Assert.Equal(192, recipe.RenderWidth);
        Assert.Equal(2, recipe.Time);                                    // effect TIME
        Assert.Equal(0.25, recipe.Values["gain"].Value<double>());       // effect SET over DEFAULT
        Assert.Equal(1, recipe.Values["mode"].Value<int>());             // the card's own option

        var parts = a.INPUTS[3];
        var flagsCard = IsfThumbRecipe.Build(a, parts, parts.GetOptions()[1]);
        Assert.Equal(0.9, flagsCard.Values["speed"].Value<double>());    // option SET wins
        // ToFlagIds turns the stored flags value back into ids: option b's card holds only b.
        Assert.Equal(new[] { "b" }, IsfThumbRecipe.ToFlagIds(flagsCard.Values["parts"]));
        // With no thumbnail size in the effect or the knob, a card falls back to 72 × 72.
        Assert.Equal((72, 72), IsfThumbRecipe.CardSize(Attributes("{}"), parts));
    }
}
