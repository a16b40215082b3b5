using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.PropertyValues;
using TorveRia.Triggers.Actions.DynamicText;
using TorveRia.Triggers.Conditions;
using TorveRia.Triggers.Weather;

namespace TorveRia.Triggers.Actions;

/// <summary>
/// The app-side invoker of <see cref="SetPropertyValueActionPlaceholder"/>: finds the target property and writes
/// the value the output type asks for (Input, Constant, Scaled, MapRange through <see cref="MapRangeShaper"/>,
/// Toggle, Pulse), into the color channel or vector axis when one is chosen, eased over SmoothingSeconds.
/// </summary>
public sealed class SetPropertyValueInvoker
{
    private static readonly MethodInfo TryConvertFromString =
        typeof(PropertyValueXmlConvert).GetMethod(nameof(PropertyValueXmlConvert.TryConvertFromString))!;

    private readonly IPropertyValueSearchService _finder;
    private readonly Action<Action>? _marshal;

    /// <summary>Running pulse and easing of each action, so a newer event replaces them.</summary>
    private readonly ConditionalWeakTable<SetPropertyValueActionPlaceholder, Motion> _motions = new();

    private sealed class Motion
    {
        public CancellationTokenSource? Pulse;
        public CancellationTokenSource? Smoothing;
    }

    /// <param name="finder">Finds the target property by the action's PropertyId.</param>
    /// <param name="marshal">Runs each property write on the thread that owns the properties; null writes on the
    /// calling thread.</param>
    public SetPropertyValueInvoker(IPropertyValueSearchService finder, Action<Action>? marshal = null)
    {
        _finder = finder ?? throw new ArgumentNullException(nameof(finder));
        _marshal = marshal;
    }

    /// <summary>
    /// Applies the action to its target for one event. A missing target, or a value that the output type or
    /// the target cannot read, throws; the runtime logs it.
    /// </summary>
    /// <param name="condition">The trigger's condition: a two-sided range (a web slider's) is the input range
    /// when the action names none.</param>
    public ValueTask InvokeAsync(SetPropertyValueActionPlaceholder action, ITriggerEvent ev, CancellationToken ct,
        IAddressableCondition? condition = null)
    {
        var target = _finder.Find(action.PropertyId)
                     ?? throw new InvalidOperationException($"Property {action.PropertyId} not found");
        switch (action.OutputType)
        {
            case SetPropertyOutputType.Input:
                // A button's press or release ("true"/"false") writes the on or off value when the action has them.
                if ((action.OnValue != null || action.OffValue != null)
                    && (ev.Value is bool || bool.TryParse(DynamicTextFormatter.RawText(ev.Value), out _)))
                    OnTarget(() => Write(target, action, IsOn(ev.Value) ? OnValue(action) : OffValue(action)));
                else if (DynamicTextFormatter.TryParseDouble(ev.Value, out var input))
                    WriteNumber(target, action, input, ct);
                else
                    OnTarget(() => Write(target, action, ev.Value));
                break;

            case SetPropertyOutputType.Constant:
                OnTarget(() => Write(target, action, action.ConstantValue));
                break;

            case SetPropertyOutputType.Scaled:
            {
                // The scaled value stays inside the output bounds that are set.
                var v = RequireNumber(ev) * action.Scale;
                if (action.OutMin is { } lo && v < lo) v = lo;
                if (action.OutMax is { } hi && v > hi) v = hi;
                WriteNumber(target, action, v, ct);
                break;
            }

            case SetPropertyOutputType.MapRange:
            {
                // An open side (above/below) holds a sentinel bound, so such a range is not used.
                var (inMin, inMax) = condition is RangeCondition { Mode: not (RangeCondition.ModeAbove or RangeCondition.ModeBelow) } range
                                     && range.Min > double.MinValue / 2 && range.Max < double.MaxValue / 2
                    ? (range.Min, range.Max)
                    : SourceRange(ev);
                var (outMin, outMax) = TargetRange(target, action);
                var v = MapRangeShaper.Map(RequireNumber(ev), action.InMin ?? inMin, action.InMax ?? inMax,
                    action.OutMin ?? outMin, action.OutMax ?? outMax,
                    action.DeadzonePercent, action.Curve, action.Steps, action.Invert);
                WriteNumber(target, action, v, ct);
                break;
            }

            case SetPropertyOutputType.Toggle:
                // Only a press flips the target; the release that follows is ignored.
                if (!IsOn(ev.Value))
                    break;
                OnTarget(() => Write(target, action, IsAtOnValue(target, action) ? OffValue(action) : OnValue(action)));
                break;

            case SetPropertyOutputType.Pulse:
                if (IsOn(ev.Value))
                    Pulse(target, action, ct);
                break;
        }
        return ValueTask.CompletedTask;
    }

