using Prism.Events;

namespace NorraNia.Infrastructure.Events
{
    /// <summary>The fixture library was edited and saved; lists of fixture types re-read it.</summary>
    public sealed class FixtureLibraryChangedEvent : PubSubEvent
    {
    }
}
