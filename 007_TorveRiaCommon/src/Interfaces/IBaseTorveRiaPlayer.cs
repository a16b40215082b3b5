using TorveRia.Common.Enums;
using System.Collections.ObjectModel;
using System.Net;

namespace TorveRia.Common.Interfaces;

/// <summary>
/// A remote player reached over HTTP or HTTPS. HTTPS selects which of the two ports is used.
/// </summary>
public interface IBaseTorveRiaPlayer : ISaveLoad, IDisposable
{
	System.Guid Uid { get; }
	/// <summary>
	/// The converters that are outputs of this player.
	/// </summary>
	ObservableCollection<IArtNetConverter> ArtNodeOutList { get; }
	IPEndPoint IpEndPoint { get; set; }
	string Username { get; set; }
	string Password { get; set; }
	bool HTTPS { get; set; }
	int HTTPPORT { get; set; }
	int HTTPSPORT { get; set; }
	bool UseInternalConverter { get; set; }
	string Header { get; set; }
	TorveRiaPlayerVersion PlayerVersion { get; set; }
	int ModelPortCount { get; }
	/// <summary>
	/// Remembers which detected TorveRia Player (by MAC) was last adopted into this
	/// <see cref="IBaseTorveRiaPlayer"/> slot — used to land the slot back on the same
	/// hardware after a master restart without conflicting on role-based matching.
	/// </summary>
	string BoundMac { get; set; }
	/// <summary>
	/// Whether a connection to the player is currently open.
	/// </summary>
	bool IsOpen { get; set; }
	void Remove(IArtNetConverter artNodeOut);
	void AddItem(IArtNetConverter artNodeOut);
	void Stop();
	void Start();
}
