/*
 * Contract for an Art-Net engine that raises property change notifications, keeps a list of
 * network devices keyed by physical address, and reports its run status and port. It sends byte
 * buffers to a remote endpoint through a chosen device, hands out send handles, streams received
 * frames as an async sequence, and raises received Art-Net timecode as a TimeSpan.
 */
namespace TorveRia.Common.Interfaces
{
    using TorveRia.Common.Enums;
    using TorveRia.Common.Records;

    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Collections.Generic;
    using System.Threading;

    public interface IArtNetEngine : INotifyPropertyChanged
    {
        void Start();
        void Stop();

        PhysicalAddress DefaultPhysicalAddress { get; set; }
        IEnumerable<INetworkDevice> NetworkDevicesList { get; }
        RunStatus Status { get; }
        int Port { get; }

        void Init();
        string GetAllPhysicalDeviceString();
        INetworkDevice GetPhysicalDevice(PhysicalAddress physicalAddress);
        INetworkDevice GetDefaultActiveNetworkDevice();
        void RaiseNetworkDevicesList();

        void TimerStopArtnetEnable();
        void TimerStartArtnetDisable();

        IAsyncEnumerable<ArtNetFrame> SubscribeAsync(CancellationToken ct);

        /// <summary>
        /// Both send methods send count bytes of buffer to remote from the device with this
        /// physical address, and return a bool rather than throwing.
        /// </summary>
        bool TrySend(PhysicalAddress phy, byte[] buffer, int count, IPEndPoint remote);
        bool TrySendUnicast(PhysicalAddress phy, byte[] buffer, int count, IPEndPoint remote);

        /// <summary>
        /// With no extra arguments a handle uses shard 0 and is not routed.
        /// </summary>
        IArtNetSendHandle GetSendHandle(INetworkDevice device, int shardIndex = 0, bool routed = false);

        bool SendViaOsRouting { get; }
        bool IsSendOverloaded { get; }
        int SendActualTicksPerSecond { get; }
        int SendWorkerCount { get; }

        event Action<TimeSpan>? ArtTimeCodeReceived;
        void StartReceiver();
        /// <summary>
        /// The default body returns false, so an implementation keeps reporting false unless it
        /// overrides this member.
        /// </summary>
        bool ReceiverRunning => false;
    }
}
