/*
 * Immutable license details set through init: license and key strings, universe count, an optional
 * expiry and a legacy flag.
 */
namespace TorveRia.Common.Interfaces;

public sealed class LicenseSnapshot
{
    public string? LicenseString { get; init; }
    public string? ProductKey { get; init; }
    public int Universes { get; init; }
    public DateTime? ExpiredOn { get; init; }
    public bool IsLegacy { get; init; }
}
