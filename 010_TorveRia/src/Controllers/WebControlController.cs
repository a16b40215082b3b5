/*
 * Serves an authorized HTTP API under api/triggers that lets a web client read and drive live show
 * controls. Reads gather trigger controls from the trigger source, compositions from the current
 * project's media library, the live item from the media player and the master brightness property
 * through the search service. Writes send control values, the master level, tile layouts and
 * project saves back through the same services. The project service is resolved from the container
 * on each access, so every request sees whichever project is current at that moment.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TorveRia.Common.Interfaces;
using TorveRia.Web.Services;
using TorveRia.Common.PropertyValues;
using Prism.Ioc;

namespace TorveRia.Controllers;

[ApiController]
[Authorize]
[Route("api/triggers")]
public class WebControlController : ControllerBase
{
    private readonly WebControlTriggerSource _svc; private readonly WebControlLayoutService _layout;
    private readonly IMediaPlayer _mediaPlayer;
    private readonly IPropertyValueSearchService _finder;
    private readonly ProjectSaveState _saveState;
    public WebControlController(WebControlTriggerSource svc, WebControlLayoutService layout, IMediaPlayer mediaPlayer,
                                 IPropertyValueSearchService finder, ProjectSaveState saveState)
    { _svc = svc; _layout = layout; _mediaPlayer = mediaPlayer; _finder = finder; _saveState = saveState; }
    /// <summary>
    /// Resolved on every read rather than injected; when CurrentProject is null the responses
    /// report the project as closed and list no compositions.
    /// </summary>
    private static ICurrentLsProjectService ProjectService => ContainerLocator.Container.Resolve<ICurrentLsProjectService>();

    [HttpGet]
    public IActionResult Get() => Ok(_svc.Controls);

    /// <summary>
    /// Value travels as a string, and the optional Type is handed to SetValue unchanged for the
    /// trigger source to interpret.
    /// </summary>
    public record SetValueDto(Guid PropertyId, string Value, string? Type = null);
    [HttpPost("set")]
    public IActionResult Set(SetValueDto dto)
    { _svc.SetValue(dto.PropertyId, dto.Value, dto.Type); return NoContent(); }

    public record MasterDto(double Value);

    public record CompositionDto(int Id, string Header, double Duration);
    public record LiveDto(int Id, string Header, double Duration, double Elapsed);
    // MasterPropertyId: property GUID of the master brightness value.
    public record BoardDto(bool ProjectOpen, IReadOnlyList<WebControlTriggerSource.ControlInfo> Controls,
                           List<CompositionDto> Compositions, IReadOnlyList<TileLayout> Layout,
                           double? Master, Guid? MasterPropertyId, LiveDto? Live);

    [HttpGet("board")]
    public IActionResult Board()
        => Ok(new BoardDto(ProjectService.CurrentProject != null, _svc.Controls,
                           GetCompositions(), _layout.Load(), MasterProp?.Value, MasterProp?.GUID, GetLive()));

    // Lightweight "nothing changed" mark — clients only rebuild on a stamp change.
    public record StatusDto(bool ProjectOpen, double? Master, LiveDto? Live,
                            int CompositionsStamp, int ControlsStamp, bool UnsavedChanges,
                            IReadOnlyList<TextStateDto>? Texts = null);

    // Stamp over all Compositions + Controls (per-item change, rename included) AND project dirty state.
    [HttpGet("status")]
    public IActionResult Status()
    {
        var comps = GetCompositions();
        int cStamp = 17;
        // Folds each composition as stamp*31 + Id*31 + header stamp, with unchecked wrapping on
        // overflow; order matters, so reordering also changes it. One composition with Id 2 and a
        // null header gives 17*31 + 62 + 17 = 606.
        foreach (var c in comps) cStamp = unchecked(cStamp * 31 + c.Id * 31 + StringStamp(c.Header));
        int wStamp = 17;
        foreach (var c in _svc.Controls)
            wStamp = unchecked(wStamp * 31 + c.PropertyId.GetHashCode() * 31
                               + StringStamp(string.IsNullOrEmpty(c.DisplayName) ? c.Header : c.DisplayName));
        return Ok(new StatusDto(ProjectService.CurrentProject != null, MasterProp?.Value, GetLive(),
                                cStamp, wStamp, _saveState.HasUnsavedChanges(ProjectService.CurrentProject?.Filename),
                                TextStates()));
    }

    private static int StringStamp(string? s)
    {
        // Null and empty strings both return 17, so they stamp the same; "A" gives 17*31 + 65 =
        // 592.
        int h = 17; if (s == null) return h;
        foreach (char ch in s) h = unchecked(h * 31 + ch);
        return h;
    }

    public record TextStateDto(Guid PropertyId, string Type, string? Text, int Targets, bool PresetActive, IReadOnlyList<string> Recent);

    // Current text values of text controls.
    private List<TextStateDto>? TextStates()
    {
        // Stays null when no control carries text, so Texts is null rather than an empty list.
        List<TextStateDto>? list = null;
        foreach (var c in _svc.Controls)
            if (c.TextValue != null || c.Type == "Text")
                (list ??= new()).Add(new TextStateDto(c.PropertyId, c.Type, c.TextValue, c.TextTargets, c.PresetActive, c.RecentTexts));
        return list;
    }

    /// <summary>
    /// Looked up on every access; it is null when no brightness control is found or it is not a
    /// DoublePropertyValue.
    /// </summary>
    private DoublePropertyValue? MasterProp => _finder.FindGlobalControl("brightness") as DoublePropertyValue;

    private static List<CompositionDto> GetCompositions()
    {
        var lib = ProjectService.CurrentProject?.ProjectMediaLibrary;
        if (lib == null) return new();
        // Null entries are skipped, and a composition without a TimeManagerContainer reports a
        // duration of 0.
        return lib.MediaItemCompositions.Where(m => m != null)
                  .Select(m => new CompositionDto(m.ID, m.Header, m.TimeManagerContainer?.Duration.TotalSeconds ?? 0)).ToList();
    }

    // During blackout nothing is reported as live.
    private LiveDto? GetLive()
    {
        if (_mediaPlayer.IsBlackout) return null;
        // Only the player's first media item is reported as live.
        var it = _mediaPlayer.GetFirstMediaItem();
        if (it == null) return null;
        var tm = it.TimeManagerContainer;
        return new LiveDto(it.ID, it.Header, tm?.Duration.TotalSeconds ?? 0, tm?.Elapsed.TotalSeconds ?? 0);
    }

    [HttpPost("master")]
    public IActionResult SetMaster(MasterDto dto)
    {
        var m = MasterProp; if (m == null) return NotFound();
        // Out-of-range input is clamped rather than rejected: with Minimum 0 and Maximum 1, a
        // value of 1.4 is stored as 1.
        m.Value = Math.Clamp(dto.Value, m.Minimum, m.Maximum);
        return NoContent();
    }

    [HttpPost("tiles-layout")]
    public IActionResult SaveTilesLayout([FromBody] List<TileLayout> tiles)
    { _layout.Save(tiles); return NoContent(); }

    // Reset the saved tile layout.
    [HttpPost("reset-layout")]
    public IActionResult ResetLayout()
    { _layout.Reset(); return NoContent(); }

    // Saves the web controls into the current project file.
    [HttpPost("save-file")]
    public async Task<IActionResult> SaveFile()
    {
        var svc = ContainerLocator.Container.Resolve<IProjectIoService>();
        var fn = ProjectService.CurrentProject?.Filename;
        // With no project, or a project without a filename, this returns 204 without saving, which
        // looks the same as a successful save.
        if (string.IsNullOrEmpty(fn)) return NoContent();
        await svc.SaveWebControlsAsync(fn);
        return NoContent();
    }
}
