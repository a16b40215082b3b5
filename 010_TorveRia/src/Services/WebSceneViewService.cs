using TorveRia.Common.Interfaces;

namespace TorveRia.Services;

/// <summary>
/// Stand-in for the scene renderer's browser view: frames come from the Vulkan scene renderer, which
/// this program does not run, so the view reports itself unavailable and the scene socket closes
/// with that answer.
/// </summary>
public sealed class WebSceneViewService : IWebSceneViewService
{
    private readonly ICurrentLsProjectService _current;

    public WebSceneViewService(ICurrentLsProjectService current)
    {
        _current = current;
    }

    public bool IsAvailable => false;

    public bool IsVideoAvailable => false;

    public string ProjectKey => _current.CurrentProject?.Filename ?? "";

    public IWebSceneViewSession Open() =>
        throw new InvalidOperationException("The scene renderer is not available.");

    public IReadOnlyList<WebSceneViewPreset> GetPresets() => Array.Empty<WebSceneViewPreset>();
}
