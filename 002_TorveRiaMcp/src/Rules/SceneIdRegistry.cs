using System.Runtime.CompilerServices;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// Stable runtime ids for engine objects so the AI can inspect a scene and
/// then address a single object across calls. Objects are held weakly, so an
/// id stays valid while the object is alive; ids are NOT persisted in .ls
/// saves and must be re-read after a restart.
/// </summary>
public sealed class SceneIdRegistry
{
    public const string Prefix = "scene:";

    public static SceneIdRegistry Shared { get; } = new();

    /// <summary>
    /// Holding the objects in a ConditionalWeakTable keeps the registry from keeping them alive,
    /// and each object maps to a single id.
    /// </summary>
    private readonly ConditionalWeakTable<object, string> _ids = new();
    private readonly Dictionary<string, WeakReference<object>> _byId = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private long _next;
    private int _lookupsSincePrune;

    public string IdOf(object item)
    {
        ArgumentNullException.ThrowIfNull(item);
        lock (_gate)
        {
            if (_ids.TryGetValue(item, out var existing)) return existing;
            // Ids are never reused within a process, because the counter only grows. Even an id
            // whose object has died is never handed out again.
            var id = Prefix + Interlocked.Increment(ref _next);
            _ids.Add(item, id);
            _byId[id] = new WeakReference<object>(item);
            return id;
        }
    }

    public bool TryResolve(string id, out object? item)
    {
        item = null;
        if (string.IsNullOrWhiteSpace(id))
            return false;

        lock (_gate)
        {
            // Every 257th lookup drops dead entries from _byId, so the dictionary does not grow
            // without limit.
            if (++_lookupsSincePrune > 256) Prune();
            // Ids are matched after trimming, matching LooksLikeId. If the object has been
            // collected, the lookup fails.
            return _byId.TryGetValue(id.Trim(), out var weak) && weak.TryGetTarget(out item);
        }
    }

    /// <summary>True for strings that look like an id handed out by this registry.</summary>
    public static bool LooksLikeId(string? text)
        => !string.IsNullOrWhiteSpace(text)
           && text.Trim().StartsWith(Prefix, StringComparison.Ordinal);

    private void Prune()
    {
        _lookupsSincePrune = 0;
        var dead = new List<string>();
        foreach (var (id, weak) in _byId)
        {
            if (!weak.TryGetTarget(out _)) dead.Add(id);
        }

        foreach (var id in dead)
            _byId.Remove(id);
    }
}
