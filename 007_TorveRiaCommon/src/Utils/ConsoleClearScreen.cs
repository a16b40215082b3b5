/*
 * Recognises the console clear command and supplies the VT escape sequence that performs it.
 */
namespace TorveRia.Common.Utils;

public static class ConsoleClearScreen
{
    /// <summary>
    /// Moves the cursor home, erases the visible screen, then erases the scrollback buffer.
    /// </summary>
    public const string VtSequence = "\x1b[H" + "\x1b[2J" + "\x1b[3J";

    public static bool IsClearCommand(string? command)
    {
        // Null becomes empty and surrounding whitespace is ignored, so " CLS " matches and null
        // does not.
        string t = command?.Trim() ?? "";
        return string.Equals(t, "clear", StringComparison.OrdinalIgnoreCase)
               || string.Equals(t, "cls", StringComparison.OrdinalIgnoreCase);
    }
}
