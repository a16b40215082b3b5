using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Path rules for reading and creating .ls project files.
/// </summary>
public static class ProjectPathRules
{
    public const string Extension = ".ls";

    /// <summary>
    /// Absolute, existing project file. Relative paths are rejected on purpose:
    /// the running program's working directory is not a place an AI can rely
    /// on, and every project tool reports the resolved absolute path.
    /// </summary>
    public static string RequireExistingProjectFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new McpToolException("path is required");

        var absolute = path.Trim();
        // IsPathFullyQualified rejects drive-relative paths like "C:foo.ls" as well as rooted ones
        // without a drive like "\foo.ls".
        if (!Path.IsPathFullyQualified(absolute))
            throw new McpToolException("path must be absolute (for example C:\\Projects\\Facade\\Facade.ls)");

        if (!string.Equals(Path.GetExtension(absolute), Extension, StringComparison.OrdinalIgnoreCase))
            throw new McpToolException("path must point to a .ls project file");

        // A missing file throws FileNotFoundException instead of McpToolException, so the caller
        // sees a different exception type.
        if (!File.Exists(absolute))
            throw new FileNotFoundException("project file not found", absolute);
        // Normalizes ".." segments, so the path reported back is canonical.
        return Path.GetFullPath(absolute);
    }

    /// <summary>Absolute path inside an existing folder, .ls extension appended if missing.</summary>
    public static string RequireWritableProjectPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new McpToolException("path is required");

        var value = path.Trim();
        if (!Path.IsPathFullyQualified(value))
            throw new McpToolException("path must be absolute");

        // The extension is appended instead of replaced, so "plan.txt" becomes "plan.txt.ls".
        if (!string.Equals(Path.GetExtension(value), Extension, StringComparison.OrdinalIgnoreCase))
            value += Extension;

        var directory = Path.GetDirectoryName(value);
        // The folder is never created. The caller must point into a folder that already exists.
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            throw new DirectoryNotFoundException("folder of the project file does not exist: " + directory);

        return Path.GetFullPath(value);
    }

    /// <summary>
    /// Builds the target path for a new project from a folder plus a name.
    /// </summary>
    public static string NewProjectFile(string? directory, string? name)
    {
        if (string.IsNullOrWhiteSpace(directory))
            throw new McpToolException("directory is required");
        if (!Path.IsPathFullyQualified(directory.Trim()))
            throw new McpToolException("directory must be absolute");

        var safeName = SanitizeName(name);
        // The name is sanitized before being combined, so it cannot add path separators or climb
        // out of the directory.
        return Path.GetFullPath(Path.Combine(directory.Trim(), safeName + Extension));
    }

    /// <summary>Trims, drops a trailing .ls and replaces invalid file-name chars.</summary>
    public static string SanitizeName(string? name)
    {
        var value = (name ?? "").Trim();
        if (value.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            value = value[..^Extension.Length];

        var invalid = Path.GetInvalidFileNameChars();
        // Trailing dots and spaces are removed after the replacement. A name made only of dots
        // therefore ends up empty and is rejected.
        var cleaned = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        if (cleaned.Length == 0)
            throw new McpToolException("name is required");

        return cleaned;
    }
}
