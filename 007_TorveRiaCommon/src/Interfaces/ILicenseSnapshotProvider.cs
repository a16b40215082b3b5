/*
 * Returns license snapshots, raises Changed, and can delete the locally stored license.
 */
using System;

namespace TorveRia.Common.Interfaces
{
    public interface ILicenseSnapshotProvider
    {
        LicenseSnapshot Get();

        event EventHandler Changed;

        void DeleteLicenseLocal();
    }
}
