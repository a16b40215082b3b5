using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ISFLibrary;

/// <summary>
/// Resolved thumbnail-render recipe for one option (a knob value). Steps: base
/// defaults &lt; effect THUMB &lt; knob THUMB + knob value &lt; option THUMB.
/// Values are stored as JTokens keyed by input name; the renderer
/// interprets each token by input type.
/// </summary>
public sealed class IsfThumbRecipe
{
    public const double DefaultSize = 72; // in points
    public const double DefaultTime = 1.0;
    // Render at a fixed device scale: the pixel size of the render target is
    // the point size times this factor.
    public const int RenderScale = 2;

    // Pixel dimensions of the render target: point size times the scale.
    public int RenderWidth => Math.Max(1, (int)Math.Round(Width * RenderScale));
    public int RenderHeight => Math.Max(1, (int)Math.Round(Height * RenderScale));

    public double Width { get; private set; } = DefaultSize;
    public double Height { get; private set; } = DefaultSize;
    public double Time { get; private set; } = DefaultTime;
    public double Zoom { get; private set; } = 1.0;
    // Normalized center of the zoom (0.5 = unchanged).
    public double CenterX { get; private set; } = 0.5;
    public double CenterY { get; private set; } = 0.5;
    public Dictionary<string, JToken> Values { get; } = new(StringComparer.Ordinal);

    // Card render size: knob THUMB SIZE overrides effect THUMB SIZE; missing means 72x72.
    public static (double Width, double Height) CardSize(ISFAttributes effect, ISFInput knob)
    {
        return ReadSize(knob?.LsThumb) ?? ReadSize(effect?.LsThumb) ?? (DefaultSize, DefaultSize);
    }

    private static (double, double)? ReadSize(JToken thumb)
    {
        if (thumb is not JObject obj) return null;

        JToken size = obj["SIZE"];
        // A single positive number gives a square. A two-element array needs both entries
        // positive. Anything else returns null so the next source is tried.
        if (IsfJson.Number(size) is double uniform && uniform > 0) return (uniform, uniform);
        if (size is JArray pair && pair.Count == 2
            && IsfJson.Number(pair[0]) is double w && IsfJson.Number(pair[1]) is double h
            && w > 0 && h > 0) return (w, h);
        return null;
    }

    // Every card has its own recipe from the effect's THUMB plus that
    // option's knob value and THUMB.
    public static IsfThumbRecipe Build(ISFAttributes effect, ISFInput knob, IsfOption option)
    {
        IsfThumbRecipe recipe = new ();
        (double w, double h) = CardSize(effect, knob);
        recipe.Width = w;
        recipe.Height = h;

        foreach (ISFInput input in effect?.INPUTS ?? Array.Empty<ISFInput>())
        {
            if (input?.NAME == null) continue;
            JToken fallback = DefaultToken(input);
            if (fallback != null) recipe.Values[input.NAME] = fallback;
        }

        // The array order is the precedence order: effect, then knob, then option. The loop below
        // relies on it so later levels win for TIME, ZOOM and CENTER.
        JObject[] levels = [effect?.LsThumb as JObject, knob.LsThumb as JObject, option.Thumb as JObject];
        recipe.ApplySet(levels[0]);
        recipe.ApplySet(levels[1]);
        // The knob's own value is written after the effect and knob SET blocks but before the
        // option's SET, so an option SET naming the knob can still replace it.
        if (knob.NAME != null)
        {
            recipe.Values[knob.NAME] = knob.TYPE == "flags"
                ? new JArray(option.Id)
                : new JValue(option.IntId ?? 0);
        }
        recipe.ApplySet(levels[2]);

        // Each present key overwrites the previous level's result. A ZOOM of zero or less is
        // ignored, and CENTER applies only when both of its entries are numbers.
        foreach (JObject level in levels)
        {
            if (level == null) continue;
            if (IsfJson.Number(level["TIME"]) is double time) recipe.Time = time;
            if (IsfJson.Number(level["ZOOM"]) is double zoom && zoom > 0) recipe.Zoom = zoom;
            if (level["CENTER"] is JArray center && center.Count == 2
                && IsfJson.Number(center[0]) is double cx && IsfJson.Number(center[1]) is double cy)
            {
                recipe.CenterX = cx;
                recipe.CenterY = cy;
            }
        }
        return recipe;
    }

