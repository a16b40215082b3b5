using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace TorveRia.Services;

/// <summary>
/// Renames a composition of the current project as the UI does: an undoable rename to a name no
/// other composition holds. Returns the name given, or null when there is no such composition.
/// </summary>
public sealed class CompositionNamingService : ICompositionNamingService
{
    private readonly ICurrentLsProjectService _current;

    public CompositionNamingService(ICurrentLsProjectService current)
    {
        _current = current;
    }

    public string RenameComposition(int compositionId, string name)
    {
        IProjectMediaLibrary? library = _current.CurrentProject?.ProjectMediaLibrary;
        IMediaItemComposition? composition = library?.FindMediaItem(compositionId);
        if (composition == null) return null!;

        string trimmed = name.Trim();
        if (composition.Header == trimmed) return trimmed;

        string unique = HeaderHelper.GetUniqueName(
            library!.MediaItemCompositions.Where(c => c != null && !ReferenceEquals(c, composition)).Select(c => c.Header),
            trimmed);
        GlobalCommands.CommandsManager.Execute(new SetNameCommand(composition, unique));
        return composition.Header;
    }
}
