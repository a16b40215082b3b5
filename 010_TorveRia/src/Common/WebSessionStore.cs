using System.Collections.Concurrent;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace TorveRia.Common;

/// <summary>
/// Session record as surfaced to the admin UI — read-only view.
/// </summary>
public sealed record WebSessionInfo(
    string Id,
    string User,
    int Origin,
    string? TokenId,
    int TokenSource,
    DateTime CreatedUtc,
    DateTime LastSeenUtc,
    string? Address,
    string? UserAgent,
    int Role);

/// <summary>
/// Service-side index of active web sessions. The "logged in" state now lives
/// in the client browser — cookie value is the authoritative handle. This
/// store tracks metadata (where the session was seeded from, who the user
/// is, rough creation/last-seen, IP, UA) so the admin UI can show a list of
/// connected clients and let you revoke one by id. The cookie itself carries
/// only an opaque session-id — if its id is unknown here the cookie is
/// rejected, which also gives us revoke semantics without client-side
/// coordination.
///
/// Sessions live in the shared qrtokens SQLite database (sessions table). The
/// in-memory index is a write-through cache: Touch() runs on every
/// authenticated request, so it must never hit the database inline — instead
/// the durable row is rewritten at most once per PersistEvery interval (and
/// immediately when the client's ip/useragent claim changes).
/// </summary>
public static class WebSessionStore
{
    public const string Claim = "ls-session";
    /// <summary>Idle timeout: sessions not seen this long are dropped on touch.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(14);
    /// <summary>last_seen is persisted at most this often per active session.</summary>
    private static readonly TimeSpan PersistEvery = TimeSpan.FromMinutes(1);

    private static readonly object LoadGate = new();
    private static ConcurrentDictionary<string, Entry>? _sessions;

