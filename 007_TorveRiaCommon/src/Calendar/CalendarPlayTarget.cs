/*
 * Bundles an entity type, an integer id and a header into one immutable record.
 */
using TorveRia.Common.Enums;

namespace TorveRia.Common.Calendar
{
    public sealed record CalendarPlayTarget(EntityType Type, int Id, string Header);
}
