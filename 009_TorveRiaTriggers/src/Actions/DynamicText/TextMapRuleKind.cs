/*
 * Enumerates six rule kinds available to text-mapping rules.
 */
using SmartAssembly.Attributes;

namespace TorveRia.Triggers.Actions.DynamicText;

[DoNotObfuscateType]
public enum TextMapRuleKind
{
    Below,
    Above,
    Range,
    Equals,
    Contains,
    Else,
}
