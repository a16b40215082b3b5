/*
 * Tests DoublePropertyValue in spline and function modes: keyed writes and interpolation, XML
 * round trips, the sine start value, paste plans with apply and revert, and value snapshots.
 * Spline builds the starting state most tests share: keys of 10 at 0 s and 30 at 2 s, in a 0 to
 * 100 range. Save writes a property through ISaveLoadArchive into an element appended to the given
 * document.
 */
using System.Xml;
using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;

namespace TorveRia.Common.Tests;

public class PropertyValueTests
{
    private static readonly TimeSpan S1 = TimeSpan.FromSeconds(1), S2 = TimeSpan.FromSeconds(2);

    /// <summary>
    /// In spline mode a Value write keys the current CurrentTime, so CurrentTime is set before each
    /// write to place the keys at 0 s and 2 s.
    /// </summary>
    private static DoublePropertyValue Spline()
    {
        var p = new DoublePropertyValue("Dimmer", "dimmer") { Minimum = 0, Maximum = 100, Mode = PropertyValueMode.IsSpline };
        p.CurrentTime = TimeSpan.Zero;
        p.Value = 10;
        p.CurrentTime = S2;
        p.Value = 30;
        return p;
    }

    /// <summary>
    /// The element becomes the document's root, and an XmlDocument holds only one, so each call
    /// needs a fresh document.
    /// </summary>
    private static XmlElement Save(IPropertyValueBase p, XmlDocument doc)
    {
        var node = doc.CreateElement("property");
        ((ISaveLoadArchive)p).SaveToXml(doc, node, new SaveOptions());
        doc.AppendChild(node);
        return node;
    }

    [Fact]
    public void Writing_in_spline_mode_keys_the_current_time_and_interpolates_between()
    {
        var p = Spline();
        Assert.Equal(2, ((KeyFrameSpline)p.SplineValue).KeyFrames.Count);
        // One second is halfway between the keys, giving (10 + 30) / 2 = 20; at 9 s, past the last
        // key, the value holds at 30.
        Assert.Equal(20, p.Evaluate(S1), 6);
        Assert.Equal(30, p.Evaluate(TimeSpan.FromSeconds(9)), 6);
    }

    [Fact]
    public void Spline_survives_an_xml_round_trip()
    {
        var doc = new XmlDocument();
        var node = Save(Spline(), doc);
        Assert.Equal("1", node.GetAttribute("mode"));

        // Mode is left unset here, so only LoadFromXml can make it IsSpline.
        var loaded = new DoublePropertyValue("Dimmer", "dimmer") { Minimum = 0, Maximum = 100 };
        loaded.LoadFromXml(doc, node);
        Assert.Equal(PropertyValueMode.IsSpline, loaded.Mode);
        Assert.Equal(20, loaded.Evaluate(S1), 6);
    }

    [Fact]
    public void Function_is_rebuilt_from_its_stored_type_with_the_same_curve()
    {
        var p = new DoublePropertyValue("Dimmer", "dimmer") { Minimum = 0, Maximum = 1 };
        // A fixed Seed makes the noise repeatable, so the reloaded function must give the same
        // curve to nine decimals.
        Assert.True(PropertyFunctionSupport.TryAssign(p, new PropertyValueFunctionNoise { Seed = 424242 }));
        p.Mode = PropertyValueMode.IsFunction;
        var doc = new XmlDocument();
        var node = Save(p, doc);

        var loaded = new DoublePropertyValue("Dimmer", "dimmer") { Minimum = 0, Maximum = 1 };
        loaded.LoadFromXml(doc, node);
        Assert.IsType<PropertyValueFunctionNoise>(loaded.FunctionValue);
        foreach (double t in new[] { 0.1, 0.75, 3.3 })
        {
            double v = loaded.Evaluate(TimeSpan.FromSeconds(t));
            Assert.Equal(p.Evaluate(TimeSpan.FromSeconds(t)), v, 9);
            // Each sample must also stay inside the 0 to 1 range of Minimum and Maximum.
            Assert.InRange(v, 0, 1);
        }
    }

    [Fact]
    public void Sine_function_starts_at_its_maximum()
    {
        var p = new DoublePropertyValue("Pan", "pan") { Minimum = 0, Maximum = 10 };
        PropertyFunctionSupport.TryAssign(p, new PropertyValueFunctionSin());
        p.Mode = PropertyValueMode.IsFunction;
        // At time zero the sine gives the Maximum of 10, not the middle of the range.
        Assert.Equal(10, p.Evaluate(TimeSpan.Zero), 6);
    }

    [Fact]
    public void Pasted_keys_keep_their_spacing_replace_keys_at_the_same_time_and_revert()
    {
        var p = Spline();
        var spline = (KeyFrameSpline)p.SplineValue;
        var copied = spline.KeyFrames.Select(k => (IKeyFrameBase)k.Clone()).ToList();

        // Pasting at S2 moves the copied keys at 0 s and 2 s to 2 s and 4 s; the one landing on
        // the existing 2 s key replaces it, so three keys remain and the value at 2 s becomes 10.
        var plan = KeyFramePastePlan.BuildFor(p, copied, S2);
        Assert.NotNull(plan);
        plan.Apply();
        Assert.Equal(new[] { 0.0, 2, 4 }, spline.KeyFrames.Select(k => k.Time.TotalSeconds));
        Assert.Equal(10, p.Evaluate(S2), 6);

        plan.Revert();
        Assert.Equal(new[] { 10.0, 30 }, spline.KeyFrames.Select(k => k.Value));
    }

    [Fact]
    public void Snapshot_sees_an_edited_key_value_at_the_same_time_and_restores_it()
    {
        var p = Spline();
        // The snapshot is taken before the edit; a changed value on a key whose time stays the
        // same must still count as a difference.
        var state = PropertyValuesState.Capture(new IPropertyValueBase[] { p });
        var spline = (KeyFrameSpline)p.SplineValue;
        spline.KeyFrames[0].Value = 50;

        Assert.True(state.DiffersFromCurrent());
        state.Apply();
        Assert.False(state.DiffersFromCurrent());
        Assert.Equal(new[] { 10.0, 30 }, spline.KeyFrames.Select(k => k.Value));
    }

    [Fact]
    public void Paste_of_a_key_outside_the_range_is_refused()
    {
        var p = Spline();
        // 150 exceeds the Maximum of 100, so no plan is built.
        var outside = new KeyFrameDouble(p.SplineBase, TimeSpan.Zero, 150);
        Assert.Null(KeyFramePastePlan.BuildFor(p, new IKeyFrameBase[] { outside }, S1));
    }
}
