/*
 * Checks how each condition kind decides whether an event matches, that ConditionFactory writes a
 * condition to an XML element and reads back an equal one, and how ArtNetAddress parses text.
 */
using System.Xml;
using TorveRia.Triggers.Conditions;

namespace TorveRia.Triggers.Tests;

public class ConditionTests
{
    /// <summary>
    /// Builds an event stamped now; only its source, address and value matter to the conditions.
    /// </summary>
    private static TriggerEvent Ev(string source, string address, object? value) => new(DateTime.UtcNow, source, address, value);

    [Fact]
    public void AnyCondition_matches_every_update_of_its_source_and_address_only()
    {
        var c = new AnyCondition("OSC", "/fader/1");
        // A null value still matches, because the any condition checks only source and address.
        Assert.True(c.Match(Ev("OSC", "/fader/1", null)));
        Assert.False(c.Match(Ev("OSC", "/fader/2", 1)));
        Assert.False(c.Match(Ev("ARTNET", "/fader/1", 1)));
    }

    [Fact]
    public void EqualCondition_compares_the_value_as_text()
    {
        var c = new EqualCondition("WEB:Button", "a", "true");
        Assert.True(c.Match(Ev("WEB:Button", "a", "true")));
        Assert.False(c.Match(Ev("WEB:Button", "a", "false")));
        Assert.False(c.Match(Ev("WEB:Button", "a", null)));
    }

    [Fact]
    public void RangeCondition_checks_both_bounds_or_one_side_by_mode()
    {
        var range = new RangeCondition("ARTNET", "universe:0/ch:1", 10, 20);
        Assert.True(range.Match(Ev("ARTNET", "universe:0/ch:1", 10)));
        // Text with a decimal comma, 15,5, is read as 15.5 and lies inside 10..20.
        Assert.True(range.Match(Ev("ARTNET", "universe:0/ch:1", "15,5")));
        Assert.False(range.Match(Ev("ARTNET", "universe:0/ch:1", 21)));
        // Text that is not a number simply doesn't match; nothing is thrown.
        Assert.False(range.Match(Ev("ARTNET", "universe:0/ch:1", "loud")));

        var above = new RangeCondition("ARTNET", "universe:0/ch:1", 10, 20) { Mode = RangeCondition.ModeAbove };
        // In ModeAbove, 500, far beyond the upper bound of 20, still matches, so only one side is
        // checked.
        Assert.True(above.Match(Ev("ARTNET", "universe:0/ch:1", 500)));
        var below = new RangeCondition("ARTNET", "universe:0/ch:1", 10, 20) { Mode = RangeCondition.ModeBelow };
        Assert.True(below.Match(Ev("ARTNET", "universe:0/ch:1", -5)));
        // In ModeBelow, -5 matches, while 25, above both bounds, does not.
        Assert.False(below.Match(Ev("ARTNET", "universe:0/ch:1", 25)));
    }

    [Fact]
    public void ConditionFactory_round_trips_every_kind_through_xml()
    {
        var doc = new XmlDocument();
        IAddressableCondition[] conditions =
        [
            new AnyCondition("OSC", "/a"),
            new EqualCondition("MIDI", "note:60", "127"),
            new RangeCondition("WEATHER", "temperature", -2.5, 30) { Mode = RangeCondition.ModeAbove },
        ];
        foreach (var c in conditions)
        {
            var node = doc.CreateElement("Condition");
            ConditionFactory.ToXml(c, doc, node);
            // Assert.Equal relies on the conditions' equality, so every compared field must
            // survive the trip through XML.
            Assert.Equal(c, ConditionFactory.FromXml(node));
        }
    }

    [Fact]
    public void ConditionFactory_rejects_an_unknown_type()
    {
        var doc = new XmlDocument();
        var node = doc.CreateElement("Condition");
        // "Range" is expected to be an unknown type name for the factory, so it throws
        // NotSupportedException.
        node.SetAttribute("type", "Range");
        Assert.Throws<NotSupportedException>(() => ConditionFactory.FromXml(node));
    }

    [Fact]
    public void ArtNetAddress_parses_what_it_formats_and_rejects_other_shapes()
    {
        Assert.True(ArtNetAddress.TryParse(new ArtNetAddress(3, 512).Format(), out var a));
        Assert.Equal(new ArtNetAddress(3, 512), a);
        // Parsing ignores case and the spaces around each part.
        Assert.True(ArtNetAddress.TryParse(" Universe: 1 / CH: 12 ", out a));
        Assert.Equal(new ArtNetAddress(1, 12), a);
        // A dotted form is not accepted.
        Assert.False(ArtNetAddress.TryParse("1.12", out _));
    }
}
