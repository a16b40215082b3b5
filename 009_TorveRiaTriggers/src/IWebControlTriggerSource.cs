/*
 * A trigger source that is configured with a set of triggers and a property value search service.
 */
using System;
using System.Collections.Generic;

namespace TorveRia.Triggers;

public interface IWebControlTriggerSource : ITriggerSource, IAsyncDisposable
{
    void Configure(IEnumerable<Trigger> triggers, TorveRia.Common.PropertyValues.IPropertyValueSearchService finder);
}
