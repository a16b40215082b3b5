using NorraNia.LightStream.MediaItems;
using TorveRia.Common.Interfaces;

namespace NorraNia.Factories
{
    public interface IMediaItemFactory
    {
        /// <summary>A new empty composition, not yet in the library (no id, no name).</summary>
        IMediaItemComposition CreateMediaItemComposition();
    }

    public class MediaItemFactory : IMediaItemFactory
    {
        public IMediaItemComposition CreateMediaItemComposition() => new MediaItemComposition();
    }
}
