using TorveRia.Common.Interfaces;

namespace TorveRia.Services;

/// <summary>
/// Licence limits and feature gates, computed on every call from the licence snapshot: a
/// snapshot without a licence string, or one past its expiry, allows no gated feature and no
/// universe.
/// </summary>
public sealed class RuntimeEntitlements : IRuntimeEntitlements
{
    private readonly ILicenseSnapshotProvider _licenses;

    public RuntimeEntitlements(ILicenseSnapshotProvider licenses)
    {
        _licenses = licenses;
        _licenses.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;

    private LicenseSnapshot Snapshot => _licenses.Get();

    public DateTime? ExpiresOn => Snapshot.ExpiredOn;

    public bool IsExpired => ExpiresOn is { } expires && expires < DateTime.Now;

    public int? DaysLeft => ExpiresOn is { } expires ? Math.Max(0, (int)Math.Ceiling((expires - DateTime.Now).TotalDays)) : null;

    public bool HasLicense => !string.IsNullOrEmpty(Snapshot.LicenseString) && !IsExpired;

    /// <summary>A licence whose snapshot names no universe count has no universe cap.</summary>
    public bool IsUnlimited => HasLicense && Snapshot.Universes <= 0;

    public int AllowedUniverses => HasLicense ? Snapshot.Universes : 0;

    public bool IsOverDmxQuota(int used) => !IsUnlimited && used > AllowedUniverses;

    public bool IsMcpAllowed() => HasLicense;

    public bool IsUnrealExportAllowed() => HasLicense;

    public bool IsPlayerSyncAllowed() => HasLicense;

    public bool IsPointCloudExportAllowed() => HasLicense;

    public bool IsWebServerAllowed() => HasLicense;

    public bool IsOsmEnvironmentAllowed() => HasLicense;
}
