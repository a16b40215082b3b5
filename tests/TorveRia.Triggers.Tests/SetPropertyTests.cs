/*
 * Drives SetPropertyValueInvoker directly against a numeric target. It checks each output type,
 * range mapping with curve and invert, toggle and pulse timing, colour channels and hex, and the
 * errors.
 */
using TorveRia.Common.Enums;
using TorveRia.Common.PropertyValues;
using TorveRia.Triggers.Actions;
using TorveRia.Triggers.Conditions;

namespace TorveRia.Triggers.Tests;

public class SetPropertyTests
{
    private readonly DoublePropertyValue _target = new("Level", "level");
    private readonly SetPropertyValueInvoker _invoker;

    public SetPropertyTests() => _invoker = new SetPropertyValueInvoker(new ListFinder(_target));

    /// <summary>
    /// Runs the action on an event with address "a" and then returns the target's value; the source
    /// defaults to OSC, and an optional condition gives the invoker its source range.
    /// </summary>
    private double Run(SetPropertyValueActionPlaceholder action, object? value, string source = "OSC",
        IAddressableCondition? condition = null)
    {
        // Blocks on the ValueTask, so each call's write is done before the value is read.
        _invoker.InvokeAsync(action, new TriggerEvent(DateTime.UtcNow, source, "a", value), default, condition).AsTask().Wait();
        return _target.Value;
    }

    private SetPropertyValueActionPlaceholder Action(SetPropertyOutputType type) => new(_target.GUID) { OutputType = type };

    private SetPropertyValueActionPlaceholder Constant(string value) =>
        new(_target.GUID) { OutputType = SetPropertyOutputType.Constant, ConstantValue = value };

    [Fact]
    public void Input_Constant_and_Scaled_write_the_value_the_constant_and_the_clamped_product()
    {
        Assert.Equal(42, Run(Action(SetPropertyOutputType.Input), "42"));
        Assert.Equal(7, Run(Constant("7"), 0));
        var scaled = Action(SetPropertyOutputType.Scaled);
        scaled.Scale = 2;
        scaled.OutMax = 50;
        Assert.Equal(40, Run(scaled, 20));
        // 20 × 2 = 40 stays under OutMax 50, while 30 × 2 = 60 is clamped to 50.
        Assert.Equal(50, Run(scaled, 30));
    }

    [Fact]
    public void MapRange_shapes_from_the_source_range_into_the_target_range()
    {
        var map = Action(SetPropertyOutputType.MapRange);
        // With no condition, an ARTNET value of 255 is the top of its range and maps to 100.
        Assert.Equal(100, Run(map, 255, "ARTNET"));
        // The condition's bounds 0..10 are the source range here: 2.5 is a quarter of it, giving
        // 25.
        Assert.Equal(25, Run(map, 2.5, "WEB:Slider", new RangeCondition("WEB:Slider", "a", 0, 10)));
        map.OutMax = 10;
        map.Curve = TransferCurve.Exponential;
        map.Invert = true;
        // 51 is 0.2 of the 0..255 range and 9.6 is 0.96 of OutMax 10, so the inverted exponential
        // curve maps 0.2 to 0.96.
        Assert.Equal(9.6, Run(map, 51, "ARTNET"), 9);
    }

    [Fact]
    public async Task Toggle_flips_on_each_press_Input_follows_press_and_release_and_Pulse_falls_back()
    {
        var toggle = Action(SetPropertyOutputType.Toggle);
        toggle.OnValue = "80";
        toggle.OffValue = "10";
        Assert.Equal(80, Run(toggle, "true"));
        // A release (false) leaves a toggle unchanged; only presses flip it.
        Assert.Equal(80, Run(toggle, "false"));
        Assert.Equal(10, Run(toggle, "true"));
        toggle.OutputType = SetPropertyOutputType.Input;
        // In Input mode the same On and Off values follow press and release directly.
        Assert.Equal(80, Run(toggle, true));
        Assert.Equal(10, Run(toggle, "false"));

        var pulse = Action(SetPropertyOutputType.Pulse);
        pulse.PulseMs = 200;
        Assert.Equal(1, Run(pulse, 1));
        // Waits up to about two seconds, 10 ms at a time, for the 200 ms pulse to fall back to 0.
        for (int i = 0; i < 200 && _target.Value != 0; i++)
            await Task.Delay(10);
        Assert.Equal(0, _target.Value);
    }

    [Fact]
    public void A_color_takes_one_channel_or_a_web_picker_hex()
    {
        var color = new ColorPropertyValue("Color", "color", null!);
        var invoker = new SetPropertyValueInvoker(new ListFinder(color));
        var channel = new SetPropertyValueActionPlaceholder(color.GUID) { OutputType = SetPropertyOutputType.MapRange, Channel = ColorChannel.Green };
        // A MapRange of 255 into the green channel sets green to full, 1f.
        invoker.InvokeAsync(channel, new TriggerEvent(DateTime.UtcNow, "ARTNET", "a", 255), default).AsTask().Wait();
        Assert.Equal(1f, color.Color.G);

        var hex = new SetPropertyValueActionPlaceholder(color.GUID) { OutputType = SetPropertyOutputType.Input };
        invoker.InvokeAsync(hex, new TriggerEvent(DateTime.UtcNow, "WEB:Color", "a", "#FF0000000000"), default).AsTask().Wait();
        Assert.Equal((1f, 0f), (color.Color.R, color.Color.G));
    }

    [Fact]
    public void A_missing_target_or_a_non_number_for_a_numeric_mode_throws()
    {
        var lost = new SetPropertyValueActionPlaceholder(Guid.NewGuid());
        Assert.Throws<InvalidOperationException>(() => Run(lost, 1));
        Assert.Throws<FormatException>(() => Run(Action(SetPropertyOutputType.MapRange), "loud"));
    }
}
