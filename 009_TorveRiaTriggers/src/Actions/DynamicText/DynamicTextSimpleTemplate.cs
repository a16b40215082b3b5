using System;
using System.Text.RegularExpressions;

namespace TorveRia.Triggers.Actions.DynamicText;

/// <summary>The simple dynamic output template: <c>before + {value-or-raw} + after</c> (KV-v2-1 F2).</summary>
public static class DynamicTextSimpleTemplate
{
    public const string ValueToken = "value";
    public const string RawToken = "raw";

    /// <summary>
    /// Only one value or raw token with brace-free text on either side fits this shape; anything
    /// else needs the full template editor.
    /// </summary>
    static readonly Regex Simple = new(
        @"^(?<b>[^{}]*)\{(?<t>" + ValueToken + "|" + RawToken + @")\}(?<a>[^{}]*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Splits the template into (before, token, after); true only for the simple shape.</summary>
    public static bool TryParse(string? template, out string before, out string token, out string after)
    {
        before = after = string.Empty;
        token = ValueToken;
        // The out values keep their defaults here, so the caller sees the token value with empty
        // before and after.
        if (string.IsNullOrEmpty(template)) return true;   // an empty template is value-only with no frame
        Match m = Simple.Match(template!);
        if (!m.Success) return false;
        before = m.Groups["b"].Value;
        token = m.Groups["t"].Value;
        after = m.Groups["a"].Value;
        return true;
    }

    /// <summary>Builds the template from the frame pieces (braces stripped from the user's text).</summary>
    public static string Compose(string? before, string token, string? after)
        => Clean(before) + "{" + token + "}" + Clean(after);

    /// <summary>Strips template braces out of free text so a pasted "{"/"}" cannot break the shape (F2).</summary>
    public static string Clean(string? text) => (text ?? string.Empty).Replace('{', '(').Replace('}', ')');
}
