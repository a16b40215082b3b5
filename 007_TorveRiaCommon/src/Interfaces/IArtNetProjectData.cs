using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Xml;

namespace TorveRia.Common.Interfaces;

/// <summary>
/// Root DMX project data: converters, standalone converters, Art-Net sync, and default MAC.
/// </summary>
public interface IArtNetProjectData : System.IDisposable
{
	/// <summary>
	/// Players, each owning its own converter list. AllConverters combines those lists with
	/// StandaloneConverters.
	/// </summary>
	IEnumerable<IBaseTorveRiaPlayer> TorveRiaPlayerCollection { get; }
	/// <summary>Node outputs defined directly on the project (not under a player).</summary>
	IEnumerable<IArtNetConverter> StandaloneConverters { get; }
	/// <summary>
	/// Project-wide switch for sending Art-Net sync.
	/// </summary>
	bool ArtSyncEnable { get; set; }
	PhysicalAddress DefaultPhysicalAddress { get; set; }
	void SaveToXml(XmlDocument document);
	void LoadFromXml(XmlDocument document);
	/// <summary>
	/// Add and Remove manage players only; standalone converters have their own methods below.
	/// Clear empties the players.
	/// </summary>
	void Add(IBaseTorveRiaPlayer player);
	void Remove(IBaseTorveRiaPlayer playerVmTorveRiaPlayer);
	void Clear();
	/// <summary>
	/// Appends to the standalone list; InsertStandaloneConverter places a converter at a given
	/// index instead.
	/// </summary>
	void AddStandaloneConverter(IArtNetConverter converter);
	/// <summary>Insert a converter at a specific position in the standalone list.</summary>
	void InsertStandaloneConverter(int index, IArtNetConverter converter);
	void RemoveStandaloneConverter(IArtNetConverter converter);
	/// <summary>Index of <paramref name="converter"/> in the standalone list, or -1.</summary>
	int IndexOfStandaloneConverter(IArtNetConverter converter);
	/// <summary>
	/// Clears the standalone converters only; Clear handles the players.
	/// </summary>
	void ClearStandaloneConverters();
	/// <summary>All Art-Net/sACN converters: standalone plus player output lists.</summary>
	IEnumerable<IArtNetConverter> AllConverters();
}
