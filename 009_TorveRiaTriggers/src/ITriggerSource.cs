/*
 * A signal source, identified by SourceId, that streams trigger events as an async sequence.
 */
using System.Collections.Generic;
using System.Threading;

namespace TorveRia.Triggers;

public interface ITriggerSource : IAsyncDisposable
{
	string   SourceId { get; }

	IAsyncEnumerable<ITriggerEvent> ListenAsync(CancellationToken ct);
}
