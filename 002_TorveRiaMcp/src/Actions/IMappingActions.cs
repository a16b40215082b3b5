namespace TorveRia.Mcp.Actions;

public interface IMappingActions
{
    /// <summary>Built-in fixture types plus imported GDTF fixtures (ids for fixture_ref fields).</summary>
    object GetFixtureLibrary(string query, int? limit);
    /// <summary>
    /// Both points are XY pairs in mapping-field coordinates.
    /// </summary>
    object AddSpline(double[] startXy, double[] endXy, string fixtureRef, int pixelCount);
    /// <summary>Single point fixture.</summary>
    object AddSingleFixture(double[] xy, string fixtureRef);
    object ListFixtures(string typeFilter, int? cursor, int? limit);
    object DeleteFixtures(string[] elementGuids);
    object SetFixturesType(string[] elementGuids, string fixtureRef);

    /// <summary>Rename of one element.</summary>
    object RenameFixture(string elementGuid, string newName);

    /// <summary>Network tree: players, Art-Net/sACN converters, physical ports.</summary>
    object ListDevices();
    /// <summary>
    /// A fixture with no port outputs nothing; this operation links fixtures to one.
    /// </summary>
    object AssignFixturesToPort(string[] elementGuids, string portId);
    object AddTorveRiaPlayer(string name, string ip);
    object UpdatePlayerSettings(string deviceId, PlayerSettingsSpec spec);
    /// <summary>Remove a player.</summary>
    object DeletePlayer(string deviceId);
    /// <summary>
    /// portsCount sets how many physical ports the new converter gets.
    /// </summary>
    object AddArtNetConverter(string playerDeviceId, int portsCount);
}
