using System.ComponentModel;

namespace TorveRia.Common.Interfaces
{
    /// <summary>
    /// Tracks updates offered to the operator.
    /// </summary>
    public interface IUpdateNotificationService : INotifyPropertyChanged
    {
        /// <summary>
        /// True while an available update is waiting for the operator to see it.
        /// </summary>
        bool HasUnseenUpdate { get; }

        /// <summary>
        /// True while an available update is waiting for the operator.
        /// </summary>
        bool HasAvailableUpdate { get; }

        /// <summary>Newer version currently offered to the operator.</summary>
        UpdateInfo PendingUpdate { get; }

        void Start();

        /// <summary>
        /// Reports the newest version found by a check.
        /// </summary>
        void ReportCheckResult(UpdateInfo latest);

        /// <summary>Ignores this version and any older one.</summary>
        void SkipVersion(UpdateInfo info);
    }
}
