/*
 * Registers the composition, timeline, effect, media item and playlist services as singletons in
 * the Prism container. Every resolve of one of these interfaces then returns the same shared
 * instance.
 */
using LightStreamWPFControls.ViewModel;
using NorraNia.Effects;
using NorraNia.Factories;
using NorraNia.Manager;
using Prism.Ioc;

namespace TorveRia.Mcp;

public static partial class ServiceRegistration
{
    /// <summary>The compositions', effects' and playlists' services that CompositionActions, PlaylistActions and PlaybackActions resolve.</summary>
    static partial void RegisterMedia(IContainerRegistry container)
    {
        container.RegisterSingleton<IMediaItemFactory, MediaItemFactory>();
        container.RegisterSingleton<ITimelineItemFactory, TimelineItemFactory>();
        container.RegisterSingleton<IEffectFactory, EffectFactory>();
        container.RegisterSingleton<IMediaItemsService, MediaItemsService>();
        container.RegisterSingleton<IPlaylistService, PlaylistService>();
    }
}
