/*
 * A bindable, editable rule of the value-to-text mapping: the formatter's Matches reads Kind, Min,
 * Max and Match, and MatchRules returns the Text of the first rule that matches. Each setter
 * raises PropertyChanged only on a real change, and a Kind change also re-raises the three Uses
 * flags so a bound editor can show the right boxes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorveRia.Triggers.Actions.DynamicText;

/// <summary>One range of the value-to-text mapping (plan DP.3, table 3.3.3.2).</summary>
public sealed class TextMapRule : INotifyPropertyChanged
{
    TextMapRuleKind _kind;
    double _min;
    double _max;
    string _match = string.Empty;
    string _text = string.Empty;

    public TextMapRuleKind Kind
    {
        get => this._kind;
        set
        {
            if (this._kind != value)
            {
                this._kind = value;
                this.OnPropertyChanged();
                // The Uses flags derive from Kind and have no setters, so their change has to be
                // announced here.
                this.OnPropertyChanged(nameof(UsesMin));
                this.OnPropertyChanged(nameof(UsesMax));
                this.OnPropertyChanged(nameof(UsesMatch));
            }
        }
    }

    /// <summary>
    /// Exclusive for Above but inclusive for Range: with Min 10, Above rejects 10 and Range accepts
    /// it.
    /// </summary>
    public double Min
    {
        get => this._min;
        set { if (!this._min.Equals(value)) { this._min = value; this.OnPropertyChanged(); } }
    }

    public double Max
    {
        get => this._max;
        set { if (!this._max.Equals(value)) { this._max = value; this.OnPropertyChanged(); } }
    }

    public string Match
    {
        get => this._match;
        set
        {
            // Null becomes empty, so the getter never returns null.
            if (value == null) value = string.Empty;
            if (this._match != value) { this._match = value; this.OnPropertyChanged(); }
        }
    }

    public string Text
    {
        get => this._text;
        set
        {
            if (value == null) value = string.Empty;
            if (this._text != value) { this._text = value; this.OnPropertyChanged(); }
        }
    }

    /// <summary>Whether the Min box is used by the current kind.</summary>
    public bool UsesMin => this.Kind is TextMapRuleKind.Above or TextMapRuleKind.Range;

    /// <summary>Whether the Max box is used by the current kind.</summary>
    public bool UsesMax => this.Kind is TextMapRuleKind.Below or TextMapRuleKind.Range;

    /// <summary>Whether the match box is used by the current kind.</summary>
    public bool UsesMatch => this.Kind is TextMapRuleKind.Contains or TextMapRuleKind.Equals;

    /// <summary>
    /// Copies the five values; the new rule starts with no PropertyChanged subscribers.
    /// </summary>
    public TextMapRule Clone() => new()
    {
        Kind = this.Kind,
        Min = this.Min,
        Max = this.Max,
        Match = this.Match,
        Text = this.Text,
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    void OnPropertyChanged([CallerMemberName] string? name = null)
        => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
