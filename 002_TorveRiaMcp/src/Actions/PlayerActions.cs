/*
 * Compares and writes transfer sections between the loaded project and a player device without the
 * sync window. Both public methods follow one path: Enter claims a busy flag, Resolve finds the
 * player view model on the dispatcher, the sync call is started on the dispatcher and awaited, and
 * its result is reshaped into an anonymous object. Exceptions that are not already
 * McpToolException are wrapped with a prefix, and Leave clears the flag in finally. The flag
 * belongs to the instance, so a second check or transfer on the same instance fails at once
 * instead of waiting.
 */
using TorveRia.Common.Interfaces;
using NorraNia.Devices;
using NorraNia.Models;
using TorveRiaWPFControls.Services.Sync;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// Headless device sync - compares every transfer section between the project and a
    /// player, and writes the selected sections. The program transfers no CUE animation
    /// files, so cues only compare and the tools say so in their results.
    /// </summary>
    public sealed class PlayerActions : IPlayerActions
    {
        /// <summary>
        /// Appended to the notes of both the check and the transfer results.
        /// </summary>
        private const string CueNote =
            "CUE animation files are not uploaded by the program: it has no such transfer (the 'cues' and 'scenes' rows only compare). Export them with export_start and load them through the player's own web interface.";

        private readonly IMcpDispatcher _dispatcher;
        private readonly ICurrentLsProjectService _projectSvc;
        /// <summary>
        /// 0 when idle and 1 while a check or transfer runs; changed only through Interlocked
        /// calls.
        /// </summary>
        private int _running;

        public PlayerActions(IMcpDispatcher dispatcher, ICurrentLsProjectService projectSvc)
        {
            _dispatcher = dispatcher;
            _projectSvc = projectSvc;
        }

        /// <summary>Every section state - what the project holds against what the player
        /// holds.</summary>
        public async Task<object> CheckAsync(string playerId)
        {
            // Enter sits outside the try so a rejected caller never reaches the finally and cannot
            // clear the flag held by the running operation.
            Enter();
            try
            {
                var (player, resolvedId, label) = Resolve(playerId);
                // Invoke returns the task started on the dispatcher; ConfigureAwait(false) lets
                // the rest continue without returning to it.
                var check = await _dispatcher.Invoke(() => PlayerSyncHeadless.CheckAsync(player))
                    .ConfigureAwait(false);
                var differs = check.Sections.Where(s => s.State == "differs")
                    .Select(s => s.Key).ToList();
                // Precedence is offline, then login_failed, then differs, then synced; a
                // reachable, logged-in player with one differing section reports "differs".
                var status = !check.Reachable ? "offline"
                    : check.LoginRejected || !check.LoggedIn ? "login_failed"
                    : differs.Count > 0 ? "differs" : "synced";
                return new
                {
                    player_id = resolvedId, player = label, address = check.Address, status,
                    reachable = check.Reachable, logged_in = check.LoggedIn,
                    failure_reason = check.FailureReason, software_version = check.SoftwareVersion,
                    differing_sections = differs,
                    sections = check.Sections.Select(s => new
                    {
                        key = s.Key, project = s.ProjectValue, device = s.DeviceValue,
                        state = s.State, required_version = s.RequiredVersion
                    }).ToList(),
                    device_info = check.DeviceInfo.Select(l => new { key = l.Key, value = l.Value }).ToList(),
                    note = "Section states: match, differs, empty (nothing in the project and nothing on the device), " +
                        "unsupported (the player's software is older than the section), unknown (could not be read). " +
                        "player_transfer writes: " + string.Join(", ", PlayerSyncHeadless.AllSections) + ". " + CueNote
                };
            }
            catch (Exception e)
            {
                // Tool errors raised inside, such as those from Resolve, pass through unchanged;
                // anything else gets this prefix.
                throw AsToolError(e, "The player check failed: ");
            }
            finally
            {
                Leave();
            }
        }

        /// <summary>Writes the chosen sections; the result names the first section that
        /// failed.</summary>
        public async Task<object> TransferAsync(string playerId, string[] sections,
            bool attachGuideLayers, bool ignoreWarnings)
        {
            Enter();
            try
            {
                var (player, resolvedId, label) = Resolve(playerId);
                // A null section list is passed on as an empty array.
                var result = await _dispatcher.Invoke(() => PlayerSyncHeadless.TransferAsync(
                    player, sections ?? Array.Empty<string>(), attachGuideLayers, ignoreWarnings))
                    .ConfigureAwait(false);
                // A refused transfer becomes an error of the form "code: error" followed by any
                // warnings joined with spaces.
                if (result.Refused)
                {
                    var message = result.ErrorCode + ": " + result.Error;
                    if (result.Warnings.Count > 0)
                        message += " " + string.Join(" ", result.Warnings);
                    throw new McpToolException(message);
                }

                // transferred is true only when no step failed, which also holds when there are no
                // steps at all.
                var failed = result.Steps.FirstOrDefault(s => !s.Ok);
                return new
                {
                    player_id = resolvedId, player = label, transferred = failed == null,
                    failed_section = failed?.Section, error = failed?.Error,
                    sections = result.Steps.Select(s => new { section = s.Section, ok = s.Ok, error = s.Error }).ToList(),
                    guide_layers_attached = result.GuideLayersAttached,
                    warnings = result.Warnings,
                    note = (failed == null
                            ? "Written. Call player_sync_check to confirm what the player now holds. "
                            : "The transfer stopped at the failed section; the sections after it were not sent. Details are in export_import_diag.log. ")
                        + CueNote
                };
            }
            catch (Exception e)
            {
                throw AsToolError(e, "The transfer failed: ");
            }
            finally
            {
                Leave();
            }
        }

        /// <summary>
        /// The lookup runs on the dispatcher; a null player header becomes an empty label.
        /// </summary>
        private (TorveRiaWPFControls.TorveRiaPlayerViewModel, string, string) Resolve(string playerId)
            => _dispatcher.Invoke(() =>
            {
                if (string.IsNullOrWhiteSpace(playerId))
                    throw new McpToolException("player_id is required (device_list, ids look like 'player:<uid>').");
                var project = PatchLookup.Project(_projectSvc);
                var device = PatchLookup.RequirePlayer(project, playerId);
                var playerVm = PatchLookup.RequirePlayerVm(device);
                return (playerVm, PatchLookup.PlayerId(device), playerVm.Header ?? string.Empty);
            });

        /// <summary>Two device operations must not talk to the player at once.</summary>
        private void Enter()
        {
            // Sets the flag to 1 only if it was 0, so exactly one of two racing callers gets
            // through.
            if (System.Threading.Interlocked.CompareExchange(ref _running, 1, 0) != 0)
                throw new McpToolException("Another player operation is running. Wait for it to finish.");
        }

        /// <summary>
        /// Clears the flag unconditionally; it is only called from finally blocks entered after a
        /// successful Enter.
        /// </summary>
        private void Leave() => System.Threading.Interlocked.Exchange(ref _running, 0);

        /// <summary>
        /// The wrapped error keeps the original exception as its inner exception.
        /// </summary>
        private static Exception AsToolError(Exception e, string prefix)
            => e is McpToolException ? e : new McpToolException(prefix + e.Message, e);
    }
}
