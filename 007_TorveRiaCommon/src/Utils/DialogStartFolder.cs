using System.IO;

namespace TorveRia.Common.Utils;

/// <summary>
/// Decides what directory a file dialog should open in: the remembered path or its nearest existing parent, else Documents, else empty.
/// </summary>
public static class DialogStartFolder
{
    /// <summary>Used at run time. Delegated to <see cref="Resolve(string?, Func{string, bool})"/> so a test can supply its own filesystem check.</summary>
    public static string Resolve(string? path) => Resolve(path, Directory.Exists);

    public static string Resolve(string? path, Func<string, bool> directoryExists)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try
        {
            // Full path first, then each parent until one exists.
            for (var candidate = Path.GetFullPath(path.Trim()); !string.IsNullOrEmpty(candidate); candidate = Path.GetDirectoryName(candidate)!)
            {
                if (directoryExists(candidate)) return candidate;
            }
        }
        catch (Exception)
        {
        }

        // Reached when no part of the path exists, including its root, such as an unplugged drive.
        return Fallback(directoryExists);
    }

    private static string Fallback(Func<string, bool> directoryExists)
    {
        try
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrEmpty(documents) && directoryExists(documents)) return documents;
        }
        catch (Exception)
        {
        }

        return string.Empty;
    }
}
