using NorraNia.LightStream.MediaItems;

namespace NorraNia.Factories
{
    public interface ITimelineItemFactory
    {
        /// <summary>A new empty layer; the caller puts its effect on it.</summary>
        TimelineEffectItem CreateTimelineEffectItem();
    }

    public class TimelineItemFactory : ITimelineItemFactory
    {
        public TimelineEffectItem CreateTimelineEffectItem() => new TimelineEffectItem();
    }
}
