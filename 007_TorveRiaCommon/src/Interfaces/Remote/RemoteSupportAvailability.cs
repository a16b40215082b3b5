namespace TorveRia.Common.Interfaces.Remote;

/// <summary>
/// Where remote support stands and how far along a connection is.
/// <see cref="Enabled"/> is null while the state is not known yet,
/// <see cref="Progress"/> is the current step as text, and
/// <see cref="QueuePosition"/> is how many requests are ahead of us (0 = our turn).
/// </summary>
public sealed record RemoteSupportAvailability(
  bool? Enabled = null,
  string Progress = "",
  int QueuePosition = 0);
