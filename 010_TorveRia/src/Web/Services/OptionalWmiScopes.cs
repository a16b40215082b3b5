/*
 * Remembers WMI scopes reported missing, matched case-insensitively, and holds off queries to each
 * one for five minutes after NoteMissing. A later NoteMissing pushes the retry time further out.
 */
using System.Collections.Concurrent;

namespace TorveRia.Web.Services;

public sealed class OptionalWmiScopes
{
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);
    private readonly ConcurrentDictionary<string, DateTime> _missingUntil = new(StringComparer.OrdinalIgnoreCase);

    public bool ShouldQuery(string scope, DateTime nowUtc) =>
        !_missingUntil.TryGetValue(scope, out var retryAfter) || nowUtc >= retryAfter;

    public void NoteMissing(string scope, DateTime nowUtc) => _missingUntil[scope] = nowUtc + RetryAfter;
}
