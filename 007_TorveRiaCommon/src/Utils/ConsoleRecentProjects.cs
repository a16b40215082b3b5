/*
 * Parses and formats the console "recent" command. Parse checks the argument against the list
 * length and returns List, Open or Error; for Open it also gives a zero-based index. FormatList
 * prints two lines per project under a 1-based number, which is the same number Parse accepts.
 * SamePath decides which entry gets the current marker. The caller supplies the order of the
 * projects.
 */
using System.Globalization;
using TorveRia.Common.Interfaces;
using SmartAssembly.Attributes;

namespace TorveRia.Common.Utils;

public static class ConsoleRecentProjects
{
    [DoNotObfuscateType]
    public enum ArgKind
    {
        List,
        Open,
        Error,
    }

    public static ArgKind Parse(string? args, int count, out int index, out string? message)
    {
        index = -1;
        message = null;
        string text = (args ?? "").Trim();

        // With an empty list, a bare "recent" still returns List and any argument returns Error;
        // both get the hint message.
        if (count <= 0)
        {
            message = "No recent projects yet. Open a project with 'open <path>' — it will appear here.";
            return text.Length == 0 ? ArgKind.List : ArgKind.Error;
        }

        if (text.Length == 0)
            return ArgKind.List;

        // Leading '#' and trailing '.' characters are dropped, so "#3", "3." and "#3." all parse
        // as 3. NumberStyles.None rejects signs, inner spaces and separators, so "-1", "+2" and "#
        // 3" are invalid.
        if (!int.TryParse(text.TrimStart('#').TrimEnd('.'), NumberStyles.None, CultureInfo.InvariantCulture, out int number))
        {
            message = $"Invalid number: '{text}'. Usage: recent <number> (1-{count}); 'recent' shows the list.";
            return ArgKind.Error;
        }

        if (number < 1 || number > count)
        {
            message = $"No recent project #{number}: the list has {count} item(s), use 1-{count}. Type 'recent' to see it.";
            return ArgKind.Error;
        }

        // Converts the 1-based number the user sees into a zero-based list index.
        index = number - 1;
        return ArgKind.Open;
    }

    public static IReadOnlyList<string> FormatList(IReadOnlyList<ILastProject> projects, string? currentFile, Func<string, bool> fileExists)
    {
        List<string> lines =
        [
            $"Recent projects ({projects.Count}), newest first:",
        ];

        // This is the digit count of the largest number: with 12 projects it is 2, so " 1." lines
        // up with "12." and the path lines are indented to match.
        int indexWidth = projects.Count.ToString().Length;
        for (int i = 0; i < projects.Count; i++)
        {
            ILastProject project = projects[i];
            string filename = project.Filename ?? "";
            string name = Path.GetFileNameWithoutExtension(filename);

            string extra = "";
            if (!string.IsNullOrEmpty(currentFile) && SamePath(filename, currentFile))
                extra += "  [current]";
            // The existence check is injected by the caller; an empty filename is passed to it as
            // is.
            if (!fileExists(filename))
                extra += "  [MISSING]";

            string number = (i + 1).ToString().PadLeft(indexWidth);
            lines.Add($"  {number}. {name}{extra}   ({project.Datetime:yyyy-MM-dd HH:mm})");
            // The second line shows the full stored filename, indented under the name.
            lines.Add("  " + new string(' ', indexWidth) + "  " + filename);
        }

        lines.Add("Type 'recent <number>' to open a project.");
        return lines;
    }

    public static string MissingFileMessage(int number, string filename) =>
        $"Recent project #{number} not found on disk: {filename}. The current project is unchanged.";

    public static bool SamePath(string a, string b)
    {
        // A null or empty path on either side never matches.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            return false;
        return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string path)
    {
        // A path that GetFullPath rejects is compared in its raw form instead of failing; the
        // comparison ignores case.
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }
}
