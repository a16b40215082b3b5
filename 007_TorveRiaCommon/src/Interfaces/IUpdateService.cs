namespace TorveRia.Common.Interfaces;

/// <summary>Metadata of an available update.</summary>
public sealed class UpdateInfo
{
    public required string Channel { get; init; }
    public required Version Version { get; init; }
    public required string DownloadUrl { get; init; }
    public string? SetupName { get; init; }
    public double? SizeMb { get; init; }
    /// <summary>
    /// DateTime.MinValue when the feed gives no date.
    /// </summary>
    public DateTime PublishedAt { get; init; }
}

/// <summary>Outcome of <see cref="IUpdateService.CheckAsync"/>.</summary>
public sealed class UpdateCheckResult
{
    /// <summary>Update metadata, or null when no update was found.</summary>
    public UpdateInfo? Info { get; init; }
    /// <summary>Why the check failed; None on success.</summary>
    public UpdateCheckError Error { get; init; }
    /// <summary>Stage the check reached.</summary>
    public string? Stage { get; init; }
    /// <summary>Specific reason code for the <see cref="Stage"/>.</summary>
    public string? ErrorCode { get; init; }
    /// <summary>HTTP status when the feed answered with an error code.</summary>
    public int? HttpStatus { get; init; }
    /// <summary>Last channel tried.</summary>
    public string? Channel { get; init; }
    /// <summary>Base URL actually used.</summary>
    public string? Server { get; init; }
    /// <summary>Check honored a cancellation request.</summary>
    public bool Cancelled { get; init; }
    /// <summary>Channels tried.</summary>
    public string? CheckedChannels { get; init; }
    /// <summary>Channel that answered invalid metadata; null when none did.</summary>
    public string? FailedChannel { get; init; }
    /// <summary>The check ended with an error.</summary>
    public bool Failed => Error != UpdateCheckError.None;

    /// <summary>When this snapshot was taken, so it can be aged.</summary>
    public DateTime CheckedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Successful check that found a newer version.</summary>
    public static UpdateCheckResult Found(UpdateInfo info, string? channel = null, string? server = null) => new()
    {
        Info = info,
        Channel = channel,
        Server = server
    };
}
