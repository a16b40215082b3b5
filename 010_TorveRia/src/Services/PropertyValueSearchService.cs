using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;

namespace TorveRia.Services;

/// <summary>
/// Finds property values for triggers, the web board and the MCP tools: by GUID in the current
/// project's compositions, and the global controls by name. The one global control is "brightness",
/// the master level (0..255) of the output; its id is the same at every start, so triggers bound to it stay bound.
/// </summary>
public sealed class PropertyValueSearchService : IPropertyValueSearchService
{
    public const string BrightnessName = "brightness";
    public static readonly Guid BrightnessId = new("6f1c2b0e-4d7a-4b8e-9a51-b1a5e0c7d201");

    private readonly ICurrentLsProjectService _projects;

    public PropertyValueSearchService(ICurrentLsProjectService projects)
    {
        _projects = projects;
        Brightness = new DoublePropertyValue(BrightnessName, BrightnessName) { Minimum = 0, Maximum = 255 };
        Brightness.Value = 255;
        Brightness.AssignGuid(BrightnessId);
    }

    public DoublePropertyValue Brightness { get; }

    public IPropertyValueBase? Find(Guid id)
    {
        if (Brightness.GUID == id) return Brightness;
        IProjectMediaLibrary? library = _projects.CurrentProject?.ProjectMediaLibrary;
        if (library == null) return null;
        foreach (IMediaItemComposition composition in library.MediaItemCompositions)
        {
            if (composition?.FindPropertyValue(id) is { } found) return found;
        }
        return null;
    }

    public IPropertyValueBase? FindGlobalControl(string name) =>
        string.Equals(name, BrightnessName, StringComparison.OrdinalIgnoreCase) ? Brightness : null;
}
