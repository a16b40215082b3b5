/*
 * Checks internet reachability in the background every 30 seconds by fetching plain-HTTP test
 * pages. A check counts as online if either page answers 200 with its expected body. Each result
 * is published as an immutable snapshot swapped with Volatile reads and writes. OfflineSinceUtc
 * holds the time of the first failed check in a run of failures, and readers see Online as null
 * once the last check is older than 90 seconds.
 */
using System.Net;
using System.Net.Http.Headers;

namespace TorveRia.Web.Services;

using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

public sealed record InternetConnectivitySnapshot(
    bool? Online,
    DateTimeOffset? CheckedAtUtc,
    DateTimeOffset? OfflineSinceUtc)
{
    /// <summary>
    /// A failed check reads as "warning" at first and becomes "offline" only after 5 minutes of
    /// continuous failure; for example, 4 minutes offline is "warning" and 5 minutes is "offline".
    /// </summary>
    public string State => Online is true ? "online"
        : Online is null ? "unknown"
        : OfflineSinceUtc is { } since && DateTimeOffset.UtcNow - since >= InternetConnectivityService.CriticalAfter ? "offline"
        : "warning";
}

public sealed class InternetConnectivityService(IHttpClientFactory clients) : BackgroundService
{
    public const string ClientName = "internet-connectivity";
    public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan CriticalAfter = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(90);
    private InternetConnectivitySnapshot _current = new(null, null, null);

    public InternetConnectivitySnapshot Current
    {
        get
        {
            var snapshot = Volatile.Read(ref _current);
            // A snapshot older than FreshFor (three check intervals) reports Online as unknown but
            // keeps its timestamps.
            return snapshot.CheckedAtUtc is { } checkedAt && DateTimeOffset.UtcNow - checkedAt > FreshFor
                ? snapshot with { Online = null }
                : snapshot;
        }
    }

    /// <summary>
    /// Task.Run keeps the loop from running synchronously inside host startup before its first
    /// await.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Run(() => CheckLoop(stoppingToken), stoppingToken);

    private async Task CheckLoop(CancellationToken token)
    {
        using var timer = new PeriodicTimer(CheckInterval);
        try
        {
            do
            {
                using var client = clients.CreateClient(ClientName);
                // The second probe runs only when the first one fails.
                var online = await Probe(client, "http://www.msftconnecttest.com/connecttest.txt", "Microsoft Connect Test", token)
                    || await Probe(client, "http://detectportal.firefox.com/success.txt", "success", token);
                // Prevents a snapshot from being written after shutdown has been requested.
                token.ThrowIfCancellationRequested();
                var now = DateTimeOffset.UtcNow;
                var previous = Volatile.Read(ref _current);
                // Keeps the earlier OfflineSinceUtc while failures continue, and clears it on the
                // first success.
                Volatile.Write(ref _current, new InternetConnectivitySnapshot(online, now, online ? null : previous.OfflineSinceUtc ?? now));
            } while (await timer.WaitForNextTickAsync(token));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Network errors and timeouts not caused by the token return false; cancellation through the
    /// token propagates and ends the loop.
    /// </summary>
    private static async Task<bool> Probe(HttpClient client, string url, string expected, CancellationToken token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Requests no caching so an intermediary cannot answer from a stored copy.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var response = await client.SendAsync(request, token);
            return response.StatusCode == HttpStatusCode.OK
                && (await response.Content.ReadAsStringAsync(token)).Trim() == expected;
        }
        catch (HttpRequestException) { return false; }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
    }
}
