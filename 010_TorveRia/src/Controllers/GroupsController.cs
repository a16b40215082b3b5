/*
 * Exposes the group playback board over an authorized HTTP API and forwards each request to the
 * injected IGroupPlaybackService. Most actions call the service once and answer 204 No Content.
 * The read endpoint bundles mode, blackout, stamp, per-group snapshots and assignable options into
 * one BoardDto. Input is checked before it reaches the service: brightness percentages are clamped
 * and scaled, playback kinds must be defined enum values, and a rename needs a non-blank name.
 * Rename is the only action that runs on the UI thread and marks the project as changed through
 * ProjectSaveState.
 */
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Prism.Ioc;

namespace TorveRia.Controllers;

/// <summary>
/// The group playback board: each group plays one assigned item, and the board can switch
/// between group mode and normal mode or black out all outputs.
/// </summary>
[ApiController]
[Authorize]
[Route("api/groups")]
public class GroupsController(IGroupPlaybackService groups, ProjectSaveState saveState) : ControllerBase
{
    [HttpGet]
    public IActionResult Get() => Ok(new BoardDto(
        groups.IsGroupsMode, groups.Blackout, groups.Stamp, groups.Snapshot(), groups.Options()));

    [HttpPost("play/{id:guid}")]
    public IActionResult Play(Guid id)
    {
        groups.Play(id);
        return NoContent();
    }

    [HttpPost("pause/{id:guid}")]
    public IActionResult Pause(Guid id)
    {
        groups.Pause(id);
        return NoContent();
    }

    [HttpPost("toggle/{id:guid}")]
    public IActionResult Toggle(Guid id)
    {
        groups.TogglePlay(id);
        return NoContent();
    }

    [HttpPost("stop/{id:guid}")]
    public IActionResult Stop(Guid id)
    {
        groups.Stop(id);
        return NoContent();
    }

    [HttpPost("stop-all")]
    public IActionResult StopAll()
    {
        groups.StopAll();
        return NoContent();
    }

    [HttpPost("brightness/{id:guid}")]
    public IActionResult Brightness(Guid id, BrightnessDto dto)
    {
        // Clamps the percentage to 0..100 and then scales it to 0..1, so 42 becomes 0.42, 150
        // becomes 1.0, and a fraction such as 12.5 becomes 0.125.
        groups.SetBrightness(id, (float)(Math.Clamp(dto.Value, 0, 100) / 100.0));
        return NoContent();
    }

    [HttpPost("rename/{id:guid}")]
    public async Task<IActionResult> Rename(Guid id, RenameDto dto)
    {
        // A null, empty or whitespace-only name is rejected before the service is touched.
        if (string.IsNullOrWhiteSpace(dto.Name))
            return BadRequest();

        // The rename runs through UiThread.RunAsync and is awaited, and a false result is answered
        // with 404.
        var ok = await UiThread.RunAsync(() => groups.Rename(id, dto.Name));
        if (!ok)
            return NotFound();

        // Marks unsaved changes for the current project's file name, which is null when no project
        // is loaded, and this happens only after a successful rename.
        saveState.MarkChanged(ContainerLocator.Container.Resolve<ICurrentLsProjectService>().CurrentProject?.Filename);
        // Echoes the trimmed name back to the caller.
        return Ok(new { name = dto.Name.Trim() });
    }

    [HttpPost("assign/{id:guid}")]
    public IActionResult Assign(Guid id, AssignDto dto)
    {
        // Kind arrives as a plain int, so values outside GroupPlaybackKind get 400 instead of
        // being cast.
        if (!Enum.IsDefined(typeof(GroupPlaybackKind), dto.Kind))
            return BadRequest();

        groups.Assign(id, (GroupPlaybackKind)dto.Kind, dto.ItemId, true);
        return NoContent();
    }

    // Preview image for an item on the group board.
    [HttpGet("thumb/{kind:int}/{itemId:int}")]
    public IActionResult Thumb(int kind, int itemId)
    {
        // Uses the same enum check as Assign, because the route constraint only guarantees an
        // integer.
        if (!Enum.IsDefined(typeof(GroupPlaybackKind), kind))
            return BadRequest();

        var png = groups.Thumbnail((GroupPlaybackKind)kind, itemId);
        // Null or empty image data is reported as 404.
        if (png is null || png.Length == 0)
            return NotFound();

        // no-store keeps clients from caching the preview, so a refreshed board fetches it again.
        Response.Headers.CacheControl = "no-store";
        return File(png, "image/jpeg");
    }

    [HttpPost("mode")]
    public IActionResult Mode(ModeDto dto)
    {
        groups.IsGroupsMode = dto.ByGroups;
        return NoContent();
    }

    [HttpPost("blackout")]
    public IActionResult Blackout(BlackoutDto dto)
    {
        groups.Blackout = dto.On;
        return NoContent();
    }

    public record AssignDto(int Kind, int ItemId);
    public record BrightnessDto(double Value);
    public record RenameDto(string Name);
    public record ModeDto(bool ByGroups);
    public record BlackoutDto(bool On);

    public record BoardDto(
        bool ByGroups,
        bool Blackout,
        int Stamp,
        IReadOnlyList<GroupPlaybackSnapshot> Targets,
        IReadOnlyList<GroupPlaybackOption> Options);
}
