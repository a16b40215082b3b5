using System.Collections.Generic;

namespace TorveRia.Common.Interfaces.Remote;

/// <summary>
/// One Art-Net stream source seen on the link that is not the
/// project's configured target — i.e. somebody else is driving it.
/// </summary>
public sealed record ForeignArtNetSender
(
	string Address,
	string Name,
	IReadOnlyList<int> Universes,
	double PacketsPerSecond
);
