/*
 * Keeps an editable text-output profile for one property as change-notifying settings plus a rule
 * collection, and turns them into a DynamicTextSettings through Snapshot. Setters raise
 * PropertyChanged only when the stored value actually changes. Adding, removing or replacing
 * rules, and any property change inside a rule, is reported as a change of Rules, so one
 * PropertyChanged subscription also sees rule edits. ExecuteAsync does no work, and Clone copies
 * every setting and clones each rule.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TorveRia.Common.Text;
using TorveRia.Triggers.Actions.DynamicText;

namespace TorveRia.Triggers.Actions;

/// <summary>Structural placeholder (clone/serialize/test double) for the TEXT output — the DynamicText profile as
/// settings surface. Logic lives in <see cref="SetPropertyValueTextAction"/> .</summary>
public sealed class SetPropertyValueTextActionPlaceholder: ISetPropertyValueAction, INotifyPropertyChanged
{
    /// <summary>
    /// Starting values are the template "{value}", scale 1, labels replacing the value, empty
    /// EmptyText and a 500 ms transition; every other setting starts at zero or false.
    /// </summary>
    private string _template = "{value}";
    private bool _numberEnable;
    private double _scale = 1;
    private double _offset;
    private bool _roundEnable;
    private int _roundDigits;
    private bool _plusSign;
    private bool _decimalComma;
    private bool _labelReplacesValue = true;
    private string _emptyText = string.Empty;
    private TextTransitionEffect _transitionEffect;
    /// <summary>
    /// This initial 500 is stored without passing through TextTransition.ClampDuration, unlike
    /// values assigned through TransitionDurationMs.
    /// </summary>
    private int _transitionDurationMs = 500;
    private TextTransitionScope _transitionScope;

    /// <summary>The text map rules of this profile; edits to them are reported as a change of this property.</summary>
    public ObservableCollection<TextMapRule> Rules { get; } = new();

    public SetPropertyValueTextActionPlaceholder(Guid propertyId)
    {
        // Rules is already created, and empty, by its initializer, so subscribing here wires every
        // rule added later, including the clones that Clone adds.
        PropertyId=propertyId;
        //forward rule edits to the host as a Rules change
        Rules.CollectionChanged+=OnRulesChanged;
    }

    [Browsable(false)]
    public Guid PropertyId { get; }

    public string Template
    {
        get => _template;
        // Null is stored as empty text before the comparison, so Template never returns null.
        set { if (value==null) value=string.Empty; if (_template!=value) { _template=value; OnPropertyChanged(); } }
    }

    public bool NumberEnable
    {
        get => _numberEnable;
        set { if (_numberEnable!=value) { _numberEnable=value; OnPropertyChanged(); } }
    }

    public double Scale
    {
        get => _scale;
        // Any difference larger than double.Epsilon counts as a change, so nearly every distinct
        // value raises the event.
        set { if (Math.Abs(_scale-value) > double.Epsilon) { _scale=value; OnPropertyChanged(); } }
    }

    public double Offset
    {
        get => _offset;
        set { if (Math.Abs(_offset-value) > double.Epsilon) { _offset=value; OnPropertyChanged(); } }
    }

    public bool RoundEnable
    {
        get => _roundEnable;
        set { if (_roundEnable!=value) { _roundEnable=value; OnPropertyChanged(); } }
    }

    public int RoundDigits
    {
        get => _roundDigits;
        set { if (_roundDigits!=value) { _roundDigits=value; OnPropertyChanged(); } }
    }

    public bool PlusSign
    {
        get => _plusSign;
        set { if (_plusSign!=value) { _plusSign=value; OnPropertyChanged(); } }
    }

    public bool DecimalComma
    {
        get => _decimalComma;
        set { if (_decimalComma!=value) { _decimalComma=value; OnPropertyChanged(); } }
    }

    public bool LabelReplacesValue
    {
        get => _labelReplacesValue;
        set { if (_labelReplacesValue!=value) { _labelReplacesValue=value; OnPropertyChanged(); } }
    }

    public string EmptyText
    {
        get => _emptyText;
        // Because null becomes empty text first, assigning null while EmptyText is already empty
        // raises no event.
        set { if (value==null) value=string.Empty; if (_emptyText!=value) { _emptyText=value; OnPropertyChanged(); } }
    }

    public TextTransitionEffect TransitionEffect
    {
        get => _transitionEffect;
        set { if (_transitionEffect!=value) { _transitionEffect=value; OnPropertyChanged(); } }
    }

    public int TransitionDurationMs
    {
        get => _transitionDurationMs;
        // The value is clamped before the comparison, so an out-of-range value that clamps to the
        // current duration raises no event.
        set { value=TextTransition.ClampDuration(value); if (_transitionDurationMs!=value) { _transitionDurationMs=value; OnPropertyChanged(); } }
    }

    public TextTransitionScope TransitionScope
    {
        get => _transitionScope;
        set { if (_transitionScope!=value) { _transitionScope=value; OnPropertyChanged(); } }
    }

    /// <summary>A copy of the current profile, with cloned rules.</summary>
    public DynamicTextSettings Snapshot()
        => new(Template, NumberEnable, Scale, Offset, RoundEnable, RoundDigits,
            PlusSign, DecimalComma, LabelReplacesValue, EmptyText,
            Rules.Select(r => r.Clone()).ToArray())
            { Transition=new TextTransition(TransitionEffect, TransitionDurationMs, TransitionScope) };

    /// <summary>
    /// Does no work and returns a completed task.
    /// </summary>
    public ValueTask ExecuteAsync(ITriggerEvent _, CancellationToken __) => ValueTask.CompletedTask;
    public string Serialize()=>$"prop_text:{PropertyId}";
    public object Clone()
    {
        // The initializer goes through the setters, so the duration is clamped again, and the
        // events they raise reach no one because the new copy has no listeners yet.
        var copy=new SetPropertyValueTextActionPlaceholder(PropertyId)
        {
            Template=Template, NumberEnable=NumberEnable, Scale=Scale, Offset=Offset,
            RoundEnable=RoundEnable, RoundDigits=RoundDigits, PlusSign=PlusSign, DecimalComma=DecimalComma,
            LabelReplacesValue=LabelReplacesValue, EmptyText=EmptyText,
            TransitionEffect=TransitionEffect, TransitionDurationMs=TransitionDurationMs,
            TransitionScope=TransitionScope
        };
        // Each rule is cloned, so later edits to the copy's rules leave the original's rule
        // objects unchanged, and each Add wires the clone through OnRulesChanged.
        foreach (var rule in Rules) copy.Rules.Add(rule.Clone());
        return copy;
    }
    /// <summary>Wire a rule's property changes to the host's refresh; unwire removed rules.</summary>
    private void OnRulesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Unwiring removed or replaced rules first keeps them from still raising Rules changes on
        // this placeholder.
        if (e.OldItems!=null) foreach (TextMapRule r in e.OldItems) r.PropertyChanged-=OnRuleChanged;
        if (e.NewItems!=null) foreach (TextMapRule r in e.NewItems) r.PropertyChanged+=OnRuleChanged;
        // This is raised for every collection change, whether rules are added, removed, moved or
        // replaced.
        OnPropertyChanged(nameof(Rules));
    }

    /// <summary>
    /// The rule's own property name is dropped, so listeners learn only that Rules changed.
    /// </summary>
    private void OnRuleChanged(object sender, PropertyChangedEventArgs e) => OnPropertyChanged(nameof(Rules));

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name=null)=>
        PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
}
