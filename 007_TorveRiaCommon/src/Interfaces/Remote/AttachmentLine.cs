namespace TorveRia.Common.Interfaces.Remote;

/// <summary>
/// Names the attachments riding along in a chat's text.
///
/// The attachment travels as text, its file name(s) in a final line of its own:
///
///   Some message text
///
///   📎 notes.txt, log.txt
///
/// That LINE is what marks the file as an attachment; a marker anywhere else
/// in the text is left alone. It carries only file names, no paths.
/// </summary>
public static class AttachmentLine
{
  /// <summary>Opens the line.</summary>
  public const string Marker = "📎 ";

  /// <summary>
  /// The trimmed text with <paramref name="names"/> added as a final line marking
  /// the file(s) as attached. Nothing at all is added when there are none.
  /// </summary>
  public static string Compose(string text, IReadOnlyCollection<string> names)
  {
    text = (text ?? "").Trim();
    // With no names the result is only the trimmed text.
    if (names.Count == 0)
    {
      return text;
    }
    var line = Marker + string.Join(", ", names);
    // An empty text yields the marker line alone, with no blank separator line above it.
    return text.Length == 0 ? line : text + "\n\n" + line;
  }

  /// <summary>
  /// The text with any trailing attachment line removed -- only a whole line
  /// carrying the marker counts, so a "📎" mid-sentence is left alone.
  /// </summary>
  public static string Strip(string? text)
  {
    if (string.IsNullOrEmpty(text))
    {
      return "";
    }
    // Only the last line is checked, so a marker on an earlier line is kept.
    var split = text.LastIndexOf('\n');
    var lastLine = split < 0 ? text : text[(split + 1)..];
    if (!lastLine.StartsWith(Marker, StringComparison.Ordinal))
    {
      return text;
    }
    // Only the part before the final newline survives, with trailing whitespace trimmed, so the
    // blank separator line added by Compose goes too. A text made of just the marker line becomes
    // "".
    return split < 0 ? "" : text[..split].TrimEnd();
  }
}
