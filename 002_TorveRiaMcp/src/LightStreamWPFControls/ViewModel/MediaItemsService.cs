using System.Runtime.CompilerServices;
using TorveRia.Common.Interfaces;

namespace LightStreamWPFControls.ViewModel
{
    /// <summary>The media library panel's items: one view model per composition of the current project.</summary>
    public interface IMediaItemsService
    {
        IReadOnlyList<MediaItemViewModel> Items { get; }
    }

    /// <summary>A composition as the media library panel shows it.</summary>
    public class MediaItemViewModel
    {
        public MediaItemViewModel(IMediaItemComposition mediaItem) => MediaItem = mediaItem;

        public IMediaItemComposition? MediaItem { get; }

        public string Header => MediaItem?.Header ?? string.Empty;
    }

    /// <summary>Follows the current project's media library; a composition keeps its view model while it is listed.</summary>
    public class MediaItemsService : IMediaItemsService
    {
        private readonly ICurrentLsProjectService _projects;
        private readonly ConditionalWeakTable<IMediaItemComposition, MediaItemViewModel> _viewModels = new();

        public MediaItemsService(ICurrentLsProjectService projects) => _projects = projects;

        public IReadOnlyList<MediaItemViewModel> Items
            => (_projects.CurrentProject?.ProjectMediaLibrary?.MediaItemCompositions ?? new List<IMediaItemComposition>())
                .Select(m => _viewModels.GetValue(m, x => new MediaItemViewModel(x)))
                .ToList();
    }
}
