/*
 * Turns enabled triggers whose conditions carry a WEB source id into a flat list of browser
 * control descriptions, and turns values posted back from the browser into trigger events.
 * Configure runs on each project-loaded event: it detaches old handlers, groups text targets by
 * address, then sends each trigger to a Register method chosen by source id and target type. Each
 * bound control mirrors its property through a PropertyChanged handler kept in _subscriptions, so
 * Clear can detach it later. SetValue finds a control by id, updates its cached value and writes a
 * TriggerEvent to a channel that ListenAsync drains until DisposeAsync completes it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using TorveRia.Common.Enums;
using TorveRia.Common.Events;
using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;
using TorveRia.Triggers;
using TorveRia.Triggers.Actions;
using TorveRia.Triggers.Actions.DynamicText;
using TorveRia.Triggers.Conditions;
using TorveRia.Triggers.Config;
using OpenTK.Mathematics;
using Prism.Events;
using Prism.Ioc;

namespace TorveRia.Web.Services;

/// <summary>
/// Trigger source for browser controls. Each registered control gets an address
/// of "WEB:Slider" / "WEB:Color"; clearing the list eliminates stale entries.
/// </summary>
public sealed class WebControlTriggerSource : IWebControlTriggerSource
{
    /// <summary>
    /// Unbounded, so TryWrite in SetValue never fails for capacity; once DisposeAsync completes the
    /// writer, TryWrite returns false and the event is dropped.
    /// </summary>
    private readonly Channel<ITriggerEvent> _bus = Channel.CreateUnbounded<ITriggerEvent>();
    /// <summary>
    /// Kept in registration order; SetValue takes the first control whose id (and type, when given)
    /// matches.
    /// </summary>
    private readonly List<ControlInfo> _controls = [];
    /// <summary>
    /// Every handler attached by a Register method is stored with its source, so Clear can remove
    /// exactly that delegate from that object.
    /// </summary>
    private readonly List<(INotifyPropertyChanged Source, PropertyChangedEventHandler Handler)> _subscriptions = [];
    private readonly ITriggerConfigurationService _cfg;
    private readonly IPropertyValueSearchService _finder;

    public WebControlTriggerSource(
        ITriggerConfigurationService cfg,
        IPropertyValueSearchService finder,
        IEventAggregator eventAggregator)
    {
        _cfg = cfg;
        _finder = finder;
        // Configure runs on a Prism background thread with the configuration loaded from _cfg, not
        // on the caller's thread.
        eventAggregator.GetEvent<ProjectLoadedEvent>().Subscribe(OnProjectLoaded, ThreadOption.BackgroundThread);
    }

    public string SourceId => "WEB";

    /// <summary>
    /// Returns the live list rather than a copy, so its contents change when Configure or Clear
    /// runs.
    /// </summary>
    public IReadOnlyList<ControlInfo> Controls => _controls;

    public void Clear()
    {
        // Delegate removal matches by target and method, so the delegate stored here detaches the
        // one added to the event, even though each was built separately from the same local
        // function.
        foreach (var (src, handler) in _subscriptions)
        {
            src.PropertyChanged -= handler;
        }

        // Handlers are removed before the lists are emptied, so old properties stop writing into
        // ControlInfo objects that are no longer listed.
        _subscriptions.Clear();
        _controls.Clear();
    }

    public void RegisterSlider(DoublePropertyValue prop, string header, double min, double max)
    {
        // DoubleProp keeps the property for server-side use; it is left out of JSON by its
        // attribute.
        var info = new ControlInfo
        {
            PropertyId = prop.GUID,
            Header = header,
            DisplayName = header,
            Type = "Slider",
            Min = min,
            Max = max,
            DoubleValue = prop.Value,
            DoubleProp = prop
        };
        _controls.Add(info);

        void Handler(object? _, PropertyChangedEventArgs e)
        {
            // Only changes to Value refresh the cached number; other property names are ignored.
            if (e.PropertyName == nameof(PropertyValue<double>.Value)) info.DoubleValue = prop.Value;
        }

        prop.PropertyChanged += Handler;
        _subscriptions.Add((prop, Handler));
    }

    /// Registers a slider that shows one RGBW channel of a color property.
    /// The channel's value is scaled onto the slider's min–max range and follows the color property.
    public void RegisterColorChannelSlider(ColorPropertyValue prop, string header, double min, double max, ColorChannel channel)
    {
        // Maps the chosen channel linearly onto the slider range; for example t = 0.5 with min 10
        // and max 20 gives 15. Any channel other than Red, Green or Blue reads W.
        double FromColor()
        {
            var c = prop.Color;
            float t = channel switch
            {
                ColorChannel.Red => c.R,
                ColorChannel.Green => c.G,
                ColorChannel.Blue => c.B,
                _ => c.W
            };
            return min + t * (max - min);
        }

        // Unlike the plain slider, no property reference is stored, so Property, DoubleProp and
        // ColorProp stay null.
        var info = new ControlInfo
        {
            PropertyId = prop.GUID,
            Header = header,
            DisplayName = header,
            Type = "Slider",
            Min = min,
            Max = max,
            DoubleValue = FromColor()
        };
        _controls.Add(info);

        void Handler(object? _, PropertyChangedEventArgs e)
        {
            // A color can change through Value, Color or MediaRGBColor notifications, and any of
            // them recomputes the slider value.
            if (e.PropertyName is nameof(PropertyValue<double>.Value) or nameof(ColorPropertyValue.Color)
                or nameof(ColorPropertyValue.MediaRGBColor))
            {
                info.DoubleValue = FromColor();
            }
        }

        prop.PropertyChanged += Handler;
        _subscriptions.Add((prop, Handler));
    }

    public void RegisterColorPicker(ColorPropertyValue prop, string header)
    {
        // The color is cached as its HexWithAllWhites string, the same form the handler below
        // writes on change.
        var info = new ControlInfo
        {
            PropertyId = prop.GUID,
            Header = header,
            DisplayName = header,
            Type = "Color",
            ColorValue = prop.Color.HexWithAllWhites,
            ColorProp = prop
        };
        _controls.Add(info);

        void Handler(object? _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(PropertyValue<Vector4>.Value) or nameof(ColorPropertyValue.Color) or nameof(ColorPropertyValue.MediaRGBColor))
            {
                info.ColorValue = prop.Color.HexWithAllWhites;
            }
        }

        prop.PropertyChanged += Handler;
        _subscriptions.Add((prop, Handler));
    }

    public void RegisterButton(IPropertyValueBase prop, string header)
    {
        // Value holds the raw property value; BoolValue is set only when that value is a bool and
        // stays null otherwise.
        var info = new ControlInfo
        {
            PropertyId = prop.GUID,
            Header = header,
            DisplayName = header,
            Type = "Button",
            IsAssigned = true,
            Value = prop.Get(),
            BoolValue = prop.Get() as bool?,
            Property = prop
        };
        _controls.Add(info);

        // Properties that do not raise PropertyChanged keep the values read at registration and
        // get no handler.
        if (prop is INotifyPropertyChanged obs)
        {
            void Handler(object? _, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(PropertyValue<object>.Value))
                {
                    info.Value = prop.Get();
                    // A value that stops being a bool leaves BoolValue at its last bool, while
                    // Value always follows.
                    if (prop.Get() is bool b) info.BoolValue = b;
                }
            }

            obs.PropertyChanged += Handler;
            _subscriptions.Add((obs, Handler));
        }
    }

    /// <summary>
    /// Registers a slider for a text trigger's target properties. It starts at the last
    /// value the trigger runtime saw for the address, clamped into range, or at the minimum.
    /// </summary>
    public ControlInfo RegisterTextSlider(Guid address, string header, double min, double max,
        IReadOnlyList<IPropertyValueBase> targets)
    {
        // "WEB:Slider" is the same source id SetValue builds for slider controls, so this reads
        // the last value the browser sent for this address.
        var last = LastValue("WEB:Slider", address);
        var info = new ControlInfo
        {
            PropertyId = address,
            Header = header,
            DisplayName = header,
            Type = "Slider",
            Min = min,
            Max = max,
            DoubleValue = last is { } v ? Math.Clamp(v, Math.Min(min, max), Math.Max(min, max)) : min,
            Property = targets.Count > 0 ? targets[0] : null
        };
        _controls.Add(info);
        AttachTexts(info, targets);
        return info;
    }

    public ControlInfo RegisterTextInput(Guid address, string header, IReadOnlyList<IPropertyValueBase> targets)
    {
        var info = new ControlInfo
        {
            PropertyId = address,
            Header = header,
            DisplayName = header,
            Type = "Text",
            Property = targets.Count > 0 ? targets[0] : null,
            RecentTexts = []
        };
        _controls.Add(info);
        AttachTexts(info, targets);
        return info;
    }

    /// <param name="presetText">The text the button writes, when the press action is a constant text.</param>
    public ControlInfo RegisterTextButton(Guid address, string header, string? presetText, IReadOnlyList<IPropertyValueBase> targets)
    {
        var info = new ControlInfo
        {
            PropertyId = address,
            Header = header,
            DisplayName = header,
            Type = "Button",
            IsAssigned = true,
            PresetText = presetText,
            Property = targets.Count > 0 ? targets[0] : null
        };
        _controls.Add(info);
        AttachTexts(info, targets);
        return info;
    }

    /// Mirrors the target properties' texts into the control and keeps them current.
    private void AttachTexts(ControlInfo info, IReadOnlyList<IPropertyValueBase> targets)
    {
        // Records how many properties are joined in TextValue.
        info.TextTargets = targets.Count;

        void Refresh()
        {
            // With targets holding "A" and "B", TextValue becomes "A · B"; an empty list gives an
            // empty string.
            info.TextValue = string.Join(TextSeparator, targets.Select(TextOf));
            if (info.PresetText is not null)
            {
                // PresetActive is true only when at least one target exists and every target's
                // text matches the preset exactly, case included; it is computed only for controls
                // that have a preset.
                info.PresetActive = targets.Count > 0
                    && targets.All(p => string.Equals(TextOf(p), info.PresetText, StringComparison.Ordinal));
            }
        }

        Refresh();
        PropertyChangedEventHandler? handler = null;
        // One handler serves all targets; a Value change on any of them rebuilds the joined text
        // and the preset state from all of them.
        handler = (_, e) =>
        {
            if (e.PropertyName == nameof(PropertyValue<string>.Value)) Refresh();
        };
        foreach (var target in targets)
        {
            if (target is INotifyPropertyChanged obs)
            {
                obs.PropertyChanged += handler;
                // One entry per observable target, so Clear detaches the shared handler from each
                // of them.
                _subscriptions.Add((obs, handler));
            }
        }
    }

    /// <summary>
    /// Formats with the invariant culture, so numbers use '.', and a null value becomes an empty
    /// string.
    /// </summary>
    private static string TextOf(IPropertyValueBase p)
        => Convert.ToString(p.Get(), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Returns null when no ITriggerRuntime is registered, when it holds no value for the address,
    /// when the value is null or cannot be parsed as a number, or when any exception is thrown.
    /// </summary>
    private static double? LastValue(string sourceId, Guid address)
    {
        try
        {
            if (!ContainerLocator.Container.IsRegistered<ITriggerRuntime>()) return null;
            var runtime = ContainerLocator.Container.Resolve<ITriggerRuntime>();
            // The raw value is formatted and parsed in the invariant culture, so 0.75 travels as
            // "0.75" and comes back as 0.75.
            if (runtime.TryGetLastValue(sourceId, address.ToString(), out var raw)
                && raw != null
                && double.TryParse(Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
                return d;
        }
        catch
        {
            // Runtime not available yet; default to the range minimum.
        }
        return null;
    }

    /// Recent texts: latest first, duplicates collapsed, capped at 8.
    public static List<string> PushRecent(IReadOnlyList<string> recent, string text)
    {
        // Example: recent ["b","a","c"] with text "a" gives ["a","b","c"]. Blank text is not
        // added, yet entries equal to it are still removed; the loop stops at MaxRecentTexts, so
        // eight older entries plus a new one keep the new one and the first seven.
        var updated = new List<string>(MaxRecentTexts);
        if (!string.IsNullOrWhiteSpace(text)) updated.Add(text);
        // A null list is handled here even though the parameter type is non-nullable.
        if (recent is not null)
        {
            foreach (var r in recent)
            {
                if (updated.Count >= MaxRecentTexts) break;
                if (!string.Equals(r, text, StringComparison.Ordinal)) updated.Add(r);
            }
        }
        return updated;
    }

    /// <summary>
    /// Joins the texts of several targets in AttachTexts.
    /// </summary>
    public const string TextSeparator = " · ";
    public const int MaxRecentTexts = 8;

    public void RegisterUnassignedText(Guid triggerId)
    {
        _controls.Add(new ControlInfo
        {
            PropertyId = triggerId,
            Header = "Text",
            DisplayName = "Text",
            Type = "Text",
            IsAssigned = false
        });
    }

    public void RegisterUnassignedSlider(Guid triggerId, double min, double max)
    {
        // Unassigned sliders start at the range minimum.
        var info = new ControlInfo
        {
            PropertyId = triggerId,
            Header = "Slider",
            DisplayName = "Slider",
            Type = "Slider",
            Min = min,
            Max = max,
            DoubleValue = min,
            IsAssigned = false
        };
        _controls.Add(info);
    }

    public void RegisterUnassignedColorPicker(Guid triggerId)
    {
        var info = new ControlInfo
        {
            PropertyId = triggerId,
            Header = "Color",
            DisplayName = "Color",
            Type = "Color",
            ColorValue = "#000000000000",
            IsAssigned = false
        };
        _controls.Add(info);
    }

    public void RegisterUnassignedButton(Guid triggerId)
    {
        var info = new ControlInfo
        {
            PropertyId = triggerId,
            Header = "Button",
            DisplayName = "Button",
            Type = "Button",
            IsAssigned = false
        };
        _controls.Add(info);
    }

    /// <summary>Registers a toggle button bound to a single bool-valued target.</summary>
    public void RegisterToggleButton(BoolPropertyValue prop, string header)
    {
        var info = new ControlInfo
        {
            PropertyId = prop.GUID,
            Header = header,
            DisplayName = header,
            Type = "ToggleButton",
            IsAssigned = true,
            BoolValue = prop.Value,
            BoolProp = prop,
            Property = prop
        };
        _controls.Add(info);

        void Handler(object? _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PropertyValue<bool>.Value))
            {
                info.BoolValue = prop.Value;
            }
        }

        prop.PropertyChanged += Handler;
        _subscriptions.Add((prop, Handler));
    }

    /// <summary>Web button for a transport/assignment trigger. No-op for an empty id.</summary>
    public void RegisterGroupButton(Guid triggerId, string type, IGroupPlaybackAction action)
    {
        // Configure passes Guid.Empty when the trigger address is not a valid non-empty GUID, so
        // such buttons are skipped here.
        if (triggerId == Guid.Empty) return;
        var header = GroupActionTitle(action);
        _controls.Add(new ControlInfo
        {
            PropertyId = triggerId,
            Header = header,
            DisplayName = header,
            Type = type,
            IsAssigned = true,
            GroupTargetId = action.TargetId
        });
    }

    /// <summary>
    /// A transport verb gives its icon plus the group name; no verb and no assignment gives "⧉"
    /// plus the group name; an assignment adds the item header when one is found. Trim drops the
    /// trailing space when the group name is empty, so a Pause verb for an unknown group yields
    /// just "❚❚".
    /// </summary>
    private string GroupActionTitle(IGroupPlaybackAction action)
    {
        // When the service cannot be resolved, the group name and item header fall back to empty
        // and null.
        var groups = TryGroups();
        var groupName = groups?.Snapshot().FirstOrDefault(s => s.Id == action.TargetId)?.Name ?? string.Empty;
        var summary = action.Summary;
        if (summary.Verb is { } verb)
        {
            var icon = verb switch
            {
                GroupTransportVerb.Play => "▶",
                GroupTransportVerb.Pause => "❚❚",
                GroupTransportVerb.Stop => "■",
                _ => "▶❚❚"
            };
            return $"{icon} {groupName}".Trim();
        }

        if (summary.AssignKind == GroupPlaybackKind.None)
        {
            return $"⧉ {groupName}".Trim();
        }

        // The item is matched by both kind and item id.
        var itemHeader = groups?.Options().FirstOrDefault(o => o.Kind == summary.AssignKind && o.ItemId == summary.AssignItemId)?.Header;
        if (!string.IsNullOrEmpty(itemHeader))
        {
            return $"⧉ {groupName}: {itemHeader}".Trim();
        }
        return $"⧉ {groupName}".Trim();
    }

    /// <summary>
    /// Any resolve failure yields null, so titles degrade to icons instead of failing registration.
    /// </summary>
    private static IGroupPlaybackService? TryGroups()
    {
        try
        {
            return ContainerLocator.Container.Resolve<IGroupPlaybackService>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void RegisterUnassignedToggleButton(Guid triggerId)
    {
        var info = new ControlInfo
        {
            PropertyId = triggerId,
            Header = "ToggleButton",
            DisplayName = "ToggleButton",
            Type = "ToggleButton",
            IsAssigned = false
        };
        _controls.Add(info);
    }

    /// Registers a toggle button for any (non-bool-typed) property, shown as on while its value equals the on value.
    public void RegisterToggleButtonForProperty(IPropertyValueBase prop, string header, string? onValue, string? offValue)
    {
        // The starting state is on only when the value, formatted in the invariant culture, equals
        // onValue ignoring case; for example a bool true formats as "True" and matches "true".
        bool initialState = false;
        var boolVal = prop.Get();
        if (boolVal != null && onValue != null)
        {
            var stringVal = Convert.ToString(boolVal, System.Globalization.CultureInfo.InvariantCulture);
            initialState = string.Equals(stringVal, onValue, StringComparison.OrdinalIgnoreCase);
        }

        var info = new ControlInfo
        {
            PropertyId = prop.GUID,
            Header = header,
            DisplayName = header,
            Type = "ToggleButton",
            IsAssigned = true,
            BoolValue = initialState,
            Value = initialState,
            Property = prop
        };
        _controls.Add(info);

        if (prop is INotifyPropertyChanged obs)
        {
            void Handler(object? _, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(PropertyValue<object>.Value))
                {
                    var newVal = prop.Get();
                    // When the new value or onValue is null, the cached state is left as it was.
                    if (newVal != null && onValue != null)
                    {
                        var stringVal = Convert.ToString(newVal, System.Globalization.CultureInfo.InvariantCulture);
                        info.BoolValue = string.Equals(stringVal, onValue, StringComparison.OrdinalIgnoreCase);
                        info.Value = info.BoolValue;
                    }
                }
            }

            obs.PropertyChanged += Handler;
            _subscriptions.Add((obs, Handler));
        }
    }

    /// <param name="propertyId">Control id — or, for Text triggers, the trigger id.</param>
    /// <param name="controlType">Narrows the lookup when several controls share the same id.</param>
    public void SetValue(Guid propertyId, string value, string? controlType = null)
    {
        // With a type given, a control of that type is preferred and any control with the id is
        // the fallback; for example a Slider and a Text control on the same address are told apart
        // by type.
        var control = !string.IsNullOrEmpty(controlType)
            ? _controls.FirstOrDefault(c => c.PropertyId == propertyId && c.Type == controlType)
              ?? _controls.FirstOrDefault(c => c.PropertyId == propertyId)
            : _controls.FirstOrDefault(c => c.PropertyId == propertyId);

        if (control is null) return;

        object? converted = value;
        // An unparsable slider value keeps converted as the raw string and DoubleValue unchanged,
        // but the event is still written.
        if (control.Type == "Slider" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var dv))
        {
            converted = dv;
            control.DoubleValue = dv;
        }
        else if (control.Type == "Color")
        {
            // The color string is stored and forwarded as received.
            control.ColorValue = value;
        }
        else if (control.Type == "Button")
        {
            converted = value;
            if (bool.TryParse(value, out var bv)) control.BoolValue = bv;
            control.Value = value;
        }
        else if (control.Type == "ToggleButton")
        {
            converted = value;
            if (bool.TryParse(value, out var bv)) control.BoolValue = bv;
            control.Value = value;
        }
        else if (control.Type == "Text")
        {
            converted = value ?? string.Empty;
            control.Value = converted;
            // The sent text goes to the front of this control's recent list.
            control.RecentTexts = PushRecent(control.RecentTexts, value);
        }

        // Control type becomes part of the source id, for example "WEB:Slider", matching the
        // source ids Configure reads from trigger conditions and LastValue queries.
        var sourceId = $"{SourceId}:{control.Type}";
        // Written for every found control, including types none of the branches above handle; the
        // timestamp is UTC and the address is the id's string form.
        _bus.Writer.TryWrite(new TriggerEvent(DateTime.UtcNow, sourceId, propertyId.ToString(), converted));
    }

    public async IAsyncEnumerable<ITriggerEvent> ListenAsync([EnumeratorCancellation] CancellationToken ct)
    {
        // WaitToReadAsync returns false only after the writer is completed and the buffer drained,
        // which ends the enumeration; cancelling ct throws from the wait.
        while (await _bus.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
        {
            while (_bus.Reader.TryRead(out var ev)) yield return ev;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Completing the writer still lets ListenAsync read events already queued before it stops.
        _bus.Writer.TryComplete();
        return ValueTask.CompletedTask;
    }

    public void Configure(IEnumerable<Trigger> triggers, IPropertyValueSearchService finder)
    {
        // Clearing first stops a reload from doubling controls or leaving old handlers attached.
        Clear();
        var unassignedCount = 0;
        var tList = triggers.ToList();
        // Built from all triggers before the loop, so the one control made per text address
        // receives the targets of every trigger bound to it.
        var textTargetsByAddress = TextTargetsByAddress(tList, finder);
        // One control per text address, even when several triggers bind it.
        var seenSliderAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var trigger in tList)
        {
            if (!trigger.Enabled) continue;
            // Triggers without an addressable condition produce no control.
            if (trigger.Condition is not IAddressableCondition addressable) continue;

            // A trigger's control label follows its Target: what it controls, not what
            // triggers it. Falls back to the address for triggers without a target.
            bool hasValidGuid = Guid.TryParse(addressable.Address, out var address) && address != Guid.Empty;
            var textAction = trigger.Action as SetPropertyValueTextActionPlaceholder;
            // A text action picks its own PropertyId as the target; other triggers look up the
            // property whose id is the address.
            var controlTarget = textAction is not null
                ? finder.Find(textAction.PropertyId)
                : hasValidGuid ? finder.Find(address) : null;
            // The header is the target's header, else the address string, else null when neither
            // is available.
            var header = controlTarget?.Header ?? (hasValidGuid ? address.ToString() : null);
            // Same key format as TextTargetsByAddress and compared without case, so lookups match.
            var textKey = $"{addressable.SourceId}|{addressable.Address}";
            var textTargets = textTargetsByAddress.TryGetValue(textKey, out var found)
                ? found
                : Array.Empty<IPropertyValueBase>();

            switch (addressable.SourceId)
            {
                case "WEB:Slider":
                    // Without a RangeCondition there are no bounds, so no slider is made.
                    if (trigger.Condition is not RangeCondition rangeCondition) break;
                    if (controlTarget is DoublePropertyValue d)
                    {
                        RegisterSlider(d, header!, rangeCondition.Min, rangeCondition.Max);
                    }
                    else if (controlTarget is ColorPropertyValue color
                             && trigger.Action is SetPropertyValueActionPlaceholder { Channel: { } channel })
                    {
                        RegisterColorChannelSlider(color, header!, rangeCondition.Min, rangeCondition.Max, channel);
                    }
                    else if (textAction is not null && controlTarget is not null && hasValidGuid)
                    {
                        // The key includes the source id, so slider and text entries for one
                        // address do not block each other, while a second trigger on the same key
                        // adds no control.
                        if (seenSliderAddresses.Add(textKey))
                        {
                            RegisterTextSlider(address, header!, rangeCondition.Min, rangeCondition.Max, textTargets);
                        }
                    }
                    else
                    {
                        // The counter is shared across all unassigned control types, so each gets
                        // its own id.
                        RegisterUnassignedSlider(CreateUnassignedId(unassignedCount++), rangeCondition.Min, rangeCondition.Max);
                    }

                    break;

                case "WEB:Text":
                    if (controlTarget is not null && hasValidGuid)
                    {
                        if (textAction is not null)
                        {
                            if (seenSliderAddresses.Add(textKey))
                            {
                                RegisterTextInput(address, header!, textTargets);
                            }
                        }
                        else
                        {
                            // A text control for a non-text action writes into its single target.
                            RegisterTextInput(address, header!, [controlTarget]);
                        }
                    }
                    else
                    {
                        RegisterUnassignedText(CreateUnassignedId(unassignedCount++));
                    }
                    break;

                case "WEB:Color":
                    // Color pickers are made only for AnyCondition triggers.
                    if (trigger.Condition is not AnyCondition) break;
                    switch (controlTarget)
                    {
                        case ColorPropertyValue c:
                            RegisterColorPicker(c, header!);
                            break;
                        default:
                            RegisterUnassignedColorPicker(CreateUnassignedId(unassignedCount++));
                            break;
                    }

                    break;

                case "WEB:Button":
                    // Triggers that play media items get no button.
                    if (trigger.Action is IPlayMediaItemAction) break;
                    if (trigger.Action is IGroupPlaybackAction groupBtn)
                    {
                        RegisterGroupButton(address, "Button", groupBtn);
                        break;
                    }

                    // Text-action button (with a constant label for the UI), generic
                    // button, or - with no target bound at all - an unassigned control.
                    if (textAction is not null && controlTarget is not null && hasValidGuid)
                    {
                        // A constant-text template gives the button its label;
                        // dynamic templates (time-of-day etc.) leave it without one.
                        var preset = DynamicTextFormatter.TryGetConstantText(textAction.Template, out var constant)
                            ? constant
                            : null;
                        // The button is bound to this trigger's own target, not to every text
                        // target on the address.
                        RegisterTextButton(address, header!, preset, [controlTarget]);
                    }
                    else if (controlTarget is not null)
                    {
                        RegisterButton(controlTarget, header!);
                    }
                    else
                    {
                        RegisterUnassignedButton(CreateUnassignedId(unassignedCount++));
                    }

                    break;

                case "WEB:ToggleButton":
                    if (trigger.Action is IPlayMediaItemAction) break;
                    if (trigger.Action is IGroupPlaybackAction groupTog)
                    {
                        RegisterGroupButton(address, "ToggleButton", groupTog);
                        break;
                    }

                    if (controlTarget is BoolPropertyValue b)
                    {
                        RegisterToggleButton(b, header!);
                    }
                    else if (controlTarget is not null)
                    {
                        // Non-bool targets explicitly set on/off via the presentation's value strings.
                        if (trigger.Action is SetPropertyValueActionPlaceholder setPlaceholder)
                        {
                            // The on value decides whether the button shows as on.
                            RegisterToggleButtonForProperty(controlTarget, header!, setPlaceholder.OnValue, setPlaceholder.OffValue);
                        }
                        else if (controlTarget is not null && trigger.Action is SetPropertyValueTextActionPlaceholder)
                        {
                            // Text-firing toggle - indicator only
                            RegisterToggleButtonForProperty(controlTarget, header!, null, null);
                        }
                        else
                        {
                            RegisterUnassignedToggleButton(CreateUnassignedId(unassignedCount++));
                        }
                    }
                    else
                    {
                        RegisterUnassignedToggleButton(CreateUnassignedId(unassignedCount++));
                    }
                    break;
            }
        }
    }

    /// Text targets per assigned text trigger, addressed by the trigger's source+address key.
    private static Dictionary<string, IReadOnlyList<IPropertyValueBase>> TextTargetsByAddress(
        IEnumerable<Trigger> triggers, IPropertyValueSearchService finder)
    {
        // Keys ignore case, matching the lookup in Configure.
        var groups = new Dictionary<string, List<IPropertyValueBase>>(StringComparer.OrdinalIgnoreCase);
        foreach (var trigger in triggers)
        {
            // Disabled triggers and those without a condition add no targets.
            if (!trigger.Enabled || trigger.Condition is not { } cond) continue;
            if (trigger.Action is not SetPropertyValueTextActionPlaceholder text) continue;
            var target = finder.Find(text.PropertyId);
            if (target is null) continue;

            var key = $"{cond.SourceId}|{cond.Address}";
            if (!groups.TryGetValue(key, out var list)) groups[key] = list = [];
            // A property bound by several triggers on the same address is listed once.
            if (!list.Contains(target)) list.Add(target);
        }

        // Copies the lists into read-only form, keeping the same case-insensitive comparer.
        return groups.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<IPropertyValueBase>)kv.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces a distinct id for each index that differs from Guid.Empty: bytes 0 and 1 are 0xFF,
    /// the index's four bytes fill positions 12 to 15 in BitConverter order, and the rest are zero.
    /// </summary>
    private static Guid CreateUnassignedId(int index)
    {
        var bytes = new byte[16];
        bytes[0] = 0xFF;
        bytes[1] = 0xFF;
        BitConverter.GetBytes(index).CopyTo(bytes, 12);
        return new Guid(bytes);
    }

    /// <summary>
    /// The loaded project argument is not used; controls are rebuilt from the configuration
    /// service.
    /// </summary>
    private void OnProjectLoaded(ILSProject _) => Configure(_cfg.Load(), _finder);

    /// <summary>
    /// Control description sent to the browser; members marked JsonIgnore hold live property
    /// references used only on the server.
    /// </summary>
    public sealed class ControlInfo
    {
        public string Header { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public Guid PropertyId { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? DoubleValue { get; set; }
        public string? ColorValue { get; set; }
        public bool? BoolValue { get; set; }
        /// <summary>
        /// Defaults to true, so registrations that do not set it, such as sliders and color
        /// pickers, count as assigned.
        /// </summary>
        public bool IsAssigned { get; set; } = true;
        public Guid? GroupTargetId { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public DoublePropertyValue? DoubleProp { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public ColorPropertyValue? ColorProp { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public BoolPropertyValue? BoolProp { get; set; }
        /// <summary>
        /// Serialized as whatever object it holds: a raw property value, a bool or the last sent
        /// string.
        /// </summary>
        public object? Value { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public IPropertyValueBase? Property { get; set; }

        // --- Text controls ---

        /// Text targets joined with the separator, for display.
        public string? TextValue { get; set; }

        /// <summary>
        /// Number of properties whose texts are joined in TextValue.
        /// </summary>
        public int TextTargets { get; set; }

        /// Constant label for text buttons; null on inputs and buttons with dynamic templates.
        public string? PresetText { get; set; }

        /// <summary>
        /// True when every text target currently shows the preset text.
        /// </summary>
        public bool PresetActive { get; set; }

        /// Latest texts sent to this control (bounded).
        public List<string>? RecentTexts { get; set; }
    }
}
