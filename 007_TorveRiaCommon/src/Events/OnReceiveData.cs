/*
 * Callback signature for receiving a raw array of DMX data bytes.
 */
namespace TorveRia.Common.Events;

public delegate void OnReceiveData(byte[] dmxdata);
