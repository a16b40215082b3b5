using Prism.Ioc;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Triggers;
using TorveRia.Triggers.Actions;

namespace NorraNia.Triggers.Actions
{
    /// <summary>
    /// Base of the trigger actions on one composition of the project, named by its id or its name (the
    /// configuration file stores that text).
    /// </summary>
    public abstract class MediaItemAction : IPlayMediaItemAction
    {
        protected MediaItemAction(string mediaIdOrHeader) => MediaIdOrHeader = mediaIdOrHeader ?? string.Empty;

        public string MediaIdOrHeader { get; }

        public ValueTask ExecuteAsync(ITriggerEvent ev, CancellationToken ct)
        {
            var container = ContainerLocator.Container;
            var item = container.Resolve<ICurrentLsProjectService>().CurrentProject?.ProjectMediaLibrary?.FindMediaItem(MediaIdOrHeader);
            if (item != null)
                Execute(container.Resolve<IMediaPlayer>(), item);
            return ValueTask.CompletedTask;
        }

        protected abstract void Execute(IMediaPlayer player, IMediaItemComposition item);

        public abstract string Serialize();

        public object Clone() => MemberwiseClone();
    }

    /// <summary>Plays the composition on air through the player's default fade.</summary>
    public sealed class PlayMediaItemAction(string mediaIdOrHeader) : MediaItemAction(mediaIdOrHeader)
    {
        protected override void Execute(IMediaPlayer player, IMediaItemComposition item)
            => player.PlayMedia(player.DefaultFadeMediaItem(item), PlaySource.MediaLibraryComposition, DateTime.Now);

        public override string Serialize() => "play:" + MediaIdOrHeader;
    }

    /// <summary>Pauses the composition's clock.</summary>
    public sealed class PauseMediaItemAction(string mediaIdOrHeader) : MediaItemAction(mediaIdOrHeader)
    {
        protected override void Execute(IMediaPlayer player, IMediaItemComposition item) => item.Pause();

        public override string Serialize() => "pause:" + MediaIdOrHeader;
    }

    /// <summary>Stops the on-air output when this composition is what plays.</summary>
    public sealed class StopMediaItemAction(string mediaIdOrHeader) : MediaItemAction(mediaIdOrHeader)
    {
        protected override void Execute(IMediaPlayer player, IMediaItemComposition item)
        {
            if (ReferenceEquals(player.GetFirstMediaItem(), item))
                player.StopPlay(PlaySource.MediaLibraryComposition);
        }

        public override string Serialize() => "stop:" + MediaIdOrHeader;
    }
}
