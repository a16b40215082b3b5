using System.Globalization;
using System.IO;

namespace TorveRia.Common.Utils;

/// <summary>
/// File-name logic for "Save project as copy": step "MyShow.lsp" to "MyShow_copy.lsp",
/// then "MyShow_copy2.lsp", "MyShow_copy3.lsp", ... until a free name is found.
/// </summary>
public static class ProjectCopyName
{
    /// <summary>Appended to the file name before the extension (e.g. "_copy").</summary>
    public const string Suffix = "_copy";

    /// <summary>
    /// Returns the first free copy path next to <paramref name="projectPath"/> - it never equals
    /// <paramref name="projectPath"/> itself, so the original is never overwritten.
    /// </summary>
    public static string Next(string projectPath)
    {
        // Checks the real file system.
        return Next(projectPath, File.Exists);
    }

    /// <summary>Variant with an injectable existence check (tests / other disks).</summary>
    public static string Next(string projectPath, Func<string, bool> exists)
    {
        // An empty path would produce a copy name from nothing, so it is rejected.
        if (string.IsNullOrEmpty(projectPath))
            throw new ArgumentException("Project path is empty", nameof(projectPath));

        // A path with no directory part yields names relative to the current directory.
        string dir = Path.GetDirectoryName(projectPath) ?? string.Empty;
        string baseName = Path.GetFileNameWithoutExtension(projectPath);
        string ext = Path.GetExtension(projectPath);

        // n=1 -> MyShow_copy.lsp, then MyShow_copy2.lsp, MyShow_copy3.lsp, ...
        int n = 1;
        for (;;)
        {
            // The number is formatted with the invariant culture so the file name never depends on
            // locale.
            string candidate = Path.Combine(dir,
                baseName + Suffix + (n == 1 ? string.Empty : n.ToString(CultureInfo.InvariantCulture)) + ext);
            if (!exists(candidate))
                return candidate;
            n++;
        }
    }
}
