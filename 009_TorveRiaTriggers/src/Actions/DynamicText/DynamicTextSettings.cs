using System.Collections.Generic;
using TorveRia.Common.Text;

namespace TorveRia.Triggers.Actions.DynamicText;

/// <summary>Dynamic text output mode of the text and clock elements (plan DP.3, D2.2).</summary>
public sealed record DynamicTextSettings(
    string Template,
    bool NumberEnable,
    double Scale,
    double Offset,
    bool RoundEnable,
    int RoundDigits,
    bool PlusSign,
    bool DecimalComma,
    bool LabelReplacesValue,
    string EmptyText,
    IReadOnlyList<TextMapRule> Rules)
{
    public const string DefaultTemplate = "{value}";
    /// <summary>
    /// With LabelReplacesValue true by default, any matched label replaces the number.
    /// </summary>
    public static DynamicTextSettings Default { get; } = new DynamicTextSettings(
        DefaultTemplate, false, 1.0, 0.0, false, 0, false, false, true, string.Empty, System.Array.Empty<TextMapRule>());

    /// <summary>Transition of the element text when the output changes (L7b). Applied at apply time.</summary>
    public TextTransition Transition { get; init; } = TextTransition.None;
}
