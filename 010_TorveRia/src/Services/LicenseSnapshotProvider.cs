using TorveRia.Common.Interfaces;

namespace TorveRia.Services;

/// <summary>
/// Stand-in for the licence store and its activation service, which are not part of this code:
/// it always refuses (no licence on this machine). It reads no key, file, setting or date, so
/// nothing can make it report a licence.
/// </summary>
public sealed class LicenseSnapshotProvider : ILicenseSnapshotProvider
{
    private static readonly LicenseSnapshot NoLicense = new();

    public LicenseSnapshot Get() => NoLicense;

    public event EventHandler? Changed;

    public void DeleteLicenseLocal()
    {
        // Nothing is stored, so there is nothing to delete; listeners still re-read.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
