using System;
using System.Threading;
using System.Threading.Tasks;
using TorveRia.Common.PropertyValues;
using TorveRia.Common.Text;
using TorveRia.Triggers.Actions.DynamicText;

namespace TorveRia.Triggers.Actions;

/// <summary>Sets a text property from a trigger event + a <see cref="DynamicTextSettings"/> (Template/label/number/
/// Map Range/empty/transition are all part of that profile) — same reshape the MIDI output runs through.</summary>
public sealed class SetPropertyValueTextAction(IPropertyValue<string> prop,
        DynamicTextSettings settings=null, Action<Action> marshal=null,
        DynamicTextFormatter.LastValueLookup lookup=null) : IAction, ISetPropertyValueAction
{
    /// <summary>
    /// A target property is required, and construction fails at once without one.
    /// </summary>
    private readonly IPropertyValue<string> _prop=prop ?? throw new ArgumentNullException(nameof(prop));
    public Guid PropertyId => _prop.GUID;
    /// <summary>The shared output profile — exposed for designer inspection.</summary>
    public DynamicTextSettings Settings { get; }=settings ?? DynamicTextSettings.Default;

    /// <summary>
    /// The cancellation token is not observed, and the returned task is already complete even when
    /// Apply is marshalled.
    /// </summary>
    public ValueTask ExecuteAsync(ITriggerEvent ev, CancellationToken _)
    {
        // Formatting runs on the calling thread, and only the property write is handed to marshal.
        var text=DynamicTextFormatter.Format(ev.Value, Settings, ev.Timestamp, lookup);
        if (marshal!=null) marshal(() => Apply(text));
        else Apply(text);
        return ValueTask.CompletedTask;
    }

    private void Apply(string text)
    {
        // hint BEFORE Set — the value binding fires synchronously inside it.
        if (Settings.Transition.IsActive)
            TextTransitionHints.Post(_prop.GUID, text, Settings.Transition);
        // Without marshal, the set and any hint posting run synchronously on the event's thread.
        _prop.Set(text);
    }
    public string Serialize()=>$"prop_text:{_prop.GUID}";
    /// <summary>
    /// The clone shares the same property, settings instance, marshal delegate and lookup, not
    /// copies of them.
    /// </summary>
    public object Clone()=>new SetPropertyValueTextAction(_prop, Settings, marshal, lookup);
}
