/*
 * Gathers files and folders referenced by a project into a CollectProjectData folder beside it and
 * returns paths relative to the project's directory. CollectFile deduplicates both by source path
 * and by SHA-256 of the content, so the same file reached twice, or two files with identical
 * bytes, yield one copy and one returned path. CollectDirectory copies whole trees, cached by
 * source path. In analyze-only mode nothing is created or copied, but the same relative paths are
 * computed and the counters and FileCopied events still run, which gives a size estimate.
 */
using System.Security.Cryptography;

namespace TorveRia.Common.Utils;

public sealed class ProjectCollector
{
    public const string CollectFolderName = "CollectProjectData";
    public const string StageWriteFile = "#write";

    private readonly string _projectRoot;
    /// <summary>
    /// All collected items live directly under this folder. Returned paths are relative to
    /// _projectRoot, e.g. "CollectProjectData\logo.png".
    /// </summary>
    private readonly string _collectRoot;
    private readonly bool _analyzeOnly;

    private int _filesCollected;
    private long _bytesCollected;

    public event Action<string>? FileCopied;
    /// <summary>
    /// The bool is true for a directory and false for a single file.
    /// </summary>
    public event Action<string, bool>? Checking;
    public event Action<string>? StageStarted;

    public void ReportStage(string stage) => StageStarted?.Invoke(stage);

    public string ProjectRoot => _projectRoot;
    public bool IsAnalyzeOnly => _analyzeOnly;

    public int FilesCollected => _filesCollected;
    public long BytesCollected => _bytesCollected;

    /// <summary>
    /// Keyed by source path, case-insensitively. Missing files are stored mapped to themselves, so
    /// a repeated lookup skips the File.Exists check as well.
    /// </summary>
    private readonly Dictionary<string, string> _pathCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by the uppercase hex digest from GetFileHash. An ordinal comparer is enough because
    /// the digest text has one fixed case.
    /// </summary>
    private readonly Dictionary<string, string> _hashCache = new();

    private readonly Dictionary<string, string> _dirCache =
        new(StringComparer.OrdinalIgnoreCase);

    public ProjectCollector(string projectRoot, bool analyzeOnly = false)
    {
        // The stored root is the directory part of the given path, e.g. C:\Shows\A.lsp gives
        // C:\Shows.
        _projectRoot = Path.GetDirectoryName(projectRoot);
        _collectRoot = Path.Combine(_projectRoot, CollectFolderName);
        _analyzeOnly = analyzeOnly;

        if (!analyzeOnly)
        {
            Directory.CreateDirectory(_collectRoot);
        }
    }

    public string CollectFile(string absFilePath)
    {
        // Relative paths are returned untouched and never cached or counted.
        if (!Path.IsPathRooted(absFilePath))
            return absFilePath;

        if (_pathCache.TryGetValue(absFilePath, out var cached))
            return cached;

        if (!File.Exists(absFilePath))
        {
            _pathCache[absFilePath] = absFilePath;
            return absFilePath;
        }

        Checking?.Invoke(absFilePath, false);

        string hash = GetFileHash(absFilePath);
        // A different path with identical content reuses the earlier result. Nothing is copied,
        // and the counters do not grow.
        if (_hashCache.TryGetValue(hash, out var existingNew))
        {
            _pathCache[absFilePath] = existingNew;
            return existingNew;
        }

        string fileName = Path.GetFileName(absFilePath);
        string targetPath = Path.Combine(_collectRoot, fileName);

        // Avoids overwriting an earlier collected file of the same name but different content,
        // e.g. a second logo.png becomes logo_1.png.
        targetPath = GetUniqueName(targetPath);

        if (!_analyzeOnly)
        {
            File.Copy(absFilePath, targetPath);
            FileCopied?.Invoke(targetPath);
        }
        else
        {
            // In analyze mode the event receives the source path, because no target file exists.
            FileCopied?.Invoke(absFilePath);
        }

        _filesCollected++;
        _bytesCollected += new FileInfo(absFilePath).Length;

        string newRel = Path.GetRelativePath(_projectRoot, targetPath);

        _pathCache[absFilePath] = newRel;
        _hashCache[hash] = newRel;

        return newRel;
    }

    private static string GetFileHash(string filePath)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    /// <summary>
    /// Tries name_1, name_2 and so on in order, returning the first path not on disk. The input
    /// path is returned as-is when it is free.
    /// </summary>
    private static string GetUniqueName(string targetPath)
    {
        if (!File.Exists(targetPath))
            return targetPath;

        string? dir = Path.GetDirectoryName(targetPath);
        string name = Path.GetFileNameWithoutExtension(targetPath);
        string ext = Path.GetExtension(targetPath);

        int index = 1;
        while (true)
        {
            string newPath = Path.Combine(dir!, $"{name}_{index}{ext}");

            if (!File.Exists(newPath))
                return newPath;

            index++;
        }
    }

    /// <summary>
    /// Appends _1, _2 and so on to the whole folder path until no such directory exists, e.g. Clips
    /// becomes Clips_1.
    /// </summary>
    private static string GetUniqueDirectory(string targetDir)
    {
        if (!Directory.Exists(targetDir))
            return targetDir;

        int index = 1;

        while (true)
        {
            string newDir = $"{targetDir}_{index}";

            if (!Directory.Exists(newDir))
                return newDir;

            index++;
        }
    }

    public string CollectDirectory(string absDirPath, string destFolderName)
    {
        if (!Path.IsPathRooted(absDirPath))
            return absDirPath;

        // The default name is the last path segment after trailing separators are removed, so
        // D:\Media\Clips\ gives "Clips".
        if (string.IsNullOrWhiteSpace(destFolderName))
            destFolderName = Path.GetFileName(
                absDirPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        if (_dirCache.TryGetValue(absDirPath, out var cached))
            return cached;

        Checking?.Invoke(absDirPath, true);

        string targetDir = Path.Combine(_collectRoot, destFolderName);
        targetDir = GetUniqueDirectory(targetDir);

        if (!_analyzeOnly)
        {
            Directory.CreateDirectory(targetDir);
            CopyDirectory(absDirPath, targetDir);
        }
        else
        {
            AnalyzeDirectory(absDirPath);
        }

        string rel = Path.GetRelativePath(_projectRoot, targetDir);
        _dirCache[absDirPath] = rel;
        return rel;
    }

    private void CopyDirectory(string sourceDir, string targetDir)
    {
        // Subfolder structure is kept by recreating each file's relative path under the target. A
        // file already present at the target is not overwritten but is still counted and reported.
        foreach (string file in Directory.EnumerateFiles(sourceDir, "*.*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceDir, file);
            string target = Path.Combine(targetDir, relative);

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            if (!File.Exists(target))
                File.Copy(file, target);

            _filesCollected++;
            _bytesCollected += new FileInfo(file).Length;

            FileCopied?.Invoke(target);
        }
    }

    /// <summary>
    /// Counts every file in the tree and reports each by its source path, matching what
    /// CopyDirectory would count.
    /// </summary>
    private void AnalyzeDirectory(string sourceDir)
    {
        foreach (string file in Directory.EnumerateFiles(sourceDir, "*.*", SearchOption.AllDirectories))
        {
            _filesCollected++;
            _bytesCollected += new FileInfo(file).Length;

            FileCopied?.Invoke(file);
        }
    }

}
