using System.Net;

namespace TorveRia.Common.Interfaces;

/// <summary>
/// Communication handle for sending Art-Net packets. Owns the UDP transport lifecycle.
/// </summary>
public interface IArtNetSendHandle
{
    /// <summary>
    /// Sends a single Art-Net packet to the specified remote endpoint.
    /// </summary>
    void Send(byte[] buffer, int count, IPEndPoint remote);

    /// <summary>
    /// Sends multiple Art-Net packets from a contiguous buffer to the specified remote endpoint.
    /// </summary>
    void SendBatch(byte[] buffer, int totalBytes, int segmentBytes, IPEndPoint remote);

	/// <summary>
	/// Waits until every packet previously posted by <see cref="Send"/> or <see cref="SendBatch"/>
	/// has been handed to the transport. No-op when synchronous.
	/// </summary>
	void Flush();
}
