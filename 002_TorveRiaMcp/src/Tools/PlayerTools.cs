/*
 * Connects the program to a TorveRia Player over the network through MCP, with a comparison that
 * changes nothing and a transfer of chosen project sections. Both methods are async: they run a
 * tier check first (Read for the check, Infrastructure for the transfer), then await
 * IPlayerActions resolved from the Prism container and return its result.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>
/// Синхронизация программы с TorveRia Player по сети: сравнение с плеером
/// и передача (Transfer) выбранных разделов проекта.
/// </summary>
[McpServerToolType]
public sealed class PlayerTools
{
    /// <summary>
    /// Resolved on each access; both async tools read it once per call.
    /// </summary>
    private static IPlayerActions Actions => ContainerLocator.Container.Resolve<IPlayerActions>();

    /// <summary>Подключение к плееру и построчное сравнение — проект не меняется.</summary>
    [McpServerTool(Name = "player_sync_check"), Description(
        "Logs in to a TorveRia Player over the network (address, user and password from the project) and " +
        "compares what it holds with the project, section by section: Art-Net devices and universes, fixtures, " +
        "groups, background image, playlists, cue files, calendar events — plus the device passport (software " +
        "version). Changes nothing on the player. state: 'synced', 'differs', 'login_failed' (the player " +
        "answered but refused the user/password) or 'offline'. Takes up to half a minute when the player " +
        "does not answer.")]
    public async Task<object> SyncCheck(
        [Description("Player id from device_list, e.g. 'player:<uid>'.")] string player_id)
    {
        // Read tier, since the comparison writes nothing to the player or the project.
        TierGate.Read();
        // ConfigureAwait(false) lets the continuation run without returning to any captured
        // synchronization context. That is all that is left to do here anyway, since the result is
        // handed straight back.
        return await Actions.CheckAsync(player_id).ConfigureAwait(false);
    }

    /// <summary>Передача выбранных разделов проекта на плеер — кнопка Transfer.</summary>
    [McpServerTool(Name = "player_transfer"), Description(
        "WRITES project settings to a TorveRia Player — what the Transfer button of the synchronisation " +
        "window does. Sections: " +
        "'universes_and_devices' (the player's Art-Net devices and universes), " +
        "'fixtures_and_groups' (fixtures, fixture groups and — with attach_guide_layers — the background image), " +
        "'playlists', 'calendar' (schedule events; the player's own events are replaced). Omit sections to " +
        "send all four, in that order; the transfer stops at the first failure. Needs a licence that allows " +
        "player sync. Playlists and calendar need the scenes' .cue files to be on the player already — .cue " +
        "files themselves are NOT uploaded by the program.")]
    public async Task<object> Transfer(
        [Description("Player id from device_list, e.g. 'player:<uid>'.")] string player_id,
        [Description("Sections to send; omit for all: universes_and_devices, fixtures_and_groups, playlists, calendar.")]
        string[]? sections = null,
        [Description("true — send the guide layers of the project as the player's background image together " +
                     "with fixtures_and_groups; false (default) — the section goes without it and the player " +
                     "clears its background.")]
        bool attach_guide_layers = false,
        [Description("true to send although some group fixtures will not reach this player (not patched, or on " +
                     "a device outside it); otherwise the tool refuses with 'needs_confirmation'.")]
        bool ignore_warnings = false)
    {
        // Infrastructure tier, because this call writes to the player.
        TierGate.Infrastructure();
        // A null sections array is forwarded as null; the all-four default and its order are not
        // filled in here. attach_guide_layers and ignore_warnings keep their false defaults unless
        // the caller sets them.
        return await Actions.TransferAsync(player_id, sections, attach_guide_layers, ignore_warnings).ConfigureAwait(false);
    }
}
