using System;
using System.Collections.Generic;
using System.Linq;
using TorveRia.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace TorveRia.Common;

/// <summary>
/// A read-only snapshot of a single QR token. This is what leaves the store,
/// never <see cref="QrToken"/> itself, so callers cannot mutate database state
/// by accident.
/// </summary>
public sealed record QrTokenInfo(
    string Token,
    string ShortId,
    int Source,
    DateTime? CreatedUtc,
    DateTime ExpiresUtc,
    int LifetimeMinutes,
    bool Used,
    int UseCount,
    DateTime? LastUsedUtc,
    int Role);

/// <summary>
/// Every method opens its own context and disposes it before returning, so no entity state is
/// shared between calls.
/// </summary>
public static class QrLoginTokenStore
{
    public const int ShortIdLength = 6;

    /// <summary>
    /// SQLite hands DateTime values back with Kind Unspecified; these restamp them as UTC, which is
    /// how the store always writes them.
    /// </summary>
    internal static DateTime Utc(DateTime value)
        => DateTime.SpecifyKind(value, DateTimeKind.Utc);

    internal static DateTime? Utc(DateTime? value)
        => value is { } v ? Utc(v) : null;

    /// <summary>
    /// For example a 32-character token reads as its first 6 characters. A token of 6 or fewer
    /// characters comes back whole.
    /// </summary>
    public static string ShortId(string token)
        => token.Length <= ShortIdLength ? token : token[..ShortIdLength];

    public static string Generate(
        string username,
        TimeSpan ttl,
        QrTokenSource source = QrTokenSource.Unknown,
        WebRole role = WebRole.Admin)
    {
        // The "N" format yields 32 hex digits with no hyphens.
        string token = Guid.NewGuid().ToString("N");
        var now = DateTime.UtcNow;

        using QrTokenDbContext db = WebAccessDb.Open();
        // Expired rows are purged on every issue, so the table stays bounded even if nothing lists
        // or purges.
        RemoveExpired(db, now);
        db.Tokens.Add(new QrToken
        {
            Token = token,
            User = username,
            Created = now,
            Expires = now.Add(ttl),
            LifetimeMinutes = Math.Max(1, (int)ttl.TotalMinutes),
            Source = (int)source,
            Role = (int)role,
            Used = false,
        });
        db.SaveChanges();

        WebAccessEvents.RaiseChanged();
        return token;
    }

    /// <summary>
    /// Validates a token. The first use marks it as used and restarts its
    /// lifetime; afterwards the same token keeps working until it expires.
    /// </summary>
    public static bool TryPop(string token, out string username)
        => TryUse(token, out username, out _);

    /// <param name="info">The token's state after this use, or null when unknown.</param>
    public static bool TryUse(string token, out string username, out QrTokenInfo info)
    {
        username = null;
        info = null;
        if (string.IsNullOrEmpty(token)) return false;

        using QrTokenDbContext db = WebAccessDb.Open();
        // Token is the primary key, so this matches at most one row.
        QrToken t = db.Tokens.SingleOrDefault(x => x.Token == token);
        if (t is null) return false;

        var now = DateTime.UtcNow;
        // The token stays valid through its exact expiry instant and is rejected only after it.
        if (now > t.Expires)
        {
            // An expired token found here is deleted at once rather than left for the next purge.
            db.Tokens.Remove(t);
            db.SaveChanges();
            WebAccessEvents.RaiseChanged();
            return false;
        }

        username = t.User;

        // Only the first use resets Expires. Later uses count and timestamp the token but never
        // extend it.
        if (!t.Used)
        {
            t.Used = true;
            // The initial lifetime is the QR code's; from here the token is a
            // session, and its lifetime is the session's.
            t.Expires = now.AddMinutes(t.LifetimeMinutes);
        }

        t.UseCount++;
        t.LastUsed = now;
        db.SaveChanges();

        // Built after SaveChanges, so the snapshot shows the use just recorded.
        info = ToInfo(t);
        WebAccessEvents.RaiseChanged();
        return true;
    }

    /// <summary>Unexpired tokens, newest first.</summary>
    public static IReadOnlyList<QrTokenInfo> ListActive()
    {
        using QrTokenDbContext db = WebAccessDb.Open();

        var now = DateTime.UtcNow;
        // Purged rather than filtered out, so the table does not grow forever.
        if (RemoveExpired(db, now))
            WebAccessEvents.RaiseChanged();

        // Sorted in memory after ToList. Tokens with no Created value sort last, and ties fall
        // back to the later expiry.
        return db.Tokens.AsNoTracking().ToList()
            .OrderByDescending(t => t.Created ?? DateTime.MinValue)
            .ThenByDescending(t => t.Expires)
            .Select(ToInfo)
            .ToList();
    }

    /// <summary>A single token, by its full string. Null when unknown or expired.</summary>
    public static QrTokenInfo Find(string token)
    {
        using QrTokenDbContext db = WebAccessDb.Open();
        QrToken t = db.Tokens.AsNoTracking().SingleOrDefault(x => x.Token == token);
        // This is a read with no side effect, so an expired row is hidden but not deleted here.
        return t is null || t.Expires < DateTime.UtcNow ? null : ToInfo(t);
    }

    /// <summary>Revokes a token. False when it is not there.</summary>
    public static bool Revoke(string token)
    {
        using QrTokenDbContext db = WebAccessDb.Open();
        // Deletes straight in the database without loading the row. Nothing is raised when there
        // is no match.
        bool removed = db.Tokens.Where(t => t.Token == token).ExecuteDelete() > 0;
        if (removed)
            WebAccessEvents.RaiseChanged();
        return removed;
    }

    public static void PurgeExpired()
    {
        using QrTokenDbContext db = WebAccessDb.Open();
        if (RemoveExpired(db, DateTime.UtcNow))
            WebAccessEvents.RaiseChanged();
    }

    /// <summary>
    /// Clears every outstanding token.
    /// </summary>
    public static void RevokeAll()
    {
        using QrTokenDbContext db = WebAccessDb.Open();
        // Raises Changed only when at least one row went.
        if (db.Tokens.ExecuteDelete() > 0)
            WebAccessEvents.RaiseChanged();
    }

    /// <summary>
    /// Uses strict "&lt;", matching the "now &gt; Expires" test in TryUse, so a token at its exact
    /// expiry survives both.
    /// </summary>
    private static bool RemoveExpired(QrTokenDbContext db, DateTime now)
        => db.Tokens.Where(t => t.Expires < now).ExecuteDelete() > 0;

    private static QrTokenInfo ToInfo(QrToken t) => new(
        t.Token,
        ShortId(t.Token),
        t.Source,
        Utc(t.Created),
        Utc(t.Expires),
        t.LifetimeMinutes,
        t.Used,
        t.UseCount,
        Utc(t.LastUsed),
        t.Role);
}
