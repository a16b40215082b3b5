namespace TorveRia.Mcp.Actions;

public interface IPlaybackActions
{
    object Status();
    /// <summary>
    /// Plays either a scene or a playlist, chosen by which id is given.
    /// </summary>
    object Play(int? sceneId, int? playlistId);
    /// <summary>
    /// Stop halts playback; output on or off is set separately with SetArtNetOutput.
    /// </summary>
    object Stop();
    /// <summary>Global output toggle.</summary>
    object SetArtNetOutput(bool enabled);
    /// <summary>Global master brightness 0..100.</summary>
    object SetMasterBrightness(double percent);
    /// <summary>Switch the live playlist play mode between all fixtures and per fixture-group.</summary>
    object SetGroupMode(bool byGroups);
    /// <summary>Group control: mute | solo | unmute | clear | master. brightnessPercent 0..100 (master only).</summary>
    object GroupControl(string groupId, string action, string assignKind, int? itemId, double? brightnessPercent);
}
