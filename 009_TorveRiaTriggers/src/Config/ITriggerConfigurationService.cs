/*
 * Contract for loading a read-only trigger list, saving triggers, and exposing their location.
 */
using System.Collections.Generic;

namespace TorveRia.Triggers.Config;

public interface ITriggerConfigurationService
{
    IReadOnlyList<Trigger> Load();

    void Save(IEnumerable<Trigger> triggers);

    string Location { get; }
}