    private static double RequireNumber(ITriggerEvent ev) =>
        DynamicTextFormatter.TryParseDouble(ev.Value, out var d)
            ? d
            : throw new FormatException($"{ev.SourceId} {ev.Address}: '{DynamicTextFormatter.RawText(ev.Value)}' is not a number");

    /// <summary>The input range a source sends when the action names none: DMX 0–255, MIDI 0–127, a Modbus
    /// register 0–65535, a weather field its catalogue range, anything else 0–1.</summary>
    private static (double Min, double Max) SourceRange(ITriggerEvent ev) => ev.SourceId switch
    {
        "ARTNET" => (0, 255),
        "MIDI" => (0, 127),
        "MODBUS" => (0, ushort.MaxValue),
        "WEATHER" when WeatherFields.Find(ev.Address) is { IsNumeric: true } f => (f.Min, f.Max),
        _ => (0, 1)
    };

    /// <summary>The output range when the action names none: 0–1 for a color channel, the slider range of a
    /// number property, else 0–1.</summary>
    private static (double Min, double Max) TargetRange(IPropertyValueBase target, SetPropertyValueActionPlaceholder action) =>
        target switch
        {
            ColorPropertyValue when action.Channel != null => (0, 1),
            DoublePropertyValue d when d.HasSliderRange => (d.SoftMinimum, d.SoftMaximum),
            _ => (0, 1)
        };

    /// <summary>A press: true, a number other than 0, or any text but "false"/"0"/empty.</summary>
    private static bool IsOn(object? value)
    {
        if (value is bool b)
            return b;
        if (DynamicTextFormatter.TryParseDouble(value, out var d))
            return d != 0;
        var text = DynamicTextFormatter.RawText(value).Trim();
        return text.Length > 0 && !string.Equals(text, bool.FalseString, StringComparison.OrdinalIgnoreCase);
    }

    private static string OnValue(SetPropertyValueActionPlaceholder action) =>
        action.OnValue ?? (action.OutMax ?? 1).ToString(CultureInfo.InvariantCulture);

    private static string OffValue(SetPropertyValueActionPlaceholder action) =>
        action.OffValue ?? (action.OutMin ?? 0).ToString(CultureInfo.InvariantCulture);

