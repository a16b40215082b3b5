/*
 * Defines the device diagnostics contract: a presence state per device, the kinds of device
 * diagnosed, and a service that is started and stopped, polled on demand and read through
 * snapshots and traffic lists.
 */
using System;
using System.Collections.Generic;

namespace TorveRia.Common.Interfaces.Diagnostics
{
    [SmartAssembly.Attributes.DoNotObfuscateType]
    public enum DevicePresence
    {
        Unknown,
        Online,
        Offline,
        Unlinked,
        NotPolled
    }

    /// <summary>
    /// Numbering starts at 1, so a default-initialized value matches no named member.
    /// </summary>
    [SmartAssembly.Attributes.DoNotObfuscateType]
    public enum DiagnosedDeviceKind
    {
        Converter = 1,
        Player = 2
    }

    public interface IDeviceDiagnosticsService
    {
        void Start();
        void Stop();

        DeviceDiagnosticsSnapshot Snapshot();

        void PollNow();

        bool Locate(Guid uid);

        IReadOnlyList<NicTrafficInfo> NicTraffic();
    }
}
