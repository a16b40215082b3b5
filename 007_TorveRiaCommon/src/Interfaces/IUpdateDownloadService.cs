using System;
using System.Threading;
using System.Threading.Tasks;
using SmartAssembly.Attributes;

namespace TorveRia.Common.Interfaces
{
    /// <summary>
    /// Lifecycle states of an update download; None is the default.
    /// </summary>
    [DoNotObfuscateType]
    public enum UpdateDownloadState
    {
        None,
        Downloading,
        Ready,
        Failed
    }

    /// <summary>
    /// Why a fetch did not end in Ready.
    /// </summary>
    [DoNotObfuscateType]
    public enum UpdateDownloadFailure
    {
        None,
        ServerUnavailable,
        NoConnection,
        NotFound,
        Interrupted,
        DiskError
    }

    public interface IUpdateDownloadService
    {
        /// <summary>
        /// Current download state; Changed fires when it changes.
        /// </summary>
        UpdateDownloadState State { get; }
        UpdateInfo Update { get; }
        string InstallerPath { get; }

        /// <summary>
        /// Percentage of the download done; when ProgressIndeterminate is set it has no meaning.
        /// </summary>
        double ProgressPercent { get; }
        bool ProgressIndeterminate { get; }
        long ReceivedBytes { get; }
        /// <summary>
        /// Expected total size in bytes.
        /// </summary>
        long TotalBytes { get; }
        double BytesPerSecond { get; }

        /// <summary>
        /// Raised when progress or state changes.
        /// </summary>
        event EventHandler Changed;

        /// <summary>
        /// Set when a fetch fails and no retry is scheduled. Cleared by the next
        /// download attempt.
        /// </summary>
        UpdateDownloadFailure Failure { get; }

        /// <summary>
        /// Set while a fetch failed and a retry is scheduled. Null otherwise.
        /// </summary>
        DateTime? NextRetryAtUtc { get; }

        /// <summary>
        /// Downloads the installer for info; the token cancels it.
        /// </summary>
        Task DownloadAsync(UpdateInfo info, CancellationToken ct = default);

        /// <summary>
        /// Adopts a fully-downloaded installer left in Temp by an earlier session,
        /// verifying its SHA-256. Returns true if Ready, false (and removes the file)
        /// otherwise.
        /// </summary>
        Task<bool> AdoptExistingAsync(UpdateInfo info, CancellationToken ct = default);

        /// <summary>
        /// Stops a running download.
        /// </summary>
        void CancelDownload();

        /// <summary>
        /// Launches the verified installer and exits the application. Returns false
        /// while a fetch is still running.
        /// </summary>
        bool LaunchInstaller();
    }
}
