/*
 * Saves triggers into a project through TriggerConfigurationService and loads them back. It checks
 * the conditions, the enabled and log flags, and the settings of both set-property actions.
 */
using TorveRia.Triggers.Actions;
using TorveRia.Triggers.Actions.DynamicText;
using TorveRia.Triggers.Conditions;
using TorveRia.Triggers.Config;

namespace TorveRia.Triggers.Tests;

public sealed class ConfigurationTests
{
    [Fact]
    public void Saved_triggers_load_back_with_their_conditions_flags_and_action_settings()
    {
        var project = ProjectDouble.Create();
        // The service reaches the project through a delegate, so Save and Load here work on the
        // same project object.
        var cfg = new TriggerConfigurationService(() => project);
        var set = new SetPropertyValueActionPlaceholder(Guid.NewGuid())
        {
            OutputType = SetPropertyOutputType.MapRange, InMin = 0, InMax = 255, OutMax = 0.5,
            Curve = TransferCurve.SCurve, Steps = 5, Invert = true, OnValue = "on"
        };
        var text = new SetPropertyValueTextActionPlaceholder(Guid.NewGuid()) { Template = "{value} °C", DecimalComma = true };
        text.Rules.Add(new TextMapRule { Kind = TextMapRuleKind.Below, Max = 0, Text = "frost" });

        // Mode "range" is given as plain text and must come back unchanged.
        cfg.Save([
            new Trigger(new RangeCondition("ARTNET", "universe:0/ch:1", 10, 20) { Mode = "range" }, set, LogToFile: true),
            new Trigger(new AnyCondition("WEATHER", "temperature"), text, Enabled: false),
        ]);
        var loaded = cfg.Load();

        // Load returns the triggers in the order they were saved.
        Assert.Equal(2, loaded.Count);
        Assert.Equal(new RangeCondition("ARTNET", "universe:0/ch:1", 10, 20) { Mode = "range" }, loaded[0].Condition);
        Assert.True(loaded[0].LogToFile);
        Assert.False(loaded[1].Enabled);
        var set2 = Assert.IsType<SetPropertyValueActionPlaceholder>(loaded[0].Action);
        // OutMin and Scale were left at their defaults and are compared too, so the defaults must
        // survive the round trip as well.
        Assert.Equal((set.PropertyId, set.OutputType, set.InMax, set.OutMax, set.OutMin, set.Curve, set.Steps, set.Invert, set.OnValue, set.Scale),
            (set2.PropertyId, set2.OutputType, set2.InMax, set2.OutMax, set2.OutMin, set2.Curve, set2.Steps, set2.Invert, set2.OnValue, set2.Scale));
        var text2 = Assert.IsType<SetPropertyValueTextActionPlaceholder>(loaded[1].Action);
        Assert.Equal((text.PropertyId, "{value} °C", true), (text2.PropertyId, text2.Template, text2.DecimalComma));
        var rule = Assert.Single(text2.Rules);
        Assert.Equal((TextMapRuleKind.Below, 0.0, "frost"), (rule.Kind, rule.Max, rule.Text));
    }

    [Fact]
    public void A_project_without_triggers_loads_none_and_an_unreadable_trigger_is_left_out()
    {
        var project = ProjectDouble.Create();
        var cfg = new TriggerConfigurationService(() => project);
        // A project with no triggers saved yet loads an empty list rather than failing.
        Assert.Empty(cfg.Load());

        cfg.Save([
            new Trigger(new AnyCondition("OSC", "/a"), new RecordingAction()),
            new Trigger(new AnyCondition("OSC", "/b"), new SetPropertyValueActionPlaceholder(Guid.NewGuid())),
        ]);
        // The trigger with a RecordingAction is not among the loaded triggers, while the one after
        // it still loads.
        var loaded = Assert.Single(cfg.Load());
        Assert.Equal("/b", loaded.Condition.Address);
    }
}
