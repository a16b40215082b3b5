namespace TorveRia.Web.Services;

/// <summary>
/// Tracks whether the web workspace holds changes made since the open project was last written to
/// disk: a change flag plus a comparison with the file's modification time.
/// </summary>
public sealed class ProjectSaveState
{
    private readonly object _sync = new();
    /// <summary>
    /// Null means no pending change; set together with _filename under _sync.
    /// </summary>
    private DateTime? _changedUtc;
    private string? _filename;
    /// <summary>Incremented by each MarkChanged under _sync.</summary>
    private long _version;

    /// <summary>Records a change to the given project file.</summary>
    public void MarkChanged(string? filename)
    {
        lock (_sync)
        {
            _changedUtc = DateTime.UtcNow;
            _filename = filename;
            _version++;
        }
    }

    /// <summary>Forgets pending changes - after opening or saving a project.</summary>
    public void MarkSaved()
    {
        lock (_sync)
        {
            _changedUtc = null;
            _filename = null;
        }
    }

    /// <summary>
    /// True when <paramref name="filename"/> holds changes not yet on disk. Changes recorded for a
    /// different filename are discarded rather than carried over to it.
    /// </summary>
    public bool HasUnsavedChanges(string? filename)
    {
        DateTime changedUtc;
        string? changedFile;
        long version;
        // The state is copied under the lock, and the file system is checked outside it so slow
        // disks do not block MarkChanged.
        lock (_sync)
        {
            if (_changedUtc == null) return false;
            changedUtc = _changedUtc.Value;
            changedFile = _filename;
            version = _version;
        }

        // Null and empty compare equal, and case is ignored; a change recorded for another file is
        // cleared and reports false.
        if (!string.Equals(changedFile ?? string.Empty, filename ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            ClearIfUnchanged(version);
            return false;
        }

        if (string.IsNullOrEmpty(filename)) return true; // changed but never saved as a file yet
        try
        {
            var file = new FileInfo(filename);
            // Equal timestamps count as saved, so a write in the same tick as the change clears
            // the flag.
            if (file.Exists && file.LastWriteTimeUtc >= changedUtc)
            {
                ClearIfUnchanged(version); // the file on disk already holds everything
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true; // cannot tell - err on the side of confirming
        }

        return true;
    }

    /// <summary>Clears the pending change only if no MarkChanged happened since it was read.</summary>
    private void ClearIfUnchanged(long version)
    {
        lock (_sync)
        {
            if (_version != version) return;
            _changedUtc = null;
            _filename = null;
        }
    }
}
