/*
 * Keeps a most-recent-first list of project filenames with timestamps, loaded once from JSON in
 * the constructor and rewritten in full after each change. Filenames compare ordinally, so paths
 * differing only in case are separate entries.
 */
using System.Text.Json;
using TorveRia.Common.Interfaces;

namespace TorveRia.Services;

/// <summary>
/// The most-recently-used project list, newest first, kept in recent-projects.json in the
/// documents folder.
/// </summary>
public sealed class LastProjectManager : ILastProjectManager
{
    private const int MaxCount = 10;

    private readonly string _path;
    private readonly List<LastProject> _list = new();
    private readonly object _gate = new();

    public LastProjectManager(ISettingsService settings)
    {
        _path = Path.Combine(settings.PathProgrammDocs, "recent-projects.json");
        // A missing file leaves the list empty; malformed JSON is swallowed and also gives an
        // empty list, while file read errors still throw.
        if (!File.Exists(_path)) return;
        try
        {
            _list.AddRange(JsonSerializer.Deserialize<List<LastProject>>(File.ReadAllText(_path)) ?? new());
        }
        catch (JsonException)
        {
        }
    }

    public IEnumerable<ILastProject> LastProjectsList
    {
        // Returns a copy, so callers can enumerate while other threads change the list.
        get { lock (_gate) return _list.ToArray(); }
    }

    public void UpProject(string filename)
    {
        lock (_gate)
        {
            _list.RemoveAll(p => string.Equals(p.Filename, filename, StringComparison.Ordinal));
            // Moves an existing entry to the front with the current local time, or inserts it
            // there.
            _list.Insert(0, new LastProject { Filename = filename, Datetime = DateTime.Now });
        }
        Save();
    }

    public void RemoveProject(ILastProject last)
    {
        lock (_gate) _list.RemoveAll(p => string.Equals(p.Filename, last.Filename, StringComparison.Ordinal));
        Save();
    }

    public void AddProject(ILastProject last)
    {
        lock (_gate)
        {
            _list.RemoveAll(p => string.Equals(p.Filename, last.Filename, StringComparison.Ordinal));
            // Unlike UpProject, this appends at the end and keeps the caller's date.
            _list.Add(new LastProject { Filename = last.Filename, Datetime = last.Datetime });
        }
        Save();
    }

    private void Save()
    {
        lock (_gate)
        {
            // With 11 entries the one at index 10, the last and oldest, is dropped before writing.
            if (_list.Count > MaxCount) _list.RemoveRange(MaxCount, _list.Count - MaxCount);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_list));
        }
    }

    public sealed class LastProject : ILastProject
    {
        public DateTime Datetime { get; set; }
        public string Filename { get; set; } = "";
    }
}
