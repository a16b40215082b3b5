/*
 * Turns a console path argument into an absolute path. Surrounding quotes are stripped, relative
 * paths are resolved against the supplied base directory, and failures come back through the error
 * string instead of as exceptions.
 */
namespace TorveRia.Common.Utils;

public static class ConsolePathArgument
{
    public static string? Resolve(string? raw, string baseDirectory, out string? error)
    {
        error = null;
        string path = Unquote(raw);
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "empty path";
            return null;
        }

        try
        {
            // Fully qualified paths ignore the base directory, but GetFullPath still normalises
            // segments such as "..".
            return Path.IsPathFullyQualified(path)
                ? Path.GetFullPath(path)
                : Path.GetFullPath(path, baseDirectory);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Only a matching pair is removed: "'a b'" becomes "a b", while "\"a b'" and a lone quote stay
    /// as they are.
    /// </summary>
    public static string Unquote(string? raw)
    {
        string path = (raw ?? string.Empty).Trim();
        if (path.Length >= 2)
        {
            char first = path[0];
            if ((first == '"' || first == '\'') && path[^1] == first)
                path = path[1..^1];
        }

        return path;
    }
}
