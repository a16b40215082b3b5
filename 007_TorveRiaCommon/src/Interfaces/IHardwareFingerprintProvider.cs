/*
 * Produces a fingerprint string; the flag selects the legacy form.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IHardwareFingerprintProvider
    {
        string GetFingerprint(bool legacy);
    }
}
