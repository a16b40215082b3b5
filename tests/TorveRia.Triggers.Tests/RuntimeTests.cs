/*
 * Runs TriggerRuntime with queued sources and checks what reaches the actions. It covers matching,
 * the enabled flag, last values, the log file, how failures are kept apart, and text templates
 * built from several signals.
 */
using TorveRia.Common.PropertyValues;
using TorveRia.Triggers.Actions;
using TorveRia.Triggers.Actions.DynamicText;
using TorveRia.Triggers.Conditions;

namespace TorveRia.Triggers.Tests;

public sealed class RuntimeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("triggers-rt").FullName;

    /// <summary>
    /// Each test gets its own temp folder for the log file, removed with everything in it
    /// afterwards.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task A_source_event_runs_the_matching_enabled_trigger_and_is_kept_as_last_value()
    {
        var source = new QueueSource("OSC");
        var fired = new RecordingAction();
        var disabled = new RecordingAction();
        var log = Path.Combine(_dir, "triggers.log");
        await using var runtime = new TriggerRuntime([source], logFile: log);
        var observed = new List<string>();
        runtime.EventObserved += ev => observed.Add(ev.Address);
        int changes = 0;
        runtime.TriggersChanged += () => changes++;
        runtime.ReplaceTriggers([
            new Trigger(new RangeCondition("OSC", "/a", 0.5, 1), fired, LogToFile: true),
            new Trigger(new AnyCondition("OSC", "/a"), disabled, Enabled: false),
        ]);
        await runtime.StartAsync();

        source.Send("/a", 0.1f);
        source.Send("/a", 0.75f);
        // 0.1 lies below the range 0.5..1, so the first run the action sees is the 0.75 event.
        var ev = await fired.NextAsync();

        Assert.Equal(0.75f, ev.Value);
        Assert.Equal(1, changes);
        // Every event is observed, including the 0.1 that matched no trigger.
        Assert.Equal(["/a", "/a"], observed);
        Assert.False(disabled.Runs.Reader.TryRead(out _));
        Assert.True(runtime.TryGetLastValue("OSC", "/a", out var last));
        Assert.Equal(0.75f, last);
        Assert.Equal([("OSC", "/a", (object?)0.75f)], runtime.LastValues);
        // The log line holds the source, the address, the value, the action's name and the
        // outcome, separated by tabs.
        Assert.Contains("OSC\t/a\t0.75\trecording\tok", File.ReadAllText(log));
    }

    [Fact]
    public async Task A_failing_source_or_action_stops_neither_the_other_sources_nor_the_next_triggers()
    {
        var good = new QueueSource("ARTNET");
        var after = new RecordingAction();
        // The OSC source is made to fail, yet the ARTNET source on the same runtime must keep
        // delivering.
        await using var runtime = new TriggerRuntime([new QueueSource("OSC", fail: true), good]);
        runtime.ReplaceTriggers([
            new Trigger(new AnyCondition("ARTNET", "x"), new RecordingAction(fail: true)),
            new Trigger(new AnyCondition("ARTNET", "x"), after),
        ]);
        await runtime.StartAsync();

        good.Send("x", 1);
        good.Send("x", 2);

        // The first trigger's action fails on each event, yet the second trigger still gets both
        // values, in order.
        Assert.Equal(1, (await after.NextAsync()).Value);
        Assert.Equal(2, (await after.NextAsync()).Value);
    }

    [Fact]
    public async Task A_text_trigger_writes_its_template_with_rules_and_other_signals_into_the_target()
    {
        var target = new PropertyValue<string>("Text", "text", null);
        var source = new QueueSource("WEATHER");
        await using var runtime = new TriggerRuntime([source], new ListFinder(target));
        var text = new SetPropertyValueTextActionPlaceholder(target.GUID)
        {
            Template = "{value} °C, wind {WEATHER:wind_speed:F1}", NumberEnable = true, RoundEnable = true, DecimalComma = true
        };
        text.Rules.Add(new TextMapRule { Kind = TextMapRuleKind.Below, Max = 0, Text = "frost" });
        var done = new RecordingAction();
        runtime.ReplaceTriggers([
            new Trigger(new AnyCondition("WEATHER", "temperature"), text),
            new Trigger(new AnyCondition("WEATHER", "temperature"), done),
        ]);
        await runtime.StartAsync();

        source.Send("wind_speed", 3.26);
        source.Send("temperature", 21.6);
        // The second trigger on the same event is used to wait until the text trigger before it
        // has written the target.
        await done.NextAsync();
        // RoundEnable rounds 21.6 to 22; the wind placeholder reads the last wind_speed value,
        // 3.26, which F1 formats as 3,3 with a decimal comma.
        Assert.Equal("22 °C, wind 3,3", target.Value);

        source.Send("temperature", -1.0);
        await done.NextAsync();
        // -1.0 falls below the rule's Max of 0, so the rule's text replaces the number while the
        // rest of the template stays.
        Assert.Equal("frost °C, wind 3,3", target.Value);
    }
}
