namespace TorveRia.Common.Interfaces.Diagnostics;

/// <summary>
/// Traffic data for one network interface: its identity, how busy it is, and
/// how that splits between Art-Net and everything else.
/// </summary>
public sealed record NicTrafficInfo(
  string Name,                 // friendly name, e.g. "Ethernet" / "Wi-Fi"
  string Description,          // adapter description
  string Ip,                   // IP address, or ""
  string Mac,                  // physical address, or ""
  bool LinkUp,                 // link is up
  bool Wireless,               // wireless interface
  bool IsOsRouting,            // OS routing is in charge here
  long SpeedBps,               // link speed (0 when unknown)
  double TxBps,                // out, per second
  double RxBps,                // in, per second
  double TxPps,                // out, packets/s
  double RxPps,                // in, packets/s
  double ArtNetBps,            // Art-Net subset, per second
  double ArtNetPps,            // ...as packets/s
  int Converters,              // converters seen on this interface
  int Universes,               // universes seen on this interface
  long TxBytesTotal,           // cumulative bytes out
  long RxBytesTotal,           // cumulative bytes in
  IReadOnlyList<double> TxHistory)  // recent TxBps samples
{
  /// <summary>Busier direction vs link speed; 0 when the speed is unknown or the OS routes.</summary>
  public double Utilization => SpeedBps > 0 && !IsOsRouting
    ? Math.Max(TxBps, RxBps) / SpeedBps
    : 0;
}