    /// <summary>Whether the target (its channel or axis) holds the on value; numbers compare as numbers,
    /// text ignoring case.</summary>
    private static bool IsAtOnValue(IPropertyValueBase target, SetPropertyValueActionPlaceholder action)
    {
        var on = OnValue(action);
        object? current = ReadNumber(target, action) is { } n ? n : target.Get();
        if (DynamicTextFormatter.TryParseDouble(current, out var c) && DynamicTextFormatter.TryParseDouble(on, out var o))
            return Math.Abs(c - o) < 1e-9;
        if (current is bool cb)
            return cb == IsOn(on);
        return string.Equals(DynamicTextFormatter.RawText(current), on, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Writes the on value now and the off value after PulseMs; a newer pulse restarts the wait.</summary>
    private void Pulse(IPropertyValueBase target, SetPropertyValueActionPlaceholder action, CancellationToken ct)
    {
        var motion = _motions.GetOrCreateValue(action);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Interlocked.Exchange(ref motion.Pulse, cts)?.Cancel();
        OnTarget(() => Write(target, action, OnValue(action)));
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(Math.Max(0, action.PulseMs), cts.Token).ConfigureAwait(false);
                OnTarget(() => Write(target, action, OffValue(action)));
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
    }

    /// <summary>Writes a number at once, or eases the target towards it over SmoothingSeconds.</summary>
    private void WriteNumber(IPropertyValueBase target, SetPropertyValueActionPlaceholder action, double value, CancellationToken ct)
    {
        var from = action.SmoothingSeconds > 0 ? ReadNumber(target, action) : null;
        if (from is not { } start)
        {
            OnTarget(() => Write(target, action, value));
            return;
        }

        var motion = _motions.GetOrCreateValue(action);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Interlocked.Exchange(ref motion.Smoothing, cts)?.Cancel();
        var seconds = action.SmoothingSeconds;
        _ = Task.Run(async () =>
        {
            var clock = Stopwatch.StartNew();
            try
            {
                while (true)
                {
                    var t = Math.Min(1.0, clock.Elapsed.TotalSeconds / seconds);
                    var step = start + (value - start) * t;
                    cts.Token.ThrowIfCancellationRequested();
                    OnTarget(() => Write(target, action, step));
                    if (t >= 1.0)
                        break;
                    await Task.Delay(20, cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
    }

    private void OnTarget(Action write)
    {
        if (_marshal != null)
            _marshal(write);
        else
            write();
    }

    /// <summary>The current number of the target, its channel or its axis; null when it holds no number.</summary>
    private static double? ReadNumber(IPropertyValueBase target, SetPropertyValueActionPlaceholder action)
    {
        if (target is ColorPropertyValue color && action.Channel is { } channel)
        {
            var c = color.Color;
            return channel switch
            {
                ColorChannel.Red => c.R,
                ColorChannel.Green => c.G,
                ColorChannel.Blue => c.B,
                _ => c.W
            };
        }
        if (target is Vector2dPropertyValue vector && action.Axis is { } axis)
            return axis == Vector2dComponent.X ? vector.X : vector.Y;
        return DynamicTextFormatter.TryParseDouble(target.Get(), out var d) ? d : null;
    }

    /// <summary>
    /// Writes one value: a number into the chosen color channel (0–1) or vector axis, a "#RRGGBB[WW[W1W2]]" text
    /// into a color, anything else converted to the type of the property's value.
    /// </summary>
    private static void Write(IPropertyValueBase target, SetPropertyValueActionPlaceholder action, object? value)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value), $"No value to write to property {action.PropertyId}");

        if (target is ColorPropertyValue color)
        {
            if (action.Channel is { } channel)
            {
                var c = color.Color;
                var v = (float)Math.Clamp(ToDouble(value), 0.0, 1.0);
                switch (channel)
                {
                    case ColorChannel.Red: c.R = v; break;
                    case ColorChannel.Green: c.G = v; break;
                    case ColorChannel.Blue: c.B = v; break;
                    default: c.W = v; break;
                }
                color.Color = c;
                return;
            }
            if (value is string hex && TryParseHex(hex, out var parsed))
            {
                color.Color = parsed;
                return;
            }
        }

        if (target is Vector2dPropertyValue vector && action.Axis is { } axis)
        {
            if (axis == Vector2dComponent.X)
                vector.X = ToDouble(value);
            else
                vector.Y = ToDouble(value);
            return;
        }

        target.Set(ConvertTo(value, target.Get()?.GetType() ?? typeof(string)));
    }

    private static double ToDouble(object value) =>
        DynamicTextFormatter.TryParseDouble(value, out var d)
            ? d
            : throw new FormatException($"'{DynamicTextFormatter.RawText(value)}' is not a number");

    /// <summary>Converts through the property values' own text reading; a number for a whole-number type is
    /// rounded first.</summary>
    private static object ConvertTo(object value, Type type)
    {
        if (type.IsInstanceOfType(value))
            return value;
        if ((type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
            && value is not bool && DynamicTextFormatter.TryParseDouble(value, out var d))
            value = Math.Round(d);
        var text = DynamicTextFormatter.RawText(value);
        var args = new object?[] { text, null };
        if (!(bool)TryConvertFromString.MakeGenericMethod(type).Invoke(null, args)!)
            throw new FormatException($"'{text}' is not a {type.Name}");
        return args[1]!;
    }

    /// <summary>Reads "#RRGGBB", "#RRGGBBWW" or "#RRGGBBWWW1W2" (the web color picker's HexWithAllWhites).</summary>
    private static bool TryParseHex(string text, out LSColor color)
    {
        color = default;
        var hex = text.Trim().TrimStart('#');
        if (hex.Length is not (6 or 8 or 12))
            return false;
        var bytes = new byte[6];
        for (int i = 0; i < hex.Length / 2; i++)
        {
            if (!byte.TryParse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                return false;
        }
        color = LSColor.FromBytes(bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5]);
        return true;
    }
}
