/*
 * Keeps a rolling 24-hour record of system load samples in memory and mirrors it to a SQLite table
 * so the history can be reloaded after a restart. Add puts each snapshot into both the sorted
 * sample map and a pending map, and one lock guards both maps. The background loop first loads
 * rows from the database and completes Ready, then flushes pending samples every 30 seconds and
 * once more on shutdown. ReadRange groups the in-memory samples for one metric into fixed-width
 * buckets.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorveRia.Web.Services;

/// <summary>
/// From and To form a half-open window. Persisted reflects whether the last load or save succeeded.
/// AvailableFrom and AvailableTo give the retention window at read time.
/// </summary>
public sealed record SystemLoadHistory(long From, long To, int BucketSeconds, bool Persisted,
    double? Average, double? Maximum, int Samples, IReadOnlyList<SystemLoadBucket> Points)
{
    public long AvailableFrom { get; init; }
    public long AvailableTo { get; init; }
    public string TimeZone { get; init; } = "UTC";
}

public sealed record SystemLoadBucket(long Timestamp, double? Average, double? Maximum, int Samples);

public sealed class SystemMetricsHistory : BackgroundService
{
    /// <summary>
    /// 86400 seconds, the retention limit used for both the in-memory map and the table.
    /// </summary>
    private const int RetentionSeconds = 24 * 60 * 60;
    private readonly string _path;
    private readonly ILogger<SystemMetricsHistory> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by Unix seconds, so a second snapshot within the same second replaces the first.
    /// </summary>
    private readonly SortedDictionary<long, SystemLoadSample> _samples = new();
    /// <summary>
    /// Samples not yet written to the database. Flush removes them after a successful commit.
    /// </summary>
    private readonly Dictionary<long, SystemLoadSample> _pending = new();
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Volatile because the background thread writes it while request threads read it in ReadRange.
    /// </summary>
    private volatile bool _persisted;

    public SystemMetricsHistory(string path, ILogger<SystemMetricsHistory> logger) => (_path, _logger) = (path, logger);

    public Task Ready => _ready.Task;

    public void Add(SystemMetricsSnapshot snapshot)
    {
        var sample = new SystemLoadSample(snapshot.Timestamp.ToUnixTimeSeconds(), snapshot.CpuPercent, snapshot.GpuPercent, snapshot.RamPercent, snapshot.DiskPercent);
        lock (_gate)
        {
            _samples[sample.Timestamp] = sample;
            _pending[sample.Timestamp] = sample;
            // The cutoff comes from the new sample's timestamp rather than the clock.
            Trim(sample.Timestamp - RetentionSeconds);
        }
    }

    private void Trim(long cutoff)
    {
        // The sorted map enumerates oldest first. Expired keys are also dropped from pending, so
        // they are never written.
        while (_samples.Count > 0 && _samples.First().Key < cutoff) { var key = _samples.First().Key; _samples.Remove(key); _pending.Remove(key); }
    }

    public IReadOnlyList<SystemLoadSample> Recent()
    {
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 48;
        // Takes at most the 48 newest samples from the last 48 seconds, reversing twice so the
        // result comes back in ascending time order.
        lock (_gate) return _samples.Reverse().TakeWhile(x => x.Key >= cutoff).Take(48).Reverse().Select(x => x.Value).ToArray();
    }

    public SystemLoadHistory Read(int metric, int hours)
    {
        // The +1 keeps a sample from the current second inside the exclusive upper bound.
        var end = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1;
        return ReadRange(metric, end - hours * 3600, end);
    }

    public SystemLoadHistory ReadRange(int metric, long from, long to)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1;
        var availableFrom = now - RetentionSeconds;
        // Clamps to the retention window; for example, a `from` of 0 becomes now minus 86400, and
        // `to` always ends at least one second after `from`.
        from = Math.Clamp(from, availableFrom, now - 1);
        to = Math.Clamp(to, from + 1, now);
        // Picks the narrowest width giving at most 1000 buckets: one hour (3600 s) gets 5-second
        // buckets, and a full day (86400 s) gets 120-second buckets, 720 in all. The clamped span
        // never exceeds 86400, so 120 always qualifies.
        var bucketSeconds = new[] { 1, 2, 5, 10, 15, 30, 60, 120 }.First(x => to - from <= x * 1000L);
        // Rounds up so a final partial bucket is kept.
        var count = (int)Math.Ceiling((double)(to - from) / bucketSeconds);
        var sums = new double[count];
        var maximums = new double[count];
        var counts = new int[count];
        lock (_gate)
        {
            foreach (var sample in _samples.Values)
            {
                if (sample.Timestamp < from) continue;
                // Breaking is valid because samples are enumerated in ascending timestamp order.
                if (sample.Timestamp >= to) break;
                var value = sample.Value(metric);
                if (value is not { } percent) continue;
                var index = (int)((sample.Timestamp - from) / bucketSeconds);
                sums[index] += percent;
                // The first value seeds the maximum, because the array starts at zero.
                maximums[index] = counts[index] == 0 ? percent : Math.Max(maximums[index], percent);
                counts[index]++;
            }
        }
        var points = new SystemLoadBucket[count];
        // Each bucket is stamped with its start time. Empty buckets get null average and maximum.
        for (var i = 0; i < count; i++) points[i] = new(from + i * bucketSeconds, counts[i] == 0 ? null : sums[i] / counts[i], counts[i] == 0 ? null : maximums[i], counts[i]);
        var sampleCount = counts.Sum();
        var zone = TimeZoneInfo.Local;
        // Falls back to "UTC" when no IANA id can be found for the local zone.
        var timeZone = zone.HasIanaId ? zone.Id : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : "UTC";
        // The overall average weights each sample equally, dividing the total sum by the total
        // count rather than averaging bucket averages. The nullable Max skips empty buckets.
        return new(from, to, bucketSeconds, _persisted, sampleCount == 0 ? null : sums.Sum() / sampleCount, sampleCount == 0 ? null : points.Max(x => x.Maximum), sampleCount, points)
        {
            AvailableFrom = availableFrom,
            AvailableTo = now,
            TimeZone = timeZone
        };
    }

    /// <summary>
    /// Runs on the thread pool so the blocking database load does not hold up host startup.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Run(async () =>
    {
        try
        {
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT timestamp,cpu,gpu,ram,disk FROM load_samples WHERE timestamp >= $cutoff ORDER BY timestamp";
                command.Parameters.AddWithValue("$cutoff", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - RetentionSeconds);
                using var reader = command.ExecuteReader();
                var loaded = new List<SystemLoadSample>();
                while (reader.Read()) loaded.Add(new(reader.GetInt64(0), ReadNumber(reader, 1), ReadNumber(reader, 2), ReadNumber(reader, 3), ReadNumber(reader, 4)));
                lock (_gate)
                {
                    // TryAdd lets samples already added live win over restored rows.
                    foreach (var sample in loaded) _samples.TryAdd(sample.Timestamp, sample);
                    Trim(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - RetentionSeconds);
                }
                _persisted = true;
            }
        }
        catch (Exception exception) { _logger.LogWarning(exception, "System load history could not be restored"); }
        finally { _ready.TrySetResult(); }
        // Ready was completed in the finally above even if loading failed, so waiters never hang.
        // Cancellation ends the loop, and the final Flush writes whatever is still pending.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try { while (await timer.WaitForNextTickAsync(stoppingToken)) Flush(); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally { Flush(); _ready.TrySetResult(); }
    });

    private SqliteConnection Open()
    {
        // Creates the containing directory before SQLite opens the file.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, DefaultTimeout = 3 }.ToString());
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The table is created on every open if absent. Timestamp is the primary key, so
            // INSERT OR REPLACE overwrites rows for the same second.
            command.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS load_samples (timestamp INTEGER PRIMARY KEY, cpu REAL, gpu REAL, ram REAL, disk REAL);";
            command.ExecuteNonQuery();
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    private void Flush()
    {
        SystemLoadSample[] pending;
        // Copies pending under the lock but does database I/O outside it, so Add is not blocked by
        // disk writes.
        lock (_gate) pending = _pending.Values.ToArray();
        try
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT OR REPLACE INTO load_samples (timestamp,cpu,gpu,ram,disk) VALUES ($time,$cpu,$gpu,$ram,$disk)";
            // Parameters are created once and reassigned for each row.
            foreach (var parameter in new[] { "$time", "$cpu", "$gpu", "$ram", "$disk" }) command.Parameters.Add(new SqliteParameter(parameter, DBNull.Value));
            foreach (var sample in pending)
            {
                command.Parameters["$time"].Value = sample.Timestamp;
                command.Parameters["$cpu"].Value = (object?)sample.Cpu ?? DBNull.Value;
                command.Parameters["$gpu"].Value = (object?)sample.Gpu ?? DBNull.Value;
                command.Parameters["$ram"].Value = (object?)sample.Ram ?? DBNull.Value;
                command.Parameters["$disk"].Value = (object?)sample.Disk ?? DBNull.Value;
                command.ExecuteNonQuery();
            }
            // The prune runs in the same transaction, so inserts and deletion commit together.
            command.Parameters.Clear();
            command.CommandText = "DELETE FROM load_samples WHERE timestamp < $cutoff";
            command.Parameters.AddWithValue("$cutoff", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - RetentionSeconds);
            command.ExecuteNonQuery();
            transaction.Commit();
            lock (_gate)
            {
                foreach (var sample in pending)
                {
                    // Removes an entry only if it is the same object that was written, so a sample
                    // replaced during the flush stays queued.
                    if (_pending.TryGetValue(sample.Timestamp, out var current) && ReferenceEquals(current, sample)) _pending.Remove(sample.Timestamp);
                }
            }
            _persisted = true;
        }
        catch (Exception exception) { _persisted = false; _logger.LogWarning(exception, "System load history could not be saved; retaining samples in memory for retry"); }
    }

    /// <summary>
    /// SQL NULL columns map to a null value rather than zero.
    /// </summary>
    private static double? ReadNumber(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetDouble(index);
}
