// UniverseQuota and ScreenshotLicenseGate are the licence checks (in force); ProjectSnapshotCapture is a stand-in for the
// renderer's screenshot capture (no renderer here: no picture).
using System;
using Prism.Ioc;
using TorveRia.Common.Interfaces;
using NorraNia.ArtNet;

namespace NorraNia.Services
{
    /// <summary>
    /// The licence's universe cap on Art-Net output: universes past the allowed number are not sent.
    /// Computed on each read from the program's IRuntimeEntitlements; without it (no licence) no
    /// universe is allowed.
    /// </summary>
    public sealed class UniverseQuota
    {
        private UniverseQuota(int used, int limit, bool unlimited)
        {
            Used = used;
            Limit = limit;
            Unlimited = unlimited;
        }

        /// <summary>Universes the project's converters send.</summary>
        public int Used { get; }

        /// <summary>Universes the licence allows.</summary>
        public int Limit { get; }

        public bool Unlimited { get; }

        /// <summary>Universes that are not sent.</summary>
        public int Blocked => Unlimited ? 0 : Math.Max(0, Used - Limit);

        public bool HasBlocked => Blocked > 0;

        public static UniverseQuota Current
        {
            get
            {
                int used = ArtNodeOutSacn.GetTotalUniverses();
                IRuntimeEntitlements ent = Entitlements();
                if (ent == null) return new UniverseQuota(used, 0, false);
                return new UniverseQuota(used, ent.IsUnlimited ? used : ent.AllowedUniverses, ent.IsUnlimited);
            }
        }

        internal static IRuntimeEntitlements Entitlements()
        {
            IContainerProvider container = ContainerLocator.Container;
            return container != null && container.IsRegistered<IRuntimeEntitlements>() ? container.Resolve<IRuntimeEntitlements>() : null;
        }
    }

    /// <summary>Screenshots of the 3D view and the mapping need an active licence (computed from IRuntimeEntitlements; none without it).</summary>
    public static class ScreenshotLicenseGate
    {
        public static bool IsAllowed => UniverseQuota.Entitlements()?.HasLicense ?? false;
    }

    /// <summary>
    /// Stand-in for the renderer's screenshot capture: the 3D view and the mapping panel are drawn by
    /// the engine's renderer, which does not run here, so no picture is produced (null).
    /// </summary>
    public static class ProjectSnapshotCapture
    {
        public static System.Threading.Tasks.Task<string> RequestScreenshotAsync(object camera, string tag) =>
            System.Threading.Tasks.Task.FromResult<string>(null);

        public static System.Threading.Tasks.Task<string> RequestMappingScreenshotAsync(string tag) =>
            System.Threading.Tasks.Task.FromResult<string>(null);
    }
}
