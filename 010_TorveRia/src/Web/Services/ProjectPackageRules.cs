namespace TorveRia.Web.Services;

/// <summary>
/// The file rules of project upload and packaging: which uploads are accepted (.ls, .zip), a safe
/// file name for an upload, a free path in a folder, and which .ls of an extracted archive is the
/// project.
/// </summary>
public static class ProjectPackageRules
{
    public const string ProjectExtension = ".ls";
    public const string ArchiveExtension = ".zip";

    public static bool IsSupportedUpload(string? name) => IsProject(name) || IsArchive(name);

    public static bool IsArchive(string? name) =>
        name != null && name.EndsWith(ArchiveExtension, StringComparison.OrdinalIgnoreCase);

    private static bool IsProject(string? name) =>
        name != null && name.EndsWith(ProjectExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The upload's own file name without any folder part, with characters no file system takes
    /// replaced by '_'; the fallback when nothing usable is left.
    /// </summary>
    public static string SafeFileName(string? name, string fallback)
    {
        string file = (name ?? string.Empty).Replace('\\', '/');
        file = file[(file.LastIndexOf('/') + 1)..];
        char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { ':', '*', '?', '"', '<', '>', '|' }).ToArray();
        file = new string(file.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().Trim('.');
        return string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(file)) ? fallback : file;
    }

    /// <summary>The name in the folder, or "name (2)", "name (3)", ... before the extension, whichever is free.</summary>
    public static string UniquePath(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        string stem = Path.GetFileNameWithoutExtension(name);
        string extension = Path.GetExtension(name);
        for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
            path = Path.Combine(folder, $"{stem} ({i}){extension}");
        return path;
    }

    /// <summary>The project file of an archive: the .ls nearest the top, then by name; null when there is none.</summary>
    public static string? PickProjectFile(IEnumerable<string> relativePaths) =>
        relativePaths
            .Where(IsProject)
            .OrderBy(p => p.Count(c => c == '/' || c == '\\'))
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
}