    /// <summary>Active sessions, lazily loaded from the database on first use.</summary>
    private static ConcurrentDictionary<string, Entry> Sessions
    {
        get
        {
            // The field is read once into a local so the null check and the return see the same
            // instance without taking the lock.
            var sessions = _sessions;
            if (sessions != null) return sessions;
            lock (LoadGate)
            {
                // Re-checked under the lock because another thread may have finished loading while
                // this one waited.
                if (_sessions != null) return _sessions;
                var loaded = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);
                try
                {
                    using var db = WebAccessDb.Open();
                    var cutoff = DateTime.UtcNow - Lifetime;
                    // Expired rows are deleted before loading, so the cache never starts with
                    // sessions that Touch would immediately reject.
                    db.Sessions.Where(s => s.LastSeen < cutoff).ExecuteDelete();
                    foreach (var row in db.Sessions.AsNoTracking().ToList())
                    {
                        // Stored timestamps are normalized to UTC so that later subtraction from
                        // DateTime.UtcNow compares like with like.
                        row.Created = QrLoginTokenStore.Utc(row.Created);
                        row.LastSeen = QrLoginTokenStore.Utc(row.LastSeen);
                        loaded[row.Id] = new Entry { Row = row, PersistedSeen = row.LastSeen };
                    }
                }
                catch { /* DB unavailable — start with no sessions; cookies will be rejected */ }
                // Even an empty set from a failed load is published, and it is not retried until
                // ForgetLoaded clears it.
                return _sessions = loaded;
            }
        }
    }

    /// <summary>Drop the in-memory cache so the next use reloads from the database.</summary>
    internal static void ForgetLoaded()
    {
        // The next access to Sessions reloads from the database, including the expiry purge.
        lock (LoadGate) _sessions = null;
    }

    /// <summary>
    /// Create a new session and return the cookie value. If
    /// <paramref name="token"/> is non-null the session is "as" that token
    /// — we remember which one so the admin UI can show where each
    /// connected client came from and revoke cleanly.
    /// </summary>
    public static string Create(string user, WebSessionOrigin origin,
        QrTokenInfo? token, string? address, string? userAgent, string? id = null,
        WebRole role = WebRole.Admin)
    {
        var now = DateTime.UtcNow;
        var row = new WebSession
        {
            Id = id ?? NewId(),
            User = user,
            Origin = (int)origin,
            TokenId = token?.ShortId,
            TokenSource = token?.Source ?? 0,
            Created = now,
            LastSeen = now,
            Address = Trim(address, 64),
            UserAgent = Trim(userAgent, 512),
            Role = (int)role,
        };
        // The cache is updated before the database, so the new cookie is accepted at once even if
        // the best-effort write fails.
        Sessions[row.Id] = new Entry { Row = row, PersistedSeen = now };

        // The write uses a copy, so later Touch calls that mutate the cached row never share an
        // object with the EF context on another thread.
        var snapshot = Copy(row);
        Persist(db =>
        {
            // Replace any same-id row (AdoptLegacy re-seeds an existing cookie).
            db.Sessions.Where(s => s.Id == snapshot.Id).ExecuteDelete();
            db.Sessions.Add(snapshot);
        });
        WebAccessEvents.RaiseChanged();
        return row.Id;
    }

    /// <summary>
    /// Migration path for a pre-store cookie: keep the user's existing
    /// cookie value as their session id (and open a matching row) so the
    /// upgrade is invisible — they don't get bounced to /login. If the id
    /// already exists, just refresh its last-seen and reuse it.
    /// </summary>
    public static string AdoptLegacy(string user, string cookieValue, string? address, string? userAgent)
    {
        // Pre-store cookie values were arbitrary, so reduce them to a fixed-size,
        // cookie-safe id by hashing — deterministic, so the same cookie maps to
        // the same row across revisits.
        var id = string.IsNullOrEmpty(cookieValue)
            ? NewId()
            : "l" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(cookieValue)))[..31].ToLowerInvariant();
        // Touch also enforces the idle timeout. An expired legacy id is revoked there and returns
        // false, so it falls through to Create and gets a fresh row under the same hashed id.
        if (Touch(id, address, userAgent))
        {
            return id; // already tracked — just refreshed
        }
        return Create(user, WebSessionOrigin.Unknown, null, address, userAgent, id);
    }

    /// <summary>
    /// Refresh last-seen on an existing session and lazily update its
    /// address/useragent claims (useful for "when did they actually use it
    /// vs. when were they seeded"). Returns false when the id isn't
    /// tracked — an unknown cookie (forged or stale from a dead tab) is
    /// rejected.
    /// </summary>
    public static bool Touch(string id, string? address, string? userAgent)
    {
        if (!Sessions.TryGetValue(id, out var entry))
        {
            return false;
        }
        var now = DateTime.UtcNow;
        var row = entry.Row;
        // Idle timeout: an untouched session past Lifetime is dead — drop it
        // (and its durable row) instead of letting the cache grow for the
        // lifetime of the process.
        if (now - row.LastSeen > Lifetime)
        {
            Revoke(id);
            return false;
        }
        row.LastSeen = now;
        var changed = false;
        // Claims are refreshed only when a user agent is supplied. In that case a null or empty
        // address clears the stored address rather than keeping the old one.
        if (!string.IsNullOrEmpty(userAgent))
        {
            var a = Trim(address, 64);
            var u = Trim(userAgent, 512);
            // Only a real difference in the trimmed values forces an immediate write and a change
            // event; an unchanged claim waits for the PersistEvery throttle.
            changed = a != row.Address || u != row.UserAgent;
            row.Address = a;
            row.UserAgent = u;
        }
        // Persist off the request thread, rate-limited: routine touches only
        // bump the in-memory row; the database catches up at most once per
        // PersistEvery interval unless a claim actually changed.
        if (changed || now - entry.PersistedSeen >= PersistEvery)
        {
            // This is stamped before the background write is queued, so concurrent touches within
            // the next PersistEvery see it and do not queue duplicate updates.
            entry.PersistedSeen = now;
            var snapshot = Copy(row);
            // This is fire-and-forget: the request does not wait on SQLite, and any failure is
            // swallowed inside Persist.
            Task.Run(() => Persist(db => db.Sessions.Update(snapshot)));
            if (changed) WebAccessEvents.RaiseChanged(); // UA/IP update is user-visible
        }
        return true;
    }

    /// <summary>
    /// Exists does not check idle expiry; only Touch and List prune expired entries.
    /// </summary>
    public static bool Exists(string? id) => id != null && Sessions.ContainsKey(id);

    /// <summary>The role attached to a live session, or null when unknown.</summary>
    public static WebRole? RoleOf(string? id) =>
        id != null && Sessions.TryGetValue(id, out var entry) ? (WebRole)entry.Row.Role : null;

    /// <summary>Change a live session's role (takes effect on its next request). False when unknown.</summary>
    public static bool SetRole(string id, WebRole role)
    {
        if (!Sessions.TryGetValue(id, out var entry))
        {
            return false;
        }
        // An unchanged role is reported as success without a database write or a change event.
        if (entry.Row.Role == (int)role)
        {
            return true;
        }
        entry.Row.Role = (int)role;
        var snapshot = Copy(entry.Row);
        Persist(db => db.Sessions.Update(snapshot));
        WebAccessEvents.RaiseChanged();
        return true;
    }

    public static IReadOnlyList<WebSessionInfo> List()
    {
        // Prune idle-expired sessions first so the admin UI never shows ghosts.
        var cutoff = DateTime.UtcNow - Lifetime;
        // The ids are materialized first because Revoke removes entries from the dictionary being
        // enumerated.
        foreach (var id in Sessions.Values.Where(e => e.Row.LastSeen < cutoff)
                     .Select(e => e.Row.Id).ToList())
        {
            Revoke(id);
        }
        return Sessions.Values.Select(e => e.Row)
            .OrderByDescending(r => r.LastSeen)
            .Select(r => new WebSessionInfo(
                r.Id, r.User, r.Origin, r.TokenId, r.TokenSource,
                r.Created, r.LastSeen, r.Address, r.UserAgent, r.Role))
            .ToList();
    }

    public static bool Revoke(string id)
    {
        // TryRemove decides ownership, so when two callers revoke the same id, only one deletes
        // the row and raises the event.
        if (!Sessions.TryRemove(id, out _))
        {
            return false;
        }
        Persist(db => db.Sessions.Where(s => s.Id == id).ExecuteDelete());
        WebAccessEvents.RaiseChanged();
        return true;
    }

    /// <summary>Revoke every session, optionally preserving one (the caller's own). Returns count revoked.</summary>
    public static int RevokeAll(string? exceptId = null)
    {
        var victims = Sessions.Keys.Where(k => k != exceptId).ToList();
        foreach (var id in victims)
        {
            Sessions.TryRemove(id, out _);
        }
        // When nothing was removed from memory, no database delete runs and no event fires.
        if (victims.Count == 0)
        {
            return 0;
        }
        Persist(db =>
        {
            // With no exception id, the whole table is cleared, including rows that were never
            // loaded into the cache.
            if (exceptId == null)
            {
                db.Sessions.ExecuteDelete();
            }
            else
            {
                db.Sessions.Where(s => s.Id != exceptId).ExecuteDelete();
            }
        });
        WebAccessEvents.RaiseChanged();
        return victims.Count;
    }

    /// <summary>
    /// Best-effort write against the shared qrtokens DB with its own short-lived
    /// connection (EF SQLite connections aren't thread-safe; the DB is WAL so
    /// multiple connections coexist fine). Failures are swallowed — the
    /// in-memory index stays authoritative.
    /// </summary>
    private static void Persist(Action<QrTokenDbContext> write)
    {
        try
        {
            using var db = WebAccessDb.Open();
            write(db);
            db.SaveChanges();
        }
        catch { /* best effort */ }
    }

    private static WebSession Copy(WebSession r) => new()
    {
        Id = r.Id,
        User = r.User,
        Origin = r.Origin,
        TokenId = r.TokenId,
        TokenSource = r.TokenSource,
        Created = r.Created,
        LastSeen = r.LastSeen,
        Address = r.Address,
        UserAgent = r.UserAgent,
        Role = r.Role,
    };

    /// <summary>
    /// Sessions are identified by a 128-bit id rendered as lowercase hex
    /// (32 chars) — short enough to fit comfortably in a cookie, opaque
    /// to clients (no leading counter or user prefix an attacker could
    /// fingerprint).
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Empty input is stored as null. Longer values are cut, not rejected: a 600-char user agent
    /// keeps its first 512 chars.
    /// </summary>
    private static string? Trim(string? value, int max) =>
        string.IsNullOrEmpty(value) ? null : value.Length <= max ? value : value[..max];

    /// <summary>One cached session: the durable row plus throttle bookkeeping.</summary>
    private sealed class Entry
    {
        /// <summary>
        /// The cached row is mutated in place by Touch and SetRole; only copies of it are handed to
        /// the database.
        /// </summary>
        public required WebSession Row;
        /// <summary>Last successful write of the row to the database.</summary>
        public DateTime PersistedSeen;
    }
}