    private void ApplySet(JObject level)
    {
        if (level?["SET"] is not JObject set) return;
        foreach (JProperty property in set.Properties())
        {
            // A JSON null in SET is skipped, so it never erases a default. The value is cloned so
            // the recipe does not share tokens with the source THUMB object.
            if (property.Value is { Type: not JTokenType.Null })
                Values[property.Name] = property.Value.DeepClone();
        }
    }

    // Preview defaults per input type.
    private static JToken DefaultToken(ISFInput inp)
    {
        var def = inp.DEFAULT;
        switch (inp.TYPE)
        {
            case "flags":
                // The default flag ids, as a JSON array.
                return new JArray((def ?? new List<string>()).Cast<object>().ToArray());
            case "color":
            case "point2D":
                // Entries that do not parse become 0, so the array keeps its length.
                return def?.Count > 0
                    ? new JArray(def.Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0.0).Cast<object>().ToArray())
                    : null;
            case "bool":
                if (def == null || def.Count == 0) return new JValue(false);
                // Accepts "true" or "false", otherwise any nonzero number counts as true.
                // Unparsable text gives false.
                return new JValue(bool.TryParse(def[0], out var b) ? b
                    : (double.TryParse(def[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n != 0));
            case "long":
                if (def?.Count > 0 && double.TryParse(def[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var l))
                    return new JValue(l);
                // Without a numeric default, the first option's integer id is used, then 0.
                int? id = inp.GetOptions().FirstOrDefault()?.IntId;
                return new JValue(id ?? 0);
            default:
                if (def?.Count > 0 && double.TryParse(def[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    return new JValue(v);
                // Falls back to the first MIN value. A null result leaves the input without an
                // entry in Values.
                if (inp.MIN?.Count > 0) return new JValue(inp.MIN[0]);
                return null;
        }
    }

    // Slider values can arrive as a one-element array.
    public static double? ToNumber(JToken t)
    {
        // Only the first element of an array is read, and an empty array is read as is.
        if (t is JArray array && array.Count > 0) t = array[0];
        if (t is { Type: JTokenType.Boolean })
            return t.Value<bool>() ? 1.0 : 0.0;
        return IsfJson.Number(t);
    }

    public static bool ToBool(JToken t)
    {
        if (t is { Type: JTokenType.Boolean })
            return t.Value<bool>();
        return ToNumber(t) is double value && value != 0;
    }

    // A flag token is a JSON array of option ids; any other token is read
    // as a flag string.
    public static IReadOnlyList<string> ToFlagIds(JToken t)
    {
        if (t is JArray array)
            return array.Select(IsfJson.String).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
        return IsfFlags.ParseIds(IsfJson.String(t));
    }

    public static float[] ToFloats(JToken t, int count, float fill)
    {
        // Slots the token does not supply keep the fill value. Extra array elements beyond count
        // are ignored, and a single number fills only slot 0.
        float[] values = Enumerable.Repeat(fill, count).ToArray();
        if (t is JArray array)
        {
            for (int i = 0; i < count && i < array.Count; i++)
                if (IsfJson.Number(array[i]) is double d) values[i] = (float)d;
        }
        else if (IsfJson.Number(t) is double value)
        {
            values[0] = (float)value;
        }
        return values;
    }

    // The drawn frame is the pixel size scaled by `Zoom`; the offset keeps the
    // normalized point (CenterX, CenterY) of the frame at the output's center.
    public (float, float) FrameSize => ((float)(RenderWidth * Zoom), (float)(RenderHeight * Zoom));

    public (float, float) FrameOffset
    {
        get
        {
            (float frameWidth, float frameHeight) = FrameSize;
            // Example: a 72 point card gives 144 px. At Zoom 2 the frame is 288 px, and with a
            // center of 0.5 the offset is 72 - 144 = -72, which keeps the frame's middle at the
            // output's middle.
            return ((float)(RenderWidth / 2.0 - CenterX * frameWidth), (float)(RenderHeight / 2.0 - CenterY * frameHeight));
        }
    }
}
